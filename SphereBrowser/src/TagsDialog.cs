/*
 * Runs a modal, dockable panel for editing one file entity's tags. The panel has a list of the
 * user's own tags, an edit box, Add/Delete/Modify/Close buttons, and a list of common tags whose
 * items can be copied into the edit box. SetEntity must run before any button is used: it loads
 * both lists and stores the entity that later updates go to. Clicking a list item pushes it and
 * copies its text into the edit box, and EnablingButtons then decides which single edit button may
 * act. Each edit of the own-tags list is sent as one space-separated string, and on failure the
 * lists are reloaded from the entity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;

namespace SphereBrowser
{
    class TagsDialog
    {
        /// <summary>
        /// Builds the dialog minimized and registers it with the rendering view, so it stays hidden
        /// until ShowDialog(true). Size and location are set before CreateControls because the
        /// whole layout there is computed from the dialog's width and height.
        /// </summary>
        public TagsDialog(XnaRM.RenderingView p_renderingView, System.Drawing.Size p_dlgSize, System.Drawing.Point p_dlgLocation)
        {
            m_tagsDlg = new DockingDialog(p_renderingView.DialogFramework);
            m_tagsDlg.SetLocation(p_dlgLocation.X, p_dlgLocation.Y);
            m_tagsDlg.SetSize(p_dlgSize.Width, p_dlgSize.Height);
            m_tagsDlg.IsMinimized = true;
            m_tagsDlg.SetBackgroundColors(new Color(192, 192, 192));
            m_tagsDlg.CaptionHeight = m_captionHeight;
            m_tagsDlg.SetCaptionEnabled(true);
            m_tagsDlg.SetCaptionText("Del.icio.us Tags");
            m_tagsDlg.NeglectMouseEvent = false;
            m_tagsDlg.SwallowMouseEvent = true;
            m_tagsDlg.CanHaveContextMenu = false;
            m_tagsDlg.ScreenDepth = 4;
            // Modal and priority are kept on while the dialog is up; UpdateMyTagsWithCheck
            // switches both off only while its error message box is open.
            m_tagsDlg.IsModal = true;
			m_tagsDlg.Priority = true;
			m_tagsDlg.DebugName="TagsDialog";
            p_renderingView.AddDialog(m_tagsDlg);
            CreateControls();
        }
        private void CreateControls()
        {
            int yTagsList = 0;

            int margin = 10;
            int rowHeight = 10;
            int captionHeight = 30;
            int buttonHeight = 20;
            // Both lists get equal halves of the height left after the caption, the fixed rows and
            // the margins; for a 400-pixel dialog, (400 - 18 - 30 - 20 - 40 - 70) / 2 = 111 pixels
            // each.
            int tagsListHeight = (m_tagsDlg.Height - m_captionHeight - captionHeight - 2 * margin - 2 * buttonHeight - 7 * margin) / 2;
            int tagsListWidth = m_tagsDlg.Width - margin - margin;
            int buttonWidth = m_tagsDlg.Width / 3;
            int labelWidth = 55;
            // Placed first with a guessed width of 55, then measured with GetLength and moved so
            // the label's right edge sits margin pixels inside the dialog's right border.
            m_stMytags = m_tagsDlg.AddStatic(m_idControl++, "My tags", m_tagsDlg.Width-margin- labelWidth, yTagsList, labelWidth, rowHeight);
            labelWidth = m_stMytags.GetLength();
            m_stMytags.SetLocation(m_tagsDlg.Width - margin- labelWidth, yTagsList);
            m_stMytags.SetSize(labelWidth, rowHeight);

            // yTagsList is the running top of the next row; each row advances it by its own height
            // plus one margin.
            yTagsList += rowHeight + margin;
            m_mytagsListbox = m_tagsDlg.AddListBox(m_idControl++, margin, yTagsList, tagsListWidth, tagsListHeight);
            m_mytagsListbox.BPushable = true;
            // Both list boxes share ListboxSelection, which tells them apart by sender.
            m_mytagsListbox.Selection += new EventHandler(ListboxSelection);
            yTagsList += tagsListHeight + margin;
            m_tagsEditbox = m_tagsDlg.AddEditBox(m_idControl++, "", margin, yTagsList, tagsListWidth, captionHeight);
            m_tagsEditbox.Changed += new EventHandler(TagsEditboxChanged);
            yTagsList += captionHeight + margin;
            // Add and Modify sit in the left column at x = margin; Delete and Close end margin
            // pixels from the right edge, and every button is a third of the dialog width.
            m_addButton = m_tagsDlg.AddButton(m_idControl++, "Add", margin, yTagsList, buttonWidth, buttonHeight);
            m_addButton.Click += new EventHandler(AddButtonClick);
            m_deleteButton = m_tagsDlg.AddButton(m_idControl++, "Delete", m_tagsDlg.Width - margin - buttonWidth, yTagsList, buttonWidth, buttonHeight);
            m_deleteButton.Click += new EventHandler(DeleteButtonClick);
            yTagsList += buttonHeight + margin;
            m_modifyButton = m_tagsDlg.AddButton(m_idControl++, "Modify", margin, yTagsList, buttonWidth, buttonHeight);
            m_modifyButton.Click += new EventHandler(ModifyButtonClick);
            m_closeButton = m_tagsDlg.AddButton(m_idControl++, "Close", m_tagsDlg.Width - margin - buttonWidth, yTagsList, buttonWidth, buttonHeight);
            m_closeButton.Click += new EventHandler(CloseButtonClick);
            yTagsList += buttonHeight + margin;
            // labelWidth still holds the measured width of "My tags" here, so it is only a
            // starting value that the next two lines replace with this label's own measured width.
            m_stCommon = m_tagsDlg.AddStatic(m_idControl++, "Common tags", m_tagsDlg.Width - margin - labelWidth, yTagsList, labelWidth, rowHeight);
            labelWidth = m_stCommon.GetLength();
            m_stCommon.SetLocation(m_tagsDlg.Width - margin - labelWidth, yTagsList);
            m_stCommon.SetSize(labelWidth, rowHeight);
            yTagsList += rowHeight + margin;
            m_commonListbox = m_tagsDlg.AddListBox(m_idControl++, margin, yTagsList, tagsListWidth, tagsListHeight);
            m_commonListbox.BPushable = true;
            m_commonListbox.Selection += new EventHandler(ListboxSelection);
        }

        private void TagsEditboxChanged(object sender, EventArgs e)
        {
            EnablingButtons();
        }

        private void ListboxSelection(object sender, EventArgs e)
        {
            // Works as a toggle: clicking the already pushed item un-pushes it, and clicking any
            // other item makes it the only pushed item across both lists.
            ListBox l_listBox = sender == m_mytagsListbox ? m_mytagsListbox : m_commonListbox;
            int index = l_listBox.GetSelectedIndex(0);
            // The pushed state is read before all items are cleared, because that clearing would
            // otherwise hide whether the clicked item was pushed.
            bool bPrevPushed = l_listBox.IsItemPushed(index);
            l_listBox.ToggleAllItemPushed(false);
            if (!bPrevPushed)
            {
                l_listBox.ToggleItemPushed(index);
                ListBox l_listBox2 = sender == m_mytagsListbox ? m_commonListbox : m_mytagsListbox;
                l_listBox2.ToggleAllItemPushed(false);              
                // The chosen tag goes into the edit box so the Delete, Modify or Add conditions
                // can compare it with the own-tags list.
                m_tagsEditbox.Text = l_listBox.GetSelectedItem().ItemText;
            }
            EnablingButtons();
        }
        private void UpdateMyTagsWithCheck()
        {
            // Sends the whole own-tags list, as it now stands, as the entity's new tag set.
            if (!UpdateMyTags(m_mytagsListbox.ItemTextsToList()))  // Failure
            {
                // Reloading from the entity throws away the local list change that just failed and
                // resets the edit box and buttons.
                this.SetEntity(m_fileEntity, m_previewDialog);

                // Modal and priority are dropped so the message box can take input; the handler on
                // its button restores both when it is clicked.
                m_tagsDlg.IsModal = false;
				m_tagsDlg.Priority = false;
                Button l_button = Main.MessageBoxDialog.Show("SphereBrowser", "Unsuccessful del.icio.us update", Main.MessageBoxDialog.IconType.Exclamation);
                l_button.Click += delegate(object sender, EventArgs e) { m_tagsDlg.IsModal = true;
				m_tagsDlg.Priority = true;
				};
            }
            else
            {
                // After a successful update nothing stays selected, which leaves only Add possible
                // until the user picks or types again.
                m_tagsEditbox.Clear();
                m_mytagsListbox.ToggleAllItemPushed(false);
                m_commonListbox.ToggleAllItemPushed(false);
            }
        }
        private void DeleteMyTag(int p_index)
        {
            // A negative index means no matching item, and it is ignored.
            if (p_index >= 0)
            {
                m_mytagsListbox.RemoveAt(p_index);
            }
        }
        /// <summary>
        /// Adds the edit box text as a new own tag only when it is non-empty and not already in the
        /// list; returns whether an item was added. For example, "news" with "news" already listed
        /// returns false and changes nothing.
        /// </summary>
        private bool AddMyTag()
        {
            string tag = m_tagsEditbox.Text;
            int index = m_mytagsListbox.TextToIndex(tag);
            if (index < 0 && tag != null && tag.Length > 0)
            {
                object objClicked = new object();
                m_mytagsListbox.AddItem(tag, objClicked);
                return true;
            }
            return false;
        }
        private void RefreshButton(object sender)
        {
            // Workaround for lost focus
            Button l_button = (Button)sender;
            if ( l_button != null)
                l_button.Refresh();      
        }

        private void AddButtonClick(object sender, EventArgs e)
        {
            RefreshButton(sender);
            // The backend is contacted only when an item was actually added.
            if (AddMyTag())
                UpdateMyTagsWithCheck();
            EnablingButtons();
        }
        private void DeleteButtonClick(object sender, EventArgs e)
        {
            RefreshButton(sender);
            // A pushed item is deleted first; with nothing pushed, the item whose text equals the
            // edit box is deleted instead.
            int index = m_mytagsListbox.GetFirstPushedIndex();
            if (index < 0)
                index = m_mytagsListbox.TextToIndex(m_tagsEditbox.Text);
            if (index >= 0)
            {
                DeleteMyTag(index);
                UpdateMyTagsWithCheck();
            }
            EnablingButtons();
        }

        void ModifyButtonClick(object sender, EventArgs e)
        {
            RefreshButton(sender);
            int index_old = m_mytagsListbox.GetFirstPushedIndex();
            // Acts only when a pushed item exists and the edit text differs from it. The old item
            // is removed before AddMyTag runs, and the update is sent whatever AddMyTag returns:
            // if the new text is already listed or empty, the result is just the removal.
            if (index_old >= 0 && m_mytagsListbox.GetItem(index_old).ItemText != m_tagsEditbox.Text)
            {
                DeleteMyTag(index_old);
                AddMyTag();
                UpdateMyTagsWithCheck();
            }
            EnablingButtons();
        }

        private void CloseButtonClick(object sender, EventArgs e)
        {
            // After hiding, the preview dialog and the global tag list box are rebuilt so they
            // show the tags as now stored.
            this.ShowDialog(false);
            m_closeButton.Refresh();          // force the pressed button to go back out
            m_previewDialog.RefreshTexts();
            SphereBrowser.g_sphereBrowserWidget.CreateTagListBox();
        }

        /// <summary>
        /// Sets the enabled state of Delete, Add and Modify; the three conditions exclude each
        /// other, so at most one of them is enabled at a time.
        /// </summary>
        private void EnablingButtons()
        {
            bool bEnabled = false;
            int index_old = m_mytagsListbox.GetFirstPushedIndex();                                      // old tag of my listbox
            int index_new = m_mytagsListbox.TextToIndex(m_tagsEditbox.Text);                            // new tag as text of my listbox
            // By De Morgan, Delete is enabled when a pushed item exists and the edit box is empty
            // or holds that same item's text, or when nothing is pushed and the edit text matches
            // some item. For example, with item 2 "foo" pushed, text "foo" enables Delete and text
            // "bar" does not.
            if (!((index_old < 0 || m_tagsEditbox.Text.Length != 0) && (index_old >= 0 || index_new < 0) && (index_old < 0 || index_old != index_new)))
                bEnabled = true;
            m_deleteButton.IsEnabled = bEnabled;

            bEnabled = false;
            index_old = m_mytagsListbox.GetFirstPushedIndex();                                          // old tag of my listbox
            // Add needs nothing pushed, plus non-empty edit text that is not yet in the own-tags
            // list, which is the same test AddMyTag applies.
            if (index_old < 0)
            {
                string tag = m_tagsEditbox.Text;                            // new tag
                index_new = m_mytagsListbox.TextToIndex(tag);               // new tag as text of my listbox
                if (index_new < 0 && tag != null && tag.Length > 0)
                    bEnabled = true;
            }
            m_addButton.IsEnabled = bEnabled;

            bEnabled = false;
            index_old = m_mytagsListbox.GetFirstPushedIndex();                                          // old tag of my listbox
            // Modify needs a pushed item and non-empty edit text that differs from that item's
            // text.
            if (index_old >= 0 && m_mytagsListbox.GetItem(index_old).ItemText != m_tagsEditbox.Text && m_tagsEditbox.Text.Length > 0)
                bEnabled = true;
            m_modifyButton.IsEnabled = bEnabled;
        }
        public void ShowDialog(bool p_show)
        {
            m_tagsDlg.IsMinimized = !p_show;
        }
        public bool IsVisible()
        {
            return !m_tagsDlg.IsMinimized;
        }
        /// <summary>
        /// A list that was disabled because it was empty is replaced by a fresh list box at the
        /// same place and size when new content will fill it. The old box stays in the dialog but
        /// is hidden, and every replacement uses up another control id.
        /// </summary>
        private void ListboxRecreation(bool p_mytags, bool p_common)
        {
            if (!m_mytagsListbox.IsEnabled && p_mytags)
            {
                m_mytagsListbox.IsVisible = false;      // faster changing with no geometry computation
                System.Drawing.Point l_pos = m_mytagsListbox.GetLocation();
                m_mytagsListbox = m_tagsDlg.AddListBox(m_idControl++, l_pos.X, l_pos.Y, m_mytagsListbox.Width, m_mytagsListbox.Height);  // Workaround, to change editbox condition
                m_mytagsListbox.BPushable = true;
                // The new box must be made pushable and wired to ListboxSelection again, just as
                // in CreateControls.
                m_mytagsListbox.Selection += new EventHandler(ListboxSelection);
            }
            if (!m_commonListbox.IsEnabled && p_common)
            {
                m_commonListbox.IsVisible = false;      // faster changing with no geometry computation
                System.Drawing.Point l_pos = m_commonListbox.GetLocation();
                m_commonListbox = m_tagsDlg.AddListBox(m_idControl++, l_pos.X, l_pos.Y, m_commonListbox.Width, m_commonListbox.Height);  // Workaround, to change editbox condition
                m_commonListbox.BPushable = true;
                m_commonListbox.Selection += new EventHandler(ListboxSelection);
            }
        }
        private void SetListboxEnable()
        {
            // A list is enabled only when it holds items, and a disabled list also hides its
            // scrollbar.
            m_mytagsListbox.IsEnabled = m_mytagsListbox.NumberItems > 0;
            m_commonListbox.IsEnabled = m_commonListbox.NumberItems > 0;
            int l_scrollbarWidth = 16; // default value
            m_mytagsListbox.HideScrollbar = !m_mytagsListbox.IsEnabled;
            m_mytagsListbox.SetScrollbarWidth(l_scrollbarWidth);
            m_commonListbox.HideScrollbar = !m_commonListbox.IsEnabled;
            m_commonListbox.SetScrollbarWidth(l_scrollbarWidth);
        }
        private void SetLists(List<string> p_mytags, List<string> p_common)
        {
            // A single shared object is attached as item data to every item of both lists.
            object objClicked = new object();
            // Recreation happens before filling, so the items go into the replacement box and not
            // into the hidden one.
            ListboxRecreation(p_mytags.Count>0, p_common.Count>0);
            m_mytagsListbox.Clear();
            foreach (string tag in p_mytags)
            {
                m_mytagsListbox.AddItem(tag, objClicked);
            }
            m_commonListbox.Clear();
            foreach (string tag in p_common)
            {
                m_commonListbox.AddItem(tag, objClicked);
            }
        }
        /// <summary>
        /// Loads the entity's own tags by splitting its keyword string on spaces, and its common
        /// tags from the entity manager by URL. A null split result becomes an empty list.
        /// </summary>
        public void SetEntity(FileEntity p_fileEntity, PreviewDialog p_previewDialog)
        {
            m_previewDialog = p_previewDialog;
            m_fileEntity = p_fileEntity;
            List<string> mytags = XnaUtils.Base.StringDivider( m_fileEntity.UrlKeywords, ' ');
            List<string> common = new List<string>();
            SphereBrowser.g_sphereBrowserWidget.MyEntityManager.GetCommonDeliciousTagsList(m_fileEntity.URL, ref common);
            if (mytags == null)
                mytags = new List<string>();
            SetLists(mytags, common);
            // Enabling runs after SetLists because it reads the item counts of the freshly filled
            // lists.
            SetListboxEnable();
            m_tagsEditbox.Clear();
            this.EnablingButtons();
        }
        /// <summary>
        /// Joins tags with single spaces, the reverse of the split in SetEntity; ["a", "b"] gives
        /// "a b" and an empty list gives "".
        /// </summary>
        private string ListToString(List<string> p_tags)
        {
            string tagstring = "";
            foreach (string tag in p_tags)
            {
                if (tagstring.Length > 0)
                    tagstring += " ";
                tagstring += tag;
            }
            return tagstring;
        }
        private bool UpdateMyTags(List<string> p_mytags)
        {
            string mytags = ListToString(p_mytags);
            // The wait cursor covers the possibly slow refresh call, and the arrow is set back
            // afterwards whether the call succeeded or not.
            Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.WaitCursor);
            bool success = m_fileEntity.EntityManager.RefreshMyTags(m_fileEntity, ref mytags);
            Main.Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);
            return success;
        }
        private DockingDialog m_tagsDlg = null;
        /// <summary>
        /// This caption height is used both for the dialog caption and in the list height
        /// calculation in CreateControls.
        /// </summary>
        private int m_captionHeight = 18;
        /// <summary>
        /// Next control id; it is incremented for each control created, including list boxes
        /// recreated later.
        /// </summary>
        private int m_idControl = 1;
        private StaticText m_stMytags = null;
        private StaticText m_stCommon = null;
        private ListBox m_mytagsListbox = null;
        private ListBox m_commonListbox = null;
        private EditBox m_tagsEditbox = null;
        private Button m_addButton = null;
        private Button m_deleteButton = null;
        private Button m_modifyButton = null;
        private Button m_closeButton = null;
        FileEntity m_fileEntity = null;
        PreviewDialog m_previewDialog = null;

    }
}
