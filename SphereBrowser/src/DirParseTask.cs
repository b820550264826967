/*
 * Reads one directory's entries and turns subdirectories and accepted files into child entities.
 * Execute filters the entries, then reads the children back from the parent and sets up a spiral
 * layout, a fresh shared rotation and alphabetical ranks. AppendEntity then gives each child its
 * transformation chain, and only after that are the children added to the entity manager. The
 * parse is marked finished and the manager is notified whether or not an exception occurs.
 */
using System;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using XnaUtils;
using PhysicsManagement;
using System.IO;

namespace SphereBrowser
{
    class DirParseTask : EntityTask
    {
        private bool m_bSkipHiddenSystem;
        private  CameraForceFieldData m_camdata;
        private Entity m_mainEntity;

        public DirParseTask(DirEntity p_entity, Entity p_mainEntity, bool p_bSkipHiddenSystem, CameraForceFieldData p_camdata) : base(p_entity)
        {
            m_bSkipHiddenSystem = p_bSkipHiddenSystem;
            m_camdata = p_camdata;
            m_mainEntity = p_mainEntity;
        }

        public override string Description
        {
            get { return "DirParseTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Medium; }
        }

        /// <summary>
        /// Builds each child's transform as a chain where every new link wraps the previous one, so
        /// the order of assignments is the chain's order. Files and folders differ in that order,
        /// in whether an inverse rotation is added, in the flag and constant passed to each link
        /// (60 versus 40), and in the volume arguments.
        /// </summary>
        public static void AppendEntity(Entity p_childEntity, DirEntity p_parentEntity, int p_countForSize, CameraForceFieldData p_camdata)
        {
            Entity mainEntity = p_parentEntity.EntityManager.MainEntity;
            ActiveFolderContainer afc = p_parentEntity.EntityManager.ActiveFolderContainer;
            ITransformationLink link = new ParentEntityTransformation(p_parentEntity);

            link = new RotationLink(link, p_parentEntity.RotationMatrix);

            DirEntity childDir = p_childEntity as DirEntity;
            if (childDir == null)
            {
                FileEntity childFileEntity = p_childEntity as FileEntity;
                // Any child that is not a DirEntity must be a FileEntity; the assert checks this
                // only in debug builds.
                Debug.Assert(childFileEntity != null);

                link = new LayoutLink(link, childFileEntity, p_parentEntity.LayoutStrategy);
                link = new HyperbolicShiftedLink(link, p_camdata, p_parentEntity.PhysicsVolume, mainEntity.PhysicsVolume, 1.0f, p_parentEntity.PhysicsVolume.HypParam, afc, 60.0f);
                link = new CameraForceFieldLink(link, p_camdata, p_parentEntity.PhysicsVolume, p_countForSize, true);

                childFileEntity.CreatePhysicsVolumeAndSetTransform(0.75f, 1.0f, link);
            }
            else
            {
                link = new LayoutLink(link, childDir, p_parentEntity.LayoutStrategy);
                link = new InverseRotationLink(link, p_parentEntity.RotationMatrix);
                link = new CameraForceFieldLink(link, p_camdata, p_parentEntity.PhysicsVolume, p_countForSize, false);
                link = new HyperbolicShiftedLink(link, p_camdata, p_parentEntity.PhysicsVolume, mainEntity.PhysicsVolume, 1.0f, p_parentEntity.PhysicsVolume.HypParam, afc, 40.0f);

                childDir.CreatePhysicsVolumeAndSetTransform(1.0f, link);
            }

        }
        public override void Execute()
        {
            try
            {
                DirEntity parent = m_entity as DirEntity;

                DirectoryInfo di = new DirectoryInfo(m_entity.URL);
                // Both this call and everything after it sit inside the outer try, so any failure
                // ends in the outer catch.
                FileSystemInfo[] infos = di.GetFileSystemInfos();
                foreach (FileSystemInfo info in infos)
                {
                    Entity childEntity;
                    // Flags are powers of two, so dividing by the flag and taking the remainder of
                    // 2 tests that bit. For example, Hidden|Archive is 34, and 34 / 2 = 17, which
                    // is odd, so the entry is skipped.
                    if (m_bSkipHiddenSystem && (int)info.Attributes / ((int)FileAttributes.Hidden) % 2 != 0)
                        continue;
                    if (m_bSkipHiddenSystem && (int)info.Attributes / ((int)FileAttributes.System) % 2 != 0)
                        continue;
                    if (info.Name == "." || info.Name == "..")
                        continue;
                    if ((int)info.Attributes / ((int)FileAttributes.Directory) % 2 != 0)
                    {
                        // These four names are compared case-insensitively and skipped even when
                        // hidden and system entries are kept.
                        if (string.Compare(info.Name, "windows", true) == 0)
                            continue;
                        if (string.Compare(info.Name, "Program Files (x86)", true) == 0)
                            continue;
                        if (string.Compare(info.Name, "Program Files", true) == 0)
                            continue;
                        if (string.Compare(info.Name, "Documents and Settings", true) == 0)
                            continue;

                        // The constructor's DirEntity parameter guarantees that parent is non-null
                        // here. The loop keeps no list, because the children are read back from
                        // parent.ChildrenCopyTS afterwards.
                        childEntity = new DirEntity(m_entity, info.FullName, parent.Depth + 1, true);
                    }
                    else
                    {
                        if (!ExtensionCache.IsUserFile(info.Name))
                            continue;
                        childEntity = new FileEntity(m_entity, info.FullName);
                    }
                    // When the parent is hidden or its opacity is below 0.9, the child copies the
                    // parent's visibility; otherwise the child keeps its default.
                    if (!m_entity.ShouldBeVisible || m_entity.Opacity < 0.9f)
                        childEntity.ShouldBeVisible = m_entity.ShouldBeVisible;

                }

                // The child count fixes the size of the layout's per-rank caches, so it must be
                // set before any transform is requested.
                Entity[] children = parent.ChildrenCopyTS;
                ILayoutStrategy df = new DynamicSpiralLayout();
                df.SetEntityCount(children.Length);
                parent.LayoutStrategy = df;

                // The fixed value 75 is passed to every CameraForceFieldLink, whatever the actual
                // number of children.
                int numOfElements = 75;

                ActiveFolderContainer afc = m_entity.EntityManager.ActiveFolderContainer;
                TransformationHolder th = new SharedTransformation(Matrix.Identity);
                // A new identity rotation is set before AppendEntity reads RotationMatrix, so all
                // children share this one instance.
                m_entity.RotationMatrix = th;

                try
                {
                    parent.SortingStrategy = SortingStrategyHolder.AlphabeticalSortingStrategy;
                    // Ranks must be assigned before the links are used, because
                    // DynamicSpiralLayout indexes its caches by SortingRank in the range 0 to
                    // count-1.
                    parent.SortingStrategy.SetChildrenSortingRanks(parent);


                    foreach (Entity ent in children)
                    {
                        AppendEntity(ent, parent, numOfElements, m_camdata);
                    }
                    // A child is added to the manager only after every child has its transform.
                    foreach (Entity ent in children)
                    {
                        parent.EntityManager.AddEntityTS(ent);
                    }
                    parent.ParsingFinished = true;
                    parent.EntityManager.ParsingFinished(parent);

                }
                catch (Exception e)
                {
                    // The rethrow sends the exception to the outer handler.
                    throw;
                }

            }
            catch (Exception e)
            {
                // Reached after any failure, including ones raised by AppendEntity or the manager,
                // so ParsingFinished is still signalled once.
                Trace.WriteLine(m_entity.URL + ":  di.GetFileSystemInfos() failed: cannot be parsed in DirParseTask.Execute");
                // the folder is done with what it could show, as after a parse
                (m_entity as DirEntity).ParsingFinished = true;
                m_entity.EntityManager.ParsingFinished(m_entity as DirEntity);
            }
        }
    }
}
