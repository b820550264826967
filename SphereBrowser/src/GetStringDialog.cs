/*
 * Shows a modal prompt made of two dialogs: a content dialog and a frame dialog behind it. The
 * constructor creates both, minimized, and registers them once. Each prompt needs a fresh
 * Initialize call, which adds an optional edit box, a radio group and Cancel/OK buttons, then
 * sizes, centers and shows them. Either button passes its result to the callback, then hides both
 * dialogs and removes every control.
 */
using System;
using System.Collections.Generic;
using XnaUtils;
using Microsoft.Xna.Framework;


namespace SphereBrowser
{
    class GetStringDialog
    {
        /// <summary>
        /// Called with the edit text and the selected radio index, or with "" and -1 on Cancel.
        /// </summary>
        TwoParamsDelegate<string, int> m_func;

        /// <summary>
        /// Read only by Initialize and SetSizeAndLocation, so a change takes effect at the next
        /// Initialize.
        /// </summary>
        public int Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        Dialog m_getStringDlg = null;
        DockingDialog m_frameDlg = null;
        XnaUtils.EditBox m_editbox;
        int m_captionHeight = 18;
        int m_width = 300;
        int m_gap = 6;
        int m_frameThick = 6;

        int m_radioCount;
        int m_radioId = 0;
        /// <summary>
        /// Radio buttons get IDs starting at 4, clear of the edit box (1) and the buttons (2 and
        /// 3). OnRadioButtonChanged subtracts this offset to get back the list index.
        /// </summary>
        int m_offsetId = 4;


        XnaRM.RenderingView m_renderingView;

        public GetStringDialog(XnaRM.RenderingView p_renderingView)
        {
            m_getStringDlg = new XnaUtils.Dialog(p_renderingView.DialogFramework);
            m_frameDlg = new DockingDialog(p_renderingView.DialogFramework);

            Colorize();

            m_getStringDlg.CaptionHeight = m_captionHeight;
            m_getStringDlg.SetCaptionEnabled(true);
            m_getStringDlg.SetCaptionText("Caption");
            
            m_getStringDlg.IsMinimized = true;
            m_getStringDlg.IsModal = true;
            m_getStringDlg.Priority = true;

            m_frameDlg.NeglectMouseEvent = true;
            m_frameDlg.IsMinimized = true;
            m_frameDlg.Priority = false;
            m_frameDlg.IsModal = true;
            m_frameDlg.ScreenDepth = 7;

            p_renderingView.AddDialog(m_frameDlg);
            p_renderingView.AddDialog(m_getStringDlg);

            m_getStringDlg.DebugName = "GetStringDialog";
            m_frameDlg.DebugName = "GetStringFrame";

            m_renderingView = p_renderingView;
        }


        public void Initialize(string p_title, bool p_bEdit, List<string> p_radioTxt, int p_which, TwoParamsDelegate<string, int> p_func)
        {
            m_func = p_func;

            m_getStringDlg.SetCaptionText(p_title);
            m_getStringDlg.SetCaptionEnabled(true);

            // For example, 300 - 12 - 12 = 276 pixels are left for the controls.
            int width = m_width - 2 * m_frameThick - 2 * m_gap;
            int height = 30;
            int hStep = 24;
            if (p_bEdit)
            {
                m_editbox = m_getStringDlg.AddEditBox(1, "", m_gap, m_gap, width, height, true);
                m_editbox.Clear();
                Dialog.RequestFocus(m_editbox);
            }
            else
            {
                // The edit box is still created, hidden and with zero height, so OnOkClicked can
                // always read its Text.
                height = 0;
                m_editbox = m_getStringDlg.AddEditBox(1, "", m_gap, m_gap, width, height, true);
                m_editbox.Clear();
                m_editbox.IsVisible = false;
            }


            // The radio buttons start at 42 with the edit box and at 12 without it.
            int posy = height + 2 * m_gap;
            m_radioId = p_which;
            // The stored index is p_which even with no radio list, so OK reports p_which unless
            // the user changes the selection.
            m_radioCount = p_radioTxt == null ? 0 : p_radioTxt.Count;
            for (int i = 0 ; i < m_radioCount; i++)
            {

                RadioButton radioBtn = m_getStringDlg.AddRadioButton(
                      i + m_offsetId, 1,
                      p_radioTxt[i],
                      m_gap, posy,
                      width, hStep, false);
                radioBtn.Changed += OnRadioButtonChanged;
                posy += hStep;
                // If p_which is out of range, no button is checked, yet OK still reports p_which.
                if (i == m_radioId)
                    radioBtn.SetChecked(true, true);
            }
            
            if(m_radioCount > 0)
                posy += hStep / 2;
            // Common Buttons
            int btnWidth = 90;
            int btnHeight = 22;
            // The two buttons and the gap between them are centered: 6 + (276 - 180 - 6) / 2 = 51.
            int btnX = m_gap + (width - 2 * btnWidth - m_gap) / 2;
            XnaUtils.Button btn = m_getStringDlg.AddButton(2, "Cancel", btnX, posy, btnWidth, btnHeight);
            btn.Click += OnCancelClicked;
            btn = m_getStringDlg.AddButton(3, "OK", btnX + btnWidth + m_gap, posy, btnWidth, btnHeight);
            btn.Click += OnOkClicked;
            // posy now equals the inner height passed on for sizing.
            posy += btnHeight + m_gap;

            SetSizeAndLocation(posy);
            m_getStringDlg.IsMinimized = false;

            m_frameDlg.IsMinimized = false;
            // BuildFrame is called after the frame's size and location are set.
            m_frameDlg.BuildFrame();
        }


        private void OnRadioButtonChanged(object sender, EventArgs e)
        {
            RadioButton rad = sender as RadioButton;
            // Only group 1 updates the selection. The sender is assumed to be a RadioButton.
            if (rad.ButtonGroup == 1)
            {
                m_radioId = rad.ID - m_offsetId;
            }
        }

        private void OnButtonClicked(string p_text, int p_which)
        {
            // The callback runs before the dialogs are hidden and emptied. RemoveAllControls means
            // the next Initialize rebuilds everything.
            if (m_func != null) m_func(p_text, p_which);
            m_getStringDlg.IsMinimized = true;
            m_frameDlg.IsMinimized = true;
            m_getStringDlg.SetCaptionText("");
            m_getStringDlg.SetCaptionEnabled(false);
            m_getStringDlg.RemoveAllControls();
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            OnButtonClicked("", -1);
        }
        private void OnOkClicked(object sender, EventArgs e)
        {
            OnButtonClicked(m_editbox.Text, m_radioId);
        }

        private void Colorize()
        {
            m_getStringDlg.SetBackgroundColors(new Color(128, 128, 128, 232));
        }



        private void SetSizeAndLocation(int p_innerHeight)
        {
            if (m_getStringDlg == null || m_frameDlg == null)
                return;

            // The content dialog is inset by the frame thickness on each side: 288 wide, against
            // the frame's 300. The frame is 12 pixels taller.
            m_getStringDlg.SetSize(m_width - 2 * m_frameThick, p_innerHeight + m_captionHeight);
            m_frameDlg.SetSize(m_width, p_innerHeight + m_captionHeight + 2 * m_frameThick);

            System.Drawing.Rectangle wnd = Main.Controller.g_controller.GetWindowRectangle();
            // Centers the frame in the window; for example, a 1024-wide window at left 0 gives x =
            // 362, and the content dialog sits at x + 6.
            int x = wnd.Left + (wnd.Width - m_frameDlg.Width) / 2;
            int y = wnd.Top + (wnd.Height - m_frameDlg.Height) / 2;
            m_getStringDlg.SetLocation(x + m_frameThick, y + m_frameThick);
            m_frameDlg.SetLocation(x, y);
        }

    }
}
