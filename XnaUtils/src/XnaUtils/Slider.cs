/*
 * A horizontal slider over an integer range. The user drags its button, clicks on the track to
 * move the button there, rolls the wheel over it or uses the arrow, page, Home and End keys while
 * it has the focus; each change the user makes raises ValueChanged. Element 0 is the track,
 * element 1 the button.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    /// <summary>
    /// Keeps an integer value clamped to [m_min, m_max] and maps it linearly onto the bounding
    /// box's width. A square button as tall as the box is centred on the value's x. The property,
    /// keys, mouse and wheel all change the value through SetValueInternal. It clamps the value,
    /// moves the button and raises ValueChanged only for user input. A press starts a drag that
    /// lasts until the button is released, and the track is drawn as the middle third of the box.
    /// </summary>
    public class Slider : Control
    {
        public event EventHandler ValueChanged;
        int m_value = 50;
        int m_min = 0;
        int m_max = 100;
        bool m_isPressed = false;
        /// <summary>
        /// Distance from the mouse to the button's centre when a drag started on the button.
        /// </summary>
        int m_dragOffset = 0;
        /// <summary>
        /// Recomputed by UpdateRectangles from the value; it can stick out by half its width past
        /// either end of the box.
        /// </summary>
        System.Drawing.Rectangle m_buttonRect;

        public Slider(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.Slider;
        }

        public int Value
        {
            get { return m_value; }
            set { SetValueInternal(value, false); }
        }

        public void SetRange(int p_min, int p_max)
        {
            m_min = p_min;
            m_max = p_max;
            // Re-clamps the current value to the new range. UpdateRectangles is called too,
            // because SetValueInternal skips it when the value does not change. If p_min exceeds
            // p_max, the value becomes p_min.
            SetValueInternal(m_value, false);
            UpdateRectangles();
        }

        public override bool CanHaveFocus
        {
            get { return IsVisible && IsEnabled; }
        }

        public override bool ContainsPoint(System.Drawing.Point pt)
        {
            // The button can overhang the box, so hits on it count too.
            return boundingBox.Contains(pt) || m_buttonRect.Contains(pt);
        }

        protected override void UpdateRectangles()
        {
            base.UpdateRectangles();
            int centerX = boundingBox.X;
            // Example: box X 10, width 200, height 20, range 0 to 100 and value 50 put the centre
            // at 10 + 50 * 200 / 100 = 110, with the button from 100 to 120. An empty range keeps
            // the button at the left edge.
            if (m_max > m_min)
                centerX += (m_value - m_min) * boundingBox.Width / (m_max - m_min);
            m_buttonRect = new System.Drawing.Rectangle(centerX - boundingBox.Height / 2, boundingBox.Y, boundingBox.Height, boundingBox.Height);
        }

        int ValueFromPosition(int p_x)
        {
            if (boundingBox.Width <= 0)
                return m_value;
            // Inverse of the button placement: with the box above, x 60 gives round(50 * 100 /
            // 200) = 25.
            return m_min + (int)Math.Round((double)(p_x - boundingBox.X) * (m_max - m_min) / boundingBox.Width);
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible || msg != NativeMethods.WindowMessage.KeyDown)
                return false;
            // A page is a tenth of the range, at least 1: 10 for 0 to 100, and 1 for 0 to 5.
            int page = Math.Max(1, (m_max - m_min) / 10);
            switch ((Keys)wParam.ToInt32())
            {
                case Keys.Home: SetValueInternal(m_min, true); return true;
                case Keys.End: SetValueInternal(m_max, true); return true;
                case Keys.Left:
                // Left and Down lower the value, and Right and Up raise it; results past the range
                // are clamped.
                case Keys.Down: SetValueInternal(m_value - 1, true); return true;
                case Keys.Right:
                case Keys.Up: SetValueInternal(m_value + 1, true); return true;
                case Keys.PageDown: SetValueInternal(m_value - page, true); return true;
                case Keys.PageUp: SetValueInternal(m_value + page, true); return true;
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
                    if (!ContainsPoint(pt))
                        return false;
                    m_isPressed = true;
                    if (!hasFocus)
                        Dialog.RequestFocus(this);
                    // Grabbing the button keeps its offset so the value does not jump. Pressing 3
                    // pixels left of the centre stores 3, which each move adds back. A click on
                    // the track jumps the value there, and the button then follows the pointer
                    // directly.
                    if (m_buttonRect.Contains(pt))
                        m_dragOffset = m_buttonRect.X + m_buttonRect.Width / 2 - pt.X;
                    else
                    {
                        m_dragOffset = 0;
                        SetValueInternal(ValueFromPosition(pt.X), true);
                    }
                    return true;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    if (!m_isPressed)
                        return false;
                    m_isPressed = false;
                    return true;
                case NativeMethods.WindowMessage.MouseMove:
                    if (!m_isPressed)
                        return false;
                    // Moves keep the drag going, even outside the box, until the button comes up.
                    SetValueInternal(ValueFromPosition(pt.X + m_dragOffset), true);
                    return true;
                case NativeMethods.WindowMessage.MouseWheel:
                    if (!ContainsPoint(pt))
                        return false;
                    // Each wheel notch changes the value by one.
                    SetValueInternal(m_value + WheelNotches(wParam), true);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps to the range; only a change made by the user raises ValueChanged.
        /// </summary>
        void SetValueInternal(int p_value, bool p_fromInput)
        {
            p_value = Math.Max(m_min, Math.Min(m_max, p_value));
            // An unchanged value returns early, so there is no layout and no event.
            if (p_value == m_value)
                return;
            m_value = p_value;
            UpdateRectangles();
            if (p_fromInput && ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            if (!IsVisible)
                return;
            // State priority runs disabled, then pressed, then mouse over, then focus.
            ControlState state = ControlState.Normal;
            if (!IsEnabled)
                state = ControlState.Disabled;
            else if (m_isPressed)
                state = ControlState.Pressed;
            else if (isMouseOver)
                state = ControlState.MouseOver;
            else if (hasFocus)
                state = ControlState.Focus;

            Element track = (Element)elementList[0];
            Element button = (Element)elementList[1];
            track.TextureColor.Blend(state, elapsedTime);
            button.TextureColor.Blend(state, elapsedTime);
            System.Drawing.Rectangle trackRect = boundingBox;
            // Example: a box 30 pixels high gives a track 10 pixels high, centred.
            trackRect.Inflate(0, -boundingBox.Height / 3);
            parentDialog.DrawSprite(track, trackRect);
            parentDialog.DrawSprite(button, m_buttonRect);
        }
    }
}
