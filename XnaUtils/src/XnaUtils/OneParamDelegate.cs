/*
 * Generic callback that takes one argument of type T and returns nothing.
 */
namespace XnaUtils
{
    public delegate void OneParamDelegate<T>(T p_t);
}
