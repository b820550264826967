/*
 * Single-field value type holding a font name.
 */
namespace XnaUtils
{
    internal struct FontDescriptionKey 
    {
        public string Name;
    }
}
