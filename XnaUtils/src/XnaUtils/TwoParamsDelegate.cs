/*
 * Generic callback that takes arguments of types T and X and returns nothing.
 */
namespace XnaUtils
{
    public delegate void TwoParamsDelegate<T, X>(T p_t, X p_x);
}
