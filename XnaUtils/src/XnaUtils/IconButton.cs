/*
 * Image button for a DockingDialog that can treat transparent pixels as outside itself.
 * HandleMouse uses IsIconPoint for hit testing and turns mouse messages into pressed and hover
 * state plus MouseDown, MouseMove, MouseLeave and Click events. HandleKeyboard lets the space bar
 * press and release the button. Render raises OnRender, picks a visual state and offset from that
 * shared state, and draws the element's sprite and text. A mouse click fires only when a press
 * that started over the icon ends over it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;


namespace XnaUtils
{
    public class IconButton : StaticText
    {
        public event EventHandler Click;
        /// <summary>
        /// Clicks not triggered by the user are dropped unless the parent dialog allows non-user
        /// events; every call in this class passes true.
        /// </summary>
        protected void RaiseClickEvent(IconButton sender, bool wasTriggeredByUser)
        {
            if (!this.Parent.IsUsingNonUserEvents && wasTriggeredByUser == false)
                return;

            if (Click != null)
                Click(sender, EventArgs.Empty);                        
        }

        /// <summary>
        /// Pixel shift used in Render: a pressed button moves by (m_offset, 2*m_offset) and a
        /// hovered one by the negative. With 1, the image moves 1 right and 2 down when pressed,
        /// and 1 left and 2 up when hovered.
        /// </summary>
        protected int m_offset = 0;
        protected bool isPressed;
        DockingDialog m_parentDialog;
        /// <summary>
        /// When false, IsIconPoint accepts any point inside the bounds; when true, only opaque
        /// image pixels count as hits.
        /// </summary>
        bool m_isFreeForm = false;
        ControlState m_state = ControlState.Normal;

        /// <summary>
        /// determine whether to use non-client free-form like caption buttons,
        /// or client regular type buttons.
        /// </summary>
        public bool IsFreeForm
        {
            get { return m_isFreeForm; }
            set { m_isFreeForm = value; }
        }
        public int Offset
        {
            set { m_offset = value; }
        }

        public event EventHandler OnMouseDown;
        protected void RaiseMouseDownEvent(IconButton sender)
        {
            if (OnMouseDown != null)
                OnMouseDown(sender, EventArgs.Empty);   
        }
        public event MouseEventHandler OnMouseMove;
        /// <summary>
        /// The event carries the point exactly as given to HandleMouse, with no buttons and no
        /// clicks.
        /// </summary>
        protected void RaiseMouseMoveEvent(IconButton sender, System.Drawing.Point p_point)
        {
            if (OnMouseMove != null)
            {
                MouseEventArgs e = new MouseEventArgs(MouseButtons.None, 0, p_point.X, p_point.Y, 0);
                OnMouseMove(sender, e);
            }
        }
        public event EventHandler OnMouseLeave;
        protected void RaiseMouseLeaveEvent(IconButton sender)
        {
            if (OnMouseLeave != null)
                OnMouseLeave(sender, EventArgs.Empty);
        }
        public event EventHandler OnRender;
        protected void RaiseRenderEvent(IconButton sender)
        {
            if (OnRender != null)
                OnRender(sender, EventArgs.Empty);
        }
    
        // constructor
        public IconButton(Dialog parent) : base(parent) 
        {
            controlType = ControlType.IconButton;
            // The cast throws InvalidCastException if the parent is not a DockingDialog, so these
            // buttons can only be placed on such dialogs.
            m_parentDialog = (DockingDialog)parent;
            isPressed = false;
            hotKey = Keys.None;
        }

        public override bool CanHaveFocus
        {
            get { return (IsVisible && IsEnabled); }
        }
        public override void OnHotKey()
        {
            RaiseClickEvent(this, true);
        }
        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (!IsEnabled || !IsVisible)
                return false;
            switch (msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                        // For the space bar, key down marks the button
                        // pressed, key up clears it and raises Click, and both consume the
                        // message; other keys are left unhandled.
                        if (wParam.ToInt32() == (int)Keys.Space)
                        {
                            isPressed = true;
                            return true;
                        }
                    break;
                case NativeMethods.WindowMessage.KeyUp:
                        if (wParam.ToInt32() == (int)Keys.Space)
                        {
                            isPressed = false;
                            RaiseClickEvent(this, true); // let ui parent handle
                            return true;
                        }
                    break;
            }
            return false;
        }
        private bool IsIconPoint(System.Drawing.Point p_point)
        {
            if( !ContainsPoint( p_point ) )
                return false;

            if (m_isFreeForm)
            {
                // The element is resolved as in StaticText, and a missing texture node means no
                // hit.
                Element e = (Element)elementList[0];
                if (m_elem != null)
                    e = m_elem;
                TextureNode n = this.m_parentDialog.GetTexture(e.TextureIndex);
                if (n == null)
                    return false;

                // x and y should be less than 0. In case when mouse is out of client area,
                // window message will pass negative x or y value.
                if (p_point.X < 0 || p_point.Y < 0)
                    return false;

                // A Bitmap is read from the texture's file on each call, and the point is
                // scaled from button size to image size. On a 6-pixel-wide button with an 8-pixel
                // image, x 5 maps to 5*8/6 = 6.
                using (System.Drawing.Bitmap map = new System.Drawing.Bitmap(n.Filename))
                {
                    int px = p_point.X * map.Size.Width / Width;
                    int py = p_point.Y * map.Size.Height / Height;

                    // if icon image is smaller than actual size
                    if (px < map.Size.Width && py < map.Size.Height)
                    {
                        // Only alpha decides the hit, and any nonzero alpha counts. Scaled points past
                        // the image edge skip this test and count as hits.
                        System.Drawing.Color color = map.GetPixel(px, py);
                        return color.A > 0;
                    }
                }
            }

            return true;
        }
        public override bool HandleMouse(NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam)
        {
            // Hidden buttons pass messages on; disabled ones consume them without any state change
            // or event.
            if (!IsVisible)
                return false;
            if (!IsEnabled)
                return true;

            switch (msg)
            {
                case NativeMethods.WindowMessage.MouseMove:
                    // The dialog sees every move before the hit test, whatever its result.
                    m_parentDialog.OnMouseMove(pt);
                    bool isIcon = IsIconPoint(pt);
                    if (isIcon && !isPressed)
                        RaiseMouseMoveEvent(this, pt);                        
                        
                    // Hover starts on the first move over an opaque point and ends on the first
                    // move that misses, raising OnMouseLeave once. Returning isIcon lets moves
                    // over transparent pixels reach other controls.
                    if (isIcon && !isMouseOver )
                        isMouseOver = true;

                    // if mouse is out of button
                    if (isMouseOver && !isIcon)
                    {
                        RaiseMouseLeaveEvent(this);
                        isMouseOver = false;
                    }
                    return isIcon;
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    // A press counts only over the icon: focus is requested if not already held,
                    // then OnMouseDown fires and the message is consumed.
                    if ( IsIconPoint(pt) )
                    {
                        isPressed = true;
                        if (!hasFocus)
                            Dialog.RequestFocus(this);
                        RaiseMouseDownEvent(this);
                        return true;
                    }
                    break;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    // A release matters only after a press on this button. Pressed state is
                    // cleared, and focus is dropped unless the dialog uses keyboard input, even
                    // when the release lands off the icon. In that case no click fires and the
                    // message passes on.
                    if (isPressed)
                    {
                        isPressed = false;
                        if (!m_parentDialog.IsUsingKeyboardInput)
                            Dialog.ClearFocus();
                        if (IsIconPoint(pt))
                        {
                            RaiseClickEvent(this, true); // let ui parent handle
                            return true;
                        }
                    }
                    break;
                case NativeMethods.WindowMessage.RightButtonUp:
                    // Right-button releases are always consumed, even off the icon.
                    return true;
            }
            return false;
        }
        public override void Render(GraphicsDevice device, float elapsedTime)
        {
            // OnRender fires on every call, before the visibility check, so subscribers run even
            // while the button is hidden.
            RaiseRenderEvent(this);

            int iOffsetX = 0;
            int iOffsetY = 0;
            ControlState iState = ControlState.Normal;

            // State priority is hidden, then disabled, pressed, hovered, focused, and otherwise
            // normal.
            if (!IsVisible)
            {
                iState = ControlState.Hidden;
            }else if (!IsEnabled){
                iState = ControlState.Disabled;
            }else if (isPressed){
                iState = ControlState.Pressed;
                iOffsetX = m_offset;
                iOffsetY = 2 * m_offset;
            }else if (isMouseOver){
                iState = ControlState.MouseOver;
                iOffsetX = -m_offset;
                iOffsetY = -2 * m_offset;
            }else if (hasFocus){
                iState = ControlState.Focus;
            }
            m_state = iState;

            Element e = (Element)elementList[0];
            if (m_elem != null)
                e = m_elem;
            // A blend rate of 0 is used for the Pressed state and 0.8 for any other.
            float fBlendRate = (iState == ControlState.Pressed) ? 0.0f : 0.8f;

            System.Drawing.Rectangle rect = boundingBox;
            // Sprite and text share this offset rectangle, so they move together.
            rect.Offset(iOffsetX, iOffsetY);

            e.TextureColor.Blend(iState, elapsedTime, fBlendRate);
            m_parentDialog.DrawSprite(e, rect);

            // Text is drawn only when it is non-empty.
            if (textData.Length > 0)
            {
                e.FontColor.Blend(iState, elapsedTime, fBlendRate);
                m_parentDialog.DrawString(textData, e, rect);
            }
        }

        // implementation
        public static int GetSpecialSize(int p_size)
        {
            // Returns the smallest power of two at least p_size, and 1 for zero or negative sizes:
            // 6 gives 8, 16 gives 16, 17 gives 32.
            int l = 1;
            while (l < p_size)
                l *= 2;
            return l;
        }
    }
}
