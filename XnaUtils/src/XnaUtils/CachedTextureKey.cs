/*
 * Identifies a texture by its source string and size; default struct equality compares all three
 * fields.
 */
namespace XnaUtils
{
    internal struct CachedTextureKey
    {
        public string Source;
        public int Width;
        public int Height;
    }

}
