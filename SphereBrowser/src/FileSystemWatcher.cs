/*
 * Watches the folder shown and turns file creations, deletions and renames into
 * delayed directory refreshes; a folder that becomes the one shown is refreshed the same way.
 * Deletions and renames first update the entity manager's paths. Each
 * event then schedules a refresh of the containing directory on a one-second timer. A new event
 * for a related directory replaces the pending timer, so a burst of changes ends in one refresh
 * after the last event. Timer states are removed under the inherited writer lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;


namespace SphereBrowser
{
    /// <summary>
    /// Pairs a directory waiting for refresh with the timer that will refresh it; the same object
    /// is passed to the timer callback as its state.
    /// </summary>
    class TimerState
    {
        public string path;
        public Timer tmr = null;
    }

    class FileSystemWatch : XnaUtils.SharedResource
    {
        EntityManager m_EntityManager;

        List<FileSystemWatcher> m_fsWatchers = null;
        List<TimerState> m_timerStates;

        public FileSystemWatch(EntityManager p_EntityManager)
        {
            m_EntityManager = p_EntityManager;

            m_timerStates = new List<TimerState>();
            m_fsWatchers = new List<FileSystemWatcher>();

            CreateAllWatchers();
        }

        void CreateAllWatchers()
        {
            // A recursive watch of a whole drive fails under inotify (unreadable folders, watch
            // limits), so one watcher follows the folder shown and its subfolders (WatchFolder).
            // Changed events are not subscribed, so edits to an existing file do not trigger a refresh.
            FileSystemWatcher fsw = new FileSystemWatcher();

            fsw.Created += new FileSystemEventHandler(FSWcreated);
            fsw.Deleted += new FileSystemEventHandler(FSWdeleted);
            fsw.Renamed += new RenamedEventHandler(FSWrenamed);

            m_fsWatchers.Add(fsw);
        }

        internal void WatchFolder(string p_path)
        {
            FileSystemWatcher fsw = m_fsWatchers[0];
            if (fsw.EnableRaisingEvents && fsw.Path == p_path)
                return;
            char sep = Path.DirectorySeparatorChar;
            bool followed = fsw.EnableRaisingEvents && fsw.IncludeSubdirectories && (p_path + sep).StartsWith(fsw.Path.TrimEnd(sep) + sep);
            fsw.EnableRaisingEvents = false;
            if (!Directory.Exists(p_path))
                return;
            // a folder outside the tree followed until now is read again, as after a change event:
            // what changed in it meanwhile was not seen (the del.icio.us sphere shows its links, not its folder)
            if (!followed && !(m_EntityManager.UrlToEntity(p_path) is DeliciousEntity))
                StartThreadingTimer(p_path);
            fsw.Path = p_path;
            fsw.IncludeSubdirectories = true;
            try
            {
                fsw.EnableRaisingEvents = true;
            }
            catch (InvalidOperationException)
            {
                // a tree with folders that cannot be read (the root with /proc) is watched at its top only
                fsw.IncludeSubdirectories = false;
                fsw.EnableRaisingEvents = true;
            }
        }

        void FSWcreated(object sender, FileSystemEventArgs e)
        {
            NotifyBrowser(e.FullPath);
        }

        void FSWdeleted(object sender, FileSystemEventArgs e)
        {
            // An empty new path tells the entity manager that the path was removed.
            m_EntityManager.FilePathChanged(e.FullPath, "");
            NotifyBrowser(e.FullPath);
        }

        void FSWrenamed(object sender, RenamedEventArgs e)
        {
            string oldPath = e.OldFullPath;
            m_EntityManager.FilePathChanged(oldPath, e.FullPath);
            NotifyBrowser(e.FullPath);
        }


        void NotifyBrowser(string p_path)
        {
            // The refresh targets the parent directory of the changed item, and exceptions while
            // scheduling are discarded so the watcher's event handler never throws.
            string dirPath = Path.GetDirectoryName(p_path);

            try
            {
                StartThreadingTimer(dirPath);
            }
            catch { }

        }



        #region Timer

        /// <summary>
        /// Finds the first pending timer whose path and p_path are the same folder or one lies
        /// inside the other, and cancels it. If the new path lies in the pending one, p_path becomes
        /// the pending path: pending C:\a with new C:\a\b leaves C:\a, and pending C:\a\b with new
        /// C:\a keeps C:\a; C:\ab is no relative of C:\a.
        /// At most one timer is removed per call, and the loop breaks right after the removal.
        /// </summary>
        void CheckPathTimer(ref string p_path)
        {
            using (WriterLock)
            {
                foreach (TimerState tmrStCh in m_timerStates)
                {
                    if (tmrStCh != null)
                    {
                        bool bRem = false;

                        string tmrPath = tmrStCh.path;
                        char sep = Path.DirectorySeparatorChar;
                        if ((p_path + sep).StartsWith(tmrPath.TrimEnd(sep) + sep))
                        {
                            p_path = tmrPath;
                            bRem = true;
                        }

                        if ((tmrPath + sep).StartsWith(p_path.TrimEnd(sep) + sep))
                        {
                            bRem = true;
                        }

                        if (bRem)
                        {
                            tmrStCh.tmr.Dispose();
                            RemoveTimerState(tmrStCh);
                            break;
                        }

                    }

                }
            }
        }

        void RemoveTimerState(TimerState p_ts)
        {
            try
            {
                m_timerStates.Remove(p_ts);
            }
            catch { } // to avoid collection has been modified
        }

        private void TimerCallback(Object state)
        {
            TimerState tmrState = (TimerState)state;
            // The timer is disposed at its first tick. The directory is then refreshed outside the
            // lock, and the state is removed under the writer lock.
            tmrState.tmr.Dispose();

            m_EntityManager.RefreshDirectory(tmrState.path);

            using (WriterLock)
            {
                RemoveTimerState(tmrState);
            }
        }

        /// <summary>
        /// Cancels any related pending timer, possibly widening the path, then schedules a refresh
        /// 1000 ms later. Two events in C:\a within one second leave a single timer, restarted by
        /// the second event.
        /// </summary>
        void StartThreadingTimer(string p_path)
        {
            string realPath = p_path;
            CheckPathTimer(ref realPath);

            TimerState tmrState = new TimerState();
            tmrState.tmr = new Timer(TimerCallback, tmrState, 1000, 1000);
            tmrState.path = realPath;
            using (WriterLock)
                m_timerStates.Add(tmrState);

            // According to MSDN you should use the GC.KeepAlive function to ensure that Timer objects are not prematurely reclaimed:
            GC.KeepAlive(tmrState.tmr);
        }

        #endregion


    }
}
