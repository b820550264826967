/*
 * Extends Dialog with an eight-piece image border made of IconButtons, and with filtering of mouse
 * messages. BuildFrame must be called once the dialog has its size. The first call loads the frame
 * images and adds the pieces, and every later call only resizes and moves them to the current
 * Width and Height. MessageProc handles mouse messages the base dialog left unhandled: it decides
 * whether the dialog consumes them and raises OnDlgMouseMove to say whether the cursor is inside.
 * Callers set NeglectMouseEvent and SwallowMouseEvent to steer that decision, and the Add methods
 * create child controls attached to this dialog.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using System.Drawing;

namespace XnaUtils
{
    public class DockingDialog : Dialog
    {
        public event MouseEventHandler OnDlgMouseMove;
        /// <summary>
        /// When true, MessageProc returns false for every mouse message the base dialog did not
        /// handle, with no hit test and no OnDlgMouseMove.
        /// </summary>
        bool m_neglectMouseEvent = false;
        /// <summary>
        /// When true, mouse messages inside the dialog's rectangle are reported as handled, both
        /// over empty area and on moves that raise OnDlgMouseMove.
        /// </summary>
        bool m_swallowMouseEvent = false;
        /// <summary>
        /// Chooses between the create branch and the resize branch of BuildFrame; it is set only
        /// after all eight pieces exist.
        /// </summary>
        bool m_bFrameCreated = false;
        /// <summary>
        /// Pieces in the order top, right, bottom, left, top-left, top-right, bottom-right,
        /// bottom-left; null until the first BuildFrame.
        /// </summary>
        IconButton[] m_iconFrames = null;
        
        // constructor
        public DockingDialog(DialogFrameWork p_framework)
            : base(p_framework) { }

        //-------------------------------------------------------------------------------------
        // property
        //-------------------------------------------------------------------------------------
        public bool NeglectMouseEvent
        {
            get { return m_neglectMouseEvent; }
            set { m_neglectMouseEvent = value; }
        }
        public bool SwallowMouseEvent
        {
            get { return m_swallowMouseEvent; }
            set { m_swallowMouseEvent = value; }
        }

        //-------------------------------------------------------------------------------------
        // method
        //-------------------------------------------------------------------------------------
        public void BuildFrame()
        {
            // t is the frame thickness in pixels and l is the strip length used for the edge
            // texture rectangles. With Width 200 and Height 100 the top edge sits at (5,0) sized
            // 190x6, so it covers x 5 to 194 and overlaps each 6x6 corner (x 0 to 5 and 194 to
            // 199) by one pixel.
            int t = 6;
            int l = 16;
            // Later calls only refit the existing pieces with the same geometry as the create
            // branch, so call again after the dialog is resized.
            if( m_bFrameCreated ){
			    m_iconFrames[0].SetSize(Width-2*t+2, t);
                m_iconFrames[1].SetSize(t, Height-2*t+2);
			    m_iconFrames[2].SetSize(Width-2*t+2, t);
                m_iconFrames[3].SetSize(t, Height-2*t+2);
                m_iconFrames[4].SetSize(t, t);
                m_iconFrames[5].SetSize(t, t);
                m_iconFrames[6].SetSize(t, t);
                m_iconFrames[7].SetSize(t, t);

			    m_iconFrames[0].SetLocation(t-1, 0);
			    m_iconFrames[1].SetLocation(Width-t, t-1);
			    m_iconFrames[2].SetLocation(t-1, Height-t);
			    m_iconFrames[3].SetLocation(0 , t-1);
			    m_iconFrames[4].SetLocation(0, 0);
			    m_iconFrames[5].SetLocation(Width - t, 0);
			    m_iconFrames[6].SetLocation(Width - t, Height - t);
			    m_iconFrames[7].SetLocation(0, Height - t);
		    }else{
			    string sTop = Base.FindMediaFile("frame_top.png");
			    string sRight = Base.FindMediaFile("frame_right.png");
			    string sBottom = Base.FindMediaFile("frame_bottom.png");
			    string sLeft= Base.FindMediaFile("frame_left.png");
			    string sTopLeft= Base.FindMediaFile("frame_topleft.png");
			    string sTopRight = Base.FindMediaFile("frame_topright.png");
			    string sBottomRight= Base.FindMediaFile("frame_bottomright.png");
			    string sBottomLeft= Base.FindMediaFile("frame_bottomleft.png");
    			
			    // One shared IconButton default element is reconfigured before each piece: it is
			    // pointed at that piece's texture slot and a power-of-two source rectangle, then
			    // stored back as the default before AddIconButton. Edges use 16x8 or 8x16
			    // rectangles and corners 8x8, since GetSpecialSize(6) is 8 and GetSpecialSize(16)
			    // is 16.
			    Element elemBtn = this.GetDefaultElement(ControlType.IconButton, 0);
			    // Texture slots 1 to 8 hold top, right, bottom, left, then the corners clockwise
			    // from top-left; each piece's array index is its slot minus one.
			    this.m_iconFrames = new IconButton[8];

			    // set texture for icon buttons
			    SetTexture(1, sTop);
			    SetTexture(2, sRight);
			    SetTexture(3, sBottom);
			    SetTexture(4, sLeft);
			    SetTexture(5, sTopLeft);
			    SetTexture(6, sTopRight);
			    SetTexture(7, sBottomRight);
			    SetTexture(8, sBottomLeft);
    			
			    // top
			    elemBtn.SetTexture(1, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(l), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    // IDs 191 to 198 identify the eight pieces, and each is made visible right after
			    // it is created.
			    m_iconFrames[0] = AddIconButton(191, "", t-1, 0, Width-2*t+2, t);
			    m_iconFrames[0].IsVisible = true;
    			
			    // right
			    elemBtn.SetTexture(2, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(l)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[1] = AddIconButton(192, "", Width-t, t-1, t, Height-2*t+2);
			    m_iconFrames[1].IsVisible = true;
    			
			    // bottom
			    elemBtn.SetTexture(3, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(l), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[2] = AddIconButton(193, "", t-1, Height-t, Width-2*t+2, t);
			    m_iconFrames[2].IsVisible = true;
    			
			    // left
			    elemBtn.SetTexture(4, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(l)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[3] = AddIconButton(194, "", 0, t-1, t, Height-2*t+2);
			    m_iconFrames[3].IsVisible = true;
    		
			    // top left
			    elemBtn.SetTexture(5, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[4] = AddIconButton(195, "", 0, 0, t, t); 
			    m_iconFrames[4].IsVisible = true;

			    // top right
			    elemBtn.SetTexture(6, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[5] = AddIconButton(196, "", Width-t, 0, t, t); 
			    m_iconFrames[5].IsVisible = true;
    			
			    // bottom right
			    elemBtn.SetTexture(7, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[6] = AddIconButton(197, "", Width-t, Height-t, t, t); 
			    m_iconFrames[6].IsVisible = true;

			    // bottom left
			    elemBtn.SetTexture(8, System.Drawing.Rectangle.FromLTRB(0,0, IconButton.GetSpecialSize(t), IconButton.GetSpecialSize(t)));
			    SetDefaultElement(ControlType.IconButton, 0, elemBtn);
			    m_iconFrames[7] = AddIconButton(198, "", 0, Height-t, t, t); 
			    m_iconFrames[7].IsVisible = true;					

			    // The dialog's background colors are set to transparent once the frame exists.
			    m_bFrameCreated = true;
			    SetBackgroundColors( Microsoft.Xna.Framework.Color.Transparent );
		    }
        }

        /// <summary>
        /// generate mouse move event
        /// </summary>
        protected void RaiseMouseMoveEvent(DockingDialog sender, bool p_on)
        {
            // Subscribers learn inside or outside only from the Button field: Middle when p_on is
            // true, None otherwise. Clicks, coordinates and delta are always zero.
            if (OnDlgMouseMove != null)
            {
                MouseEventArgs e = new MouseEventArgs(p_on ? MouseButtons.Middle : MouseButtons.None, 
                    0,0,0,0);
                OnDlgMouseMove(sender, e);
            }
        }

        /// <summary>
        /// The control is added to the dialog before its ID, text, position and size are set. The
        /// IconButton constructor casts its parent to DockingDialog, which holds here because this
        /// dialog is passed.
        /// </summary>
        public IconButton AddIconButton(int id, string text, int x, int y, int w, int h)
        {
            IconButton pControl = new IconButton(this);

            this.AddControl(pControl);
            pControl.ID = id;
            pControl.SetText(text);
            pControl.SetLocation(x, y);
            pControl.SetSize(w, h);
            pControl.isDefault = false;
            return pControl;
        }
        /// <summary>
        /// Same pattern as AddIconButton, with the list box fixed to single selection.
        /// </summary>
        public CamberedListbox AddCamberedListbox(int id, int x, int y, int w, int h)
        {
            CamberedListbox pControl = new CamberedListbox(this);

            this.AddControl(pControl);
            pControl.ID = id;
            pControl.SetLocation(x, y);
            pControl.SetSize(w, h);
            pControl.Style = ListBoxStyle.SingleSelection;
            return pControl;
        }
        public MenuButton AddMenuButton(int id, string text, int x, int y, int w, int h)
        {
            MenuButton pControl = new MenuButton(this);

            this.AddControl(pControl);
            pControl.ID = id;
            pControl.SetText(text);
            pControl.SetLocation(x, y);
            pControl.SetSize(w, h);
            pControl.isDefault = false;
            return pControl;
        }
        /// <summary>
        /// Public entry that IconButton.HandleMouse uses to pass each mouse-move point on to the
        /// base dialog's OnMouseMove.
        /// </summary>
        public void OnMouseMove(System.Drawing.Point pt)
        {
            base.OnMouseMove(pt);            
        }

        public override bool MessageProc(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // The base dialog gets the message first, and everything below runs only when it
            // returns false. So a control that consumed a move never triggers OnDlgMouseMove.
            if (base.MessageProc(hWnd, msg, wParam, lParam))
                return true;

            // Mouse messages are the numeric range from MouseMove to MouseLast; all other messages
            // fall through to return false.
            if (NativeMethods.WindowMessage.MouseMove <= msg && msg <= NativeMethods.WindowMessage.MouseLast) // if it's mouse message
            {
                if (this.m_neglectMouseEvent)
                    return false;

                // lParam packs the coordinates as signed 16-bit values, so positions left of or
                // above the window come out negative. pt is the same point made relative to the
                // dialog's Location.
                short mouseX = NativeMethods.LoWord((uint)lParam);
                short mouseY = NativeMethods.HiWord((uint)lParam);

                System.Drawing.Point pt = new System.Drawing.Point(mouseX - this.Location.X, mouseY - this.Location.Y);
                // Over empty dialog area (no control, point within the rectangle, edges included)
                // the message stops here: no OnDlgMouseMove is raised and the result is the
                // swallow flag. With Location (10,10) and Width 100, mouseX 110 still counts as
                // inside.
                if( this.GetControlAtPoint( pt, false ) == null ){ // no control was found that contains the point
                    // check if current point is inside this.dialog, but should not proceed more.
                    if (this.Location.X <= mouseX && mouseX <= this.Location.X + this.Width 
                        && this.Location.Y <= mouseY && mouseY <= this.Location.Y + this.Height)
                        return m_swallowMouseEvent;
                }

                // Reached for points over a control the base left unhandled, or anywhere outside
                // the dialog. Only moves raise the event; other mouse messages return false.
                if (NativeMethods.WindowMessage.MouseMove == msg)
                {
                    if (this.Location.X <= mouseX && mouseX <= this.Location.X + this.Width 
                        && this.Location.Y <= mouseY && mouseY <= this.Location.Y + this.Height)
                    {
                        this.RaiseMouseMoveEvent(this, true);
                        // Outside moves raise the event with p_on false and are never reported as
                        // handled.
                        if (m_swallowMouseEvent)
                            return true;
                    }else{                        
                        this.RaiseMouseMoveEvent(this, false);
                    }
                }
            }
            return false;
        }

    }
}
