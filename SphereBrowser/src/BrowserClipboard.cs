/*
 * Moves file and folder paths between the sphere browser and the Windows Forms clipboard. Cut and
 * copy put the selected entities' paths on the clipboard as a file drop, together with a
 * "Preferred DropEffect" value that records which of the two it was. Both also queue a task that
 * shows those paths in the clipboard sphere. Paste reads that file drop back and copies or moves
 * each path into the selected directory, recursing through folders, or, when the target is a
 * DeliciousEntity, posts each .URL file as a link. The target directory and the selection must be
 * set through the two write-only properties before pasting or cutting.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using XnaUtils;
using Main;
using PhysicsManagement;

namespace SphereBrowser
{
    class BrowserClipboard
    {
        /// <summary>
        /// Static, so it outlives the instance that filled it: the .URL file entities of the last
        /// cut or copy, searched by path for their keywords when a later paste goes to a Delicious
        /// sphere.
        /// </summary>
        private static List<FileEntity> m_urlEntities = null;
        /// <summary>
        /// Static and shared by all instances: the top-level folders moved during the current
        /// paste, which PasteFunc removes afterwards if no files are left anywhere beneath them.
        /// </summary>
        private static List<string> m_cutParentFolders = null;
        /// <summary>
        /// Full path of the top-level folder being pasted, used to keep that folder's own name in
        /// the destinations of the entries below it; reset to empty before each pasted path.
        /// </summary>
        private string m_mainPasteFolder;
        private DirEntity m_dirEntity = null;
        private List<Entity> m_entities = null;
        private EntityManager m_entityManager = null;
        private ClipboardEntity m_clipboardEntity = null;

        public Entity SelectedDirEntity
        {
            set { m_dirEntity = value as DirEntity; }
        }

        public List<Entity> SelectedEntities
        {
            set { m_entities = value; }
        }

        public BrowserClipboard(EntityManager p_entityManager, ClipboardEntity p_clipboardEntity)
        {
            m_entityManager = p_entityManager;
            m_clipboardEntity = p_clipboardEntity;
            if (m_cutParentFolders == null)
                m_cutParentFolders = new List<string>();
        }

        /// <summary>
        /// Clears the clipboard, then rebuilds m_urlEntities from the selection before writing.
        /// With an empty selection it returns after clearing, which leaves nothing to paste.
        /// m_entities must be set first.
        /// </summary>
        private void CutCopyFunc(bool p_cut)
        {
            Clipboard.Clear();

            if (m_urlEntities == null)
                m_urlEntities = new List<FileEntity>();
            else
                m_urlEntities.Clear();

            int count = m_entities.Count;
            if (count < 1)
                return;
            string[] files = new string[count];
            for (int i = 0; i < count; i++)
            {
                files[i] = m_entities[i].URL;
                FileInfo fi = new FileInfo(m_entities[i].URL);
                // Only entities whose path names an existing file with a .URL extension, in any
                // letter case, are remembered for their keywords.
                if (fi != null && fi.Exists && fi.Extension.ToUpper() == ".URL")
                {
                    FileEntity fe = m_entities[i] as FileEntity;
                    if (fe != null)
                        m_urlEntities.Add(fe);
                }
            }
            DataObject dataObject = new DataObject(DataFormats.FileDrop, files);
            MemoryStream dropEffect = new MemoryStream(4);
            // The shell reads this format as a four-byte little-endian value. DragDropEffects has
            // Copy = 1, Move = 2 and Link = 4, so a cut writes 2 and a copy writes 5, and the
            // paste side reads only the first byte to tell them apart.
            byte[] effectBytes = new byte[] { (byte)(p_cut ? DragDropEffects.Move : DragDropEffects.Copy | DragDropEffects.Link), 0, 0, 0 };
            dropEffect.Write(effectBytes, 0, effectBytes.Length);
            dataObject.SetData("Preferred DropEffect", dropEffect);
            Clipboard.SetDataObject(dataObject);
        }

        /// <summary>
        /// Cut and copy differ only in the effect recorded on the clipboard; both queue the same
        /// task to show the paths in the clipboard sphere.
        /// </summary>
        public void CutFunc()
        {
            CutCopyFunc(true);

            CallingClipboardAddTask(EntityListToUrlList(m_entities));
        }
        
        public void CopyFunc()
        {
            CutCopyFunc(false);

            CallingClipboardAddTask(EntityListToUrlList(m_entities));
        }

        /// <summary>
        /// Handles one pasted path when the target is a Delicious sphere, skipping anything but an
        /// existing .URL file. The file's own path is sent as both link arguments, with the stored
        /// keywords and the login from the settings, and the Delicious sphere is refreshed after
        /// each link.
        /// </summary>
        private void PasteAFileToDelicious(bool p_cut, string p_source)
        {
            FileInfo fi = new FileInfo(p_source);

            if (fi == null || !fi.Exists)
                return;

            if (fi.Extension.ToUpper() != ".URL")
                return;

            string login = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
            string pass = XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword;

            string keywords = "";
            if (m_urlEntities != null)
            {
                // When several remembered entities share the path, the last one with keywords
                // wins; with no match the keywords stay empty.
                for (int i = 0, count = m_urlEntities.Count; i < count; i++)
                {
                    if (p_source == m_urlEntities[i].URL && m_urlEntities[i].UrlKeywords != null)
                        keywords = m_urlEntities[i].UrlKeywords;
                }
            }

            HTMLUtils.AddDeliciousLink(login, pass, p_source, p_source, keywords, 5000);

            m_entityManager.RefreshDeliciousSphere(false);
        }

        /// <summary>
        /// Pastes one file or folder into the selected directory. It returns false when the source
        /// would land on itself, when a folder listing fails, or when a file operation fails
        /// without an overwrite prompt. p_level is 0 for a path taken from the clipboard and grows
        /// by one for each folder level below it.
        /// </summary>
        private bool PasteAFile(bool p_cut, string p_source, int p_level)
        {
            string fileName = Path.GetFileName(p_source);
            if (p_level > 0 && m_mainPasteFolder.Length > 0)
            {
                // Example: with m_mainPasteFolder C:\a\Docs (length 9, name Docs of length 4),
                // nameStart is 5. The source C:\a\Docs\sub\x.txt then keeps Docs\sub\x.txt and
                // lands in its own Docs folder under the target directory.
                int nameStart = m_mainPasteFolder.Length - Path.GetFileName(m_mainPasteFolder).Length; // where the pasted folder's name begins
                fileName = p_source.Substring(nameStart);
            }
            string destination = Path.Combine(m_dirEntity.URL, fileName);
            // Compared without case, so pasting into the folder a path came from does nothing.
            if (p_source.ToUpper().Equals(destination.ToUpper()))
                return false;

            bool bResult = true;

            DirectoryInfo di = new DirectoryInfo(p_source);
            if (di != null && di.Exists)
            {
                // Only the top-level folder is recorded; nested folders are found again beneath it
                // when PasteFunc cleans up after a cut.
                if (p_level == 0)
                {
                    m_mainPasteFolder = p_source;
                    if (p_cut)
                        m_cutParentFolders.Add(p_source);
                }

                try
                {
                    // The destination folder is made before its contents are pasted. Files come
                    // first, then subfolders, each through this same method one level deeper.
                    Directory.CreateDirectory(destination);
                    FileInfo[] files = di.GetFiles();
                    foreach (FileInfo fileinfo in files)
                    {
                        string finalName = Path.Combine(p_source, fileinfo.Name);
                        this.PasteAFile(p_cut, finalName, p_level + 1);
                    }
                    DirectoryInfo[] dirs = di.GetDirectories();
                    foreach (DirectoryInfo dirinfo in dirs)
                    {
                        string finalName = Path.Combine(p_source, dirinfo.Name);
                        this.PasteAFile(p_cut, finalName, p_level + 1);
                    }
                }
                catch
                {
                    // A listing or folder-creation failure ends the walk of this folder with
                    // false; entries already pasted stay where they are.
                    bResult = false;
                }

                return bResult;
            }
            else
            {
                try
                {
                    if (p_cut)
                    {
                        // Moving a folder's files leaves the source folder tree behind; PasteFunc
                        // removes the emptied folders afterwards.
                        File.Move(p_source, destination);
                    }
                    else
                    {
                        File.Copy(p_source, destination, false);
                    }
                }
                catch (SystemException e)
                {
                    // File.Move, and File.Copy without overwrite, throw an IOException when the
                    // destination exists, and that leads to a replace prompt. Any other failure is
                    // reported at once.
                    if (e is IOException)
                    {
                        XnaUtils.Button noButton = null;
                        XnaUtils.Button yesButton = MessageBoxDialog.Show(destination, "Would you like to replace the existing file?", MessageBoxDialog.IconType.Exclamation, out noButton);
                        // The overwrite runs only when the Yes button is clicked. A move deletes
                        // the existing file and then moves; a copy overwrites in place.
                        yesButton.Click += new EventHandler(delegate(object sender, EventArgs args)
                        {
                            try
                            {
                                if (p_cut)
                                {
                                    File.Delete(destination);
                                    File.Move(p_source, destination);
                                }
                                else
                                    File.Copy(p_source, destination, true);
                            }
                            catch (SystemException ex)
                            {
                                MessageBoxDialog.Show("File operation failed", "Failed to perform the specified operation:\n\n" + ex.Message, MessageBoxDialog.IconType.Exclamation);
                                bResult = false;
                            }
                        });
                    }
                    else
                    {
                        MessageBoxDialog.Show("File operation failed", "Failed to perform the specified operation:\n\n" + e.Message, MessageBoxDialog.IconType.Exclamation);
                        bResult = false;
                    }
                }

                return bResult;
            }
        }

        /// <summary>
        /// Pastes every path on the clipboard into the selected directory and returns true only for
        /// a cut. The clipboard must hold a file drop with a DropEffect byte of 2 (move) or 5 (copy
        /// and link), as CutCopyFunc writes. Any other value, or no selected directory, returns
        /// false before anything changes.
        /// </summary>
        public bool PasteFunc()
        {
            IDataObject iData = Clipboard.GetDataObject(); // null on Mono while the clipboard is empty
            if (iData == null || !iData.GetDataPresent(DataFormats.FileDrop) || m_dirEntity == null)
                return false;

            string[] paths = (string[])iData.GetData(DataFormats.FileDrop);
            MemoryStream stream = (MemoryStream)iData.GetData("Preferred DropEffect", true);
            if (stream == null)
                return false;

            int dropEffect = stream.ToArray()[0]; // Mono hands out the one stream the copy wrote: its position is no help
            if (dropEffect != (int)DragDropEffects.Move && dropEffect != (int)(DragDropEffects.Copy | DragDropEffects.Link))
                return false;

            bool bCut = (dropEffect == (int)DragDropEffects.Move);

            Cursor.Current = Cursors.WaitCursor;

            Thread.Sleep(100);
            // Cleared here so that only folders moved by this paste are candidates for removal
            // below.
            m_cutParentFolders.Clear();
            bool bDelicious = m_dirEntity as DeliciousEntity != null;

            foreach (string path in paths)
            {
                m_mainPasteFolder = "";
                if (bDelicious)
                    PasteAFileToDelicious(bCut, path);
                else
                    PasteAFile(bCut, path, 0);
            }

            Cursor.Current = Cursors.Arrow;

            // A moved folder is deleted with everything under it only when no files remain
            // anywhere beneath it. Folders still holding files that failed to move are kept.
            if (m_cutParentFolders.Count > 0)
            {
                foreach(string parent in m_cutParentFolders)
                {
                    DirectoryInfo di = new DirectoryInfo(parent);
                    if (di != null && di.Exists && di.GetFiles("*", SearchOption.AllDirectories).Length == 0)
                        di.Delete(true);
                }
            }

            return bCut;
        }
        
        /// <summary>
        /// Runs the same checks as PasteFunc without touching any file; both must be kept in step
        /// so that an enabled paste is one PasteFunc accepts.
        /// </summary>
        public bool IsEnablePaste()
        {
            IDataObject iData = Clipboard.GetDataObject(); // null on Mono while the clipboard is empty
            if (iData == null || !iData.GetDataPresent(DataFormats.FileDrop) || m_dirEntity == null)
                return false;

            string[] paths = (string[])iData.GetData(DataFormats.FileDrop);
            MemoryStream stream = (MemoryStream)iData.GetData("Preferred DropEffect", true);
            if (stream == null)
                return false;

            int dropEffect = stream.ToArray()[0]; // Mono hands out the one stream the copy wrote: its position is no help
            if (dropEffect != (int)DragDropEffects.Move && dropEffect != (int)(DragDropEffects.Copy | DragDropEffects.Link))
                return false;

            return true;
        }
        /// <summary>
        /// Hands the paths to a ClipboardAddTask, built with the entity manager's current pick and
        /// camera force-field data and added to its task pool.
        /// </summary>
        internal void CallingClipboardAddTask(List<string> p_pathList)
        {
            ClipboardAddTask newTask = new ClipboardAddTask(m_clipboardEntity, m_entityManager.PickData, m_entityManager.CameraForceFieldData, p_pathList);
            m_entityManager.TaskManagerPool.AddTask(newTask, true);
        }

        internal List<string> EntityListToUrlList(List<Entity> p_entities)
        {
            List<string> result = new List<string>();
            foreach (Entity entity in p_entities)
            {
                result.Add(entity.URL);
            }
            return result;
        }

        /// <summary>
        /// Flattens a path into the list of files beneath it, depth first, with each folder's files
        /// before its subfolders. A path that is neither an existing folder nor an existing file
        /// adds nothing.
        /// </summary>
        private void ClipboardToList(List<string> p_list, string p_dir, int p_level)
        {
            FileInfo fi = new FileInfo(p_dir);
            if (Directory.Exists(p_dir)) // whatever other attributes it has
            {
                DirectoryInfo di = new DirectoryInfo(p_dir);
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo fileinfo in files)
                {
                    string finalName = Path.Combine(p_dir, fileinfo.Name);
                    this.ClipboardToList(p_list, finalName, p_level + 1);
                }
                DirectoryInfo[] dirs = di.GetDirectories();
                foreach (DirectoryInfo dirinfo in dirs)
                {
                    string finalName = Path.Combine(p_dir, dirinfo.Name);
                    this.ClipboardToList(p_list, finalName, p_level + 1);
                }
            }
            else
                if (fi.Exists)
                    p_list.Add(p_dir);
        }

        /// <summary>
        /// Refills the clipboard sphere from whatever file drop is on the clipboard, expanding
        /// folders into their files; unlike paste it needs no selected directory. Returns false
        /// when the clipboard holds no file drop with a recognized effect.
        /// </summary>
        internal bool ClipboardSphereFilling()
        {
            List<string> pathList = new List<string>();
            IDataObject iData = Clipboard.GetDataObject(); // null on Mono while the clipboard is empty
            if (iData == null || !iData.GetDataPresent(DataFormats.FileDrop))
                return false;

            string[] paths = (string[])iData.GetData(DataFormats.FileDrop);
            MemoryStream stream = (MemoryStream)iData.GetData("Preferred DropEffect", true);
            if (stream == null)
                return false;

            int dropEffect = stream.ToArray()[0]; // Mono hands out the one stream the copy wrote: its position is no help
            if (dropEffect != (int)DragDropEffects.Move && dropEffect != (int)(DragDropEffects.Copy | DragDropEffects.Link))
                return false;

            Cursor.Current = Cursors.WaitCursor;

            foreach (string path in paths)
            {
                ClipboardToList(pathList, path, 0);
            }

            Cursor.Current = Cursors.Arrow;

            CallingClipboardAddTask(pathList);

            return true;
        }
    }
}
