/*
 * Runs the browser's address bar: a path edit box, a folder-up button and a search edit box in a
 * small dialog, plus an optional set of four tuning sliders. The path text is checked against the
 * file system as it is typed. It turns red when it is not an existing directory and blue while
 * typing a valid one, and is drawn black once it is applied with Enter or set from outside. Each
 * change of the search text is forwarded with the current path to the browser. ShowSliders builds
 * the slider controls on first call and afterwards only toggles their visibility, and slider moves
 * update a value label and call the matching browser method.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using System.IO;

namespace SphereBrowser
{
    class URLEditor
    {
        Dialog m_pathDialog = null;
        EditBox m_editbox = null;
        EditBox m_SearchEditbox = null;
        Button m_upButton = null;
        SphereBrowser m_sphereBrowser = null;
        /// <summary>
        /// Write-only switch for the search box: enabling sets a border of 5 and restores the
        /// search text, and disabling sets a border of 8 and empties the box.
        /// </summary>
        public bool SearchEditboxEnable
        {
            set
            {
                m_SearchEditbox.IsEnabled = value;
                if (m_SearchEditbox.IsEnabled)
                {
                    m_SearchEditbox.SetBorderWidth(5);
                    InitSearchText();
                }
                else
                {
                    m_SearchEditbox.SetBorderWidth(8);     // a location error ? The editboxwith is not as long as m_SearchEditbox.Width
                    m_SearchEditbox.Text = "";
                }
            }
        }
        /// <summary>
        /// Path text colors: red for a path that is not an existing directory, blue for a valid
        /// path still being typed, black for a path that has been applied.
        /// </summary>
        Color m_textColorBad = new Color(255, 0, 0);
        Color m_textColorGood = new Color(0, 0, 255);
        Color m_textColorMatch = new Color(0, 0, 0);
        // Sliders
        private Slider m_magnificationPower = null;
        private Slider m_sizeSlider = null;
        private Slider m_orbitOffsetFolderSlider = null;
        private Slider m_orbitOffsetFileSlider = null;
        private StaticText m_magnificationPowerTextValue = null;
        private StaticText m_magnificationPowerTextTitle = null;
        private StaticText m_sizeSliderTextValue = null;
        private StaticText m_sizeSliderTextTitle = null;
        private StaticText m_orbitFolderSliderTextValue = null;
        private StaticText m_orbitFolderSliderTextTitle = null;
        private StaticText m_orbitFileSliderTextValue = null;
        private StaticText m_orbitFileSliderTextTitle = null;
        /// <summary>
        /// Control ids within the dialog; the eight static texts use Static_Text + 0 to + 7, that
        /// is ids 8 to 15, which lie above every other value here.
        /// </summary>
        private enum MyControls : int
        {
            Control_None = 0,
            Editbox_Path,
            Button_Up,
            Editbox_Search,
            Slider_FolderOffset,
            Slider_FileOffset,
            Slider_Power,
            Slider_Size,
            Static_Text,
        }

        /**************************************************************/
        // URLEditor Constructor
        /**************************************************************/
        public URLEditor(SphereBrowser p_browser, XnaRM.RenderingView p_renderingView, int p_x, int p_y)
        {
            // widthEditor is the path box width, sizeEditor the up-button size, and yMarge the
            // horizontal gap between controls.
            int widthEditor = 500;
            int sizeEditor = 32;
            int heightEditor = 30;
            int yMarge = 6;

            m_sphereBrowser = p_browser;
            DialogFrameWork dialogFramework = p_renderingView.DialogFramework;
            m_pathDialog = new Dialog(dialogFramework);
            // The dialog is 500 + 32 + 6 = 538 pixels wide and 32 pixels high.
            m_pathDialog.SetSize(widthEditor + sizeEditor + yMarge, sizeEditor);
            m_pathDialog.SetLocation(p_x, p_y);
            m_pathDialog.IsMinimized = false;
            m_pathDialog.DebugName = "URLEditor";
            p_renderingView.AddDialog(m_pathDialog);

            // The path box starts with the text "My Computer"; the path box and the search box
            // share the same four handlers, which tell the boxes apart by sender.
            m_editbox = m_pathDialog.AddEditBox((int)MyControls.Editbox_Path,"My Computer", 0, 0, widthEditor, heightEditor, false);
            m_editbox.Changed += new EventHandler(OnEditChanged);
            m_editbox.Enter += new EventHandler(OnEnterHit);
            m_editbox.MouseMove += new EventHandler(OnEditMouseMove);
            m_editbox.MouseLeave += new EventHandler(OnEditMouseLeave);
            m_editbox.SetTextColor(m_textColorMatch);

            sizeEditor = 32;
            // The icon is prepared at 32 pixels, while the button itself is 26 by 26 and sits 3
            // pixels from the top, at x = 500 + 6 = 506.
            m_pathDialog.PrepareIcon("folderup.png", sizeEditor, sizeEditor, 3);
            sizeEditor = 26;
            m_upButton = m_pathDialog.AddButton((int)MyControls.Button_Up, "", widthEditor + yMarge, 3, sizeEditor, sizeEditor);
            m_upButton.Click += new EventHandler(OnButtonClicked);
            // The search box starts at 500 + 6 + 26 + 6 = 538 and is 200 pixels wide.
            m_SearchEditbox = m_pathDialog.AddEditBox((int)MyControls.Editbox_Search, "", widthEditor + yMarge + sizeEditor + yMarge, 0, 200, heightEditor, false);
            m_SearchEditbox.Changed += new EventHandler(OnEditChanged);
            m_SearchEditbox.Enter += new EventHandler(OnEnterHit);
            m_SearchEditbox.MouseMove += new EventHandler(OnEditMouseMove);
            m_SearchEditbox.MouseLeave += new EventHandler(OnEditMouseLeave);
            m_SearchEditbox.SetTextColor(m_textColorMatch);
            m_SearchEditbox.IsSearchType = true;
            // Runs after IsSearchType is set, so the search text set here belongs to a box already
            // marked as a search box.
            InitSearchText();
        }
        public void InitSearchText()
        {
            try
            {
                // Fills the box with its SearchText value; the flag passed as false is the same
                // one used for the initial edit box texts.
                m_SearchEditbox.SetText(m_SearchEditbox.SearchText, false);
            }
            catch
            { };  // Exception for something about Rectangle
        }
        /// <summary>
        /// The path box is only recolored while typing and is not applied; the search box forwards
        /// both strings to the browser on every change.
        /// </summary>
        private void OnEditChanged(object sender, EventArgs e)
        {
            if (m_editbox == sender as EditBox)
            {
                m_editbox.SetTextColor(IsGoodPath() ? m_textColorGood : m_textColorBad);
            }
            if(m_SearchEditbox == sender as EditBox)
            {
                m_sphereBrowser.SetUrlAndSearchStrings(m_editbox.Text, m_SearchEditbox.Text, null);
            }
        }

        /// <summary>
        /// Enter on the path box applies it: a valid directory turns the text black and changes
        /// folder, while an invalid one turns it red and nothing else happens.
        /// </summary>
        private void OnEnterHit(object sender, EventArgs e)
        {
            if (m_editbox == sender as EditBox)
            {
                bool isGoodPath = IsGoodPath();
                m_editbox.SetTextColor(isGoodPath ? m_textColorMatch : m_textColorBad);
                if (isGoodPath)
                    m_sphereBrowser.ChangeFolder(m_editbox.Text, true);
            }
            if (m_SearchEditbox == sender as EditBox)
            {
            }
        }
        /// <summary>
        /// Shows the text cursor over either edit box, but only while the browser has a rendering
        /// view.
        /// </summary>
        private void OnEditMouseMove(object sender, EventArgs e)
        {
            if (m_editbox == sender as EditBox && m_sphereBrowser.RenderingView != null)
            {
                Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.IBeam);
            }
            if (m_SearchEditbox == sender as EditBox && m_sphereBrowser.RenderingView != null)
            {
                Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.IBeam);
            }
        }
        /// <summary>
        /// Puts the arrow cursor back when the mouse leaves either box, under the same rendering
        /// view condition.
        /// </summary>
        private void OnEditMouseLeave(object sender, EventArgs e)
        {
            if (m_editbox == sender as EditBox && m_sphereBrowser.RenderingView != null)
            {
                Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);
            }
            if (m_SearchEditbox == sender as EditBox && m_sphereBrowser.RenderingView != null)
            {
                Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);
            }
        }
        private void OnButtonClicked(object sender, EventArgs e)
        {
            m_sphereBrowser.FolderUp();
        }
        /// <summary>
        /// Valid means an existing directory. A path naming a file gives false, and any exception
        /// from DirectoryInfo, such as for an empty or malformed path, is caught and also gives
        /// false.
        /// </summary>
        private bool IsGoodPath()
        {
            try
            {
                string path = m_editbox.Text;
                DirectoryInfo di = new DirectoryInfo(path);
                return di.Exists;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Used when the browser itself changes folder; a valid path is drawn in the black applied
        /// color, not the blue typing color.
        /// </summary>
        public void SetCurrentPath(string p_path)
        {
            m_editbox.Text = p_path;
            m_editbox.SetTextColor(IsGoodPath() ? m_textColorMatch : m_textColorBad);
        }
        /// <summary>
        /// The first call creates every slider and label; each control is created only while its
        /// field is null, so later calls just set visibility. All four sliders range from 0 to 100
        /// and start at 50, which matches the "50" in their value labels.
        /// </summary>
        internal void ShowSliders(bool p_bShowSliders)
        {
            if (m_orbitOffsetFolderSlider == null)
            {
                // Slider rows are 40 pixels apart at y = 300, 340, 380 and 420, each at x = 300
                // and 200 pixels wide.
                m_orbitOffsetFolderSlider = m_pathDialog.AddSlider((int)MyControls.Slider_FolderOffset, 300, 300, 200, 25);
                m_orbitOffsetFolderSlider.SetRange(0, 100);
                m_orbitOffsetFolderSlider.Value = 50;
                m_orbitOffsetFolderSlider.ValueChanged += new System.EventHandler(this.SliderValueChanged);
            }
            if (m_orbitOffsetFileSlider == null)
            {
                m_orbitOffsetFileSlider = m_pathDialog.AddSlider((int)MyControls.Slider_FileOffset, 300, 340, 200, 25);
                m_orbitOffsetFileSlider.SetRange(0, 100);
                m_orbitOffsetFileSlider.Value = 50;
                m_orbitOffsetFileSlider.ValueChanged += new System.EventHandler(this.SliderValueChanged);
            }
            if (m_magnificationPower == null)
            {
                m_magnificationPower = m_pathDialog.AddSlider((int)MyControls.Slider_Power, 300, 380, 200, 25);
                m_magnificationPower.SetRange(0, 100);
                m_magnificationPower.Value = 50;
                m_magnificationPower.ValueChanged += new System.EventHandler(this.SliderValueChanged);
            }
            if (m_sizeSlider == null)
            {
                m_sizeSlider = m_pathDialog.AddSlider((int)MyControls.Slider_Size, 300, 420, 200, 25);
                m_sizeSlider.SetRange(0, 100);
                m_sizeSlider.Value = 50;
                m_sizeSlider.ValueChanged += new System.EventHandler(this.SliderValueChanged);
            }

            // changing the stringformat
            Element dialogElement = m_pathDialog.GetDefaultElement(ControlType.StaticText, 0);
            // The default static text format is switched before each group is added, so titles and
            // values get different alignments; after this method the default stays Centered.
            dialogElement.stringFormat = DrawStringFormat.LeftJustified;
            m_pathDialog.SetDefaultElement(ControlType.StaticText, 0, dialogElement);
            if (m_orbitFolderSliderTextTitle == null)
            {
                // Titles end at x = 288, 12 pixels left of the sliders: 180 + 108 for most rows,
                // and 160 + 128 for the longer magnification title.
                m_orbitFolderSliderTextTitle = m_pathDialog.AddStatic((int)MyControls.Static_Text, "Folder Offset:", 180, 300, 108, 25);
            }
            if (m_orbitFileSliderTextTitle == null)
            {
                m_orbitFileSliderTextTitle = m_pathDialog.AddStatic((int)MyControls.Static_Text + 1, "File Offset:", 180, 340, 108, 25);
            }
            if (m_magnificationPowerTextTitle == null)
            {
                m_magnificationPowerTextTitle = m_pathDialog.AddStatic((int)MyControls.Static_Text + 2, "Magnification Power:", 160, 380, 128, 25);
            }
            if (m_sizeSliderTextTitle == null)
            {
                m_sizeSliderTextTitle = m_pathDialog.AddStatic((int)MyControls.Static_Text + 3, "Entity Size:", 180, 420, 108, 25);
            }

            // changing the stringformat
            dialogElement = m_pathDialog.GetDefaultElement(ControlType.StaticText, 0);
            dialogElement.stringFormat = DrawStringFormat.Centered;
            m_pathDialog.SetDefaultElement(ControlType.StaticText, 0, dialogElement);
            if (m_orbitFolderSliderTextValue == null)
            {
                // Value labels lie 15 pixels above their slider and span its full 200-pixel width,
                // so the centered number sits over the slider's middle.
                m_orbitFolderSliderTextValue = m_pathDialog.AddStatic((int)MyControls.Static_Text + 4, "50", 300, 285, 200, 25);
            }
            if (m_orbitFileSliderTextValue == null)
            {
                m_orbitFileSliderTextValue = m_pathDialog.AddStatic((int)MyControls.Static_Text + 5, "50", 300, 325, 200, 25);
            }
            if (m_magnificationPowerTextValue == null)
            {
                m_magnificationPowerTextValue = m_pathDialog.AddStatic((int)MyControls.Static_Text + 6, "50", 300, 365, 200, 25);
            }
            if (m_sizeSliderTextValue == null)
            {
                m_sizeSliderTextValue = m_pathDialog.AddStatic((int)MyControls.Static_Text + 7, "50", 300, 405, 200, 25);
            }

            // Visibility is set for all twelve controls on every call, whether they were just
            // created or already existed.
            m_magnificationPower.IsVisible = p_bShowSliders;
            m_sizeSlider.IsVisible = p_bShowSliders;
            m_orbitOffsetFolderSlider.IsVisible = p_bShowSliders;
            m_orbitOffsetFileSlider.IsVisible = p_bShowSliders;
            m_magnificationPowerTextValue.IsVisible = p_bShowSliders;
            m_magnificationPowerTextTitle.IsVisible = p_bShowSliders;
            m_sizeSliderTextValue.IsVisible = p_bShowSliders;
            m_sizeSliderTextTitle.IsVisible = p_bShowSliders;
            m_orbitFolderSliderTextValue.IsVisible = p_bShowSliders;
            m_orbitFolderSliderTextTitle.IsVisible = p_bShowSliders;
            m_orbitFileSliderTextValue.IsVisible = p_bShowSliders;
            m_orbitFileSliderTextTitle.IsVisible = p_bShowSliders;

        }

        /// <summary>
        /// Shared handler for the four sliders. It picks the slider by reference, shows the new
        /// value in its label and passes the value to the matching browser method.
        /// </summary>
        private void SliderValueChanged(object sender, System.EventArgs e)
        {
            int value = 0;

            // A sender that is not a Slider leaves the value at 0.
            if (sender is Slider)
                value = ((Slider)sender).Value;

            if (sender == m_magnificationPower)
            {
                m_magnificationPowerTextValue.SetText(value.ToString());
                m_sphereBrowser.MagnificationPowerChanged(value);
            }
            else if (sender == m_sizeSlider)
            {
                m_sizeSliderTextValue.SetText(value.ToString());
                m_sphereBrowser.EntitySizeChanged(value);
            }
            else if (sender == m_orbitOffsetFolderSlider)
            {
                m_orbitFolderSliderTextValue.SetText(value.ToString());
                m_sphereBrowser.OrbitFolderOffsetChanged(value);
            }
            else if (sender == m_orbitOffsetFileSlider)
            {
                m_orbitFileSliderTextValue.SetText(value.ToString());
                m_sphereBrowser.OrbitFileOffsetChanged(value);
            }
        }
    }
}
