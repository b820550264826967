/*
 * Provides the abstract base for a drawable node in a tree of entities. Each node holds a world
 * matrix, one effect mesh slot per level of detail, a URL with derived names, label settings, and
 * a child list guarded by the reader/writer lock from SharedResource. Level changes arrive through
 * LodChanged and StandardLODChange, which swap meshes in the scene manager, add or drop the
 * physics volume, or queue a LODLoaderTask when a mesh is missing. Setting Tr marks the matrix
 * dirty so that UpdateSceneTransformation later pushes it to the scene. Tree operations copy the
 * child list under the lock and recurse outside it, and a threading timer steps m_tag to fade
 * effect parameters in five steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


using System.Threading;
using PhysicsManagement;

using XnaUtils;

namespace SphereBrowser
{
    /// <summary>
    /// Object representing a drawable entity.
    /// </summary>
    abstract class Entity : SharedResource, IPhysicsEventReceiver, ILayoutEntity
    {
        /// <summary>
        /// Characters that CleanURL strips from both ends of m_url.
        /// </summary>
        private readonly char[] Dollars = new char[] { '$' };

        /// <summary>
        /// Written through Tr, which also sets m_bTrChanged so that UpdateSceneTransformation knows
        /// to push the new matrix to the scene manager.
        /// </summary>
        protected Matrix m_tr; /* the world transformation matrix */
        private bool m_bTrChanged = false;
        public event EventHandler EvWorldMxChanged;

        /// <summary>
        /// Starts at InvisiblySmall. Within this class, only StandardLODChange and Undisplay change
        /// it.
        /// </summary>
        protected LOD m_lod = LOD.InvisiblySmall; /*level of detail*/

        /// <summary>
        /// providing different effect meshes for different lods. Mesh itself may be shared. 
        /// </summary>
        protected XnaSM.EffectMesh[] m_effectMeshes = new XnaSM.EffectMesh[4]; // changed to 'protected' to allow light-weight constructors

        protected string m_url;     /* meta data */

        protected int m_sortingRank;
        public abstract bool IsFile { get; }

        #region label management
        private bool m_isReferenceEntity = false;

        private Vector3 m_labelPosition;
        private bool m_isLabelVisible;
        private string m_labelText;

        private XNAExtras.BitmapFont m_labelFont;
        private int m_labelFontSize;
        private System.Drawing.Color m_labelColor;
        private System.Drawing.Rectangle m_labelScreenRect;
        #endregion

        #region Tree structure management
        protected Entity m_parent = null;
        /// <summary>
        /// Guarded by ReaderLock and WriterLock. DeleteChildrenTS may replace the list object
        /// entirely, so never hold on to a reference to it.
        /// </summary>
        protected List<Entity> m_children = new List<Entity>();
        protected EntityManager m_EntityManager = null;

        /// <summary>
        /// StandardLODChange asserts on this volume's EventReceiver, so the volume must be assigned
        /// before any level change.
        /// </summary>
        protected PhysicsVolume m_PhysicsVolume = null;

        /// <summary>
        /// Set once a visible mesh has been added to the scene. Nothing in this class clears it
        /// again.
        /// </summary>
        protected bool m_bWasDisplayed = false;

        protected bool m_isSelected = false;

        private TransformationHolder m_trHolder = null;

        #region Constructor
        /// <summary>
        /// The base constructor runs before any derived constructor body. The parent's child list
        /// therefore already holds this entity while subclass fields are still unset. A null parent
        /// makes a root entity.
        /// </summary>
        public Entity(Entity p_parent, string p_url, bool p_bSelectable)
        {
            m_url = p_url;
            m_parent = p_parent;

            m_bSelectable = p_bSelectable;
            if (m_parent != null)
                m_parent.AddChildTS(this);
        }
        #endregion

        /// <summary>
        /// Cache flag and value for EstimatedSize. The Tr setter clears the flag, so the cube root
        /// is recomputed only after the matrix changes.
        /// </summary>
        bool m_bDetUpdated = false;
        float m_TrDeterminant = 1;

        private bool m_bSelectable = false;
        

        /// <summary>
        /// True while a fade timer is running. UpdateEffectParamsTS starts a new timer only while
        /// this is false.
        /// </summary>
        private bool m_bTimer = false;
        List<TimerStateEffect> m_timerStates = null;
        /// <summary>
        /// Current fade step: from 1 to 5 while the timer runs and 0 after it stops.
        /// UpdateEffectParamsTS passes m_tag * 0.2 as the blend factor.
        /// </summary>
        int m_tag = 0;

        bool m_bShouldBeVisible = true;

        /// <summary>
        /// A neutral parent keeps its children from being added to the scene in StandardLODChange,
        /// unless they were already visible. NeutralizeChildrenTS sets it across a subtree.
        /// </summary>
        bool m_bNeutral = false;

        /// <summary>
        /// Children read this when their level changes: a value below 0.9 stops them from being
        /// added to the scene unless they were already visible.
        /// </summary>
        protected float m_opacity = 1;

        #region Properties

        public bool IsSelectable
        {
            get
            {
                return m_bSelectable;
            }
        }

        public bool ShouldBeVisible
        {
            get
            {
                return m_bShouldBeVisible;
            }
            set
            {
                m_bShouldBeVisible = value;
            }
        }

        public bool Neutral
        {
            get
            {
                return m_bNeutral;
            }
            set
            {
                m_bNeutral = value;
            }
        }

        public float Opacity
        {
            get
            {
                return m_opacity;
            }
            set
            {
                m_opacity = value;
            }
        }

        public TransformationHolder RotationMatrix
        {
            get
            {
                return m_trHolder;
            }
            set
            {
                m_trHolder = value;
            }
        }

        public PhysicsVolume PhysicsVolume
        {
            get
            {
                return m_PhysicsVolume;
            }
            set
            {
                m_PhysicsVolume = value;
            }
        }

        internal Entity[] ChildrenCopyTS
        {
            get
            {	
				// The array is a snapshot taken under the reader lock, so callers can iterate it
				// while other threads add or remove children.
				using (ReaderLock) 
				{
					return m_children.ToArray();
				}
            }
        }

        /// <summary>
        /// erases all links between this entity and any child, resulting in
        /// their being destroyed by garbage collection
        /// </summary>
        public void ClearChildrenTS()
        {
            // Only this list is emptied. The children keep their Parent reference and are not
            // undisplayed here.
            using (WriterLock)
            {
                m_children.Clear();
            }
        }

        public virtual string ToolTipInfo { get { return ""; } }

        public Entity Parent { get { return m_parent; } }

        public bool IsReferenceEntity 
        {
            get { return m_isReferenceEntity; }
            set { m_isReferenceEntity = value; }
        }

        public bool IsLabelVisible
        {
            get { return m_isLabelVisible; }
            set { m_isLabelVisible = value; }
        }

        public string LabelText
        {
            get { return m_labelText; }
            set { m_labelText = value; }
        }

        public Microsoft.Xna.Framework.Vector3 LabelPosition
        {
            get { return m_labelPosition; }
            set { m_labelPosition = value; }
        }

        public XNAExtras.BitmapFont LabelFont
        {
            get { return m_labelFont; }
            set { m_labelFont = value; }
        }

        public int LabelFontSize
        {
            get { return m_labelFontSize; }
            set { m_labelFontSize = value; }
        }

        public System.Drawing.Color LabelColor
        {
            get { return m_labelColor; }
            set { m_labelColor = value; }
        }

        public System.Drawing.Rectangle LabelScreenRect
        {
            get { return m_labelScreenRect; }
            set { m_labelScreenRect = value; }
        }
        #endregion


        public virtual bool HasForceField()
        {
            return false;
        }

      

       
        #endregion

        /// <summary>
        /// append new entity to children. List type is not thread safe. so 
        /// use this function
        /// </summary>
        /// <param name="p_child"></param>
        internal void AddChildTS(Entity p_child)
        {
			using (WriterLock) 
			{
				m_children.Add(p_child);
			}
		}



        internal void AddChildrenTS(Entity[] p_children)
        {
            // Adding the whole array under one writer lock means readers never see it half added.
            // A null array throws in the foreach.
            using (WriterLock)
            {
                foreach (Entity child in p_children)
                {
                    m_children.Add(child);
                }
            }
        }

        internal int ChildrenCountTS
        {
            get
            {
				using (ReaderLock) 
				{
					return m_children.Count;
				}
			}
        }

        public Vector3 Pos
        {
            get
            {
                // XNA keeps the translation in the fourth row, M41 to M43.
                return new Vector3(Tr.M41, Tr.M42, Tr.M43);
            }
        }
        
        public LOD CurrentLOD
        {
            get
            {
                return m_lod;
            }
        }

        public string CleanURL{
            get
            {
                // Only URLs that start with three dollar signs are changed, and Trim then removes
                // every leading and trailing '$'. For example, $$$C:/data gives C:/data.
                return m_url.StartsWith("$$$") ? m_url.Trim(Dollars) : m_url;
            }
        }

        public string URL
        {
            get
            {
                return m_url;
            }
            set
            {
                m_url = value;
            }
        }

        public string Description
        {
            get
            {
                // Returns the raw URL, not the CleanURL form.
                return m_url;
            }
        }

        public int SortingRank
        {
            get
            {
                return m_sortingRank;
            }
            set
            {
                m_sortingRank = value;
            }
        }

        /// <summary>
        /// Explicit interface member that exposes the same rank read-only through ILayoutEntity.
        /// </summary>
        int ILayoutEntity.SortingRank
        {
            get
            {
                return m_sortingRank;
            }
        }

        virtual public string Name
        {
            get
            {
                // Takes the text after the last slash or backslash. A URL ending in a separator,
                // such as C:/data/, or one with no separator is returned whole, while
                // C:/data/a.txt gives a.txt.
                int last = m_url.LastIndexOfAny(new char[] { '/', '\\' });
                if (last != -1)
                {
                    if (last == m_url.Length - 1)
                        return m_url;
                    else
                        return m_url.Substring(last + 1);
                }
                else
                    return m_url;
            }
        }

        public string FileExtension
        {
            get
            {
                // Path.GetExtension keeps the leading dot, so a.txt gives .txt.
                return System.IO.Path.GetExtension(m_url);
            }
        }

        virtual public long FileSize
        {
            get
            {
                return 0;
            }
        }

        virtual public DateTime LastWriteTime
        {
            get
            {
                // The base default reports the current clock time on every read, not a stored
                // value.
                return DateTime.Now;
            }
        }



        public Matrix Tr
        {
            get
            {
                return m_tr;
            }
            set
            {
                m_tr = value;
                // A Y translation within 0.001 of zero is snapped to exactly 0. For example, M42 =
                // 0.0004 becomes 0, while 0.002 is kept.
                if (Math.Abs(m_tr.M42) < 0.001)
                    m_tr.M42 = 0;

                // Marks the matrix for UpdateSceneTransformation and invalidates the cached
                // EstimatedSize.
                m_bTrChanged = true;
                m_bDetUpdated = false;
            }
        }

        public float EstimatedSize
        {
            get
            {
                if (!m_bDetUpdated)
                {
                    // The cube root of the determinant gives the uniform scale factor. A matrix
                    // scaled by 2 on every axis has determinant 8 and yields 2. Math.Pow returns
                    // NaN for a negative determinant, such as that of a mirrored matrix.
                    m_TrDeterminant = (float)Math.Pow(Tr.Determinant(), 1.0 / 3.0);
                    m_bDetUpdated = true;
                }

                return m_TrDeterminant;
            }
        }

        virtual public int Resolution
        {
            get
            {
                return 0;
            }
        }




        internal virtual bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                m_isSelected = value;
            }
        }

        /// <summary>
        /// tells whether there is an entity manager
        /// </summary>
        public bool IsInEntityManager
        {
            get
            {
                return m_EntityManager != null;
            }
        }

        /// <summary>
        /// get or sets the entity manager "sole" user
        /// </summary>
        public EntityManager EntityManager
        {
            get
            {
                return m_EntityManager;
            }
            set
            {
                m_EntityManager = value;
            }
        }

        /// <summary>
        /// Returns the LOD for the specified angle.
        /// </summary>
        /// <param name="p_angle">the angle in degrees</param>
        /// <param name="p_InvisCoarseLimit">below this angle the entity is invisibly small</param>
        /// <param name="p_CoarseFineLimit">below this angle the entity is coarse, otherwise fine</param>
        /// <returns></returns>
        virtual public LOD GetLODForAngle(float p_angle, float p_InvisCoarseLimit, float p_CoarseFineLimit)
        {
            // Each limit is an exclusive lower bound of the next level. With limits 1.5 and 7.0,
            // an angle of 1.0 gives InvisiblySmall, 1.5 gives Coarse and 7.0 gives Fine.
            if (p_angle < p_InvisCoarseLimit)
                return LOD.InvisiblySmall;
            else
                if (p_angle < p_CoarseFineLimit)
                    return LOD.Coarse;
                else
                    return LOD.Fine;


        }

        /// <summary>
        /// Gets the effect mesh for specified lod, Thread-unsafe
        /// </summary>
        /// <param name="p_lod"></param>
        /// <returns></returns>
        public XnaSM.EffectMesh GetEffectMesh(LOD p_lod)
        {
            // Unlocked read. An LOD cast beyond the four slots throws IndexOutOfRangeException.
            return m_effectMeshes[(int)p_lod];
        }

        /// <summary>
        /// Gets the effect mesh for specified lod in a thread safe way using ReaderLock.
        /// </summary>
        /// <param name="p_lod"></param>
        /// <returns></returns>
        protected XnaSM.EffectMesh GetEffectMeshTS(LOD p_lod)
        {
			using (ReaderLock) 
			{
				return m_effectMeshes[(int)p_lod];
			}
		}
		
        public void SetEffectMesh(LOD p_lod, XnaSM.EffectMesh p_mesh)
        {
            // Stores the mesh without locking and without telling the scene manager. A mesh enters
            // the scene only through StandardLODChange.
            m_effectMeshes[(int)p_lod] = p_mesh;
        }

        /// <summary>
        /// tells whether this LOD is actually visible as a sphere (i.
        /// e. everything except "InvisiblySmall" && InvisibleLarge); 
        /// </summary>
        /// <returns></returns>
        public bool IsVisible()
        {
            return LODHelper.IsVisible(m_lod);
        }

        #region Camera management
        public float VisibilityAngle(Vector3 p_campos)
        {
            // Computes the angle the entity covers as seen from the camera, in degrees: 2 *
            // atan(size / distance). Size 1 at distance 1 gives 2 * 45 = 90. At distance 0, Atan2
            // gives 90 for each half, so the result is 180.
            float distance = (p_campos - Pos).Length();

            double size = EstimatedSize;
            double tempangle = Math.Atan2(size, distance) * 2.0;

            float visibilityanglefloat = (float)((tempangle / Math.PI) * 180);

            return visibilityanglefloat;
        }
        #endregion

        /// <summary>
        /// updates the lod of the entity; i.e., probably changes the mesh
        /// visible in the scene.
        /// </summary>
        protected void StandardLODChange(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
        {
            // The same level means there is nothing to swap, so scene and physics state stay as
            // they are.
            if (p_lod == m_lod) // no change
                return;

            // When the old and new levels are both visible, the entity may switch meshes even
            // under a transparent or neutral parent.
            bool isAlreadyVisible = LODHelper.IsVisible(m_lod) && LODHelper.IsVisible(p_lod);

            // Net count of meshes added (+1) or removed (-1) in the scene. At the end, it decides
            // whether the physics volume joins or leaves the physics manager.
            int modification = 0;
            System.Diagnostics.Debug.Assert(m_PhysicsVolume.EventReceiver != null);           

            //true, if entity becomes invisible - will be removed from scene
            bool becomesUnVisible = LODHelper.IsInvisible(p_lod);

            //true, if entity becomes visible - will be added to scene
            bool becomesVisible = LODHelper.IsVisible(p_lod)
                    && (GetEffectMesh(p_lod) != null);

            XnaSM.EffectMesh currentMesh;

            using (WriterLock)
            {
                // The old mesh is removed only when the outcome is settled: the entity goes
                // invisible, or the new level's mesh is ready. If the new mesh is missing, the old
                // one stays on screen while the loader task is queued below. InvisiblyLarge marks
                // the interim state with nothing in the scene.
                if ((GetEffectMesh(m_lod) != null) && (becomesUnVisible || becomesVisible))
                {
                    modification--;
                    p_sceneManager.RemoveMesh(GetEffectMesh(m_lod));
                    m_lod = LOD.InvisiblyLarge;
                }

                if (becomesUnVisible)
                {
                    // if we just become invisible, remember that level
                    m_lod = p_lod;
                }
            }

            // A parent with opacity below 0.9 or marked neutral blocks adding a mesh to an entity
            // that was not already visible. For example, with parent opacity 0.5, a change from
            // InvisiblySmall to Coarse adds nothing.
            bool willParentBeTransparent = (m_parent != null && m_parent.Opacity < 0.9f);
            bool willParentBeNeutral = (m_parent != null && m_parent.Neutral);

            if ((!becomesUnVisible && !willParentBeTransparent && !willParentBeNeutral) || isAlreadyVisible)
            {
                using (WriterLock)
                {
                    currentMesh = GetEffectMesh(p_lod);
                    if (currentMesh != null)
                    {
                        //add current lod mesh (can be file, dir, and preview)
                        if (PhysicsVolume != null)
                        {
                            // The matrix is refreshed from the full-size physics transform first,
                            // so the mesh enters the scene at its current place.
                            Tr = PhysicsVolume.getTr(TransformationRequestType.FULLSIZE);

                            currentMesh.WorldMx = Tr;
                        }

                        m_lod = p_lod;

                        if (LODHelper.IsVisible(p_lod))
                        {
                            m_bWasDisplayed = true;
                        }

                        p_sceneManager.AddMesh(currentMesh);

                        modification++;
                    }
                    else // not available, request so from the lod loader thread
                    {
                        // No mesh exists yet for this level, so a LODLoaderTask is queued. m_lod
                        // keeps its value and modification stays unchanged.
                        this.EntityManager.TaskManagerPool.AddTask(new LODLoaderTask(this, p_lod));
                    }
                }
            }

            //add or remove from physics engine if it becomes visible/invisible
            if (modification == 1)
            {
                // Net +1 means a mesh entered the scene and none was removed, as on a first
                // display when the old level's slot is empty.
                Main.Controller.g_PhysicsManager.AddPhysicsVolumeTS(m_PhysicsVolume);
            }
            else
            {
                if (modification == -1)
                {
                    // Net -1 means the old mesh left and nothing replaced it, as in a change from
                    // Fine to InvisiblySmall.
                    Main.Controller.g_PhysicsManager.RemovePhysicsVolumeTS(m_PhysicsVolume); 
                }
                else
                {
                    // Net 0 means either nothing entered or left, or one mesh replaced another, as
                    // from Coarse to Fine with both meshes present. The volume stays registered.
                    System.Diagnostics.Debug.Assert(modification == 0);
                }

            }
        }

        /// <summary>
        /// Remove visible mesh from scene manager and set lod to be invisibly small
        /// </summary>
        public void Undisplay()
        {
            using (WriterLock)
            {
                // Invisible levels are left untouched. Otherwise the physics volume is dropped
                // even if no mesh is found below, and in that case m_lod keeps its value.
                if (LODHelper.IsInvisible(m_lod))
                    return; // nothing to do

                Main.Controller.g_PhysicsManager.RemovePhysicsVolumeTS(m_PhysicsVolume);

                if (GetEffectMesh(m_lod) != null)
                {
                    EntityManager.SceneManager.RemoveMesh(GetEffectMesh(m_lod));
                    m_lod = LOD.InvisiblySmall;
                } 
            }
        }

        /// <summary>
        /// adds current world matrix to scene manager
        /// </summary>
        public void UpdateSceneTransformation()
        {
            if (m_EntityManager == null)
                return;
            if (!m_bTrChanged)
                return;

            XnaSM.EffectMesh currentMesh;
            // If the mesh read here is null, m_bTrChanged stays set, so the matrix is still pushed
            // once a mesh exists.
            base.AcquireReaderLock();

            try
            {
                currentMesh = GetEffectMesh(m_lod);
            }
            finally
            {
                base.ReleaseReaderLock();
            }
                
            if (currentMesh != null)
            {
                using(ReaderLock)
                {
                    m_EntityManager.SceneManager.SetWorldMatrix(currentMesh, Tr);
                    m_bTrChanged = false;

                    // Subscribers are told only after the scene manager holds the new matrix, and
                    // only when a mesh exists.
                    if (EvWorldMxChanged != null)
                        EvWorldMxChanged(this, null);
                } 
            }            

        }

        #region Implementation for IPhysicsEventReceiver Interface
        /// <summary>
        /// activated when the level of detail changes, calls 
        /// StandardLODChange()
        /// </summary>
        virtual public void LodChanged(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
        {
            // A subclass override skips StandardLODChange unless it calls it itself.
            StandardLODChange(p_lod, p_sceneManager);
        }

        /// <summary>
        /// removes itself from scene and physics engine; if it is invisibly large
        /// the parent is removed, otherwise its children are removed.
        /// </summary>
        public virtual void OnDelete()
        {
            // Hiding first removes any displayed mesh. The explicit physics removal that follows
            // covers level changes that left the volume registered.
            LodChanged(LOD.InvisiblySmall, m_EntityManager.SceneManager);
            Main.Controller.g_PhysicsManager.RemovePhysicsVolumeTS(m_PhysicsVolume);
           
			// m_lod is read after LodChanged has updated it. For an InvisiblyLarge entity the
			// parent is removed; otherwise each child is removed from a snapshot.
			if (m_lod == LOD.InvisiblyLarge)
            {
                m_EntityManager.Remove(m_parent);
            }
            else
            {
                foreach (Entity child in ChildrenCopyTS) // other threads may change the list meanwhile
                {
                    m_EntityManager.Remove(child);
                }
            }           
        }

        /// <summary>
        /// deletes all goupes of child entities. i.e. children, children's 
        /// children, children's childen's children, etc.
        /// </summary>
        /// <param name="p_bIncludingThis">whether to apply this to this entity or not</param>
        public void DeleteChildrenTS(bool p_bIncludingThis)
        {
            // Removes the child links by default. The two-argument form can keep the links while
            // still tearing the subtree down.
            DeleteChildrenTS(p_bIncludingThis, true);

        }
        public void DeleteChildrenTS(bool p_bIncludingThis, bool p_bRemoveChildren)
        {
            Entity[] childrencopy;
			using (WriterLock) 
			{
				// The snapshot is taken before the list is replaced, so every former child is
				// still visited below.
				childrencopy = m_children.ToArray();

                if (p_bIncludingThis)
                {
                    Undisplay();
                }

                // Assigning a new list detaches the children from this entity. With false, the
                // links stay, but each child is still undisplayed and passed to DeleteTS.
                if (p_bRemoveChildren)
				    m_children = new List<Entity>();
			}


			// Recursion runs after this entity's lock is released, so no parent lock is held while
			// a child takes its own. Each child's subtree is handled before the manager's DeleteTS
			// receives that child.
			foreach (Entity child in childrencopy)
			{
                child.DeleteChildrenTS(true, p_bRemoveChildren);

                m_EntityManager.DeleteTS(child);
			}
        }

        public void NeutralizeChildrenTS(bool p_bIncludingThis, bool p_bValue, bool p_bUndisplay)
        {
            Entity[] childrencopy;
            using (WriterLock)
            {
                childrencopy = m_children.ToArray();

                // Neutral is set top-down, and p_bUndisplay also takes visible meshes out of the
                // scene right away instead of waiting for a level change.
                if (p_bIncludingThis)
                {
                    Neutral = p_bValue;
                    if (p_bUndisplay)
                        Undisplay();
                }
            }

            foreach (Entity child in childrencopy)
                child.NeutralizeChildrenTS(true, p_bValue, p_bUndisplay);                 
        }

        /// <summary>
        /// collects all children into the list "p_list". Not thread proof!!!
        /// </summary>
        /// <param name="p_list"></param>
        public void CollectChildrenRecursively(List<Entity> p_list)
        {
            // Reads m_children without the lock. The order is post-order: for A with child B and
            // grandchild C, calling on A adds C and then B, and A itself is not added.
            foreach (Entity child in m_children)
            {
                child.CollectChildrenRecursively(p_list);

                p_list.Add(child);
            }
        }

        #endregion

        #region LOD Changing mechanism
        virtual public void GenerateLOD(LOD p_lod, EntityFactory p_factory)
        { }

        public bool WillBeNormal(double p_size, double p_scale)
        {
            // Accepts resulting sizes from 0.001 to 1e8 inclusive. Size 0.5 at scale 0.001 gives
            // 0.0005 and fails.
            double futuresize = p_size*p_scale;
            return 0.001 <= futuresize && futuresize <= 1e8;
        }
        #endregion

        public void UpdateMeshMatrix()
        {
            // Copies Tr into each stored mesh, not only the displayed one, so the meshes of other
            // levels also carry the current matrix.
            for (int i =0; i <m_effectMeshes.Length;i++)
            {
                XnaSM.EffectMesh currentMesh = m_effectMeshes[i];
                if (currentMesh == null)
                    continue;
                currentMesh.WorldMx = Tr;
            }
        }

        public void UpdateMeshMatrixTS()
        {
            using (WriterLock)
            {
                UpdateMeshMatrix();
            }
        }

        public virtual void PreviewResolutionChanged(int p_iRes)
        {
        }

        public virtual void ReplaceTextureTS(string p_path, int p_iRes)
        {
        }

        /// <summary>
        /// The base returns null. During a fade, p_factor runs from 0.2 to 1.0 in steps of 0.2.
        /// </summary>
        internal virtual XnaSM.WWEffectParam GetPreferredEffectParam(double p_factor)
        {
            return null;
        }

        public void UpdateEffectParamsTS()
        {
            if (m_timerStates == null)
                m_timerStates = new List<TimerStateEffect>();

            using (WriterLock)
            {
                // The first call of a fade starts the timer. Calls coming from TimerCallback see
                // m_bTimer still true and do not start another.
                if (!m_bTimer)
                    StartThreadingTimer();
                // m_tag values 1 to 5 give factors 0.2, 0.4, 0.6, 0.8 and 1.0.
                XnaSM.WWEffectParam preferred = GetPreferredEffectParam( m_tag * 0.2);

                for (int i = 0; i < m_effectMeshes.Length; i++)
                {
                    XnaSM.EffectMesh currentMesh = m_effectMeshes[i];
                    if (currentMesh == null)
                        continue;

                    // Only the mesh of the current level is changed in the scene manager. The
                    // assert checks that the scene manager accepted the change.
                    if ((int)m_lod == i)
                    {
                        bool ok = m_EntityManager.SceneManager.ChangeEffectParam(currentMesh, preferred);
                        System.Diagnostics.Debug.Assert(ok);
                    }

                    // Each stored mesh is replaced by a new object with the same geometry, matrix
                    // and Guid, carrying the new parameter.
                    XnaSM.EffectMesh newMesh = new XnaSM.EffectMesh(currentMesh.Mesh, currentMesh.WorldMx, currentMesh.Guid, preferred);
                    m_effectMeshes[i] = newMesh;
                }
            }
        }

        private void TimerCallback(Object state)
        {
            // Runs on a thread-pool thread every 80 ms. Steps 2, 3, 4 and 5 follow the 1 set by
            // StartThreadingTimer, so the fade ends about 320 ms after it starts.
            TimerStateEffect tstate = (TimerStateEffect)state;

            tstate.tag ++;
            m_tag = tstate.tag;
            UpdateEffectParamsTS();
            
            // At step 5 the timer is disposed and its state removed, and m_bTimer is cleared, so a
            // later UpdateEffectParamsTS call starts a fresh fade.
            if (tstate.tag >= 5)
            {
                tstate.tag = 0;
                m_tag = 0;
                tstate.tmr.Dispose();

                using (WriterLock)
                {
                    try
                    {
                        m_timerStates.Remove(tstate);
                    }
                    catch
                    {
                    }
                    m_bTimer = false;
                }
            }
        }

        private void StartThreadingTimer()
        {
            TimerStateEffect tstate = new TimerStateEffect();

            tstate.tag = 1;
            m_tag = tstate.tag;
            // The first tick comes after 80 ms, then every 80 ms until TimerCallback disposes the
            // timer at step 5.
            tstate.tmr = new System.Threading.Timer(TimerCallback, tstate, 80, 80);
            m_bTimer = true;

            // The list keeps the state, and with it the timer, referenced while the timer runs.
            m_timerStates.Add(tstate);

            GC.KeepAlive(tstate.tmr);
        }

        protected Color GetCurrentDiffuseColor(Color p_color1, Color p_color2, bool p_ToColor1, double p_factor)
        {
            byte A, R, G, B;

            // Factors outside the open range (0, 1), including 0, become 1, which returns the
            // target colour fully.
            double factor = 1;
            if (0 < p_factor && p_factor < 1)
            { factor = p_factor; }

            // p_ToColor1 picks which colour the factor weights. With colour1 R=200, colour2 R=100
            // and factor 0.25, true gives 200*0.25 + 100*0.75 = 125 and false gives 175.
            if (p_ToColor1)
            {
                // The byte casts truncate, so 124.9 becomes 124.
                A = (byte)(p_color1.A * factor + p_color2.A * (1 - factor));
                R = (byte)(p_color1.R * factor + p_color2.R * (1 - factor));
                G = (byte)(p_color1.G * factor + p_color2.G * (1 - factor));
                B = (byte)(p_color1.B * factor + p_color2.B * (1 - factor));


            }
            else
            {
                A = (byte)(p_color2.A * factor + p_color1.A * (1 - factor));
                R = (byte)(p_color2.R * factor + p_color1.R * (1 - factor));
                G = (byte)(p_color2.G * factor + p_color1.G * (1 - factor));
                B = (byte)(p_color2.B * factor + p_color1.B * (1 - factor));
            }

            Color mixedDiffuseColor = new Color(R, G, B, A);

            return mixedDiffuseColor;
        }

        internal void RefreshCamPos()
        {
            if (m_PhysicsVolume != null)
            {
                Main.Controller.g_PhysicsManager.RefreshCamPos(m_PhysicsVolume);
            }
        }

        internal bool IsChildOf(Entity p_ParentCandidate)
        {
            // Walks every ancestor, not just the direct parent. An entity is not its own child,
            // and a root always returns false.
            for (Entity currentparent = Parent; currentparent != null; currentparent = currentparent.Parent)
            {
                if (currentparent == p_ParentCandidate)
                    return true;
            }

            return false;
        }

        internal bool ReplaceChild(Entity p_currentChild, Entity p_newChild)
        {
            int currentchildIndex;
            using (WriterLock)
            {
                // Replaces the first match in place, keeping its position in the order. Only the
                // list changes; neither entity's Parent is updated.
                currentchildIndex = m_children.IndexOf(p_currentChild);
                if (currentchildIndex < 0)
                    return false;

                m_children[currentchildIndex] = p_newChild;
            }
            return true;
        }

        internal void RemoveChild(Entity p_entity)
        {
            using (WriterLock)
            {
                // Removes the first occurrence only. An absent entity is ignored.
                m_children.Remove(p_entity);
            }
        }

        /// <summary>
        /// Add current entity and its children entities to the entity manager
        /// </summary>
        internal void AddChildrenToEntityManager()
        {
            Entity[] childrenCopy = null;
            using (ReaderLock)
            {
                // The snapshot is taken under the reader lock. Each child is registered before its
                // own children, and this entity itself is not added here. Each child's own
                // EntityManager must already be set.
                if (m_children.Count > 0)
                    childrenCopy = m_children.ToArray();
            }

            if (childrenCopy == null)
                return;

            foreach (Entity child in childrenCopy)
            {
                child.EntityManager.AddEntityTS(child);

                child.AddChildrenToEntityManager();
            }
        }

        public void RotateInPlace(short p_x, short p_y, Matrix p_startRot, int p_sumx, int p_sumy)
        {
			// No movement means nothing to rearrange.
			if (p_x * p_x + p_y * p_y == 0)
                return;

            DirEntity DirParent = this as DirEntity;
			// The rearrange target is this entity if it is a DirEntity, otherwise its parent. If
			// neither is, nothing happens.
			if (DirParent == null) DirParent = m_parent as DirEntity;
			if (DirParent != null) 
			{
				// The task is told whether the directory uses DynamicSpiralLayout, and it is
				// queued on the manager's task pool rather than run here.
				bool isDynLayout = (DirParent.LayoutStrategy is DynamicSpiralLayout);
				EntityTask rot = new RearrangeTask(DirParent, p_x, p_y, p_startRot, p_sumx, p_sumy, isDynLayout);
				this.EntityManager.TaskManagerPool.AddTask(rot, true);
			}
        }

        public virtual void OnInCenter()
        {

        }

        public virtual void OnOutOfCenter()
        {
            
        }
    }
}
