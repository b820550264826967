/*
 * Shows a list of tags or file names as a scrollable list box inside a docking dialog, with up and
 * down arrow buttons and an optional title, laid out around the main sphere on screen. Callers
 * first fill a staging list with Append or Remove, then call Ready, which sorts the entries, loads
 * them into the list box, measures text width and runs OnSize. OnSize projects the main directory
 * entity through the camera to find its on-screen circle, then sizes the list either as a curved
 * (cambered) list hugging that circle or as a straight column. A pushable list lets several items
 * be pushed and reports the pushed set to the SphereBrowser; a non-pushable list forwards
 * highlight, click and double-click as single names.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Color = Microsoft.Xna.Framework.Color;

namespace SphereBrowser 
{
    using Main;

    public class TagList
    {
        public enum ListType
        {
            LT_None,
            LT_MyFileTags,
            LT_MyDeliciousTags,
            LT_CommonDeliciousTags,
            LT_FileNameList
        }

        SphereBrowser m_sphereBrowser;
        XnaRM.RenderingView m_renderingView;
        XnaUtils.DockingDialog m_tagListDialog;
        XnaUtils.ListBox m_listbox = null;
        XnaUtils.CamberedListbox m_camberedListbox = null;
        ListType m_listId;
        XnaUtils.Button m_upButton;
        XnaUtils.Button m_downButton;
        XnaUtils.IconButton m_titleIcon;
        /// <summary>
        /// Staging list filled by Append and Remove; the list box only shows it after Ready.
        /// Directory entries are stored with m_specDirCharacter in front.
        /// </summary>
        List<string> m_tagList = new List<string>();
        /// <summary>
        /// Starting value only; GetLength overwrites it with the font's line height each time a
        /// text is measured.
        /// </summary>
        int m_lineHeight = 15;
        int m_width = 100;
        int m_gap = 2;
        int m_buttonHeight = 26;
        int m_buttonWidth = 26;
        int m_titleWidth = 100;
        int m_buttonLeft = 12;
        bool m_bCambered;
        bool m_bRightSide;
        bool m_bReady;
        bool m_bPushable;
        /// <summary>
        /// Set by a single click and cleared only by Clear, so double-clicks are ignored until one
        /// single click has happened since the last Clear.
        /// </summary>
        bool m_bSimpleClickWas;
        /// <summary>
        /// Items last reported as pushed by the list box; DeselectAllInListbox and
        /// LogicalConnectionChanged read its Count to decide whether to act.
        /// </summary>
        List<string> m_lastSelected = new List<string>();
        int m_bannerWidth = 232;
        /// <summary>
        /// Leading marker that tags an entry as a directory; MySort puts such entries first and
        /// GetHighlightedText strips it before passing the name on.
        /// </summary>
        string m_specDirCharacter = "ǿ";
        bool m_bigFont = true;

        public TagList(SphereBrowser p_browser,
            XnaRM.RenderingView p_renderingView,
            ListType p_listId,
            bool p_bCambered,
            bool p_bRightSide,
            bool p_bPushable,
            string p_title)
        {
            m_sphereBrowser = p_browser;
            m_renderingView = p_renderingView;
            m_listId = p_listId;
            m_bCambered = p_bCambered;
            m_bRightSide = p_bRightSide;
            m_bPushable = p_bPushable;
            XnaUtils.DialogFrameWork dialogFramework = p_renderingView.DialogFramework;

            // The dialog starts at 1x1 and minimized; its real size and position are set later by
            // OnSize, and Show un-minimizes it.
            m_tagListDialog = new XnaUtils.DockingDialog(dialogFramework);
            m_tagListDialog.SetSize(1, 1);
            m_tagListDialog.SetLocation(0, 100);
            m_tagListDialog.IsMinimized = true;
            m_tagListDialog.DebugName = "TagList";
            p_renderingView.AddDialog(m_tagListDialog);

            XnaUtils.Element browserElement;

            if (m_bigFont)
            {
                // Both default button elements get font 2, white and left-aligned, before any
                // button is added, so every button created below picks up that font.
                browserElement = m_tagListDialog.GetDefaultElement(XnaUtils.ControlType.Button, 0);
                browserElement.SetFont(2, XnaUtils.Dialog.WhiteColorValue, XnaUtils.DrawStringFormat.Left);
                m_tagListDialog.SetDefaultElement(XnaUtils.ControlType.Button, 0, browserElement);

                browserElement = m_tagListDialog.GetDefaultElement(XnaUtils.ControlType.Button, 1);
                browserElement.SetFont(2, XnaUtils.Dialog.WhiteColorValue, XnaUtils.DrawStringFormat.Left);
                m_tagListDialog.SetDefaultElement(XnaUtils.ControlType.Button, 1, browserElement);
            }

            if (m_bCambered)
            {
                // The list box sits just below the up button: y = 1 + 26 + 2 = 29. Its 150x200
                // size is replaced in OnSize.
                m_listbox = m_tagListDialog.AddCamberedListbox(1, 0, 1 + m_buttonHeight + m_gap, 150, 200);
                m_camberedListbox = m_listbox as XnaUtils.CamberedListbox;
                m_camberedListbox.LeftSide = !m_bRightSide;
            }
            else
                m_listbox = m_tagListDialog.AddListBox(1, 0, 1 + m_buttonHeight + m_gap, 150, 200);
            // Exactly one set of handlers is wired: pushable lists toggle items and report the
            // whole pushed set, while plain lists report single names on highlight, click and
            // double-click.
            if (m_bPushable)
            {
                m_listbox.Selection += new EventHandler(ListboxSelection);
                m_listbox.SelectionChanged += new XnaUtils.ListBox.PushEventHandler(ListboxSelectionChanged);
            }
            else
            {
                m_listbox.DoubleClick += new EventHandler(OnListboxDoubleClick);
                m_listbox.HighLight += new EventHandler(OnListboxHighLight);
                m_listbox.Selection += new EventHandler(OnListboxClick);
            }
            // Hidden until Show(true). The built-in scrollbar is hidden and given zero width
            // because the arrow buttons scroll instead.
            m_listbox.IsVisible = false;
            m_listbox.HideScrollbar = true;
            m_listbox.SetScrollbarWidth(0);
            m_listbox.Transparent = true;
            m_listbox.DrawTextStyle = XnaUtils.DrawTextStyle.Shadow;
            m_listbox.BPushable = m_bPushable;
            m_listbox.CanHaveContextMenu = true;

            int iconSize = 32;
            m_tagListDialog.PrepareIcon("arrow_up.png", iconSize, iconSize, 3);
            m_upButton = m_tagListDialog.AddButton(2, "", m_buttonLeft, 1, m_buttonWidth, m_buttonHeight);
            m_upButton.IsVisible = true;
            m_upButton.Offset = 1;
            m_upButton.Click += new EventHandler(OnUpIconClick);
            
            m_tagListDialog.PrepareIcon("arrow_down.png", iconSize, iconSize, 4);
            m_downButton = m_tagListDialog.AddButton(3, "", 0, 22, m_buttonWidth, m_buttonHeight);
            m_downButton.IsVisible = true;
            m_downButton.Offset = 1;
            m_downButton.Click += new EventHandler(OnDownIconClick);

            // The title is an icon button kept disabled so it cannot be clicked. That is why only
            // the Disabled state colours are set: a 192-alpha texture tint and yellow text.
            XnaUtils.Element element = m_tagListDialog.GetDefaultElement(XnaUtils.ControlType.IconButton, 0);
            m_tagListDialog.SetTexture(5, "listtitle.png");
            element.SetTexture(5, Rectangle.FromLTRB(0, 0, 128, 32));
            element.TextureColor.States[(int)XnaUtils.ControlState.Disabled] = new Color(255, 255, 255, 192);
            element.FontColor.States[(int)XnaUtils.ControlState.Disabled] = Color.Yellow;
            if (m_bigFont)
                element.SetFont(2, Color.Yellow, XnaUtils.DrawStringFormat.Center);
            m_tagListDialog.SetDefaultElement(XnaUtils.ControlType.IconButton, 0, element);
            m_titleIcon = m_tagListDialog.AddIconButton(3, p_title, m_buttonLeft + m_buttonWidth, 1, m_titleWidth, m_buttonHeight);
            // An empty title hides the title icon but it is still created, so the layout code can
            // move it.
            m_titleIcon.IsVisible = p_title.Length > 0;
            m_titleIcon.IsEnabled = false;

            m_bSimpleClickWas = false;
        }

        /// <summary>
        /// Returns "" when nothing is selected, otherwise the selected text with one leading
        /// directory marker removed.
        /// </summary>
        private string GetHighlightedText()
        {
            string text = "";
            if (m_listbox.GetSelectedIndex(0) >= 0)
            {
                text = m_listbox.GetSelectedItem().ItemText;
                if (text[0] == m_specDirCharacter[0])
                    text = text.Substring(1);
            }
            return text;
        }

        public void SetToSemitransparent(bool p_set)
        {
            m_listbox.DrawTextStyle = p_set ? XnaUtils.DrawTextStyle.SemiTransparentShadow : XnaUtils.DrawTextStyle.Shadow;
        }

        /// <summary>
        /// Does nothing and returns false if an item is already selected. Otherwise it looks up the
        /// plain name first, then the name with the directory marker, and selects the first match.
        /// </summary>
        public bool SetHighlightedItem(string p_name)
        {
            if (m_listbox.GetSelectedIndex(0) >= 0)
                return false;

            int ind = m_listbox.TextToIndex(p_name);

            if (ind < 0)
                ind = m_listbox.TextToIndex(m_specDirCharacter + p_name);

            if (ind >= 0)
                m_listbox.SelectItem(ind, false);

            // Selecting can scroll the list, so the arrow buttons are refreshed even when no item
            // matched.
            CheckButtonVisibility();

            return ind >= 0;
        }

        /// <summary>
        /// The pushable and sender checks keep a handler from acting for another list box or mode.
        /// </summary>
        private void OnListboxHighLight(Object sender, EventArgs e)
        {
            if (!m_bPushable)
                if (m_listbox == sender as XnaUtils.ListBox)
                    m_sphereBrowser.HighLightEntity(GetHighlightedText());
        }

        private void OnListboxDoubleClick(Object sender, EventArgs e)
        {
            // Requires an earlier single click so a double-click cannot reach the browser first;
            // focus is cleared afterwards so the list box stops holding the input.
            if (!m_bPushable && m_listbox == sender as XnaUtils.ListBox)
            {
                if (m_bSimpleClickWas)
                {
                    m_sphereBrowser.DoubleClickWasInNameList(GetHighlightedText());
                    XnaUtils.Dialog.ClearFocus(m_listbox);
                }
            }
        }

        private void OnListboxClick(Object sender, EventArgs e)
        {
            if (!m_bPushable && m_listbox == sender as XnaUtils.ListBox)
            {
                m_sphereBrowser.SimpleClickWasInNameList(GetHighlightedText());
                m_bSimpleClickWas = true;
                XnaUtils.Dialog.ClearFocus(m_listbox);
            }
        }

        private void OnUpIconClick(Object sender, EventArgs e)
        {
            m_listbox.LineUpDown(false);
            CheckButtonVisibility();
        }

        private void OnDownIconClick(Object sender, EventArgs e)
        {
            m_listbox.LineUpDown(true);
            CheckButtonVisibility();
        }

        /// <summary>
        /// Toggles the pushed state of the selected item.
        /// </summary>
        private void ListboxSelection(Object sender, EventArgs e)
        {
            // The list box raises ListboxSelectionChanged from inside ToggleItemPushed, so the
            // pushed set is reported from there and not from this handler.
            if (m_bPushable && m_listbox == sender as XnaUtils.ListBox)
            {
                // reverse current selected item's status
                int ind = m_listbox.GetSelectedIndex(0);
                m_listbox.ToggleItemPushed(ind); // this will generate a ListboxSelectionChanged event
            
            }
        }

        /// <summary>
        /// Stores the pushed items and passes the new selection to the browser.
        /// </summary>
        private void ListboxSelectionChanged(Object sender, XnaUtils.ListBox.PushEventArgs args)
        {
            if (m_bPushable && m_listbox == sender as XnaUtils.ListBox)
            {
                // Order matters: the browser is told which list changed before the new pushed set
                // is stored and pushed out through LogicalConnectionChanged.
                Main.Controller.g_controller.HideContextMenu();
                m_sphereBrowser.DeliciousTaglistSelectionWas(this);
                // Keeps the list instance carried by the event arguments rather than a copy.
                m_lastSelected = args.m_list;
                LogicalConnectionChanged(true);
            }
        }

        public void LogicalConnectionChanged(bool p_force)
        {
            // Hidden lists never report. With p_force true an empty pushed set is still reported,
            // with the last argument false, so the browser can drop a filter when everything is
            // unpushed. Without force, only a non-empty set triggers a report.
            if (this.IsVisible() && (p_force || m_lastSelected.Count > 0))
            {
                bool andLogic = XnaSphereBrowser.Properties.Settings.Default.TagsLogicalAnd;
                m_sphereBrowser.TagListBoxSelectionChanged(m_lastSelected, andLogic, m_lastSelected.Count > 0);
            }
        }

        public void SetLocation(int p_x, int p_y)
        {
            m_tagListDialog.SetLocation(p_x, p_y);
        }

        /// <summary>
        /// Clear the list to be filled fresh.
        /// </summary>
        public void Clear()
        {
            // deselect everything
            m_listbox.ToggleAllItemPushed(false);
            m_listbox.Clear();
            m_tagList.Clear();
            m_lastSelected.Clear();
            m_bSimpleClickWas = false;
        }

        public void Append(string p_text)
        {
            m_tagList.Add(p_text);
        }

        public void Append(string p_text, bool p_dir)
        {
            string wanted;
            if (p_dir)
            {
                wanted = m_specDirCharacter + p_text;
            }
            else
                wanted = p_text;

            m_tagList.Add(wanted);
        }

        public void Remove(string p_text)
        {
            m_tagList.Remove(p_text);
        }

        /// <summary>
        /// Sorts p_list in place, then copies directory-marked entries (in sorted order) to the
        /// front of a new array and the other non-empty entries after them. Empty strings are
        /// dropped, leaving null slots at the end. For example, one marked and two plain entries
        /// give the marked one first, then the two plain ones alphabetically.
        /// </summary>
        private string[] MySort(string[] p_list)
        {
            string[] result = new string[p_list.Length];

            int cursor = 0;
            Array.Sort(p_list);

            for (int i = 0; i < p_list.Length; i++)
            {
                string item = p_list[i];

                if (item.Length > 0 && item[0] == m_specDirCharacter[0])
                {
                    result[cursor++] = item;
                    // Blanking the copied entry makes the second pass skip it, so no item appears
                    // twice.
                    p_list[i] = "";
                }
            }

            for (int i = 0; i < p_list.Length; i++)
            {
                string item = p_list[i];

                if (item.Length > 0)
                {
                    result[cursor++] = item;
                }
            }

            return result;
        }

        public bool Ready()
        {
            // ToArray hands MySort a fresh array, so the in-place sort and blanking do not touch
            // m_tagList.
            string[] list = MySort(m_tagList.ToArray());

            // One shared object is attached as the data of every item.
            Object obj = new Object();
            // set all to unpushed
            m_listbox.ToggleAllItemPushed(false);  
            m_listbox.Clear();
            foreach (string text in list)
                if (!string.IsNullOrEmpty(text)) // MySort leaves the places of empty ones null
                    m_listbox.AddItem(text, obj);

            // m_bReady stays false during OnSize, so CalculateCamberedListboxLocation passes true
            // as its last argument on the first layout after a refill. Returns false, with no
            // layout, when there are no items.
            m_bReady = false;

            if (m_listbox.NumberItems > 0)
            {
                // The width comes from the staging list, so the directory marker counts in the
                // measured width. Measuring also sets m_lineHeight, which OnSize then uses for row
                // counts.
                m_width = GetMaxLength(m_tagList);

                const int limit = 200;

                // Widths are capped at 200 px, and the list box is told it is narrower than its
                // longest text.
                if (m_width > limit)
                {
                    m_width = limit;
                    m_listbox.BNarrowWidth = true;
                }
                else m_listbox.BNarrowWidth = false;

                OnSize(m_sphereBrowser.ClientSize);
                m_bReady = true;

            }

            return m_bReady;
        }

        /// <summary>
        /// Moves the sphere centre into dialog-local coordinates and shrinks the radius so the
        /// curve keeps at least 50 px from the dialog's left edge, and on the right side at least
        /// 50 px from the banner. Example: centre X 120 and radius 100 give 120 - 100 = 20 &lt; 50,
        /// so the radius becomes 70.
        /// </summary>
        private void CalculateCamberedListboxLocation(Point p_center, int p_radius)
        {
            if (m_bCambered)
            {
                Point center = p_center;
                int radius = p_radius;
                center.Offset(- m_tagListDialog.Location.X, -m_tagListDialog.Location.Y);
                if (center.X - radius < 50) /// Left side not enough place for widescreen. !!!
                    radius = center.X - 50;
                int rdgX = center.X;
                int rdgY = 30;
                if (m_bRightSide)
                {
                    // On the right side this is the horizontal room between the centre and the
                    // banner, measured from the right edge of the client area.
                    rdgX = m_sphereBrowser.ClientSize.Width - m_bannerWidth - center.X;

                    if (rdgX < radius + 50)
                        radius = rdgX - 50;

                    rdgY = 30;
                }

                m_camberedListbox.CalculateIndentations(center,
                                                        radius,
                                                        rdgY,
                                                        rdgX,
                                                        !m_bReady);
            }
        }

        /// <summary>
        /// Midpoint rounded half up: Average(1.2, 2.7) = (int)(1.95 + 0.5) = 2. With a zero second
        /// argument it halves a length, so Average(101, 0) = 51.
        /// </summary>
        private int Average(float p_1, float p_2)
        {
            return (int)((p_1 + p_2) / 2 + 0.5f);
        }

        private void CalculateMainsphereGeometry(out Point p_center, out int p_radius)
        {
            DirEntity mainDirEntity = m_sphereBrowser.MyEntityManager.GetMainDirEntity();

            XnaUtils.CameraData camData = new XnaUtils.CameraData();
            // The camera matrices are copied under its reader lock so the projection below works
            // on a consistent set.
            using (m_renderingView.ThreadUnsafeCamera.ReaderLock)
            {
                camData.ViewMx = m_renderingView.ThreadUnsafeCamera.ViewMatrix;
                camData.ProjectionMx = m_renderingView.ThreadUnsafeCamera.ProjectionMatrix;
                camData.EyeLocation = m_renderingView.ThreadUnsafeCamera.EyeLocation;
                camData.LookAtPoint = m_renderingView.ThreadUnsafeCamera.LookAtPoint;
            }

            Vector3 circleA = new Vector3();
            Vector3 circleB = new Vector3();
            Vector3 centerDir = mainDirEntity.Pos - camData.EyeLocation;
            // With sphere size s at distance d from the eye, pd = s²/d and pk = sqrt(s² − pd²)
            // give two opposite points on the sphere's silhouette circle. For s = 3 and d = 5, pd
            // = 1.8 and pk = 2.4.
            float pd = mainDirEntity.EstimatedSize * mainDirEntity.EstimatedSize / centerDir.Length();
            float pk = (float)Math.Sqrt(mainDirEntity.EstimatedSize * mainDirEntity.EstimatedSize - pd * pd);
            Vector3 p1 = new Vector3(pk, 0, -pd);
            Vector3 p2 = new Vector3(-pk, 0, -pd);

            XnaUtils.GeometryUtil.SpaceToScreen(p1, camData, m_sphereBrowser.Device, out circleA);
            XnaUtils.GeometryUtil.SpaceToScreen(p2, camData, m_sphereBrowser.Device, out circleB);
            // The screen centre is the midpoint of the two projected points, and the radius is
            // half their on-screen distance with depth ignored.
            p_center = new Point(Average(circleA.X, circleB.X), Average(circleA.Y, circleB.Y));
            Vector3 r = circleB - circleA;
            r.Z = 0;
            p_radius = Average(r.Length(), 0);
        }

        private void OnSizeCambered(Size p_size, Point p_center, int p_radius)
        {
            // The list spans the sphere's vertical extent, clipped to the dialog's current top and
            // to the client height.
            int top = Math.Max(m_tagListDialog.Location.Y, p_center.Y - p_radius);
            int bottom = p_center.Y + p_radius;
            if (p_size.Height < bottom)
                bottom = p_size.Height;

            // Height left for rows after both arrow buttons and 12 px of padding. For top 100,
            // bottom 500 and 26 px buttons, the space is 500 − 26 − 26 − 100 − 12 = 336. At 15 px
            // per line that fits 22 lines, since 23 lines would need 345, unless there are fewer
            // items.
            int space = bottom - m_buttonHeight - m_buttonHeight - top - 12 /*scrollbar top and bottom*/;
            int numberOfLines = 0;
            int totalHeight = 0;

            for (int i = 0; i < m_listbox.NumberItems; i++)
            {
                totalHeight += m_lineHeight;
                if (totalHeight > space)
                {
                    break;
                }
                numberOfLines = i + 1;
            }

            // The inner height is the visible rows plus the same 12 px, so 22 lines give 342.
            int innerBox1Height = numberOfLines * m_lineHeight + 12 /*scrollbar top and bottom*/;
            m_listbox.ItemsPerPage = numberOfLines;
            m_listbox.SetSize(m_width, innerBox1Height);
            // The curve is computed before the dialog moves to the new top, so it uses the
            // dialog's previous location.
            CalculateCamberedListboxLocation(p_center, p_radius);
            SetLocation(m_tagListDialog.Location.X, top);
            m_tagListDialog.SetSize(m_width, bottom - top);
            // ButtonX comes from the curve calculation. On the left side the buttons are moved one
            // button width further left, and the title goes beyond them on the outer side.
            int bX = m_bRightSide ? m_camberedListbox.ButtonX : m_camberedListbox.ButtonX - m_buttonWidth;
            m_upButton.SetLocation(bX, 0);
            m_downButton.SetLocation(bX, m_tagListDialog.Height - m_buttonHeight);
            if (m_bRightSide)
                m_titleIcon.SetLocation(bX + m_buttonWidth, 0);
            else
                m_titleIcon.SetLocation(bX - m_titleWidth - 1, 0);

            CheckButtonVisibility();
        }

        public void OnSize(Size p_size)
        {
            Point center;
            int radius;

            CalculateMainsphereGeometry(out center, out radius);

            if (m_bCambered)
            {
                OnSizeCambered(p_size, center, radius);
            }
            else
            {
                int top = m_tagListDialog.Location.Y;
                int bottom = p_size.Height - m_gap;
                // A straight right-side list starts at the sphere's right edge, keeping its
                // current vertical position.
                if (m_bRightSide)
                    m_tagListDialog.SetLocation(center.X + radius, m_tagListDialog.Location.Y);
                // height
                int space = bottom - m_buttonHeight - m_buttonHeight - top - 12 /*scrollbar top and bottom*/;
                int numberOfLines = 0;
                int totalHeight = 0;

                for (int i = 0; i < m_listbox.NumberItems; i++)
                {
                    totalHeight += m_lineHeight;
                    if (totalHeight > space)
                    {
                        break;
                    }
                    numberOfLines = i + 1;
                }

                int innerBox1Height = numberOfLines * m_lineHeight + 12 /*scrollbar top and bottom*/;
                m_listbox.ItemsPerPage = numberOfLines;
                // width
                Point listboxLocation = m_listbox.GetLocation();
                int globalRight = m_tagListDialog.Location.X + listboxLocation.X;
                // Keeps the list from running into the banner. For client width 1024, banner 232,
                // list left edge 700 and width 150: 850 > 792, so the width becomes 92. It is
                // never less than 50.
                if (globalRight + m_width > p_size.Width - m_bannerWidth)
                {
                    m_width = p_size.Width - m_bannerWidth - globalRight;
                    if (m_width < 50)
                        m_width = 50;
                    m_listbox.BNarrowWidth = true;
                }
                else
                    m_listbox.BNarrowWidth = m_width < GetMaxLength(m_tagList);
                m_listbox.SetSize(m_width, innerBox1Height);
                m_downButton.SetLocation(m_buttonLeft, bottom - top - m_buttonHeight);
                m_upButton.SetLocation(m_buttonLeft, 0);
                m_tagListDialog.SetSize(m_width, bottom - top);

                // A right-side list puts the title to the left of the buttons; a left-side list
                // puts it to their right.
                if (m_bRightSide)
                    m_titleIcon.SetLocation(m_buttonLeft - m_titleWidth - 1, 0);
                else
                    m_titleIcon.SetLocation(m_buttonLeft + m_buttonWidth, 0);

                CheckButtonVisibility();
            }
        }

        public void Show(bool p_show)
        {
            // Showing un-minimizes the dialog and reveals the list box together; IsVisible reports
            // only the list box's state.
            m_tagListDialog.IsMinimized = !p_show;
            m_listbox.IsVisible = p_show;
        }

        public bool IsVisible()
        {
            return m_listbox.IsVisible;
        }

        public void ClearSelection()
        {
            m_listbox.ClearSelection();
        }

        public void CheckButtonVisibility()
        {
            // adjust the page visibility on the basis of the existence of scrollable parts.

            if (m_listbox.IsPageUpEnable() || m_listbox.IsPageDownEnable())
            {
                m_upButton.IsVisible = true;
                m_downButton.IsVisible = true;
                m_upButton.IsEnabled = m_listbox.IsPageUpEnable();
                m_downButton.IsEnabled = m_listbox.IsPageDownEnable();
            }
            else
            {
                m_upButton.IsVisible = false;
                m_downButton.IsVisible = false;
            }
        }

        public bool IsCursorOnMe()
        {
            if (!IsVisible())
                return false;

            // The cursor position is converted from screen to main-control client coordinates,
            // then offset by the dialog location, so it is in the same dialog-relative space the
            // list box was added in.
            Point screenPos = System.Windows.Forms.Cursor.Position;
            screenPos = Controller.g_controller.MainControl.PointToClient(screenPos);
            screenPos.Offset(-m_tagListDialog.Location.X, -m_tagListDialog.Location.Y);

            return m_listbox.ContainsPoint(screenPos);
        }

        private int GetMaxLength(List<string> p_texts)
        {
            int max = 0;
            foreach (string t in p_texts)
            {
                int len = GetLength(t);
                if (len > max)
                    max = len;
            }

            // The widest measured text plus the list box's own gap allowance; an empty list gives
            // just the gap.
            return max + XnaUtils.ListBox.Gaps;
        }

        private int GetLength(string p_text)
        {
            // Text is measured with the font of the default button element, which is font 2 when
            // m_bigFont is set.
            XnaUtils.Element element = m_tagListDialog.GetDefaultElement(XnaUtils.ControlType.Button, 0);

            XNAExtras.BitmapFont font = m_tagListDialog.GetFont(element.FontIndex).Font;
            m_lineHeight = font.LineHeight;
            return font.MeasureString(p_text);
        }

        public void SelectAllInListbox()
        {
            m_listbox.ToggleAllItemPushed(true);
        }

        public void DeselectAllInListbox()
        {
            // With nothing recorded as pushed, no toggle is made and so no selection-changed event
            // is raised.
            if (m_lastSelected.Count > 0) // otherwise there is nothing to do, because the ListBox is alredy empty
                m_listbox.ToggleAllItemPushed(false);
        }

        /// <summary>
        /// Same as DeselectAllInListbox, but returns whether the list box reported that anything
        /// changed; it is false when nothing was recorded as pushed.
        /// </summary>
        public bool DeselectAllInListboxBool()
        {
            bool changed = false;
            if (m_lastSelected.Count > 0) // otherwise there is nothing to do, because the ListBox is alredy empty
                changed = m_listbox.ToggleAllItemPushed(false);

            return changed;
        }

        /// <summary>
        /// Scrolls a whole page, unlike the arrow buttons, which move one line, then refreshes the
        /// arrows.
        /// </summary>
        public void PageUpInListbox()
        {
            m_listbox.PageUpDown(false);
            CheckButtonVisibility();
        }

        public void PageDownInListbox()
        {
            m_listbox.PageUpDown(true);
            CheckButtonVisibility();
        }

        public bool IsPageUpEnable()
        {
            return m_listbox.IsPageUpEnable();
        }

        public bool IsPageDownEnable()
        {
            return m_listbox.IsPageDownEnable();
        }
    }
}
