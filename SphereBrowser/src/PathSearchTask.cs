/*
 * Runs as a slow entity task that either fills a directory entity with the files found beneath a
 * path or puts the entity's earlier children back. A search clears the entity's children and swaps
 * its layout and sorting strategies for a spiral layout and alphabetical order. It then walks the
 * file system, adding a reference FileEntity for each file that matches by name pattern and,
 * optionally, by tags. When flattened entities are passed in instead, those children and the
 * strategies saved by the first search are restored. Either way, the browser widget's file name
 * list box is rebuilt at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using XnaUtils;
using Main;
using PhysicsManagement;
using XnaRM;
using System.Windows.Forms;

namespace SphereBrowser
{
    class PathSearchTask : EntityTask
    {
        /// <summary>
        /// Static, so the strategies saved by the first search survive chained searches until
        /// ReturnToNormalSphere restores and clears them.
        /// </summary>
        private static ILayoutStrategy m_oldLayoutStrategy = null;
        private static ISortingStrategy m_oldSortingStrategy = null;
        bool m_bSkipHiddenSystem;
        string m_path;
        string m_searchStr;
        CameraForceFieldData m_camdata;
        Entity[] m_FlattenedEntities;
        List<String> m_list;
        private ILayoutStrategy m_layoutStrategy = new DynamicSpiralLayout();
        int m_MaxElement;
        /// <summary>
        /// The layout's capacity grows in steps of this many entities.
        /// </summary>
        int m_MaxVisElement = 75;
        static Random g_rnd = new Random();

        public PathSearchTask(Entity p_entity, bool p_bSkipHiddenSystem, String p_path, String p_searchStr,
                              CameraForceFieldData p_camdata, Entity[] p_FlattenedEntities, List<String> p_list)
            : base(p_entity)
        {
            m_bSkipHiddenSystem = p_bSkipHiddenSystem;
            m_path = p_path;
            // Lowercased so that the name matching below ignores case.
            m_searchStr = p_searchStr.ToLower();
            m_camdata = p_camdata;
            m_FlattenedEntities = p_FlattenedEntities;
            m_list = p_list;
            m_MaxElement = m_MaxVisElement;
        }

        public override string Description
        {
            get { return "PathSearchTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Slow; }
        }

        public override float Priority(ref Vector3 p_pos)
        {
            return 0;
        }

        void AddOne(int p_num, bool p_bFile, string p_Path)
        {
            if (!p_bFile)
                return;

            //Change density of entities if i->75
            if (!(p_num < m_MaxElement))
            {
                // p_num counts from 0, so the 76th file (p_num 75) raises the capacity from 75 to
                // 150, and p_num 150 raises it to 225.
                m_MaxElement += m_MaxVisElement;
                m_layoutStrategy.SetEntityCount(m_MaxElement);
            }

            Entity fileEntity = new FileEntity(m_entity, "$$$" + p_Path);
            fileEntity.IsReferenceEntity = true;
            DirEntity pDirEntity = m_entity as DirEntity;
            DirParseTask.AppendEntity(fileEntity, pDirEntity, m_MaxElement, m_camdata);
            m_entity.EntityManager.AddEntityTS(fileEntity);
        }

        /// <summary>
        /// An empty tag list matches every file. Otherwise a tag matches when it appears anywhere
        /// in the tag string, case-sensitively, so "art" matches "party".
        /// </summary>
        public bool ContainsAnyTag(List<string> p_list, string p_taglist)
        {
            if (p_list.Count == 0)
                return true;

            for(int i=0; i<p_list.Count; i++)
            {
                if (p_taglist.Contains(p_list[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the matching files under p_path, stopping as soon as p_bFinish is true. p_Counter
        /// counts the entities added so far and is shared through every recursive call.
        /// </summary>
        public void AllDirectories(string p_path, ref bool p_bFinish, ref int p_Counter)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(p_path);
            if (p_bFinish)
                return;
            if (dirInfo == null)
                return;
            if (p_bFinish)
                return;

            FileSystemInfo[] files;
            string searchFor = m_searchStr;
            try
            {
                searchFor = m_searchStr;
                // Without wildcards, the text is wrapped as *text* so that it matches anywhere in
                // a name; with ? or * it is used as given.
                if (!searchFor.Contains("?") && !searchFor.Contains("*"))
                    searchFor = "*" + m_searchStr + "*";
                files = dirInfo.GetFiles(searchFor, SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                // a folder below that cannot be read fails the whole listing: this folder's own
                // files are searched then, and each folder below it on its own
                try
                {
                    files = dirInfo.GetFiles(searchFor, SearchOption.TopDirectoryOnly);
                    foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                        AllDirectories(subDir.FullName, ref p_bFinish, ref p_Counter);
                }
                catch (Exception)
                {
                    return;
                }
            }

            string desc;
            string tags;
            foreach (FileSystemInfo finfo in files)
            {
                if (p_bFinish)
                    return;

                if (finfo.Name == "." || finfo.Name == "..")
                    continue;

                //skip hidden files
                //skip system files
                if ((finfo.Attributes & FileAttributes.Hidden) > 0)
                    continue;
                if ((finfo.Attributes & FileAttributes.System) > 0)
                    continue;

                if((finfo.Attributes & FileAttributes.Directory) > 0)
                {
                    if (p_bFinish)
                        return;
                    continue;
                }

                // Without wildcards, the lowercased name itself must contain the text, so files
                // matched only by the pattern are dropped.
                if (!m_searchStr.Contains("?") && !m_searchStr.Contains("*") && !finfo.Name.ToLower().Contains(m_searchStr))
                    continue;

                String path = finfo.FullName;
                // Without tags, only files that ExtensionCache.IsUserFile accepts are added. With
                // tags, the file must have stored tags containing one of them. The counter grows
                // only for files added.
                if (m_list == null || m_list.Count == 0)
                {
                    if (!ExtensionCache.IsUserFile(finfo.Name))
                        continue;
                    AddOne(p_Counter, true, path);
                    ++p_Counter;
                }
                else
                {
                    m_entity.EntityManager.GetDescriptionAndTags(path, out desc, out tags);
                    if (!string.IsNullOrEmpty(tags) && ContainsAnyTag(m_list, tags))
                    {
                        AddOne(p_Counter, true, path);
                        ++p_Counter;
                    }
                }
            }
        }

        /// <summary>
        /// Flattened entities passed in mean a restore; none means a search.
        /// </summary>
        public override void Execute()
        {
            if (m_FlattenedEntities == null)
                DoSearch();
            else
                ReturnToNormalSphere();
            SphereBrowser.g_sphereBrowserWidget.CreateFileNameListBox();
        }

        private void ReturnToNormalSphere()
        {
            // Held while the children and strategies are swapped back.
            using (m_entity.EntityManager.WriterLock)
            {
                m_entity.DeleteChildrenTS(false, true);
                // Strategies are put back only when a search saved them. The saved layout is then
                // forgotten, so the next search saves afresh.
                if (m_oldLayoutStrategy != null)
                {
                    DirEntity pDirEntity = m_entity as DirEntity;
                    pDirEntity.LayoutStrategy = m_oldLayoutStrategy;
                    pDirEntity.SortingStrategy = m_oldSortingStrategy;
                    pDirEntity.SortingStrategy.SetChildrenSortingRanks(pDirEntity);
                    m_oldLayoutStrategy = null;
                }
                m_entity.AddChildrenTS(m_FlattenedEntities);
                m_entity.NeutralizeChildrenTS(false, false, false);
            }
        }

        private void DoSearch()
        {
            try
            {
                using (m_entity.EntityManager.WriterLock)
                {
                    // The old children go first, so even an empty search leaves the sphere empty.
                    m_entity.DeleteChildrenTS(false);
                }

                // if we passed in an empty string, we don't want to show all the files in the database, so just return an empty sphere
                if (m_searchStr.Trim() == "")
                {
                    return;
                }

                m_layoutStrategy.SetEntityCount(m_MaxElement);

                if (m_finish)
                    return;

                DirEntity pDirEntity = m_entity as DirEntity;
                // Saved only when nothing is saved yet, so a search that follows another search
                // keeps the strategies from before the first one.
                if (m_oldLayoutStrategy == null)
                {
                    m_oldLayoutStrategy = pDirEntity.LayoutStrategy;
                    m_oldSortingStrategy = pDirEntity.SortingStrategy;
                }
                pDirEntity.LayoutStrategy = m_layoutStrategy;
                pDirEntity.SortingStrategy = SortingStrategyHolder.AlphabeticalSortingStrategy;
                pDirEntity.SortingStrategy.SetChildrenSortingRanks(pDirEntity);

                // parse entities
                int counter = 0;
                AllDirectories(m_path, ref m_finish, ref counter);

                // Sorting ranks are set again after the files are added, so the new children are
                // ordered alphabetically.
                pDirEntity.SortingStrategy = SortingStrategyHolder.AlphabeticalSortingStrategy;
                pDirEntity.SortingStrategy.SetChildrenSortingRanks(pDirEntity);
            }
            catch (Exception)
            {
                // Any failure in the search is traced and swallowed; entities already added stay.
                Trace.WriteLine(m_entity.URL + ":  di.GetFileSystemInfos() failed: cannot be parsed in PathSearchTask.Execute");
                return;
            }
        }
    }
}
