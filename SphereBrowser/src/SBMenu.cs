/*
 * Builds the main and context menu entries of the browser and carries out their actions: clipboard
 * cut, copy and paste, new folder, delete, view reset, help and the sort orders of the active
 * folder. Each item is registered with the host menu as an action delegate plus optional delegates
 * that say whether it is enabled and whether its sort order is the current one. m_contextEntity is
 * shared between calls: AppendContextMenu and IsEnableNewFolder store a target there, and
 * PasteFunc and IsEnablePaste read it later, so a paste acts on whatever was stored last.
 * Clipboard work goes through a new BrowserClipboard bound to the clipboard sphere on every call,
 * and sorting queues a SortingTask on the entity manager's task pool.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Media;
using System.IO;

namespace SphereBrowser
{
    /// <summary>
    /// This class is responsible for all kind of main and context
    /// menu functions.
    /// </summary>
    class SBMenu
    {
        /// <summary>
        /// Source of the current selection and of the task pool that the sorting tasks go to.
        /// </summary>
        private EntityManager m_entityManager = null;
        /// <summary>
        /// Target for Paste and for the Delicious refresh; set while a context menu is built and by
        /// IsEnableNewFolder, and reset to null when the clipboard sphere is right-clicked.
        /// </summary>
        private Entity m_contextEntity = null;
        /// <summary>
        /// Created once here and reused by every New Folder request.
        /// </summary>
        private GetStringDialog m_getStringDialog = null;
        
        /// <summary>
        /// Reads the rendering view through the static widget, so it has to be created after that
        /// widget has its view; SphereBrowser.PostInit creates it right after fetching the view.
        /// </summary>
        internal SBMenu(EntityManager p_EntityManager)
        {
            m_entityManager = p_EntityManager;
            m_getStringDialog = new GetStringDialog(SphereBrowser.g_sphereBrowserWidget.RenderingView);
        }

        /// <summary>
        /// No function
        /// </summary>
        private bool DisableMenuitem()
        {
            return false;
        }

        /// <summary>
        /// No function
        /// </summary>
        private bool EnableMenuitem()
        {
            return true;
        }

        /// <summary>
        /// Appends menuitems to the main menu
        /// </summary>
        internal void AppendMainMenu(XnaUtils.IWidgetMenu p_menu)
        {
            // One-character suffixes that tell the ascending and descending variants of each sort
            // label apart.
            string arrUp = new String('\u01FD', 1);
            string arrDown = new String('\u01FE', 1);

            // The integer argument is 1 for the clipboard items, 2 for the sorting and view items
            // and 3 for the help items. The fourth argument decides enablement, and for sort items
            // the fifth reports whether the active folder already uses that order.
            p_menu.Append("Cut", 1, new XnaUtils.EmptyDelegate(CutFunc), new XnaUtils.BoolDelegate(IsEnableCutCopy), null);
            p_menu.Append("Copy", 1, new XnaUtils.EmptyDelegate(CopyFunc), new XnaUtils.BoolDelegate(IsEnableCutCopy), null);
            p_menu.Append("Paste", 1, new XnaUtils.EmptyDelegate(PasteFunc), new XnaUtils.BoolDelegate(IsEnablePaste), null);

            // Each sort key has an ascending and a descending item, both with a fixed true enable
            // check and a checked test against the active folder's SortingStrategy.
            p_menu.Append("Sort by file Name " + arrUp, 2, new XnaUtils.EmptyDelegate(SortAscendingByNameFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedAscendingByNameFunc));
            p_menu.Append("Sort by file Name " + arrDown, 2, new XnaUtils.EmptyDelegate(SortDescendingByNameFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedDescendingByNameFunc));

            p_menu.Append("Sort by file Size " + arrUp, 2, new XnaUtils.EmptyDelegate(SortAscendingBySizeFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedAscendingBySizeFunc));
            p_menu.Append("Sort by file Size " + arrDown, 2, new XnaUtils.EmptyDelegate(SortDescendingBySizeFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedDescendingBySizeFunc));

            p_menu.Append("Sort by file Type " + arrUp, 2, new XnaUtils.EmptyDelegate(SortAscendingByTypeFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedAscendingByTypeFunc));
            p_menu.Append("Sort by file Type " + arrDown, 2, new XnaUtils.EmptyDelegate(SortDescendingByTypeFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedDescendingByTypeFunc));

            p_menu.Append("Sort by file Date " + arrUp, 2, new XnaUtils.EmptyDelegate(SortAscendingByDateFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedAscendingByDateFunc));
            p_menu.Append("Sort by file Date " + arrDown, 2, new XnaUtils.EmptyDelegate(SortDescendingByDateFunc), new XnaUtils.BoolDelegate(EnableMenuitem), new XnaUtils.BoolDelegate(IsSortedDescendingByDateFunc));

            // Neither an enable nor a checked delegate is given, so this code offers Reset view in
            // every state.
            p_menu.Append("Reset view", 2, new XnaUtils.EmptyDelegate(ResetViewFunc), null, null);

            p_menu.Append("Help Contents", 3, new XnaUtils.EmptyDelegate(StartHelp), null, null);
            p_menu.Append("About Spherebrowser", 3, new XnaUtils.EmptyDelegate(AboutSpherebrowser), null, null);
        }

        /// <summary>
        /// Possibility to append menuitems to the context menu
        /// The main class needs to append also some menuitems
        /// </summary>
        internal bool AppendContextMenu(int p_x, int p_y, int p_which, XnaUtils.IWidgetMenu p_menu)
        {
            // p_which 1 gives a short Cut, Copy and Cancel menu; 2 to 5 pick one of the list
            // boxes; any other value falls through to hit testing under the cursor. Every list
            // branch returns false and only the entity branch returns true.
            if (p_which == 1)
            {
                p_menu.Append("Cut", 0, new XnaUtils.EmptyDelegate(CutFunc), null, null);
                p_menu.Append("Copy", 0, new XnaUtils.EmptyDelegate(CopyFunc), null, null);
                // Cancel carries no action.
                p_menu.Append("Cancel", 0, null, null, null);
                return false;
            }

            TagList tagList = null;
            // Only the file name list (case 5) gets paging without Select All and Deselect All.
            bool createAllItems = true;
            switch (p_which)
            {
                case 2:
                    tagList = SphereBrowser.g_sphereBrowserWidget.TagListMyFiles;
                    break;
                case 3:
                    tagList = SphereBrowser.g_sphereBrowserWidget.TagListMyDelicious;
                    break;
                case 4:
                    tagList = SphereBrowser.g_sphereBrowserWidget.TagListCommonDelicious;
                    break;
                case 5:
                    tagList = SphereBrowser.g_sphereBrowserWidget.FileNameList;
                    createAllItems = false;
                    break;
            }

            if (tagList != null)
            {
                p_menu.Append("Page Up", 0, new XnaUtils.EmptyDelegate(tagList.PageUpInListbox), new XnaUtils.BoolDelegate(tagList.IsPageUpEnable), null);
                p_menu.Append("Page Down", 0, new XnaUtils.EmptyDelegate(tagList.PageDownInListbox), new XnaUtils.BoolDelegate(tagList.IsPageDownEnable), null);
                if (createAllItems)
                {
                    p_menu.Append("Select All", 0, new XnaUtils.EmptyDelegate(tagList.SelectAllInListbox), null, null);
                    p_menu.Append("Deselect All", 0, new XnaUtils.EmptyDelegate(tagList.DeselectAllInListbox), null, null);
                }
                return false;
            }

            // When p_which named no list, a list under the cursor still gets its special context
            // menu from the controller, and nothing is appended here.
            if (SphereBrowser.g_sphereBrowserWidget.TagListMyFiles.IsCursorOnMe())
            {
                Main.Controller.g_controller.CreateSpecialContextMenu(p_x, p_y, (int)ContextMenuType.CMT_ONMYFILETAGLIST);
                return false;
            }
            if (SphereBrowser.g_sphereBrowserWidget.TagListMyDelicious.IsCursorOnMe())
            {
                Main.Controller.g_controller.CreateSpecialContextMenu(p_x, p_y, (int)ContextMenuType.CMT_ONMYDELICIOUSTAGLIST);
                return false;
            }
            if (SphereBrowser.g_sphereBrowserWidget.TagListCommonDelicious.IsCursorOnMe())
            {
                Main.Controller.g_controller.CreateSpecialContextMenu(p_x, p_y, (int)ContextMenuType.CMT_ONCOMMONDELICIOUSTAGLIST);
                return false;
            }
            if (SphereBrowser.g_sphereBrowserWidget.FileNameList.IsCursorOnMe())
            {
                Main.Controller.g_controller.CreateSpecialContextMenu(p_x, p_y, (int)ContextMenuType.CMT_ONFILENAMELIST);
                return false;
            }

            // The entity under the cursor picks the variant that follows: clipboard sphere,
            // Delicious sphere, child of the clipboard sphere, or any other entity or empty space.
            Entity pickedEntity = SphereBrowser.g_sphereBrowserWidget.GetPickedEntity(p_x, p_y);
            bool clipboardSelected = pickedEntity is ClipboardEntity;
            // True for files placed on the clipboard sphere; they get only the common items below.
            bool clipboardChildSelected = pickedEntity != null && pickedEntity.Parent != null &&
                pickedEntity.Parent is ClipboardEntity;
            bool deliciousSelected = pickedEntity is DeliciousEntity;

            // Cleared first so that a target from an earlier menu cannot carry over when nothing
            // suitable is picked.
            m_contextEntity = null;
            if (clipboardSelected)
            {
                // Clearing the selection keeps Cut and Copy out of this menu, because
                // IsEnableCutCopy needs a selection; Paste and New Folder are skipped for the
                // clipboard sphere further down.
                m_entityManager.DeselectEntities();
                p_menu.Append("Clear clipboard", 0, new XnaUtils.EmptyDelegate(ClearClipboardFunc), null, null);
            }
            else if (deliciousSelected)
            {
                m_entityManager.DeselectEntities();
                // The Delicious sphere becomes the paste target; with the selection cleared,
                // IsEnableNewFolder fails and paste depends on the Delicious flag alone.
                p_menu.Append("Refresh Del.icio.us", 0, new XnaUtils.EmptyDelegate(RefreshDeliciousFunc), null, null);
                m_contextEntity = pickedEntity;
            }
            else
            {
                // Adds the picked entity to the selection instead of replacing it; with nothing
                // under the cursor the whole selection is cleared and m_contextEntity stays null.
                SphereBrowser.g_sphereBrowserWidget.SelectClickedEntity(p_x, p_y, false);
                m_contextEntity = pickedEntity;
            }

            // These three items appear in every menu built by the entity branch.
            p_menu.Append("Reset View", 0, new XnaUtils.EmptyDelegate(ResetViewFunc), null, null);

            p_menu.Append("Help", 0, new XnaUtils.EmptyDelegate(StartHelp), null, null);

            p_menu.Append("Deselect All", 0, new XnaUtils.EmptyDelegate(DeselectAllFunc), null, null);

            // Returns before Cut, Copy, Paste and New Folder for items inside the clipboard
            // sphere.
            if (clipboardChildSelected)
                return true;

            // Cut and Copy need a selection in which every entity lies at least two levels below a
            // root.
            if (IsEnableCutCopy())
            {
                p_menu.Append("Cut", 0, new XnaUtils.EmptyDelegate(CutFunc), null, null);
                p_menu.Append("Copy", 0, new XnaUtils.EmptyDelegate(CopyFunc), null, null);
            }

            if (!clipboardSelected)
            {
                // IsEnablePaste runs IsEnableNewFolder, which may replace m_contextEntity with the
                // single selected folder, so the paste target can differ from the picked entity.
                if (IsEnablePaste(deliciousSelected))
                    p_menu.Append("Paste", 0, new XnaUtils.EmptyDelegate(PasteFunc), null, null);
                if (IsEnableNewFolder())
                    p_menu.Append("New Folder", 0, new XnaUtils.EmptyDelegate(NewFunc), null, null);
            }

            return true;
        }

        /// <summary>
        /// Clears the selection through the manager reached from the My Computer entity rather than
        /// through m_entityManager.
        /// </summary>
        private void DeselectAllFunc()
        {
            SphereBrowser.g_sphereBrowserWidget.MyComputerEntity.EntityManager.DeselectEntities();
        }

        private void ResetViewFunc()
        {
            SphereBrowser.g_sphereBrowserWidget.ResetViewFunc();
        }

        /// <summary>
        /// Start help (html file) from the Help folder
        /// </summary>
        internal void StartHelp()
        {
            // Both help pages are looked up as media files and handed to the controller's browser
            // launcher.
            string urlToHelp = XnaUtils.Base.FindMediaFileNoException("Help\\HELPindex.html");
            Main.Controller.g_controller.LaunchBrowser(urlToHelp);
        }

        /// <summary>
        /// Start the About text (html file) from the Help folder
        /// </summary>
        private void AboutSpherebrowser()
        {
            string urlToAbout = XnaUtils.Base.FindMediaFileNoException("Help\\SBAbout.htm");
            Main.Controller.g_controller.LaunchBrowser(urlToAbout);
        }

        /// <summary>
        /// Hands the current selection to a new BrowserClipboard bound to the clipboard sphere;
        /// with nothing selected it only beeps. The Ctrl+X shortcut reaches this only after
        /// IsEnableCutCopy has passed.
        /// </summary>
        internal void CutFunc()
        {
            List<Entity> list = m_entityManager.GetSelectedEntities();
            if (list.Count > 0)
            {
                BrowserClipboard clipboard = new BrowserClipboard(m_entityManager, SphereBrowser.g_sphereBrowserWidget.ClipboardEntity);
                clipboard.SelectedEntities = list;
                clipboard.CutFunc();
            }
            else
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Same flow as CutFunc, ending in BrowserClipboard.CopyFunc.
        /// </summary>
        internal void CopyFunc()
        {
            List<Entity> list = m_entityManager.GetSelectedEntities();
            if (list.Count > 0)
            {
                BrowserClipboard clipboard = new BrowserClipboard(m_entityManager, SphereBrowser.g_sphereBrowserWidget.ClipboardEntity);
                clipboard.SelectedEntities = list;
                clipboard.CopyFunc();
            }
            else
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Pastes into m_contextEntity, so a context menu build or an IsEnablePaste call must have
        /// stored a folder there first; otherwise it beeps. A successful paste empties both the
        /// system clipboard and the clipboard sphere.
        /// </summary>
        internal void PasteFunc()
        {
            DirEntity dirEntity = m_contextEntity as DirEntity;
            if (dirEntity != null)
            {
                BrowserClipboard clipboard = new BrowserClipboard(m_entityManager, SphereBrowser.g_sphereBrowserWidget.ClipboardEntity);
                clipboard.SelectedDirEntity = dirEntity;
                if (clipboard.PasteFunc())
                    ClearClipboardFunc();
            }
            else
                SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Example: My Computer has no parent, so its direct children have no grandparent and are
        /// refused, while an entity two levels below it passes. Children of the clipboard sphere
        /// are refused the same way. A null or empty selection gives false.
        /// </summary>
        internal bool IsEnableCutCopy()
        {
            List<Entity> list = m_entityManager.GetSelectedEntities();
            if (list == null || list.Count < 1)
                return false;
            foreach (Entity entity in list)
            {
                if (entity.Parent == null || entity.Parent.Parent == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only for exactly one selected DirEntity that has a parent; as a side effect it
        /// stores that folder in m_contextEntity for a later paste or new folder.
        /// </summary>
        private bool IsEnableNewFolder()
        {
            List<Entity> list = m_entityManager.GetSelectedEntities();
            if (list == null || list.Count != 1)
                return false;
            DirEntity dirEntity = list[0] as DirEntity;
            if (dirEntity == null || dirEntity.Parent == null)
                return false;

            m_contextEntity = dirEntity;
            return true;
        }

        /// <summary>
        /// Used by the Ctrl+V shortcut and the main menu; the Delicious flag comes from the first
        /// selected entity instead of a picked one.
        /// </summary>
        internal bool IsEnablePaste()
        {
            Entity selectedEntity = m_entityManager.GetFirstSelectedEntity();
            return IsEnablePaste(selectedEntity is DeliciousEntity);
        }

        /// <summary>
        /// Without a single selected folder and without the Delicious flag, paste is refused before
        /// any clipboard check. Otherwise BrowserClipboard decides against m_contextEntity, which
        /// in the Delicious case is whatever an earlier context menu stored.
        /// </summary>
        internal bool IsEnablePaste(bool p_delicious)
        {
            if (!IsEnableNewFolder() && !p_delicious)
                return false;
            
            BrowserClipboard clipboard = new BrowserClipboard(m_entityManager, SphereBrowser.g_sphereBrowserWidget.ClipboardEntity);
            clipboard.SelectedDirEntity = m_contextEntity;

            return clipboard.IsEnablePaste();
        }

        /// <summary>
        /// Callback from the name dialog. It works on the first selected folder, which NewFunc
        /// selected singly, and clears the selection before checking the name, so an empty name
        /// still deselects. The int argument is ignored.
        /// </summary>
        internal void NewFuncWithString(string p_folder, int p_notused)
        {
            DirEntity dirEntity = m_entityManager.GetFirstSelectedEntity() as DirEntity;
            if (dirEntity != null)
            {
                m_entityManager.DeselectEntities();
                if (p_folder.Length < 1)
                    return;

                try
                {
                    // Path.Combine returns p_folder unchanged when it is a rooted path, so the
                    // folder is then created at that path instead of under dirEntity.
                    string newdirurl = Path.Combine(dirEntity.URL, p_folder);
                    if (!Directory.Exists(newdirurl))
                    {
                        Directory.CreateDirectory(newdirurl);
                    }
                    else
                    {
                        Main.MessageBoxDialog.Show(p_folder, "Folder already exists!", Main.MessageBoxDialog.IconType.Exclamation);
                    }
                }
                catch
                {
                    // Reached by any exception from building the path or creating the folder, such
                    // as an invalid name or missing rights.
                    Main.MessageBoxDialog.Show(p_folder, "Unsuccessful folder creation!", Main.MessageBoxDialog.IconType.Exclamation);
                }
            }
        }

        /// <summary>
        /// The context menu is hidden before the dialog opens, and the folder is selected singly
        /// afterwards so that NewFuncWithString finds it as the first selected entity when the name
        /// comes back.
        /// </summary>
        internal void NewFunc()
        {
            DirEntity dirEntity = m_entityManager.GetFirstSelectedEntity() as DirEntity;
            if (dirEntity != null)
            {
                Main.Controller.g_controller.HideContextMenu();

                m_getStringDialog.Initialize("Type the new folder's name", true, null, 0, new XnaUtils.TwoParamsDelegate<string, int>(NewFuncWithString));

                m_entityManager.SelectSingleEntity(dirEntity);
            }
        }

        /// <summary>
        /// Removes the given entities from the file list on the system clipboard while keeping its
        /// drop effect, then refills the clipboard sphere from the names left. Returns early when
        /// the clipboard has no file list or no drop effect.
        /// </summary>
        private void DeleteFromClipboard(List<Entity> p_list)
        {
            IDataObject f_dataObject = Clipboard.GetDataObject();
            if (!f_dataObject.GetDataPresent(DataFormats.FileDrop))
                return;

            string[] newFileList, oldFileList = (string[])f_dataObject.GetData(DataFormats.FileDrop);
            MemoryStream dropEffect = (MemoryStream)f_dataObject.GetData("Preferred DropEffect", true);
            if (dropEffect == null)
                return;

            // The drop effect is stored as a 4-byte value; its first byte is enough for the values
            // compared next.
            int dragDropEffect = dropEffect.ToArray()[0];
            // Only Move (2), the cut case, and Copy|Link (1|4 = 5) are handled; any other effect
            // leaves the clipboard as it is.
            if (dragDropEffect != (int)DragDropEffects.Move && dragDropEffect != (int)(DragDropEffects.Copy | DragDropEffects.Link))
                return;
            
            // Example: three files on the clipboard and one entity to remove give n = 2; removing
            // as many as are listed, or more, clears everything.
            int n = oldFileList.Length - p_list.Count;
            if (n < 1)
            {
                ClearClipboardFunc();
                return;
            }

            newFileList = new string[n];

            List<string> newNames = new List<string>();
            int cnt = 0;
            foreach (string name in oldFileList)
            {
                bool added = true;
                foreach (Entity entry in p_list)
                {
                    // Names are matched by exact, case-sensitive comparison with CleanURL.
                    if (entry.CleanURL == name)
                    {
                        added = false;
                        break;
                    }
                }
                // Names that survive are copied in their clipboard order, at most n of them, which
                // bounds the writes into newFileList.
                if (added && cnt < n)
                {
                    newFileList[cnt] = name;
                    newNames.Add(name);
                    cnt++;
                }
            }

            // Clearing also empties the clipboard sphere, which CallingClipboardAddTask then
            // refills with the surviving names.
            ClearClipboardFunc();

            BrowserClipboard clipboard = new BrowserClipboard(m_entityManager, SphereBrowser.g_sphereBrowserWidget.ClipboardEntity);
            clipboard.CallingClipboardAddTask(newNames);

            DataObject f_data = new DataObject(DataFormats.FileDrop, newFileList);

            // Rebuilds the drop effect in the same 4-byte layout with the effect in the first
            // byte, so a cut stays a cut.
            MemoryStream dropEffectStream = new MemoryStream(4);
            byte[] dataEffect = new byte[] { (byte)dragDropEffect, 0, 0, 0 };
            dropEffectStream.Write(dataEffect, 0, dataEffect.Length);
            f_data.SetData("Preferred DropEffect", dropEffectStream);

            Clipboard.SetDataObject(f_data);
        }

        /// <summary>
        /// Deletes one entity from disk; entities whose parent is not a DirEntity are skipped. Any
        /// exception is shown in a message box and swallowed, so the loop in DeleteFunc goes on
        /// with the next entity.
        /// </summary>
        private void DeleteFuncHelper(Entity p_entity)
        {
            DirEntity dirEntityParent = p_entity.Parent as DirEntity;
            // A file under the Delicious sphere counts as a Delicious link: it is removed from the
            // service first with the saved login and 10000 as the timeout argument, and the
            // Delicious sphere is refreshed afterwards.
            bool deliciousLinkToDelete = (p_entity is FileEntity) && (dirEntityParent is DeliciousEntity);

            if (dirEntityParent == null)
                return;

            try
            {
                if (p_entity is FileEntity)
                {
                    if (deliciousLinkToDelete)
                        XnaUtils.HTMLUtils.DeleteDeliciousLink(XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin,
                            XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword, p_entity.URL, 10000);

                    // Files go to the recycle bin; this call is made with the URL for Delicious
                    // links too.
                    ShellLib.ShellFileOperation.DeleteFileToRecycleBin(p_entity.URL);

                    if (deliciousLinkToDelete)
                        m_entityManager.RefreshDeliciousSphere(false);
                }
                else if (p_entity is DirEntity)
                {
                    // Folders are deleted recursively and directly, not through the recycle bin,
                    // and their parent is refreshed afterwards; file deletions do not refresh the
                    // parent here.
                    Directory.Delete(p_entity.URL, true);

                    dirEntityParent.EntityManager.RefreshDirEntity(dirEntityParent, false);
                }
            }
            catch (Exception e)
            {
                Main.MessageBoxDialog.Show("File operation failed", "Failed to perform the specified operation:\n\n" + e.Message, Main.MessageBoxDialog.IconType.Exclamation);
            }
        }

        /// <summary>
        /// Builds a confirmation text and leaves the deletion to the OK button's click handler, so
        /// nothing is deleted before the user confirms. A null or empty selection returns at once.
        /// </summary>
        internal void DeleteFunc()
        {
            List<Entity> list = m_entityManager.GetSelectedEntities();
            if (list == null || list.Count < 1)
                return;

            int directoriesCount = 0;
            int deliciousLinksCount = 0;
            // Folders are counted as folders; of the other entities, those under a DeliciousEntity
            // count as links and the rest as files.
            foreach (Entity entry in list)
            {
                if (entry is DirEntity)
                    directoriesCount++;
                else if (entry.Parent is DeliciousEntity)
                    deliciousLinksCount++;
            }

            string top = "";
            string bottom = "";
            // Only the first entity's parent decides the clipboard case, and then the whole list
            // is taken off the clipboard instead of being deleted from disk.
            if (list[0].Parent is ClipboardEntity)
            {
                top = "Clipboard";
                bottom = "Are you sure to delete the selected items?";
            }
            else if (list.Count == 1)
            {
                Entity entity = list[0];

                if (deliciousLinksCount == 1)
                {
                    top = (entity as FileEntity).UrlDescription;
                    bottom = "Are you sure to delete this Del.icio.us link?";
                }
                else
                {
                    top = entity.URL;
                    bottom = "Are you sure to delete?";
                }
            }
            else
            {
                // Example: two files and one folder give "2 Files, 1 Folder"; one file with one
                // link gives "1 File, 1 Del.icio.us Link".
                int filesCount = list.Count - directoriesCount - deliciousLinksCount;
                if (filesCount > 0)
                {
                    top += String.Format("{0} File", filesCount);
                    if (filesCount > 1)
                        top += "s";
                }
                if (directoriesCount > 0)
                {
                    if (top.Length > 0)
                        top += ", ";
                    top += String.Format("{0} Folder", directoriesCount);
                    if (directoriesCount > 1)
                        top += "s";
                }
                if (deliciousLinksCount > 0)
                {
                    if (top.Length > 0)
                        top += ", ";
                    top += String.Format("{0} Del.icio.us Link", deliciousLinksCount);
                    if (deliciousLinksCount > 1)
                        top += "s";
                }

                bottom = "Are you sure to delete all?";
            }

            // Only the OK button gets a handler; Cancel closes the box without any action.
            XnaUtils.Button cancelButton = null;

            XnaUtils.Button okButton = Main.MessageBoxDialog.Show(
                top,
                bottom, Main.MessageBoxDialog.IconType.Question, out cancelButton);

            // The handler keeps the list fetched above and runs later, after the caller may
            // already have changed the selection.
            okButton.Click += delegate(object sender, EventArgs e)
                {
                    if (list[0].Parent is ClipboardEntity)
                    {
                        DeleteFromClipboard(list);
                        return;
                    }

                    foreach (Entity entry in list)
                    {
                        DeleteFuncHelper(entry);
                    }
                };
        }

        /// <summary>
        /// Clears both the system clipboard and the children of the clipboard sphere.
        /// </summary>
        private void ClearClipboardFunc()
        {
            Clipboard.Clear();

            if (SphereBrowser.g_sphereBrowserWidget.ClipboardEntity != null)
                SphereBrowser.g_sphereBrowserWidget.ClipboardEntity.DeleteChildrenTS(false);
        }

        private void RefreshDeliciousFunc()
        {
            m_entityManager.RefreshDeliciousSphere(true);
        }

        // ---------------------------------------------------
        // Sorting Section Start
        // ---------------------------------------------------
        private void SortAscendingByNameFunc()
        {
            // Sorting applies to the folder behind the active folder volume; when that is not a
            // DirEntity nothing is queued. In every sort action the third SortingTask argument is
            // false for the ascending strategies and true for the backward ones.
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.AlphabeticalSortingStrategy, false);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortDescendingByNameFunc()
        {
            // Descending variants pair each backward strategy with the flag set to true.
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.AlphabeticalBackwardSortingStrategy, true );
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }  

        private void SortAscendingBySizeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.FileSizeSortingStrategy, false);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortDescendingBySizeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.FileSizeBackwardSortingStrategy, true);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortAscendingByTypeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.FileTypeSortingStrategy, false);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortDescendingByTypeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.FileTypeBackwardSortingStrategy, true);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortAscendingByDateFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.LastWriteTimeSortingStrategy, false);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private void SortDescendingByDateFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return;
            // do the sorting
            EntityTask task = new SortingTask(folder, SortingStrategyHolder.LastWriteTimeBackwardSortingStrategy, true);
            m_entityManager.TaskManagerPool.AddTask(task, true);
        }

        private bool IsSortedAscendingByNameFunc()
        {
            // Checked test for the menu item: compares the type of the active folder's
            // SortingStrategy and reports false when the active entity is not a folder.
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy AlphabeticalSortingStrategy ???
            if (folder.SortingStrategy is AlphabeticalSortingStrategy )
                return true;
            return false;
        }

        private bool IsSortedDescendingByNameFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy AlphabeticalBackwardSortingStrategy ???
            if (folder.SortingStrategy is AlphabeticalBackwardSortingStrategy)
                return true;
            return false;
        }

        private bool IsSortedAscendingBySizeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy FileSizeSortingStrategy ???
            if (folder.SortingStrategy is FileSizeSortingStrategy )
                return true;
            return false;
        }

        private bool IsSortedDescendingBySizeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy FileSizeBackwardSortingStrategy??
            if (folder.SortingStrategy is FileSizeBackwardSortingStrategy)
                return true;
            return false;
        }

        private bool IsSortedAscendingByTypeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy FileTypeSortingStrategy ???
            if (folder.SortingStrategy is FileTypeSortingStrategy )
                return true;
            return false;
        }

        private bool IsSortedDescendingByTypeFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy FileTypeBackwardSortingStrategy ???
            if (folder.SortingStrategy is FileTypeBackwardSortingStrategy)
                return true;
            return false;
        }

        private bool IsSortedAscendingByDateFunc()
        {
            // A folder whose strategy is none of the eight types tested here shows no sort item
            // checked.
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy LastWriteTimeSortingStrategy ???
            if (folder.SortingStrategy is LastWriteTimeSortingStrategy )
                return true;
            return false;
        }

        private bool IsSortedDescendingByDateFunc()
        {
            DirEntity folder = m_entityManager.ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
            if (folder == null)
                return false;
            // is current sorting strategy LastWriteTimeBackwardSortingStrategy ???
            if (folder.SortingStrategy is LastWriteTimeBackwardSortingStrategy)
                return true;
            return false;
        }
    }
}
