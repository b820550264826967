/*
 * A box that a click, the space bar or its hot key checks and unchecks, with its text beside it.
 * Changed is raised for changes the user makes. Element 0 is the box (and the text's font),
 * element 1 the mark drawn inside it while checked.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    /// <summary>
    /// Reuses Button's press tracking and adds the checked state; Button's Click still fires for
    /// mouse and space-bar clicks, while the hot key only flips the box.
    /// </summary>
    public class CheckBox : Button
    {
        public event EventHandler Changed;
        protected bool isBoxChecked = false;
        protected System.Drawing.Rectangle buttonRect;
        protected System.Drawing.Rectangle textRect;

        public CheckBox(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.CheckBox;
        }

        public bool IsChecked
        {
            get { return isBoxChecked; }
        }

        protected void RaiseChangedEvent(CheckBox sender, bool wasTriggeredByUser)
        {
            if (!Parent.IsUsingNonUserEvents && !wasTriggeredByUser)
                return;
            if (Changed != null)
                Changed(sender, EventArgs.Empty);
        }

        /// <summary>
        /// What a click, the space bar or the hot key does: here it flips the box.
        /// </summary>
        protected virtual void OnClicked()
        {
            // Changed is raised with wasTriggeredByUser true for every flip here, so the dialog's
            // IsUsingNonUserEvents setting never drops it.
            isBoxChecked = !isBoxChecked;
            RaiseChangedEvent(this, true);
        }

        public override void OnHotKey()
        {
            OnClicked();
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // A space key up after a key down ends the press inside the base handler; that change
            // from pressed to released, seen by comparing isPressed before and after, is what
            // flips the box.
            bool wasPressed = isPressed;
            if (!base.HandleKeyboard(msg, wParam, lParam))
                return false;
            if (wasPressed && !isPressed)
                OnClicked();
            return true;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam)
        {
            // As with the keyboard, but a release outside the control ends the press without a
            // flip, matching the base handler's rule for Click.
            bool wasPressed = isPressed;
            if (!base.HandleMouse(msg, pt, wParam, lParam))
                return false;
            if (wasPressed && !isPressed && ContainsPoint(pt))
                OnClicked();
            return true;
        }

        public override bool ContainsPoint(System.Drawing.Point pt)
        {
            // Button's handlers call this, so a press on the box square counts even where the
            // square reaches past the bounding box.
            return boundingBox.Contains(pt) || buttonRect.Contains(pt);
        }

        protected override void UpdateRectangles()
        {
            base.UpdateRectangles();
            // The box is a square as tall as the control at its left edge, and the text starts a
            // quarter box width past it; e.g. a 200 x 20 control gives a 20 x 20 box and a text
            // area 25 further right and 175 wide.
            buttonRect = new System.Drawing.Rectangle(boundingBox.X, boundingBox.Y, boundingBox.Height, boundingBox.Height);
            textRect = boundingBox;
            textRect.X += (int)(1.25f * buttonRect.Width);
            textRect.Width -= (int)(1.25f * buttonRect.Width);
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;
            ControlState state = ControlState.Normal;
            if (!IsEnabled)
                state = ControlState.Disabled;
            else if (isPressed)
                state = ControlState.Pressed;
            else if (isMouseOver)
                state = ControlState.MouseOver;
            else if (hasFocus)
                state = ControlState.Focus;

            // A pressed control takes its state colours at once (rate 0); other state changes fade
            // with rate 0.8.
            float blendRate = (state == ControlState.Pressed) ? 0.0f : 0.8f;
            Element box = (Element)elementList[0];
            box.TextureColor.Blend(state, elapsedTime, blendRate);
            box.FontColor.Blend(state, elapsedTime, blendRate);
            parentDialog.DrawSprite(box, buttonRect);
            if (textData != null && textData.Length > 0)
                parentDialog.DrawString(textData, box, textRect, m_bShadow);

            Element mark = (Element)elementList[1];
            // While unchecked the mark blends toward its Hidden colour, transparent by default, so
            // it fades out rather than vanishing.
            mark.TextureColor.Blend(isBoxChecked ? state : ControlState.Hidden, elapsedTime, blendRate);
            System.Drawing.Rectangle markRect = buttonRect;
            // Shrinks the mark by a quarter of the box on each side, so a 20 pixel box holds a 10
            // pixel mark centred in it.
            markRect.Inflate(-buttonRect.Width / 4, -buttonRect.Height / 4);
            parentDialog.DrawSprite(mark, markRect);
        }
    }
}
