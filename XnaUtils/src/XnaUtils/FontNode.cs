/*
 * A font that dialogs draw with: the font file's name and the font loaded from it.
 */
using XNAExtras;

namespace XnaUtils
{
    public class FontNode
    {
        public string FileName;
        public BitmapFont Font;
    }
}
