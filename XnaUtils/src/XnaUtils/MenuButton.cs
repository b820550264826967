/*
 * Text menu button that raises its own enter and leave events after the base button's handling. It
 * draws a solid-colour background whose colour follows its state, and shows a selected item like a
 * pressed one.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Windows.Forms;
using System.Drawing;

namespace XnaUtils
{
    public class MenuButton : Button
    {

        /// <summary>
        /// Callers set this to keep an item highlighted; it affects Render only when the button is
        /// enabled, not pressed and not hovered.
        /// </summary>
        bool m_selected;
        public event EventHandler MyOnMouseEnter;
        public event EventHandler MyOnMouseLeave;
        public bool IsSelected
        {
            get { return m_selected; }
            set { m_selected = value; }
        }
        public Element MyElem
        {
            // May be null, in which case Render falls back to elementList[0].
            get { return m_elem; }
        }
        ControlState m_state = ControlState.Normal;

        // constructor
        public MenuButton(Dialog parent) : base(parent)         
        {
        }

        // overridden methods
        public override void OnMouseEnter()
        {
            base.OnMouseEnter();
            if (MyOnMouseEnter != null)
                MyOnMouseEnter(this, EventArgs.Empty);            
        }
        public override void OnMouseExit()
        {
            base.OnMouseExit();
            if (MyOnMouseLeave != null)
                MyOnMouseLeave(this, EventArgs.Empty);
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            ControlState iState = ControlState.Normal;

            if (!IsEnabled){                
                iState = ControlState.Disabled;
            }else if (isPressed){
                iState = ControlState.Pressed;
            }else if (isMouseOver){
                iState = ControlState.MouseOver;
            }else if (m_selected)                
                iState = ControlState.Pressed;

            m_state = iState;           

            // 배경화면
            Element e = (Element)elementList[0];
            if (m_elem != null)
                e = m_elem;

            // The background rectangle is moved down by the dialog's caption height. The text
            // rectangle keeps boundingBox's position but is narrowed by 5 pixels on each side, so
            // a 100-wide button lays out its text in 90.
            System.Drawing.Rectangle rect = boundingBox;
            System.Drawing.Rectangle rcText = boundingBox;
            rect.Offset(0, parentDialog.CaptionHeight);
            rcText.Inflate(-5, 0);            

            // A blend rate of 0 switches colours as soon as the state changes, and the fill uses
            // the texture colour entry for the current state.
            e.TextureColor.Blend(iState, elapsedTime, 0.0f);
            e.FontColor.Blend(iState, elapsedTime, 0.0f);

            this.parentDialog.DrawSolidRectangle(rect, e.TextureColor.States[(int)iState], true);
            this.parentDialog.DrawString(textData, e, rcText, m_bShadow);
        }
    }
}
