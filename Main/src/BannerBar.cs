/*
 * Shows an image button docked near the bottom-right corner of the rendering view, with an
 * optional second dialog around it as a border, and opens a browser on the stored address when the
 * button is clicked. The constructor resolves the image path and takes the dialog size from the
 * image's pixel size. It then creates the dialogs, sizes and places them through SetSize and
 * OnSize, and builds the button in MyButton. OnSize has to be called again whenever the window
 * client area changes so both dialogs stay anchored to the corner. When FrameNumber is 2 or more,
 * OnIconRender steps the dialog texture through numbered image files at DeltaFrameTime intervals,
 * and the mouse handlers switch the cursor between hand and arrow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using XnaUtils;
using XnaRM;

namespace Main
{
    public class BannerBar
    {
        //--------------------------------------------
        // Data members.
        //--------------------------------------------
        RenderingView m_renderingView;

        /// <summary>
        /// m_dockingDlg holds the clickable button; m_frameDlg is the border dialog and stays null
        /// when no frame was requested, so every use of it checks for null first.
        /// </summary>
        DockingDialog m_dockingDlg = null;
        DockingDialog m_frameDlg = null;

        int m_captionHeight = 0;

        /// <summary>
        /// These defaults matter only if the constructor returns early; otherwise width and height
        /// become the image's pixel size and the Spec values become IconButton.GetSpecialSize of
        /// them, which SetIcon uses as the texture rectangle.
        /// </summary>
        int m_width = 240;
        int m_height = 90;
        int m_widthSpec = 256;
        int m_heightSpec = 128;

        /// <summary>
        /// Border width in pixels on each side of the button; the frame dialog is 2 * m_frameThick
        /// larger in each dimension, and it is set to 0 when there is no frame so OnSize places the
        /// button flush with the offsets.
        /// </summary>
        int m_frameThick = 3;

        /// <summary>
        /// Distances from the window's bottom and right edges to the outer edge of the banner,
        /// frame included.
        /// </summary>
        int m_bottomOffset = 0;
        int m_rightOffset = 0;

        IconButton m_myIcon = null;
        string m_iconName = @"banner.jpg";
        string m_URL = @"http://www.banner-site.example";

        //--------------------------
        // For animated icon.
        //--------------------------
        int m_currentFrame = 0;
        /// <summary>
        /// A negative value means no frame switch time has been recorded yet, so the first
        /// qualifying render only stores the time.
        /// </summary>
        double m_lastFrameTime = -1;
        /// <summary>
        /// Animation frame count; values below 2 turn the animation off.
        /// </summary>
        int m_frameNumber = 0;
        public int FrameNumber
        {
            get { return m_frameNumber; }
            set { m_frameNumber = value; }
        }
        /// <summary>
        /// Minimum time between frame switches, in the units returned by
        /// FrameworkTimer.GetMyAbsoluteTime.
        /// </summary>
        double m_deltaFrameTime = 1.0;
        public double DeltaFrameTime
        {
            get { return m_deltaFrameTime; }
            set { m_deltaFrameTime = value; }
        }
        //--------------------------------------------
        // Constructor.
        //--------------------------------------------
        public BannerBar(RenderingView p_renderingView,
            bool p_needFrame, bool p_needBackground, 
            string p_iconName, string p_URL, int p_rightOffset, int p_bottomOffset,
            out int p_top)
        {
            m_renderingView = p_renderingView;
 
            // If the media file is not found the name is empty, and the constructor returns with
            // p_top = 0 before any dialog is created, leaving m_dockingDlg null.
            m_iconName = Base.FindMediaFile(p_iconName);
            if (m_iconName.Length < 1)
            {
                p_top = 0;
 
                return;
            }

            // The image is loaded only to read its width and height and is disposed right after;
            // the texture is loaded later by path in MyButton.
            Image iconImage = Image.FromFile(m_iconName);
            m_rightOffset = p_rightOffset;
            m_bottomOffset = p_bottomOffset;
            m_URL = p_URL;
            m_width = iconImage.Width;
            m_height = iconImage.Height;
            m_widthSpec = IconButton.GetSpecialSize(m_width);
            m_heightSpec = IconButton.GetSpecialSize(m_height);
            // p_top is offset plus image height without the frame, e.g. 10 + 90 = 100.
            p_top = m_bottomOffset + m_height;
            iconImage.Dispose();

            m_dockingDlg = new DockingDialog(m_renderingView.DialogFramework);
            if (p_needFrame)
                m_frameDlg = new DockingDialog(m_renderingView.DialogFramework);
            else
                m_frameThick = 0;

            // SetSize must run after both dialogs exist and m_frameThick is settled, since it
            // sizes the frame and positions both through OnSize.
            SetSize();
            if (p_needBackground)
                Colorize();

            m_dockingDlg.CanHaveContextMenu = false;
            m_dockingDlg.IsMinimized = false;
            m_dockingDlg.CaptionHeight = m_captionHeight;
            m_dockingDlg.SetCaptionEnabled(false);
            m_dockingDlg.SetCaptionText("");
            m_dockingDlg.NeglectMouseEvent = false; // false(to receive mouse coordinates).

            if (m_frameDlg != null)
            {
                m_frameDlg.IsMinimized = false;
                // The frame ignores mouse events, so input over the banner is handled by the
                // button dialog.
                m_frameDlg.NeglectMouseEvent = true;
                m_renderingView.AddDialog(m_frameDlg);
                m_frameDlg.DebugName = "BannerBarFrame";
            }

            m_renderingView.AddDialog(m_dockingDlg);
            m_dockingDlg.DebugName = "BannerBar";

            MyButton();
         }
        //--------------------------------------------
        // RemoveDialog().
        //--------------------------------------------
        public void RemoveDialog()
        {
            m_renderingView.RemoveDialog(m_dockingDlg);
            if (m_frameDlg != null)
                m_renderingView.RemoveDialog(m_frameDlg);
        }
        void MyButton()
        {
            // Texture slot 1 holds the banner image; the default button element points at the full
            // image rectangle with a white tint in the Normal and Focus states.
            m_dockingDlg.SetTexture(1, m_iconName);
            Element elem = m_dockingDlg.GetDefaultElement(ControlType.Button, 0);
            elem.SetTexture(1, new Rectangle(0, 0, m_width, m_height));

			elem.TextureColor.States[(int)ControlState.Focus] = new Microsoft.Xna.Framework.Color(255, 255, 255, 255);
			elem.TextureColor.States[(int)ControlState.Normal] = new Microsoft.Xna.Framework.Color(255, 255, 255, 255);

            elem.SetFont(0);
            m_dockingDlg.SetDefaultElement(ControlType.Button, 0, elem);

            // The icon button covers the whole dialog from (0,0) at the image size.
            m_myIcon = m_dockingDlg.AddIconButton(1, "", 0, 0, m_width, m_height);
            m_myIcon.IsVisible = true;
            m_myIcon.SetText("");
            m_myIcon.IsFreeForm = true;
            // SetIcon swaps in a StaticText element whose texture rectangle uses the
            // GetSpecialSize dimensions instead of the image size.
            SetIcon();

            m_myIcon.Click += new EventHandler(OnIconClick);
            m_myIcon.OnRender += new EventHandler(OnIconRender);
            m_myIcon.OnMouseMove += new MouseEventHandler(MyOnMouseMove);
            m_myIcon.OnMouseLeave += new EventHandler(MyOnMouseLeave);
            // Moves reported by the dialog itself reset the arrow cursor, while MyOnMouseMove sets
            // the hand only when the icon is the sender, so the cursor is a hand only over the
            // icon.
            m_dockingDlg.OnDlgMouseMove += new MouseEventHandler(MyOnMouseLeave);
        }
        //--------------------------------------------
        // MyOnMouseLeave()
        //--------------------------------------------
        void MyOnMouseLeave(object sender, EventArgs e)
        {
            Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);
            Controller.g_controller.MainControl.Cursor = System.Windows.Forms.Cursors.Arrow;
        }
        //--------------------------------------------
        // MyOnMouseMove()
        //--------------------------------------------
        void MyOnMouseMove(object sender, MouseEventArgs e)
        {
            // Both the controller cursor and the main control's cursor are set so they stay in
            // step.
            if (sender == m_myIcon)
            {
                Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Hand);
                Controller.g_controller.MainControl.Cursor = System.Windows.Forms.Cursors.Hand;
            }
        }
        //--------------------------------------------
        // Colorize().
        //--------------------------------------------
		void Colorize()
		{
			Microsoft.Xna.Framework.Color dialogColor0 = new Microsoft.Xna.Framework.Color(48, 138, 250, 255);
			Microsoft.Xna.Framework.Color dialogColor1 = new Microsoft.Xna.Framework.Color(54, 105, 192);
			Microsoft.Xna.Framework.Color dialogColor2 = new Microsoft.Xna.Framework.Color(54, 105, 192);
			Microsoft.Xna.Framework.Color dialogColor3 = new Microsoft.Xna.Framework.Color(10, 73, 179);
 
            // The frame gets the same four colours with the first and last swapped.
            m_dockingDlg.SetBackgroundColors(dialogColor0, dialogColor1,
                dialogColor2, dialogColor3);
            if (m_frameDlg != null)
                m_frameDlg.SetBackgroundColors(dialogColor3, dialogColor1,
                    dialogColor2, dialogColor0);
        }
        //--------------------------------------------
        // OnIconClick().
        //--------------------------------------------
        void OnIconClick(object sender, EventArgs e)
        {
            Controller.g_controller.LaunchBrowser(m_URL);
        }
        //--------------------------------------------
        // OnIconRender().
        //--------------------------------------------
        void OnIconRender(object sender, EventArgs e)
        {
            if (m_frameNumber < 2)
                return;

            if (m_lastFrameTime < 0)
            {
                m_lastFrameTime = FrameworkTimer.GetMyAbsoluteTime();
                return;
            }
            double now = FrameworkTimer.GetMyAbsoluteTime();
            // Example: with DeltaFrameTime 1.0 and the last switch at 5.0, a render at 5.4 does
            // nothing, while one at 6.1 advances the frame and 6.1 becomes the new reference time.
            if (now-m_lastFrameTime < m_deltaFrameTime)
                return;

            m_lastFrameTime = now;
            m_currentFrame++;
            // After the last frame the index wraps back to 0.
            if (m_currentFrame >= m_frameNumber)
                m_currentFrame = 0;

            // The frame name replaces the three characters after the last underscore with the
            // zero-padded index, e.g. a path ending in banner_000.jpg at frame 7 gives
            // banner_007.jpg; with no underscore, LastIndexOf gives -1, so the prefix is empty and
            // the first three characters are replaced.
            int prefixLength = m_iconName.LastIndexOf('_') + 1;
            int suffixStart = prefixLength + 3;
            int nameLength = m_iconName.Length;
            string prefix = m_iconName.Substring(0, prefixLength);
            string suffix = m_iconName.Substring(suffixStart, nameLength-suffixStart);
            string frameDigits = string.Format("{0:000}", m_currentFrame);
            m_dockingDlg.SetTexture(1, prefix + frameDigits + suffix);
        }
        //--------------------------------------------
        // IsCursorOnMe()
        //--------------------------------------------
        public bool IsCursorOnMe()
        {
            // Cursor.Position is in screen coordinates, so it is converted to main-control client
            // coordinates before being compared with the dialog; points on the edges count as
            // inside.
            Point curPos = Cursor.Position;
            curPos = Controller.g_controller.MainControl.PointToClient(curPos);

            if (curPos.X < m_dockingDlg.Location.X) return false;
            if (m_dockingDlg.Location.X + m_dockingDlg.Width < curPos.X) return false;
            if (curPos.Y < m_dockingDlg.Location.Y) return false;
            if (m_dockingDlg.Location.Y + m_dockingDlg.Height < curPos.Y) return false;

            return true;
        }
        //--------------------------------------------
        // SetIcon().
        //--------------------------------------------
        void SetIcon()
        {
            SetSize();

            Element elem = m_dockingDlg.GetDefaultElement(ControlType.StaticText, 0);
            elem.SetTexture(1, new Rectangle(0, 0, m_widthSpec, m_heightSpec));
            m_myIcon.SetElem(elem);
            m_myIcon.IsVisible = true;
        }
        //--------------------------------------------
        // SetSize().
        //--------------------------------------------
        public void SetSize()
        {
            // Example: a 240x90 image with a 3-pixel frame gives a 246x96 frame dialog, while the
            // button dialog keeps the image size.
            int frameHeight = m_height + 2 * m_frameThick;
            int frameWidth = m_width + 2 * m_frameThick;
            m_dockingDlg.SetSize(m_width, m_height);
            if (m_frameDlg != null)
                m_frameDlg.SetSize(frameWidth, frameHeight);
            OnSize(Controller.g_controller.GetWindowClientSize());
        }
        //--------------------------------------------
        // OnSize().
        //--------------------------------------------
        public void OnSize(Size p_size)
        {
            // Example: with an 800x600 client area, a 240x90 image, a frame of 3 and zero offsets,
            // the button goes to (557, 507) and the frame to (554, 504), leaving 3 pixels of frame
            // around the button; the null checks cover a constructor that returned early.
            int frameHeight = m_height + 2 * m_frameThick;
            int frameWidth = m_width + 2 * m_frameThick;
            if (m_dockingDlg != null)
                m_dockingDlg.SetLocation(
                    p_size.Width - m_width - m_frameThick - m_rightOffset,
                    p_size.Height - m_height - m_frameThick - m_bottomOffset);
            if (m_frameDlg != null)
                m_frameDlg.SetLocation(
                    p_size.Width - frameWidth - m_rightOffset,
                    p_size.Height - frameHeight - m_bottomOffset);
        }
    }
}
