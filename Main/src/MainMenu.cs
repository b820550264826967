/*
 * Builds a menu bar from four fixed columns. Append stores commands by column, and Ready then lays
 * out one header for each column that has items, so every Append must come before Ready. Clicking
 * a header copies its column's commands into the controller's shared context menu and shows that
 * menu just below the header. m_openColumn records which header is open. While one is open, moving
 * the pointer onto another header switches the menu to it, and Refresh clears the selection.
 */
using System;
using System.Collections.Generic;
using XnaUtils;

namespace Main
{
    /// <summary>
    /// The menu bar across the top of the view: a header per column (File, Edit, View, Help) that
    /// opens the column's items in the shared context menu under it.
    /// </summary>
    class MainMenu : IWidgetMenu
    {
        static readonly string[] m_columnTitles = { "File", "Edit", "View", "Help" };
        const int m_barHeight = 22;

        XnaRM.RenderingView m_renderView;
        DockingDialog m_menuDlg;
        /// <summary>
        /// The index is the column number and matches m_columnTitles.
        /// </summary>
        List<ContextMenu.MenuCommand>[] m_columns = new List<ContextMenu.MenuCommand>[m_columnTitles.Length];
        /// <summary>
        /// An entry stays null for a column that has no items, because Ready builds no header for
        /// it.
        /// </summary>
        MenuButton[] m_headers = new MenuButton[m_columnTitles.Length];
        /// <summary>
        /// -1 means no column is open.
        /// </summary>
        int m_openColumn = -1;

        public MainMenu(XnaRM.RenderingView p_renderingView)
        {
            m_renderView = p_renderingView;
            m_menuDlg = new DockingDialog(p_renderingView.DialogFramework);
            m_menuDlg.SetCaptionEnabled(false);
            m_menuDlg.CaptionHeight = 0;
            m_menuDlg.SetLocation(0, 0);
            m_menuDlg.ScreenDepth = (int)DialogScreenDepths.DSD_CONTEXTMENU;
            // The bar stays hidden until Ready has built its headers and set its size.
            m_menuDlg.IsMinimized = true;
            m_renderView.AddDialog(m_menuDlg);
            m_menuDlg.DebugName = "MainMenu";

            for (int i = 0; i < m_columns.Length; i++)
                m_columns[i] = new List<ContextMenu.MenuCommand>();
        }

        public void Append(string p_text, int p_column,
            EmptyDelegate p_commandFunc, BoolDelegate p_isEnabledFunc,
            BoolDelegate p_isMarkedFunc)
        {
            // p_column must be 0 to 3. Any other value throws IndexOutOfRangeException.
            m_columns[p_column].Add(
                new ContextMenu.MenuCommand(p_text, p_commandFunc, p_isEnabledFunc,
                p_isMarkedFunc));
        }

        // The headers of the columns that have items, left to right.
        public void Ready()
        {
            XNAExtras.BitmapFont font = m_menuDlg.GetFont(0).Font;
            int x = 0;
            for (int i = 0; i < m_columns.Length; i++)
            {
                if (m_columns[i].Count == 0) continue;
                // Each header is its title's width plus 20 pixels of padding. For example, a title
                // measuring 30 gives a 50-pixel header, and the next header starts 50 further
                // right.
                int width = font.MeasureString(m_columnTitles[i]) + 20;
                // The button ID is the column index, which the click and mouse-enter handlers read
                // back.
                m_headers[i] = m_menuDlg.AddMenuButton(i, m_columnTitles[i], x, 0, width, m_barHeight);
                m_headers[i].Click += new EventHandler(OnHeaderClick);
                m_headers[i].MyOnMouseEnter += new EventHandler(OnHeaderMouseEnter);
                x += width;
            }
            // The bar's width is the sum of its header widths, so empty columns take no space.
            m_menuDlg.SetSize(x, m_barHeight);
            m_menuDlg.IsMinimized = false;
        }

        // The open column is closed: no header stays selected.
        public void Refresh()
        {
            m_openColumn = -1;
            foreach (MenuButton header in m_headers)
                if (header != null) header.IsSelected = false;
        }

        void OnHeaderClick(object sender, EventArgs e)
        {
            int column = ((MenuButton)sender).ID;
            // Clicking the header that is already open closes the menu instead of reopening it.
            if (column == m_openColumn)
                Controller.g_controller.HideContextMenu();
            else
                OpenColumn(column);
        }

        // While a column is open, moving onto another header opens that one.
        void OnHeaderMouseEnter(object sender, EventArgs e)
        {
            int column = ((MenuButton)sender).ID;
            if (m_openColumn >= 0 && column != m_openColumn)
                OpenColumn(column);
        }

        void OpenColumn(int p_column)
        {
            ContextMenu menu = Controller.g_controller.TheContextMenu;
            // The context menu is shared, so it is emptied and refilled every time a column opens.
            menu.Clear();
            foreach (ContextMenu.MenuCommand mc in m_columns[p_column])
                menu.Append(mc.m_menuText, p_column, mc.m_commandFunc, mc.m_isEnabledFunc, mc.m_isMarkedFunc);
            menu.Ready();
            MenuButton header = m_headers[p_column];
            // The menu's x is the bar's x plus the header's offset within the bar, and its y is
            // the bottom edge of the bar.
            menu.ShowMenu(m_menuDlg.Location.X + header.GetLocation().X, m_menuDlg.Location.Y + m_barHeight, true, false);
            // Refresh sets m_openColumn to -1 and clears every header, so it must run before the
            // new header is selected and the new index is stored.
            Refresh();
            header.IsSelected = true;
            m_openColumn = p_column;
        }
    }
}
