/*
 * Delegate type for a callback with no arguments and no result.
 */
namespace XnaUtils
{
    public delegate void EmptyDelegate();
}
