/*
 * One look a control draws with: a texture slot of its dialog and the part of that texture to
 * show, a font slot and the alignment of text, and the blend colours of both. Dialogs keep a
 * default element per control type and part, and each new control gets copies of them.
 */
using Microsoft.Xna.Framework;

namespace XnaUtils
{
    public class Element
    {
        /// <summary>
        /// Texture slot of the dialog (Dialog.SetTexture). Slot 0 holds no image unless set, and
        /// then the element is drawn as a rectangle of its texture colour.
        /// </summary>
        public uint TextureIndex = 0;
        /// <summary>
        /// Font slot of the dialog, one of the DialogFont values.
        /// </summary>
        public uint FontIndex = 0;
        public DrawStringFormat stringFormat = DrawStringFormat.AlignLeftTop;
        public System.Drawing.Rectangle textureRect;
        public BlendColor TextureColor = new BlendColor();
        public BlendColor FontColor = new BlendColor();

        public void SetTexture(uint p_textureIndex, System.Drawing.Rectangle p_textureRect)
        {
            TextureIndex = p_textureIndex;
            textureRect = p_textureRect;
        }

        public void SetFont(uint p_fontIndex)
        {
            FontIndex = p_fontIndex;
        }

        public void SetFont(uint p_fontIndex, Color p_defaultColor, DrawStringFormat p_format)
        {
            FontIndex = p_fontIndex;
            FontColor.Initialize(p_defaultColor);
            stringFormat = p_format;
        }

        /// <summary>
        /// The copy has its own blend colours, so changing them leaves this element alone.
        /// </summary>
        public Element Clone()
        {
            Element copy = (Element)MemberwiseClone();
            copy.TextureColor = TextureColor.Clone();
            copy.FontColor = FontColor.Clone();
            return copy;
        }
    }
}
