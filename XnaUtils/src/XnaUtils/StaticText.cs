/*
 * Draws a non-interactive line of text inside a dialog. The text is passed through the dialog's
 * TextNormalize for the control's width and styled by the element chosen with SetElem or, failing
 * that, by the first entry of elementList.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using System.Windows.Forms;
using XNAExtras;

namespace XnaUtils
{
    public class StaticText : Control
    {
        protected string textData;
        /// <summary>
        /// When set, this overrides elementList[0] for font and colour; Render and GetLength both
        /// resolve the element the same way.
        /// </summary>
        protected Element m_elem = null;
        public const int TextElement = 0;

        // constructor
        public StaticText(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.StaticText;
            parentDialog = parent;
            textData = string.Empty;
            // The list is emptied here, so rendering or GetLength without SetElem needs an element
            // to have been added to elementList first.
            this.elementList.Clear();
        }

        // Overridden methods
        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;
            ControlState iState = ControlState.Normal;
            if (!IsEnabled)
                iState = ControlState.Disabled;

            Element pElement;
            if (m_elem == null)
                pElement = (Element)elementList[0];
            else
                pElement = m_elem;
            pElement.FontColor.Blend(iState, elapsedTime);

            // A null text, which SetText accepts, draws nothing. Otherwise the string is
            // normalized to the boundingBox width using the element's font and drawn without
            // shadow.
            if (textData != null)
            {
                String sText = parentDialog.TextNormalize(textData, this.boundingBox.Width, parentDialog.GetFont(pElement.FontIndex).Font);
                parentDialog.DrawString(sText, pElement, boundingBox, DrawTextStyle.NoShadow);
            }                
        }


        /// <summary>
        /// string.Copy throws ArgumentNullException if SetText was given null.
        /// </summary>
        public string GetTextCopy()
        {
            return string.Copy(textData);
        }
        public void SetText(string newText)
        {
            this.textData = newText;
        }
        public void SetElem(Element p_elem)
        {
            m_elem = p_elem;
        }
        public BitmapFont GetFont(uint p_index)
        {
            return parentDialog.GetFont(p_index).Font;
        }
        /// <summary>
        /// Returns the font's MeasureString of the full, unnormalized text, which can differ from
        /// what Render draws.
        /// </summary>
        public int GetLength()
        {
            Element pElement;
            if (m_elem == null)
                pElement = (Element)elementList[0];
            else
                pElement = m_elem;
            BitmapFont f = parentDialog.GetFont(pElement.FontIndex).Font;

            return f.MeasureString(textData);
        }
    }
}
