#region File Description
//-----------------------------------------------------------------------------
// FileEntity.cs 
// 
// Abstract Class for representing monoscopic and stereoscopic images.
//-----------------------------------------------------------------------------
#endregion

using System;
using System.IO;
using Microsoft.Xna.Framework;
using PhysicsManagement;

namespace SphereBrowser
{
    class FileEntity : Entity
    {
        protected int m_iResolution = 0;
        /// <summary>
        /// Leading '$' characters are stripped from the URL before it is used as a file path.
        /// </summary>
        private static char[] g_dollar = new char[] { '$' };
        private bool m_bHasPreview;
        protected FileInfo m_fileInfo;
        string m_toolTip = null;

        private string m_urlDescription;
        private string m_urlKeywords;
        private bool m_urlReady;

        public FileEntity(Entity p_parent, string p_url)
            : base(p_parent, p_url, true)
        {
            // Whether a preview can be built is decided from the lowercased URL.
            // PreviewResolutionChanged returns early when it is false.
            m_bHasPreview = DefaultIcons.HasPreview(p_url.ToLower());
            // Each change of this entity's world matrix is forwarded to the widget's halo mesh.
            EvWorldMxChanged += new EventHandler(SphereBrowser.g_sphereBrowserWidget.AdoptHaloMeshTransform);
            m_fileInfo = new FileInfo(m_url.TrimStart(g_dollar));
        }

        /// <summary>
        /// The volume is built from the current transform, which is then replaced by the volume's
        /// own transform, returned without processing.
        /// </summary>
        public void CreatePhysicsVolumeAndSetTransform(float p_width, float p_height, ITransformationLink p_nextlink)
        {
            m_PhysicsVolume = new RectVolume(this, p_nextlink, m_tr, p_width, p_height);
            m_tr = m_PhysicsVolume.getTr(TransformationRequestType.QuickReturnWithoutProcessing);
        }

        #region Public method&property

        /// <summary>
        /// 0 means no thumbnail is loaded; GetPreferredEffectParam then uses the default icon for
        /// the URL.
        /// </summary>
        public override int Resolution
        {
            get
            {
                return m_iResolution;
            }
        }

        public override bool IsFile
        { 
            get { return true; }
        }

        public string UrlDescription
        {
            set { m_urlDescription = value; }
            get { return m_urlDescription; }
        }
        public string UrlKeywords
        {
            set { m_urlKeywords = value; }
            get { return m_urlKeywords; }
        }
        public bool UrlReady
        {
            set { m_urlReady = value; }
            get { return m_urlReady; }
        }
        /// <summary>
        /// Size and write time come from the FileInfo created in the constructor from the stripped
        /// URL.
        /// </summary>
        public override long FileSize
        {
            get { return m_fileInfo.Length; }
        }

        public override DateTime LastWriteTime
        {
            get { return m_fileInfo.LastWriteTime; }
        }

        public override string ToolTipInfo
        {
            // Built once from CleanURL on first use and cached; later changes to the file are not
            // reflected.
            get
            {
                if (m_toolTip == null)
                {
                    FileInfo finfo = new FileInfo(CleanURL);
                    m_toolTip = "\nCreation time: ";
                    m_toolTip += finfo.CreationTime.ToString();
                }
                return m_toolTip;
            }
        }
        #endregion


        /// <summary>
        /// Only LOD levels that LODHelper reports as visible queue a mesh build through the
        /// factory.
        /// </summary>
        public override void GenerateLOD(LOD p_lod, EntityFactory p_factory)
        {
            if (LODHelper.IsVisible(p_lod))
            {
                p_factory.AddFileMeshTS(this, p_lod, true);
            }
        }

        internal override bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                // An unchanged value returns before taking the write lock, so no effect update is
                // done.
                if (value == m_isSelected) return;

                using (WriterLock)
                {
                    m_isSelected = value;

                    UpdateEffectParamsTS();
                }
            }
        }

        /// <summary>
        /// A missing file leaves everything unchanged. The resolution is stored first, so
        /// GetPreferredEffectParam picks the thumbnail path for p_iRes. Every LOD mesh is rebuilt
        /// with the new parameter, and only the mesh of the active LOD is also switched in the
        /// scene manager.
        /// </summary>
        public override void ReplaceTextureTS(string p_path, int p_iRes)
        {
            if (!File.Exists(p_path)) return;

            using (WriterLock)
            {
                XnaSM.SpecularEffect specEffect = Main.Controller.g_sceneManager.GetWWEffect(typeof(XnaSM.SpecularEffect)) as XnaSM.SpecularEffect;

                m_iResolution = p_iRes;
                XnaSM.WWEffectParam prefParam = GetPreferredEffectParam(1.0);
                for (int i = 0; i < m_effectMeshes.Length; i++)
                {
                    XnaSM.EffectMesh effectMesh = m_effectMeshes[i];
                    if (effectMesh == null) continue;
                    effectMesh.WorldMx = Tr;
                    if( (int)m_lod == i )
                    {
                        bool bRet = EntityManager.SceneManager.ChangeEffectParam(effectMesh, prefParam);
                        System.Diagnostics.Debug.Assert(bRet);
                    }
                    // The array slot gets a new mesh with the same geometry, matrix and Guid but
                    // the new effect parameter.
                    XnaSM.EffectMesh oNewEffectMesh = new XnaSM.EffectMesh(effectMesh.Mesh, effectMesh.WorldMx, effectMesh.Guid, prefParam);
                    m_effectMeshes[i] = oNewEffectMesh;
                }
            }
        }

        public override void LodChanged(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
        {
            StandardLODChange(p_lod, p_sceneManager);
        }

        #region Protected-Private methods


        /// <summary>
        /// The texture is the icon media file at resolution 0, otherwise the thumbnail path for
        /// that resolution. The diffuse colour is chosen between red and white from the selection
        /// state and p_factor, with alpha fixed at 1.
        /// </summary>
        internal override XnaSM.WWEffectParam GetPreferredEffectParam(double p_factor)
        {
            XnaSM.SpecularEffect specEffect = m_EntityManager.SceneManager.GetWWEffect(typeof(XnaSM.SpecularEffect)) as XnaSM.SpecularEffect;

            string texname;
            if (m_iResolution == 0)
            {
                texname = XnaUtils.Base.FindMediaFile(DefaultIcons.GetIconName(m_url));
            }
            else
            {
                texname = m_EntityManager.PreviewManager.GenerateThumbPath(URL, m_iResolution, IsReferenceEntity);
            }

            Color diffuse = GetCurrentDiffuseColor(new Color(255, 0, 0),
                new Color(255, 255, 255),
                m_isSelected,
                p_factor);
            float alpha = 1.0f;

            XnaSM.SpecularEffectParam param = specEffect.GetEffectParam(texname, diffuse, alpha);

            return param;
        }


        #endregion


        /// <summary>
        /// Queues a URL description task until UrlReady is set. For files with a preview, it loads
        /// from the cache when that resolution is cached. Otherwise it queues a bunch update unless
        /// the preview manager reports it as already updated.
        /// </summary>
        public override void PreviewResolutionChanged(int p_iRes)
        {
            if (!UrlReady)
            {
                global::SphereBrowser.EntityTasks.UrlDescriptionTask descTask = new global::SphereBrowser.EntityTasks.UrlDescriptionTask(this);
                this.EntityManager.TaskManagerPool.AddTask(descTask, false);
            }

            if (!m_bHasPreview) return;

            EntityTask task;

            if (m_EntityManager.PreviewManager.IsInCacheTS(URL, p_iRes, IsReferenceEntity))
            {
                task = new PreviewFromCacheTask(this, EntityManager.PreviewManager, p_iRes);
                m_EntityManager.TaskManagerPool.AddTask(task);
            }
            else
            {
                if (!m_EntityManager.PreviewManager.IsUpdated(URL, p_iRes, IsReferenceEntity))
                {
                    task = new BunchUpdateTask(this, EntityManager.PreviewManager);
                    m_EntityManager.TaskManagerPool.AddTask(task);
                }
            }
        }
    }
}
