/*
 * Builds the dialog in layout order. Init resets both columns to the top margin, and AddControls
 * and any widget Add* calls then stack controls down their column. Definiteness adds OK, sizes the
 * dialog and centers it, so it must come last. Every control with an id is stored in a dictionary,
 * where the setters look it up and silently skip unknown ids. All user-change events lead to one
 * Execute that casts the id to a UserCommand. The host's controls therefore use command values as
 * ids, while widget ids from 101 up fall through to the widgets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using XnaRM;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = System.Drawing.Rectangle;

namespace Main
{
    /// <summary>
    /// The in-scene preferences dialog. The host's settings fill the left column and the widgets'
    /// the right one: the first argument of the Add* methods picks the widget column, and each
    /// Add* goes below the previous one of its column. A control the user changes runs
    /// CommandManager.Execute with its id (and 1/0 for checked, or the edit text); a control set
    /// from code runs nothing.
    /// </summary>
    public class PrefsDlg
    {
        public enum ControlIds
        {
            OK_BUTTON = 5, // CommandManager.UserCommand.Command_ClosePrefsDlg: closes the dialog
            /// <summary>
            /// These ids lie outside UserCommand, so CommandManager forwards them to the widgets.
            /// </summary>
            DELICIOUS_LOGIN = 101,
            DELICIOUS_PASSWORD = 102,
            DELICIOUS_DELTMP = 103,
            TAILLOGICRET1 = 104,
            TAILLOGICRET2 = 105,
            DIST_SLIDER = 107,
            SOUNDEFFECTS = 108,
            HOTKEYS = 109
        }

        /// <summary>
        /// Every step is larger than its control's height, which leaves a gap: a 22-pixel text on a
        /// 30-pixel step leaves 8 pixels.
        /// </summary>
        const int m_columnWidth = 260;
        const int m_margin = 12;
        const int m_textHeight = 22;
        const int m_textStep = 30;
        const int m_checkHeight = 18;
        const int m_checkStep = 22;
        const int m_buttonHeight = 22;
        const int m_buttonStep = 26;
        const int m_captionHeight = 18;

        RenderingView m_renderingView;
        Dialog m_prefsDlg;
        /// <summary>
        /// Keyed by command id. A later control with the same id replaces the earlier entry.
        /// </summary>
        Dictionary<uint, XnaUtils.Control> m_controls = new Dictionary<uint, XnaUtils.Control>();
        /// <summary>
        /// The next free y in each column: index 0 for the host, 1 for the widgets.
        /// </summary>
        int[] m_nextY = new int[2];
        uint m_nextRadioGroup = 1;
        /// <summary>
        /// Static texts and frames take ids from 1000 up, apart from the command and widget ids.
        /// </summary>
        int m_nextStaticId = 1000;
        /// <summary>
        /// The last client size. Definiteness uses it to center the dialog.
        /// </summary>
        Size m_size;

        public PrefsDlg(RenderingView p_renderingView)
        {
            m_renderingView = p_renderingView;
            m_prefsDlg = new Dialog(p_renderingView.DialogFramework);
            m_prefsDlg.SetBackgroundColors(new Color(48, 48, 56, 235));
            m_prefsDlg.CaptionHeight = m_captionHeight;
            m_prefsDlg.SetCaptionEnabled(true);
            m_prefsDlg.SetCaptionText("Preferences");
            // The dialog stays hidden until ShowDialog(true).
            m_prefsDlg.IsMinimized = true;
            m_prefsDlg.Priority = true;
            m_prefsDlg.ScreenDepth = (int)DialogScreenDepths.DSD_PREFERENCES;
            p_renderingView.AddDialog(m_prefsDlg);
            m_prefsDlg.DebugName = "PreferencesDlg";
        }

        // p_width, p_height: the window's client size
        public void Init(int p_width, int p_height)
        {
            m_size = new Size(p_width, p_height);
            // Init must run before any Add*, because every placement reads these values.
            m_nextY[0] = m_margin;
            m_nextY[1] = m_margin;
        }

        public void AddControls(bool p_runFromBrowser)
        {
            // A title at -60 starts at x 70 in the column and ends at its right edge, 190 pixels
            // wide.
            AddTitle(false, "Preferences", -60);
            AddGap(false, 17);
            // the browser's window is not ours to keep on top
            if (!p_runFromBrowser)
                AddCheckBox(false, "Always on top (F4)", (uint)CommandManager.UserCommand.Command_AlwaysOnTop, 0);
            AddCheckBox(false, "Background music (Ctrl+M)", (uint)CommandManager.UserCommand.Command_Music, 0);
            AddCheckBox(false, "Check for updates automatically", (uint)CommandManager.UserCommand.Command_AutoUpdate, 0);
            AddGap(false, 12);
            AddText(false, "Graphics quality", 0);
            uint group = GetNextRadioGroup();
            // All four buttons share one group. Each is indented 15 pixels and is 245 wide.
            AddRadioButton(false, "Low", (uint)CommandManager.UserCommand.Command_LowGraphicsQuality, group, 15);
            AddRadioButton(false, "Medium", (uint)CommandManager.UserCommand.Command_MediumGraphicsQuality, group, 15);
            AddRadioButton(false, "High", (uint)CommandManager.UserCommand.Command_HighGraphicsQuality, group, 15);
            AddRadioButton(false, "Detect automatically", (uint)CommandManager.UserCommand.Command_AutoGraphicsQuality, group, 15);
            // A saved value other than these three leaves no radio button checked.
            switch (Main.Properties.Settings.Default.GraphicsQuality)
            {
                case "Low": SetCheckedRadioButton((uint)CommandManager.UserCommand.Command_LowGraphicsQuality, true); break;
                case "Medium": SetCheckedRadioButton((uint)CommandManager.UserCommand.Command_MediumGraphicsQuality, true); break;
                case "High": SetCheckedRadioButton((uint)CommandManager.UserCommand.Command_HighGraphicsQuality, true); break;
            }
            AddGap(false, 12);
            // Indenting 30 pixels on both sides makes the button 200 wide.
            AddButton(false, "Check for updates now", (uint)CommandManager.UserCommand.Command_Update, 30);
            AddButton(false, "About", (uint)CommandManager.UserCommand.Command_About, 30);
        }

        /// <summary>
        /// Called after every control is added: sizes the dialog round its columns and puts the OK
        /// button under them.
        /// </summary>
        public void Definiteness()
        {
            // The widget column counts as used once anything has moved its y past the margin.
            bool twoColumns = m_nextY[1] > m_margin;
            // One column gives 260 + 24 = 284 pixels and two give 520 + 36 = 556.
            int width = (twoColumns ? 2 : 1) * m_columnWidth + (twoColumns ? 3 : 2) * m_margin;
            // OK goes one margin below the taller column. For a column ending at 300, OK is at 312
            // and the dialog is 312 + 22 + 12 + 18 = 364 high.
            int y = Math.Max(m_nextY[0], m_nextY[1]) + m_margin;
            int buttonWidth = 90;

            // OK is centered. In a 284-pixel dialog it is at (284 - 90) / 2 = 97.
            Button ok = m_prefsDlg.AddButton((int)ControlIds.OK_BUTTON, "OK", (width - buttonWidth) / 2, y, buttonWidth, m_buttonHeight);
            ok.Click += new EventHandler(OnButtonClick);
            m_controls[(uint)ControlIds.OK_BUTTON] = ok;

            m_prefsDlg.SetSize(width, y + m_buttonHeight + m_margin + m_captionHeight);
            // Centering needs the size just set, so it must follow SetSize.
            ChangeSize(m_size.Width, m_size.Height);
        }

        public void ShowDialog(bool p_show)
        {
            m_prefsDlg.IsMinimized = !p_show;
            m_renderingView.IsVisiblePreferencesDlg = p_show;
        }

        public bool IsVisible()
        {
            return !m_prefsDlg.IsMinimized;
        }

        // Keeps the dialog in the middle of a client area of this size.
        public void ChangeSize(int p_width, int p_height)
        {
            m_size = new Size(p_width, p_height);
            // For example, an 800 x 600 area and a 284 x 364 dialog put the dialog at (258, 118).
            m_prefsDlg.SetLocation((p_width - m_prefsDlg.Width) / 2, (p_height - m_prefsDlg.Height) / 2);
        }

        public Size GetSize()
        {
            return m_size;
        }

        // Setting from code -----------------------------------------------------------------
        public void SetCheckedCheckBox(uint p_id, bool p_checked)
        {
            XnaUtils.Control control;
            if (m_controls.TryGetValue(p_id, out control))
                ((PrefsCheckBox)control).SetChecked(p_checked);
        }

        public void SetCheckedRadioButton(uint p_id, bool p_checked)
        {
            XnaUtils.Control control;
            if (m_controls.TryGetValue(p_id, out control))
                ((RadioButton)control).SetChecked(p_checked, p_checked);
        }

        public void SetControlEnable(uint p_id, bool p_enable)
        {
            XnaUtils.Control control;
            if (m_controls.TryGetValue(p_id, out control))
                control.IsEnabled = p_enable;
        }

        // Layout ------------------------------------------------------------------------------
        public void AddGap(bool p_widget, int p_height)
        {
            m_nextY[Column(p_widget)] += p_height;
        }

        // p_x: from the middle of the column
        public void AddTitle(bool p_widget, string p_text, int p_x)
        {
            // The title starts p_x from the column's middle and runs to the column's right edge.
            StaticText title = AddStatic(p_widget, p_text, m_columnWidth / 2 + p_x, m_columnWidth / 2 - p_x);
            Element elem = m_prefsDlg.GetDefaultElement(ControlType.StaticText, 0);
            elem.SetFont((uint)DialogFont.Segoe_ui_12_normal, new Color(255, 255, 255, 255), DrawStringFormat.LeftJustified);
            title.SetElem(elem);
        }

        public void AddText(bool p_widget, string p_text, int p_width, int p_x)
        {
            AddStatic(p_widget, p_text, p_x, p_width);
        }

        public void AddText(bool p_widget, string p_text, int p_x)
        {
            AddStatic(p_widget, p_text, p_x, m_columnWidth - p_x);
        }

        // A frame of p_width x p_height from here down, round the controls added after it.
        public void AddGroupBox(bool p_widget, int p_x, int p_width, int p_height, Color p_color)
        {
            // A frame does not move the column's y, so the controls added next are placed inside
            // it.
            GroupFrame frame = new GroupFrame(m_prefsDlg, p_color);
            m_prefsDlg.AddControl(frame);
            frame.ID = m_nextStaticId++;
            frame.SetLocation(ColumnX(p_widget) + p_x, m_nextY[Column(p_widget)]);
            frame.SetSize(p_width, p_height);
        }

        // At the right side of the column.
        public void AddEditBox(bool p_widget, string p_text, uint p_id, int p_width, bool p_isDefault)
        {
            EditBox editBox = m_prefsDlg.AddEditBox((int)p_id, p_text, 0, 0, p_width, m_textHeight, p_isDefault);
            // The edit box's x is the column width less its own width, which puts it flush with
            // the column's right edge.
            Place(editBox, p_widget, m_columnWidth - p_width, m_textStep);
            editBox.Changed += new EventHandler(OnEditBoxChanged);
            m_controls[p_id] = editBox;
        }

        public void AddButton(bool p_widget, string p_text, uint p_id, int p_x)
        {
            // The button is indented p_x on both sides.
            Button button = m_prefsDlg.AddButton((int)p_id, p_text, 0, 0, m_columnWidth - 2 * p_x, m_buttonHeight);
            Place(button, p_widget, p_x, m_buttonStep);
            button.Click += new EventHandler(OnButtonClick);
            m_controls[p_id] = button;
        }

        public uint GetNextRadioGroup()
        {
            // Returns the current number and then advances, so every call gives a new group.
            return m_nextRadioGroup++;
        }

        public void AddRadioButton(bool p_widget, string p_text, uint p_id, uint p_group, int p_x)
        {
            RadioButton radio = m_prefsDlg.AddRadioButton((int)p_id, p_group, p_text, 0, 0, m_columnWidth - p_x, m_checkHeight, false);
            Place(radio, p_widget, p_x, m_checkStep);
            radio.Changed += new EventHandler(OnRadioButtonChanged);
            m_controls[p_id] = radio;
        }

        public void AddCheckBox(bool p_widget, string p_text, uint p_id, int p_x)
        {
            // A PrefsCheckBox, so that SetCheckedCheckBox can tick it without firing Changed.
            PrefsCheckBox checkBox = new PrefsCheckBox(m_prefsDlg);
            m_prefsDlg.AddControl(checkBox);
            checkBox.ID = (int)p_id;
            checkBox.SetText(p_text);
            checkBox.SetSize(m_columnWidth - p_x, m_checkHeight);
            Place(checkBox, p_widget, p_x, m_checkStep);
            checkBox.Changed += new EventHandler(OnCheckBoxChanged);
            m_controls[p_id] = checkBox;
        }

        StaticText AddStatic(bool p_widget, string p_text, int p_x, int p_width)
        {
            StaticText text = m_prefsDlg.AddStatic(m_nextStaticId++, p_text, 0, 0, p_width, m_textHeight);
            Place(text, p_widget, p_x, m_textStep);
            return text;
        }

        // Puts the control at p_x in its column, under the previous one, and moves the column on.
        void Place(XnaUtils.Control p_control, bool p_widget, int p_x, int p_step)
        {
            // The host column starts at x 12 and the widget column at 12 + 272 = 284.
            p_control.SetLocation(ColumnX(p_widget) + p_x, m_nextY[Column(p_widget)]);
            m_nextY[Column(p_widget)] += p_step;
        }

        int Column(bool p_widget)
        {
            return p_widget ? 1 : 0;
        }

        int ColumnX(bool p_widget)
        {
            return m_margin + Column(p_widget) * (m_columnWidth + m_margin);
        }

        // User changes ----------------------------------------------------------------------
        void OnCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            // 1 or 0, which matches the p_param == 1 tests in CommandManager.
            Execute(checkBox.ID, checkBox.IsChecked ? 1 : 0, "");
        }

        void OnRadioButtonChanged(object sender, EventArgs e)
        {
            RadioButton radio = (RadioButton)sender;
            // Only the radio button that becomes checked runs its command, so a change within a
            // group runs one command.
            if (radio.IsChecked)
                Execute(radio.ID, 1, "");
        }

        void OnButtonClick(object sender, EventArgs e)
        {
            Execute(((Button)sender).ID, 0, "");
        }

        void OnEditBoxChanged(object sender, EventArgs e)
        {
            EditBox editBox = (EditBox)sender;
            // The edit text goes as p_string, with p_param 0.
            Execute(editBox.ID, 0, editBox.Text);
        }

        void Execute(int p_id, int p_param, string p_text)
        {
            // C# allows casting any int to the enum, so ids that are not UserCommand members still
            // reach Execute's default case.
            CommandManager.Execute((CommandManager.UserCommand)p_id, p_param, p_text);
        }

        /// <summary>
        /// A check box that code can tick without running its command.
        /// </summary>
        class PrefsCheckBox : CheckBox
        {
            public PrefsCheckBox(Dialog p_parent)
                : base(p_parent)
            {
            }

            public void SetChecked(bool p_checked)
            {
                // Writes the base class's field directly, so no Changed event fires and no command
                // runs.
                isBoxChecked = p_checked;
            }
        }

        /// <summary>
        /// The outline of a group box, one pixel wide, behind the controls added after it.
        /// </summary>
        class GroupFrame : XnaUtils.Control
        {
            Element m_elem = new Element();

            public GroupFrame(Dialog p_parent, Color p_color)
                : base(p_parent)
            {
                m_elem.TextureColor.Initialize(p_color);
            }

            public override bool ContainsPoint(Point pt)
            {
                // The frame never takes the pointer, so clicks reach the controls inside it.
                return false;
            }

            public override void Render(GraphicsDevice device, float elapsedTime)
            {
                m_elem.TextureColor.Blend(ControlState.Normal, elapsedTime);
                Rectangle r = boundingBox;
                // Draws four 1-pixel strips along the bounds: top, bottom, left and right.
                parentDialog.DrawSprite(m_elem, new Rectangle(r.Left, r.Top, r.Width, 1));
                parentDialog.DrawSprite(m_elem, new Rectangle(r.Left, r.Bottom - 1, r.Width, 1));
                parentDialog.DrawSprite(m_elem, new Rectangle(r.Left, r.Top, 1, r.Height));
                parentDialog.DrawSprite(m_elem, new Rectangle(r.Right - 1, r.Top, 1, r.Height));
            }
        }
    }
}
