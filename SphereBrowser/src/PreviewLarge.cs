/*
 * Shows the selected file's thumbnail in a panel docked near the upper right corner of the
 * rendering view. The panel is two docking dialogs: an outer frame, and an inner preview dialog
 * inset by the frame thickness. The constructor sizes and places both dialogs from the window
 * client size and creates a hidden icon button. SetIcon asks the entity's preview manager for the
 * 512 thumbnail path and shows or hides that icon. OnSize and ChangeSize both update the shared
 * width, height and client size fields, then resize and relocate the two dialogs together.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using System.IO;
using XnaUtils;
using System.Drawing;

namespace SphereBrowser
{
    class PreviewLarge : IPreviewDlg
    {
        /// <summary>
        /// Outer size of the panel with the caption included; with the default fields and no
        /// caption this is 396 by 524.
        /// </summary>
        public override System.Drawing.Size DialogSize
        {
            get
            {
                Size s = new Size(m_width, m_height + m_captionHeight);
                return s;
            }
        }
        /// <summary>
        /// Width carries the right gap and height carries the upper gap.
        /// </summary>
        public override Size DialogGaps
        {
            get
            {
                Size s = new Size(m_rightGap, m_upperGap);
                return s;
            }
        }
        DockingDialog m_previewLargeDlg = null;
        DockingDialog m_frameDlg = null;

        Size m_winSize;
        int m_captionHeight = 0;
        static int m_frameThick = 6;
        static int m_placeWidth = 406;
        static int m_upperGap = 10;
        static int m_rightGap = 10;
        /// <summary>
        /// 406 minus two 6-pixel frame edges minus the 10-pixel gap gives 384.
        /// </summary>
        static int m_iconWidth = m_placeWidth - 2 * m_frameThick - m_rightGap;
        /// <summary>
        /// Keeps a 256:341 ratio, rounded to nearest: 384 * 341 / 256 = 511.5, and adding 0.5 then
        /// truncating gives 512.
        /// </summary>
        static int m_iconHeight = (int)(m_iconWidth * 341.0 / 256.0 + 0.5);

        int m_iconCurrentHeight = m_iconHeight;

        IconButton m_myIcon;
        int m_width = m_placeWidth - m_rightGap;
        int m_height = m_iconHeight + 2 * m_frameThick;
        /// <summary>
        /// Entity whose thumbnail is currently shown, or null when none is; SetIcon compares
        /// against it to avoid reloading the same entity.
        /// </summary>
        FileEntity m_lastEntity = null;

        PreviewDialogsManager m_previewDialogsManager;

        public PreviewLarge(XnaRM.RenderingView p_renderingView, PreviewDialogsManager p_previewDialogsManager)
        {
            m_previewDialogsManager = p_previewDialogsManager;
            m_previewLargeDlg = new DockingDialog(p_renderingView.DialogFramework);
            m_frameDlg = new DockingDialog(p_renderingView.DialogFramework);

            // The client size must be known before CalculateLocation, which anchors the panel to
            // the right edge.
            m_winSize = Main.Controller.g_controller.GetWindowClientSize();

            CalculateLocation();
            SetSize();
            Colorize();

            m_previewLargeDlg.CaptionHeight = m_captionHeight;
            m_previewLargeDlg.SetCaptionEnabled(false);

            m_previewLargeDlg.NeglectMouseEvent = false;
            m_previewLargeDlg.SwallowMouseEvent = true;
            m_previewLargeDlg.CanHaveContextMenu = false;

            m_frameDlg.SwallowMouseEvent = true;


            m_frameDlg.ScreenDepth = 5;
            m_previewLargeDlg.ScreenDepth = 4;

            p_renderingView.AddDialog(m_frameDlg);
            p_renderingView.AddDialog(m_previewLargeDlg);

            m_previewLargeDlg.DebugName = "PreviewLarge";
            m_frameDlg.DebugName = "PreviewLargeFrame";

            m_previewLargeDlg.IsMinimized = false;
            m_frameDlg.IsMinimized = false;

            // The icon must exist before SetIconPath or ChangeSize run, since both use m_myIcon.
            CreateIcon();
            m_frameDlg.BuildFrame();
        }
        public override void EscPressed()
        {
        }
        public override void WriteDirEntityInfo(DirEntity p_dirEntity)
        {

        }
        void CreateIcon()
        {
            m_previewLargeDlg.SetTexture(1, "Thumb_default.dds");
            Element e = m_previewLargeDlg.GetDefaultElement(ControlType.IconButton, 0);
            e.SetTexture(1, System.Drawing.Rectangle.FromLTRB(0, 0, 256, 256));
            e.TextureColor.States[0] = new Microsoft.Xna.Framework.Color(255, 255, 255, 255);

            // The 128 by 128 size is provisional; SetIconPath and ChangeSize resize the icon
            // before it is shown.
            m_myIcon = m_previewLargeDlg.AddIconButton(1, "", 0, 0, 128, 128);
            m_myIcon.IsVisible = false;
        }
        public override void SetIcon(FileEntity p_fileEntity)
        {
            if (p_fileEntity == null)
            {
                // Clearing happens only when something is shown, so consecutive null calls do not
                // reset the layout again.
                if (m_lastEntity != null)
                {
                    SetIconPath("");
                    m_lastEntity = null;
                }
                return;
            }

            if (m_lastEntity == p_fileEntity) return;

            string path = p_fileEntity.EntityManager.PreviewManager.GenerateThumbPath(p_fileEntity.URL, 512, p_fileEntity.IsReferenceEntity);
            bool success = SetIconPath(path);

            // A failed load leaves m_lastEntity null, so the same entity is tried again on the
            // next call.
            m_lastEntity = success ? p_fileEntity : null;
            return;
        }
        bool SetIconPath(string p_path)
        {
            // Null, empty, missing or 260-plus-character paths fail, as do paths whose directory
            // exceeds 247 characters; every failure takes the hidden-icon branch.
            bool retVal = (p_path != null) && (p_path.Length > 0) && (p_path.Length < 260) && File.Exists(p_path);
            if (retVal)
            {
                if (Path.GetDirectoryName(p_path).Length > 247)
                    retVal = false;
            }

            if (retVal)
            {
                // The image is opened only to read its dimensions and is disposed before the icon
                // is resized.
                System.Drawing.Image img = System.Drawing.Image.FromFile(p_path);

                m_previewLargeDlg.SetTexture(1, p_path);
                Element e = m_previewLargeDlg.GetDefaultElement(ControlType.IconButton, 0);
                e.SetTexture(1, System.Drawing.Rectangle.FromLTRB(0, 0, IconButton.GetSpecialSize(img.Width), IconButton.GetSpecialSize(img.Height)));

                m_myIcon.SetElem(e);
                // Scales the height to the 384-pixel icon width with integer math, capped at 512;
                // a 1024 by 512 image gives 512 * 384 / 1024 = 192.
                m_iconCurrentHeight = System.Math.Min(img.Height * PreviewLarge.m_iconWidth / img.Width, PreviewLarge.m_iconHeight);
                img.Dispose();
                m_myIcon.SetSize(PreviewLarge.m_iconWidth, m_iconCurrentHeight);
                m_myIcon.IsVisible = true;
            }
            else
            {
                m_iconCurrentHeight = PreviewLarge.m_iconHeight;
                m_myIcon.IsVisible = false;

                //Change layout to its default one
                m_previewDialogsManager.ChangeDialog(false);
            }
            return retVal;
        }
        void Colorize()
        {
        }
        public void SetSize()
        {
            if (m_previewLargeDlg == null || m_frameDlg == null) return;
            m_previewLargeDlg.SetSize(m_width - 2 * m_frameThick, m_height + m_captionHeight - 2 * m_frameThick);
            m_frameDlg.SetSize(m_width, m_height + m_captionHeight);
        }
        public void CalculateLocation()
        {
            if (m_previewLargeDlg == null || m_frameDlg == null) return;
            // The preview sits one frame thickness inside the frame; with a 1280-wide client the
            // frame starts at x = 1280 - 10 - 396 = 874 and the preview at 880, both offset down
            // from y 10 to 16 for the preview.
            m_previewLargeDlg.SetLocation(m_winSize.Width - m_rightGap - m_width + m_frameThick, m_upperGap + m_frameThick);
            m_frameDlg.SetLocation(m_winSize.Width - m_rightGap - m_width, m_upperGap);
        }
        /// <summary>
        /// Stores the new client size first, because CalculateLocation reads m_winSize.
        /// </summary>
        public override void  OnSize(System.Drawing.Size p_size)
        {
            m_winSize = p_size;
            SetSize();
            CalculateLocation();
        }
        /// <summary>
        /// p_previewWidth ends up as the icon width, since the frame edges and gap added to width
        /// are subtracted again for newWidth.
        /// </summary>
        public void ChangeSize(int p_previewWidth)
        {
            //Dimensions of parent dynamic dialog
            const int HEIGHT = 418;
            int width = p_previewWidth + 2 * m_frameThick + m_rightGap;

            //The dialog is always kept in the aspect ratio of the texture
            //to maximize icon size
            int newWidth = width - 2*m_frameThick - m_rightGap;
            int newHeight = (int)(newWidth * 341.0 / 256.0 + 0.5);
            
            m_width = width - m_rightGap;
            m_height = newHeight + 2 * m_frameThick;
            // Height never drops below 418; for p_previewWidth 256 the icon is 256 by 341 but the
            // frame height becomes 418 instead of 353.
            if (m_height < HEIGHT) m_height = HEIGHT;

            // Reuses the stored client size to resize both dialogs and re-anchor them at the new
            // dimensions.
            this.OnSize(m_winSize);

            m_myIcon.SetSize(newWidth, newHeight);
            m_frameDlg.BuildFrame();
        }
        public bool IsCursorOnMe()
        {
            // Cursor.Position is in screen coordinates, so it is converted to the main control's
            // client space before comparing with the dialog location.
            System.Drawing.Point p = Cursor.Position;
            p = Main.Controller.g_controller.MainControl.PointToClient(p);

            // Bounds are inclusive: a point exactly on the right or bottom edge counts as inside.
            if (p.X < m_previewLargeDlg.Location.X ||
                 m_previewLargeDlg.Location.X + m_previewLargeDlg.Width < p.X) return false;
            if (p.Y < m_previewLargeDlg.Location.Y ||
                 m_previewLargeDlg.Location.Y + m_previewLargeDlg.Height < p.Y) return false;

            return true;
        }
        public void SetVisible(bool p_visible)
        {
            // Frame and preview are toggled together, which lets IsVisible read just the preview
            // dialog.
            m_previewLargeDlg.IsMinimized = !p_visible;
            m_frameDlg.IsMinimized = !p_visible;
        }
        public bool IsVisible()
        {
            return !m_previewLargeDlg.IsMinimized;
        }
    }
}
