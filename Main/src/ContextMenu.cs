/*
 * Implements a pop-up menu as a hidden dialog holding a list box, whose entries come from a
 * command list built with Clear and Append. Ready must run after the commands are appended. It
 * fills the list box, asks each command's optional delegates whether the entry is enabled or
 * marked, and sizes the list and dialog from the widest text. ShowMenu keeps the dialog inside the
 * window client area and gives the list focus; choosing an entry runs its command and hides the
 * menu. Showing and hiding are both announced to widgets through the controller, with a code for
 * the kind of menu.
 */
using System;
using System.Collections.Generic;
using XnaUtils;

namespace Main
{
    class ContextMenu : IWidgetMenu
    {
        XnaRM.RenderingView m_renderView;
        Dialog m_menuDlg;
        ListBox m_listbox;

        /// <summary>
        /// These flags record the kind of menu shown; GetWparam turns them into the message code,
        /// and HideMenu resets them.
        /// </summary>
        bool m_mainMenu;
        bool m_menuOnEditbox;
        public bool IsVisible
        {
            get { return !m_menuDlg.IsMinimized; }
        }
        public int Width
        {
            get { return m_menuDlg.Width; }
        }

        /// <summary>
        /// Commands in display order; a list box item's index is its index here, which
        /// listbox_Selection relies on.
        /// </summary>
        List<MenuCommand> m_allMenuCommands;
        //--------------------------------------------
        // Constructor.
        //--------------------------------------------
        public ContextMenu(XnaRM.RenderingView p_renderingView)
        {
            m_renderView = p_renderingView;
            DialogFrameWork mainFrame = p_renderingView.DialogFramework;

            m_menuDlg = new Dialog(mainFrame);
            // The dialog stays minimized, which means hidden, until ShowMenu.
            m_menuDlg.IsMinimized = true;
            m_menuDlg.Priority = true;
            m_menuDlg.SetCaptionEnabled(false);
            m_menuDlg.CaptionHeight = 0;

            Microsoft.Xna.Framework.Color selColor =
                new Microsoft.Xna.Framework.Color(0, 0, 255, 255);
            // List box element 1 gets selColor as its first font colour state, keeps the current
            // MouseOver colour and gets a fully transparent third state.
            Element elem1 = m_menuDlg.GetDefaultElement(ControlType.ListBox, 1);
            elem1.FontColor.Initialize(selColor, 
                elem1.FontColor.States[(int)ControlState.MouseOver],
                new Microsoft.Xna.Framework.Color(0,0,0,0));
            m_menuDlg.SetDefaultElement(ControlType.ListBox, 1, elem1);

            // The 150x200 size is only a start, since Ready resizes the list; the scrollbar is
            // hidden and given zero width.
            m_listbox = m_menuDlg.AddListBox(1, 0, 1, 150, 200);
            m_listbox.Selection += new EventHandler(listbox_Selection);
            m_listbox.HideScrollbar = true;
            m_listbox.SetScrollbarWidth(0);
            m_menuDlg.ScreenDepth = (int)DialogScreenDepths.DSD_CONTEXTMENU;

            m_renderView.AddDialog(m_menuDlg);
            m_menuDlg.DebugName = "ContextMenu";

			m_allMenuCommands = new List<MenuCommand>();
		}
		//--------------------------------------------
		// Clear().
		//--------------------------------------------
		public void Clear()
		{
			// Only the command list is cleared; the list box keeps its old items until Ready
			// rebuilds it.
			m_allMenuCommands.Clear();
		}
		//--------------------------------------------
		// Append().
		//--------------------------------------------
		public void Append(string p_text, int p_column,
			EmptyDelegate p_commandFunc, BoolDelegate p_isEnabledFunc,
			BoolDelegate p_isMarkedFunc)
		{
			m_allMenuCommands.Add(
				new MenuCommand(p_text, p_commandFunc, p_isEnabledFunc,
				p_isMarkedFunc));
		}
		//--------------------------------------------
		// Ready().
		//--------------------------------------------
		public void Ready()
        {
            // All items share one placeholder data object, because a selection is mapped back to
            // its command by index.
            object dummy = new object();
            List<string> texts = new List<string>();
            m_listbox.Clear();
            foreach (MenuCommand mc in m_allMenuCommands)
            {
                string txt = mc.m_menuText;
                texts.Add(txt);
                m_listbox.AddItem(txt, dummy);

                // A null delegate skips the check; the item just added is the last one, at
                // NumberItems - 1.
                if (mc.m_isEnabledFunc != null)
                {
                    if (!mc.m_isEnabledFunc())
                        m_listbox.EnableItem(m_listbox.NumberItems - 1, false);
                }
                if (mc.m_isMarkedFunc != null)
                {
                    if (mc.m_isMarkedFunc())
                        m_listbox.MarkItem(m_listbox.NumberItems - 1, true);
                }
            }

            int height = 0;
            // Height is item count times the font line height plus a margin, e.g. 5 items at 16
            // pixels give a 92-pixel list and a 94-pixel dialog; width is the widest text plus
            // ListBox.Gaps.
            int width = GetMaxLength(texts, out height);
			m_listbox.SetSize(width, m_listbox.NumberItems * height + 12);
			m_menuDlg.SetSize(width, m_listbox.NumberItems * height + 14);
		}
		//--------------------------------------------
		// listbox_Selection(), that is, process.
		//--------------------------------------------
		void listbox_Selection(object sender, EventArgs e)
		{
			ListBox lbox = sender as ListBox;
			if (lbox != null)
			{
				// The selected index picks the command directly, so Ready has to rebuild the list
				// box whenever the command list changes, or items and commands no longer line up.
				MenuCommand mc = m_allMenuCommands[lbox.GetSelectedIndex(0)];
				if (mc.m_commandFunc != null)
					mc.m_commandFunc();

				HideMenu();
			}
		}
		//--------------------------------------------
		// ShowMenu().
		//--------------------------------------------
		public void ShowMenu(int p_x, int p_y, bool p_mainMenu, bool p_menuOnEditbox)
		{
			// A menu that would cross the right or bottom edge is shifted back by the overflow,
			// e.g. a 150-wide menu at x 700 in an 800-wide window gives x1 850 and x0 = 700 - 850
			// + 800 = 650.
			int x0 = p_x;
			int y0 = p_y;
			int x1 = p_x + m_menuDlg.Width;
			int y1 = p_y + m_menuDlg.Height;
            System.Drawing.Size theSize = Controller.g_controller.GetWindowClientSize();
			if (x1 > theSize.Width)
				x0 = p_x - x1 + theSize.Width;
			if (y1 > theSize.Height)
				y0 = p_y - y1 + theSize.Height;

			m_menuDlg.SetLocation(x0, y0);
			m_menuDlg.IsMinimized = false;

			Dialog.RequestFocus(m_listbox);
			// The flags are stored before the message so GetWparam reports this menu's kind, here
			// and again in HideMenu.
			m_mainMenu = p_mainMenu;
            m_menuOnEditbox = p_menuOnEditbox;

            // The third argument is 1 when showing and 0 in HideMenu; the second carries the menu
            // kind.
            Controller.g_controller.SendUserMessagesToWidgets(
                Controller.WM_WWUSER_SHOWCONTEXTMENU, GetWparam(), 1, "");
        }
        //--------------------------------------------
        // GetWparam().
        //--------------------------------------------
        uint GetWparam()
        {
            // Code 1 means main menu, 2 means a menu over an edit box, 0 anything else; the main
            // menu wins if both flags are set.
            uint ui = 0;
            if (m_mainMenu)
                ui = 1;
            else if (m_menuOnEditbox)
                ui = 2;
            return ui;
        }
        //--------------------------------------------
        // HideMenu().
        //--------------------------------------------
        public void HideMenu()
		{
			// An already hidden menu is left alone, so no second hide message is sent.
			if (!m_menuDlg.IsMinimized)
			{
                m_menuDlg.IsMinimized = true;
				Dialog.ClearFocus(m_listbox);

                // The message is sent before the flags are cleared so it carries the same kind
                // code as the show message.
                Controller.g_controller.SendUserMessagesToWidgets(
                    Controller.WM_WWUSER_SHOWCONTEXTMENU, GetWparam(), 0, "");

                Controller.g_controller.ClearTheMainMenu();
				m_mainMenu = false;
                m_menuOnEditbox = false;
			}
		}
		//--------------------------------------------
		// ClearMenuSelection().
		//--------------------------------------------
		public void ClearMenuSelection()
		{
			m_listbox.ClearSelection();
		}
		//--------------------------------------------
		// IsCursorOnMe()
		//--------------------------------------------
		public bool IsCursorOnMe()
		{
			System.Drawing.Point curPos = 
                System.Windows.Forms.Cursor.Position;
			// The screen position is converted to client coordinates; points on the right and
			// bottom edges count as inside.
			curPos = Controller.g_controller.MainControl.PointToClient( curPos );
			
			if (curPos.X < m_menuDlg.Location.X) return false;
			if (m_menuDlg.Location.X + m_menuDlg.Width < curPos.X) return false;
			if (curPos.Y < m_menuDlg.Location.Y) return false;
			if (m_menuDlg.Location.Y + m_menuDlg.Height < curPos.Y) return false;

			return true;
		}
		//--------------------------------------------
        // GetMaxLength()
		//--------------------------------------------
		int GetMaxLength(List<string> p_texts, out int p_height)
		{
			// p_height ends as the line height from the last text measured, the same font each
			// time; with no texts it stays 0 and the width is just ListBox.Gaps.
			int maxLen = 0;
			p_height = 0;
			foreach(string text in p_texts)
			{
				int length = GetLength(text, out p_height);
				if (length > maxLen)
					maxLen = length;
			}
			return maxLen + ListBox.Gaps;
		}
		//--------------------------------------------
		// GetLength()
		//--------------------------------------------
		int GetLength(string p_text, out int p_height)
		{
			// Measures with the font of list box element 1, the element whose colours the
			// constructor set.
			Element elem = m_menuDlg.GetDefaultElement(ControlType.ListBox, 1);
			XNAExtras.BitmapFont font = m_menuDlg.GetFont(elem.FontIndex).Font;
			p_height = font.LineHeight;
			return font.MeasureString(p_text);
		}

        //--------------------------------------------
        // MenuCommand
        //--------------------------------------------
        internal struct MenuCommand
        {
            /// <summary>
            /// Any of the three delegates may be null; Ready and listbox_Selection check before
            /// calling them.
            /// </summary>
            public EmptyDelegate m_commandFunc;
            public string m_menuText;
            public BoolDelegate m_isEnabledFunc;
            public BoolDelegate m_isMarkedFunc;

            //--------------------------------------------
            // Constructor.
            //--------------------------------------------
            public MenuCommand(string p_menuText,
                EmptyDelegate p_commandFunc, BoolDelegate p_isEnabledFunc,
                BoolDelegate p_isMarkedFunc)
            {
                m_menuText = p_menuText;
                m_commandFunc = p_commandFunc;
                m_isEnabledFunc = p_isEnabledFunc;
                m_isMarkedFunc = p_isMarkedFunc;
            }
        }
    }
}
