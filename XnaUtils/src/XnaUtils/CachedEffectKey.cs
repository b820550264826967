/*
 * Value type wrapping one source string, compared field by field.
 */
namespace XnaUtils
{
    internal struct CachedEffectKey 
    {
        public string Source;
    }
}
