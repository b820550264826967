#region File Description
//-----------------------------------------------------------------------------
// MyComputerParseTask.cs
// Extends the EntityTask to parse the folder which holds the  desktop and 
// harddrives as content
// At the end of execution, it reorders the children hierarchy in the 
// entitymanager.
//-----------------------------------------------------------------------------
#endregion

using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using PhysicsManagement;
using XnaUtils;

namespace SphereBrowser
{
    class MyComputerParseTask : EntityTask
    {
        PhysicsManagement.CameraForceFieldData m_camdata;
        /// <summary>
        /// Chooses the layout in Execute: false builds the dynamic spiral, true the fixed ring from
        /// CalcPosMatrix.
        /// </summary>
        bool m_bStaticLayout = false;
        float m_scale = 0.2f;

        public MyComputerParseTask(MyComputerEntity p_entity, PickData p_pickdata, PhysicsManagement.CameraForceFieldData p_camdata)
            : base(p_entity)
        {
            m_camdata = p_camdata;
        }
        
        public override string Description
        {
            get { return "MyComputerEntityTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get
            {
                return TaskSpeedCategory.Medium;
            }
        }

        /// <summary>
        /// The layout item is added before the link chain is built, so the new entity's LayoutLink
        /// refers to a layout that already holds its slot.
        /// </summary>
        private void AddSpecEntity(int p_index, Entity p_parentEntity, StaticLayout p_layout, Matrix p_relTr, System.Environment.SpecialFolder p_specFolder, int p_maxelem)
        {
            p_layout.AddItem(p_relTr);

            string folderPath = Environment.GetFolderPath(p_specFolder);
            SpecialFolderEntity folderEntity = new SpecialFolderEntity(m_entity, folderPath);
            folderEntity.SortingRank = p_index;
            folderEntity.CreatePhysicsVolumeAndSetTransform(1.0f, LinkChain(p_parentEntity, p_layout, folderEntity, p_maxelem));
            m_entity.EntityManager.AddEntityTS(folderEntity);
        }

        /// <summary>
        /// Places slot p_i of p_iMax at scale 0.2. The inner rotations are undone by the outer
        /// ones, so only the position changes. The slot is pushed 1.2 along X, tilted by 72° about
        /// Y, then turned by p_i/p_iMax of a full turn about Z. For example, p_i 1 of 4 turns 90°
        /// and ends about 0.37 from the Z axis and 1.14 along it.
        /// </summary>
        private Matrix CalcPosMatrix(int p_i, int p_iMax)
        {
            return Matrix.CreateScale(m_scale) *
                Matrix.CreateRotationZ(-(float)p_i / p_iMax * (float)Math.PI * 2) *
                Matrix.CreateRotationY(-(float)Math.PI / 2.5f) *
                Matrix.CreateTranslation(new Vector3(1.0f + m_scale, 0, 0)) *
                Matrix.CreateRotationY((float)Math.PI / 2.5f) *
                Matrix.CreateRotationZ((float)p_i / (float)p_iMax * (float)Math.PI * 2);
        }

        /// <summary>
        /// Each link wraps the previous one: parent transform, parent rotation, layout slot,
        /// inverse rotation, then the hyperbolic shift. It needs m_entity's PhysicsVolume to exist.
        /// </summary>
        private ITransformationLink LinkChain(Entity p_parentEntity, StaticLayout p_layout, Entity p_entity, int p_maxelem)
        {
            ITransformationLink link = null;
            link = new ParentEntityTransformation(p_parentEntity);
            link = new RotationLink(link, p_parentEntity.RotationMatrix);
            link = new LayoutLink(link, p_entity, p_layout);
            link = new InverseRotationLink(link, p_parentEntity.RotationMatrix);
            link = new HyperbolicShiftedLink(link, m_camdata, m_entity.PhysicsVolume, m_entity.PhysicsVolume, 1.0f,
                                             m_entity.PhysicsVolume.HypParam, m_entity.EntityManager.ActiveFolderContainer, 40.0f);
            return link;
        }

        void ExecuteDynamicSpiralLayout()
        {
            MyComputerEntity meCompEntity = m_entity as MyComputerEntity;
            DirEntity meEntity = m_entity as DirEntity;
            DynamicSpiralLayout layout = new DynamicSpiralLayout();
            // A fresh identity rotation is shared as this entity's rotation matrix.
            TransformationHolder rotHolder = new SharedTransformation(Matrix.Identity);
            m_entity.RotationMatrix = rotHolder;
            DriveInfo[] driveinfos = DriveInfo.GetDrives();
            int iDrives = 0;

            for (int i = 0; i < driveinfos.Length; i++) if (driveinfos[i].DriveType == DriveType.Fixed) iDrives++;

            // The spiral is sized for 75 slots whatever the number of drives.
            int numEntities = 75;


            int sortrank = 0;
            SpecialFolderEntity folderEntity;
            string folderPath;

            layout.SetEntityCount(numEntities);
            // The spiral is shifted by half of its turn count.
            layout.SpiralShift = layout.NumSpiral / 2.0f;
            meEntity.LayoutStrategy = layout;
            meEntity.SortingStrategy = SortingStrategyHolder.AlphabeticalSortingStrategy;
            meEntity.SortingStrategy.SetChildrenSortingRanks(meEntity);

            // Children get sorting ranks 0, 1, 2, … in the order they are added here: Favorites,
            // Personal, the bookmark folder, then each fixed drive.
            folderPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Favorites");
            folderEntity = new SpecialFolderEntity(m_entity, folderPath);
            folderEntity.SortingRank = sortrank++;

            DirParseTask.AppendEntity(folderEntity, meEntity, numEntities, m_camdata);
            m_entity.EntityManager.AddEntityTS(folderEntity);

            folderPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            folderEntity = new SpecialFolderEntity(m_entity, folderPath);
            folderEntity.SortingRank = sortrank++;
            DirParseTask.AppendEntity(folderEntity, meEntity, numEntities, m_camdata);
            m_entity.EntityManager.AddEntityTS(folderEntity);


            string username = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
            // The bookmark folder lives in the temp directory, named after the configured login.
            string deliciousPath = Path.Combine( Path.GetTempPath(), "delicious_" + username );
            meCompEntity.DeliciousEntity = new DeliciousEntity(m_entity, deliciousPath);
            meCompEntity.DeliciousEntity.SortingRank = sortrank++;
            DirParseTask.AppendEntity(meCompEntity.DeliciousEntity, meEntity, numEntities, m_camdata);
            m_entity.EntityManager.AddEntityTS(meCompEntity.DeliciousEntity);
                
            // Only fixed drives become children; removable, network and other drive types are
            // skipped.
            for (int i = 0; i < driveinfos.Length; i++)
            {
                if (driveinfos[i].DriveType != DriveType.Fixed)
                    continue;

                string curDir = driveinfos[i].RootDirectory.FullName;
                DirEntity curEntity = new DirEntity(m_entity, curDir, 1, true);
                curEntity.SortingRank = sortrank++;
                DirParseTask.AppendEntity(curEntity, meEntity, numEntities, m_camdata);
                m_entity.EntityManager.AddEntityTS(curEntity);
            }
        }

        #region EntityTask methods

        /// <summary>
        /// Any exception is caught and only the entity URL is traced, so a failure can leave part
        /// of the children added. Both list boxes are created only after a complete layout.
        /// </summary>
        public override void Execute()
        {
            try
            {
                if (!m_bStaticLayout)
                {
                    ExecuteDynamicSpiralLayout();
                    SphereBrowser.g_sphereBrowserWidget.CreateTagListBox();
                    SphereBrowser.g_sphereBrowserWidget.CreateFileNameListBox();
                    return;
                }
                
                DirEntity meEntity = m_entity as DirEntity;
                MyComputerEntity meCompEntity = m_entity as MyComputerEntity;
                StaticLayout layout = new StaticLayout();
                TransformationHolder rotHolder = new SharedTransformation(Matrix.Identity);
                m_entity.RotationMatrix = rotHolder;
                DriveInfo[] driveinfos = DriveInfo.GetDrives();
                int iDrives = 0;

                for (int i = 0; i < driveinfos.Length; i++) if (driveinfos[i].DriveType == DriveType.Fixed) iDrives++;

                // Ring slots: 0 Favorites, 1 Personal, 2 the bookmark folder, then one slot per
                // fixed drive from 3. For example, two fixed drives give 5 slots, each 72° apart.
                int numEntities = iDrives + 3;
                Matrix zeroMatrix = CalcPosMatrix(0, numEntities);
                // The cube root of the determinant gives the uniform scale of a slot, 0.2 here,
                // since the rotations have determinant 1.
                float minScale = (float)Math.Pow(zeroMatrix.Determinant(), 1.0 / 3.0);
                AddSpecEntity( 0, meEntity,  layout, zeroMatrix, Environment.SpecialFolder.Favorites,  numEntities );
                AddSpecEntity( 1, meEntity,  layout, CalcPosMatrix( 1, numEntities ),    Environment.SpecialFolder.Personal,   numEntities );
                Matrix deliciousMatrix = CalcPosMatrix(2, numEntities);
                layout.AddItem(deliciousMatrix);

                string username = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
                string deliciousPath = Path.Combine( Path.GetTempPath(), "delicious_" + username );
                meCompEntity.DeliciousEntity = new DeliciousEntity(m_entity, deliciousPath);
                meCompEntity.DeliciousEntity.SortingRank = 2;
                // The bookmark entity's link is built after its layout item was added at slot 2.
                ITransformationLink link1 = LinkChain( m_entity, layout, meCompEntity.DeliciousEntity, numEntities );
                meCompEntity.DeliciousEntity.CreatePhysicsVolumeAndSetTransform(1.0f, link1);
                m_entity.EntityManager.AddEntityTS(meCompEntity.DeliciousEntity);
                

                // k counts only fixed drives, so skipped drives leave no gap in the slots or
                // ranks.
                int k = 0;
                for (int i = 0; i < driveinfos.Length; i++)
                {
                    if (driveinfos[i].DriveType != DriveType.Fixed)
                        continue;

                    Matrix curPosMatrix = CalcPosMatrix(k + 3, numEntities);
                    layout.AddItem(curPosMatrix);

                    string curDir = driveinfos[i].RootDirectory.FullName;
                    DirEntity curEntity = new DirEntity(m_entity, curDir, 1, true);
                    ITransformationLink link = LinkChain(meEntity, layout, curEntity, numEntities);
                    curEntity.SortingRank = k + 3;
                    curEntity.CreatePhysicsVolumeAndSetTransform(1.0f, link);
                    m_entity.EntityManager.AddEntityTS(curEntity);

                    k++;
                }

                SphereBrowser.g_sphereBrowserWidget.CreateTagListBox();
                SphereBrowser.g_sphereBrowserWidget.CreateFileNameListBox();
            }
            catch (System.Exception ex1)
            {
                Trace.WriteLine(m_entity.URL + ":  MyComputerParseTask failed.");
            }
        }
        #endregion

    }
}
