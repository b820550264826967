/*
 * Delegate type for a parameterless check that returns a bool, as IWidgetMenu uses for its enabled
 * and marked states.
 */
namespace XnaUtils
{
    public delegate bool BoolDelegate();
}
