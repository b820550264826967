/*
 * Push button with a text or, after Dialog.PrepareIcon, an image. A press inside it that is
 * released inside it raises Click, as do the space bar while it has the focus and its hot key.
 * It draws element 0 (the body, or the image) and over it element 1, a fill that shows hover,
 * press and focus; with an Offset the body moves by (Offset, 2 * Offset) while pressed and the
 * other way while the mouse is over it.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public class Button : StaticText
    {
        public event EventHandler Click;
        protected bool isPressed;
        protected bool m_bShadow = false;
        protected int m_offset = 0;

        public Button(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.Button;
            isPressed = false;
            hotKey = Keys.None;
        }

        public int Offset
        {
            set { m_offset = value; }
        }

        /// <summary>
        /// Clicks not triggered by the user are dropped unless the dialog uses non-user events.
        /// </summary>
        protected void RaiseClickEvent(Button sender, bool wasTriggeredByUser)
        {
            if (!Parent.IsUsingNonUserEvents && !wasTriggeredByUser)
                return;
            if (Click != null)
                Click(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Removes every Click handler.
        /// </summary>
        public void ResetClickEventHandler()
        {
            Click = null;
        }

        public override bool CanHaveFocus
        {
            get { return IsVisible && IsEnabled; }
        }

        public override void Refresh()
        {
            base.Refresh();
            isPressed = false;
        }

        public override void OnHotKey()
        {
            RaiseClickEvent(this, true);
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible || wParam.ToInt32() != (int)Keys.Space)
                return false;
            switch (msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                    isPressed = true;
                    return true;
                case NativeMethods.WindowMessage.KeyUp:
                    if (isPressed)
                    {
                        isPressed = false;
                        RaiseClickEvent(this, true);
                    }
                    return true;
            }
            return false;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible)
                return false;
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    if (ContainsPoint(pt))
                    {
                        isPressed = true;
                        if (!hasFocus)
                            Dialog.RequestFocus(this);
                        return true;
                    }
                    break;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    // The focus stays only with dialogs that take keyboard input, and a release
                    // outside the button ends the press without a click.
                    if (isPressed)
                    {
                        isPressed = false;
                        if (!parentDialog.IsUsingKeyboardInput)
                            Dialog.ClearFocus();
                        if (ContainsPoint(pt))
                            RaiseClickEvent(this, true);
                        return true;
                    }
                    break;
            }
            return false;
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;

            int offsetX = 0;
            int offsetY = 0;
            ControlState state = ControlState.Normal;
            if (!IsEnabled)
                state = ControlState.Disabled;
            else if (isPressed)
            {
                state = ControlState.Pressed;
                offsetX = m_offset;
                offsetY = 2 * m_offset;
            }
            else if (isMouseOver)
            {
                state = ControlState.MouseOver;
                offsetX = -m_offset;
                offsetY = -2 * m_offset;
            }
            else if (hasFocus)
                state = ControlState.Focus;

            float blendRate = (state == ControlState.Pressed) ? 0.0f : 0.8f;
            System.Drawing.Rectangle rect = boundingBox;
            rect.Offset(offsetX, offsetY);

            Element e = (m_elem != null) ? m_elem : (Element)elementList[0];
            e.TextureColor.Blend(state, elapsedTime, blendRate);
            e.FontColor.Blend(state, elapsedTime, blendRate);
            parentDialog.DrawSprite(e, rect);

            Element fill = (Element)elementList[1];
            fill.TextureColor.Blend(state, elapsedTime, blendRate);
            parentDialog.DrawSprite(fill, rect);

            if (textData != null && textData.Length > 0)
                parentDialog.DrawString(textData, e, rect, m_bShadow);
        }
    }
}
