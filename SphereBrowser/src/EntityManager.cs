/*
 * Keeps the list of scene entities behind this object's reader/writer lock, and runs a background
 * thread that keeps their level of detail and preview resolution in step with the camera. On each
 * pass the thread copies the list, turns each entity's apparent angular size into a target LOD,
 * and either hands a change to the entity or refreshes its transform and preview. It then lays out
 * the labels. The main thread uses the same list for selection, and refreshes or walks directories
 * by queueing parse tasks and polling until the new entities appear. Tag and bookmark storage
 * requests are forwarded unchanged to the tag database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SphereBrowser
{
   using XnaSM=XnaSM;
   using XnaRM=XnaRM;
   using XnaUtils;
   using PhysicsManagement;
   using Microsoft.Xna.Framework;

	class EntityManager: SharedResource
	{   

      #region member variables -----------------

      /// <summary>
      /// Inclusive size range used by the IsVisible* checks: sizes from 1 to 9000 count as normal,
      /// and values outside are too small or too large.
      /// </summary>
      const double MAX_VIS_SIZE = 9000.0;
      const double MIN_VIS_SIZE = 1.0;   

      /// <summary>
      /// Guarded by this object's reader/writer lock; order is insertion order, and index 0 is read
      /// as the main directory entity.
      /// </summary>
      private List<Entity> m_entities=new List<Entity>();
      private Thread m_thread=null;

      /// <summary>
      /// Filled from view 0's camera when the thread starts and then read by every pass;
      /// UpdateAllEntityLabelsAndLines fills its own copy instead.
      /// </summary>
      CameraData m_cameraData = new CameraData();
      Entity m_mainEntity = null;
      /// <summary>
      /// Tracks the most recent selected file entity; the select methods set it and the deselect
      /// paths clear it when that entity loses selection.
      /// </summary>
      FileEntity m_lastSelectedFileEntity = null;

      XnaSM.ISceneManager m_sceneManager;
      ILabelLayoutStrategy m_labelLayoutStrategy;
      MyFileTagsDB m_myFileTagsDB = null;
      DirEntity m_significantSphereEntity;   
      TaskManagerPool m_TaskManagerPool;
      EntityFactory m_EntityFactory;
      PhysicsManagement.ActiveFolderContainer m_activeFolderContainer;
      //physic 
      PhysicsManagement.PickData m_pickdata=new PickData();
      PhysicsManagement.CameraForceFieldData m_camdata=new CameraForceFieldData();

      //quality
      DisplayQualitySettings m_displaySettings = new DisplayQualitySettings();
      /// <summary>
      /// Angle thresholds in degrees passed to GetLODForAngle; each thread pass overwrites them
      /// from the current quality settings.
      /// </summary>
      float m_InvisibleCoarseLimitAngle=1;
      float m_CoarseFineLimitAngle=5;

      /// <summary>
      /// Entity whose label is given to the label layout as the highlighted one; set by
      /// ShowSemiTransparentEntityLabel.
      /// </summary>
      Entity m_highLightSemiTransparentEntity=null;
      PreviewManager m_prevManager=new PreviewManager("SphereBrowser");
      /// <summary>
      /// Loop flag of the background thread; StopThread clears it and the thread exits after
      /// finishing its current pass.
      /// </summary>
      bool m_isThreadRunning=true;
      /// <summary>
      /// Tangents of 8 and 35 degrees, about 0.141 and 0.700.
      /// </summary>
      readonly float MinTanAlfa=(float)Math.Tan(8*System.Math.PI/180);
      readonly float MaxTanAlfa=(float)Math.Tan(35*System.Math.PI/180);
      #endregion -----------------------------

      //=================================================================
      public EntityManager(TaskManagerPool p_TaskManagerPool, XnaSM.ISceneManager p_sceneManager, EntityFactory p_EntityFactory
                           ,PhysicsManagement.ActiveFolderContainer p_activeFolder
                           ) 
			{  
				m_TaskManagerPool=p_TaskManagerPool;
				m_sceneManager=p_sceneManager;
				m_labelLayoutStrategy=new LabelLayoutStrategy(m_sceneManager, (Main.Controller.g_renderingManager as XnaRM.RenderingManagerXna).Device);
				m_EntityFactory=p_EntityFactory;
				bool oldDbExists;
				// The tag database reports whether a stored database already existed; when it did
				// not, graphics quality is auto-detected and applied.
				m_myFileTagsDB=new MyFileTagsDB(this, out oldDbExists);
				if (!oldDbExists) {
					Main.Controller.g_controller.GraphicsQualityAutoDetect();
					Main.Controller.g_controller.SetGraphicsQuality();
				}
			}

      /// <summary>
      /// Must be set before the thread starts, because every pass and every label refresh
      /// dereferences ActiveFolder.EventReceiver.
      /// </summary>
      public PhysicsManagement.ActiveFolderContainer ActiveFolderContainer
      {
        get { return m_activeFolderContainer; }
        set { m_activeFolderContainer = value; }
      }

      public Entity MainEntity
      {
        get { return m_mainEntity; }
      }

      public PhysicsManagement.PickData PickData
      {
        get { return m_pickdata; }
        set { m_pickdata=value; }
      }
      public PhysicsManagement.CameraForceFieldData CameraForceFieldData
      {
        get { return m_camdata; }
        set { m_camdata=value; }
      }

      internal DisplayQualitySettings DisplayQualitySettings
      {
        get { return m_displaySettings; }
      }

      internal void SetDisplayQuality(DisplayQualityLevel p_DisplayQualityLevel)
      {
        m_displaySettings.SetQuality(p_DisplayQualityLevel);
      }
      
      public PreviewManager PreviewManager
      {
        get { return m_prevManager; }
      }

      public void ToggleHires()
      {
        m_prevManager.ToggleHires();
      }

      public EntityFactory EntityFactory
      {
        get { return m_EntityFactory; }
      }
      public TaskManagerPool TaskManagerPool
		{
			get{return m_TaskManagerPool;}
			set{m_TaskManagerPool=value;}
		}

      internal XnaSM.ISceneManager SceneManager
      {
         get{return m_sceneManager;}
      }

      internal DirEntity SignificantSphereEntity
      {
         get {return m_significantSphereEntity;}
         set {m_significantSphereEntity=value;}
      }

      public void StartThread()
      {
         m_thread=new Thread(new System.Threading.ThreadStart(ThreadFunction));
				m_thread.Name="SphereBrowser.EntityManager";
         m_thread.Start();
         // Registering with the thread manager gives it StopThread as the way to end this thread.
         Main.Controller.g_threadManager.RegisterThread(m_thread, delegate{StopThread();});
      }
         
      public void StopThread()
      {
        m_isThreadRunning=false;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="p_entities"></param>
      /// <param name="p_targetLODs">If LOD is Invisible, we do not render it.</param>
      /// <returns></returns>
      private int DetermineDisplayableEntities(Entity[] p_entities, LOD[] p_targetLODs)
      {
        // Fills p_targetLODs in parallel with p_entities, so both arrays must be the same length,
        // and returns how many targets are not invisible.
        int iDisplayable=0;
        int len=p_entities.Length;
        for(int i=0;i<len;++i)
        {
          p_targetLODs[i]=LODToDisplay(p_entities[i]
                    , m_cameraData.EyeLocation, m_cameraData.CameraDirNormalized );
          if (LODHelper.IsInvisible(p_targetLODs[i])) continue;
          ++iDisplayable;
        }
        return iDisplayable;
      }

      private void ThreadFunction()
      {
        try
        {
          Camera camera=Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
          //our lack-of-sleep policy
          camera.FillCameraDataTS(m_cameraData);

          AppDomain appdomain=Thread.GetDomain();

          while(m_isThreadRunning)
          {
            
            // The sleep time is read again on every pass, so a quality change alters the update
            // rate from the next pass on.
            Thread.Sleep(m_displaySettings.Current.EntityManSleep);

            //update limit angles
            {
              m_CoarseFineLimitAngle=DisplayQualitySettings.Current.CoarseFineBorder;
              m_InvisibleCoarseLimitAngle=DisplayQualitySettings.Current.InvisibleCoarseBorder;
            }

            //at this point we have only an abstract notion of the LOD we need

            using(Main.Controller.g_controller.AnimationMutex.ReaderLock)
            {
              Entity[] entities;
              using(this.ReaderLock)
              {                
                // Works on a snapshot so the list lock is released before the slow per-entity
                // work; entities added or removed meanwhile are handled on the next pass.
                entities = m_entities.ToArray();
              }

              LOD[] targetLODs = new LOD[entities.Length];
              int nDispLods = DetermineDisplayableEntities(entities, targetLODs);
              // When every entity comes out invisible, the pass ends here, with no LOD change,
              // transform update or label layout.
              if (nDispLods == 0) continue;

              // shuffling may have caused one or more LODs to be different to the stored value
              for(int i=0; i<entities.Length; ++i)
              {
                LOD targetLOD = targetLODs[i];
                // Neutral entities are skipped entirely, so their LOD and transform are left as
                // they are.
                if(entities[i].Neutral) continue;
                if(entities[i].CurrentLOD != targetLOD)
                {
                  // A changed LOD is handed to the entity; only an unchanged LOD leads to a
                  // transform update and a preview resolution check.
                  entities[i].LodChanged(targetLOD, m_sceneManager);
                }
                else
                {
                  entities[i].UpdateSceneTransformation();
                  if (LODHelper.IsVisible(targetLOD))
                  {
                    // Preview resolution is only recomputed for visible entities and is only
                    // pushed when it differs from the entity's current one.
                    int previewResolution = PreviewToDisplay(entities[i], 
                      m_cameraData.EyeLocation, m_cameraData.CameraDirNormalized);
                    if(entities[i].Resolution != previewResolution)
                    {
                      entities[i].PreviewResolutionChanged(previewResolution);
                    }
                  }
                }
              }   

              // The label layout receives null when the active folder's receiver is not a
              // DirEntity.
              DirEntity dirEntity=ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
              m_labelLayoutStrategy.UpdateAllEntityLabels(entities, dirEntity, m_cameraData, 
                                                          m_highLightSemiTransparentEntity);
            }
          }
        }
        catch(Exception e)
        {
          // Any exception ends the thread after its stack trace is written and flushed; the loop
          // is not restarted.
          System.Diagnostics.Trace.WriteLine("EntityManager raised an exception");
          System.Diagnostics.Trace.WriteLine(e.StackTrace);
          System.Diagnostics.Trace.Flush();
        }
      }

      public bool IsVisibleNormalSize(double p_size)
      {
        return MIN_VIS_SIZE <= p_size && p_size <= MAX_VIS_SIZE;
      }
      public bool IsVisibleTooSmall(double p_size)
      {
        return p_size < MIN_VIS_SIZE;
      }
      public bool IsVisibleTooLarge(double p_size)
      {
        return p_size > MAX_VIS_SIZE;
      }

      /// <summary>
      /// Stores the highlight target and redoes the labels at once, instead of waiting for the next
      /// thread pass.
      /// </summary>
      public void ShowSemiTransparentEntityLabel(Entity p_entity)
      {
       m_highLightSemiTransparentEntity=p_entity;
       UpdateAllEntityLabelsAndLines();
      }
      

      public void UpdateAllEntityLabelsAndLines()
      {
        Entity[] entities;
        using (this.ReaderLock)
        {
          entities = m_entities.ToArray();
        }
        
          DirEntity dirEntity=ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
          // Uses a fresh CameraData so this call, made from outside the thread, does not write
          // into the thread's m_cameraData.
          Camera camera=Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
          CameraData cameraData = new CameraData();
          camera.FillCameraDataTS(cameraData);
          m_labelLayoutStrategy.UpdateAllEntityLabels(entities, dirEntity, cameraData, m_highLightSemiTransparentEntity);
      }

      public void ClearEntityLabelsAndLines()
      {
      }

      /// <summary>
      /// Apparent angle in degrees is 2*atan(cbrt(det)/distance), with the cube root of the
      /// transform determinant as the linear scale. For a uniform scale of 1 at distance 10:
      /// atan(0.1)=0.0997 rad, doubled is 0.1993 rad, which gives about 11.4 degrees.
      /// </summary>
      private LOD LODToDisplay(Entity p_entity, Vector3 p_campos, Vector3 p_camDir)
      {
        if (!p_entity.ShouldBeVisible) return LOD.InvisiblySmall;

        float det=p_entity.Tr.Determinant();
        // A NaN determinant means the transform is unusable, so the entity is treated as too small
        // to show.
        if (float.IsNaN(det)) return LOD.InvisiblySmall;
        

        //compute apparent size of entity
        float distance=(p_campos-p_entity.Pos).Length();
        float cubicroot=(float)Math.Pow(det, 1.0/3.0);
        double fangle=Math.Atan2(cubicroot, distance);
        double fsize=fangle*2;
        float apparentSize=(float)(fsize/Math.PI*180.0);
        // At distance 0, atan2 would give pi/2 and so 180 degrees; the size is pinned to 90
        // instead.
        if (distance == 0)
          apparentSize = 90;

        return p_entity.GetLODForAngle(apparentSize<0?-apparentSize:apparentSize, 
          m_InvisibleCoarseLimitAngle, m_CoarseFineLimitAngle);
     }

      /// <summary>
      /// Works like LODToDisplay but takes EstimatedSize as the half-extent, then caps the preview
      /// manager's resolution at the quality setting's MaxPreviewResolution.
      /// </summary>
      private int PreviewToDisplay(Entity p_entity, Vector3 p_campos, Vector3 p_camDir)
      {
        float distance=(p_campos-p_entity.Pos).Length();
        double fangle=Math.Atan2(p_entity.EstimatedSize, distance)*2;
        float apparentSize=(float)(fangle/Math.PI*180.0);
        if (distance == 0)
        {
          apparentSize = 90.0f;
        }
        int res=m_prevManager.ResolutionForAngle(apparentSize);
        if (res > DisplayQualitySettings.Current.MaxPreviewResolution)
          res = DisplayQualitySettings.Current.MaxPreviewResolution;
        return res;
      }

      public void AddEntityTS(Entity p_entity)
      {
        using (this.WriterLock)
        {
          // The first entity ever added becomes the main entity, and removing it does not reset
          // this.
          if (m_mainEntity == null)
            m_mainEntity = p_entity;
          p_entity.EntityManager = this;
          // No duplicate check: adding the same entity twice lists it twice.
          m_entities.Add(p_entity);
        }
      }

      public bool ContainsTS(Entity p_entity)
      {
        bool contained;
        using (this.ReaderLock)
        {
          contained = m_entities.Contains(p_entity);
        }
        return contained;
      }


      /// <summary>
      /// Unlike DeleteTS, this calls OnDelete on the entity before dropping it and its label;
      /// entities not in the list are ignored.
      /// </summary>
      public void Remove(Entity p_entity)
      {
        using (this.WriterLock)
        {
				if (m_entities.Contains(p_entity))
				{	
					p_entity.OnDelete();
					m_entities.Remove(p_entity);
					m_labelLayoutStrategy.RemoveLabel(p_entity);
				}
         }
      }

      /// <summary>
      /// delete this entity and refresh the entity list 
      /// this is called when user deletes this entity but the file entity
      /// was not actually deleted due to the user pressing cancel or an error
      /// </summary>
      /// <param name="p_entity"></param>
      public void DeleteTS(Entity p_entity)
      {
        // Drops the entity and its label without calling OnDelete.
        using (this.WriterLock)
        {
          if (m_entities.Contains(p_entity))
          {
            m_entities.Remove(p_entity);
            m_labelLayoutStrategy.RemoveLabel(p_entity);
          }
        }
      }

      #region Selection methods
         /// <summary>
         /// Selects the given Entity and deselects all others (and clears the hit list accordingly)
         /// </summary>
         /// <param name="p_entity"></param>
         internal void SelectSingleEntity(Entity p_entity)
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            // Cleared up front, so a non-selectable target leaves nothing selected and no last
            // file entity.
            m_lastSelectedFileEntity = null;
            using (this.WriterLock)
            {
               foreach (Entity entity in m_entities)
               {
                  if (entity == p_entity)
                  {
                     if (p_entity.IsSelectable)
                     {
                        entity.IsSelected = true;
                        m_lastSelectedFileEntity = entity as FileEntity;
                     }
                  }
                  else
                     entity.IsSelected = false;
               }
            }
         }

         /// <summary>
         /// Add the given entity to the selection list
         /// </summary>
         /// <param name="p_entity"></param>
         internal void SelectAppendEntity(Entity p_entity)
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
			   using (this.WriterLock)
            {
					if ((p_entity != null) && (p_entity.IsSelectable))
               {
						p_entity.IsSelected = true;
                  if (p_entity is FileEntity) m_lastSelectedFileEntity = p_entity as FileEntity;
               }
            }
				// Deselect whoever we have to deselect
				if (p_entity != null)
					DeselectSpecialEntities(!(p_entity.Parent is ClipboardEntity));
         }

         /// <summary>
         /// Remove the given entity from the selection list
         /// </summary>
         /// <param name="p_entity"></param>
         internal void DeselectEntity(Entity p_entity)
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            using (this.WriterLock)
            {
				p_entity.IsSelected = false;
               if (m_lastSelectedFileEntity == p_entity as FileEntity) m_lastSelectedFileEntity = null;
            }
         }

         /// <summary>
         /// Deselect all entities
         /// </summary>
         internal void DeselectEntities()
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            m_lastSelectedFileEntity = null;
            using (this.WriterLock)
            {
               foreach (Entity entity in m_entities)
               {
					entity.IsSelected = false;
               }
            }
         }

         /// <summary>
         /// Deselect the selected entities either inside or outside the clipboard
         /// </summary>
         /// <param name="p_clipboard">true to deselect the clipboard entities, false to deselect all others</param>
         internal void DeselectSpecialEntities(bool p_clipboard)
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            using (this.WriterLock)
            {
               //walk over selection list and deselect a special entity
               foreach (Entity entity in m_entities)
               {
                  if (entity.IsSelected)
                  {
                     if (p_clipboard &&  entity.Parent is ClipboardEntity)
                        entity.IsSelected = false;
                     if (!p_clipboard && !(entity.Parent is ClipboardEntity))
                        entity.IsSelected = false;

                     // The last file entity reference is cleared only when it was one of the
                     // entities deselected here.
                     if (!entity.IsSelected && m_lastSelectedFileEntity == entity as FileEntity) m_lastSelectedFileEntity = null;
                  }
               }
            }
			}
         #endregion

         #region Get one or several selected Entities
         /// <summary>
         /// Read without a lock and may be null.
         /// </summary>
         internal FileEntity GetLastSelectedFileEntity()
         {
            return m_lastSelectedFileEntity;
         }

         internal Entity GetFirstSelectedEntity()
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            
            using (this.ReaderLock)
            {
               // The entity found is the earliest added selected entity, not the one selected most
               // recently.
               foreach (Entity entity in m_entities)
               {
                  if (entity.IsSelected)
                     return entity;
               }
            }
            return null;
         }

         internal List<Entity> GetSelectedEntities()
         {
            System.Diagnostics.Debug.Assert(Thread.CurrentThread==Main.Controller.g_threadManager.MainThread);//otherwise we need another system to trigger rendering
            List<Entity> retRes=new List<Entity>();
               
            using (this.ReaderLock)
            {
               foreach (Entity entity in m_entities)
               {
                  if (entity.IsSelected)
                     retRes.Add(entity);
               }
            }

            return retRes;
         }
         #endregion

         //==================================================================================================
         internal void RemoveChildren(DirEntity p_dirEntity)
         {
            Entity[] children;
            // The children are copied before the lock is taken; after each is removed, the
            // directory's own child list is cleared.
            children = p_dirEntity.ChildrenCopyTS;

            using (this.WriterLock)
            {
               //delete all children recursively 
               foreach (Entity entity in children)
               {
                  Remove(entity);
               }
            }

            //remove children from m_children list
            p_dirEntity.ClearChildrenTS();
         }

      /// <summary>
      /// Initiate a re-parse
      /// </summary>
      /// <param name="p_dirEntity">the directory to re-parse</param>
      /// <param name="p_fromRefreshDirectory">only a call from a directory refresh re-parses</param>
      internal void RefreshDirEntity(DirEntity p_dirEntity, bool p_fromRefreshDirectory)
      {
			 // Only a call from a directory refresh re-parses; any other call does nothing.
			 if (!p_fromRefreshDirectory)
				 return;

            RemoveChildren(p_dirEntity);

               //Parse dir -----------------------
             TaskManagerPool.AddTask(new DirParseTask(p_dirEntity,  //parent
               p_dirEntity.EntityManager.MainEntity, //of this sphere
               true, p_dirEntity.EntityManager.CameraForceFieldData));
             // Marked after the task is queued so ParseUrl does not queue a second parse of this
             // directory.
             p_dirEntity.ParsingBegan=true;
      }
      
        /// <summary>
        /// refresh the directory with the given path
        /// </summary>
        /// <param name="p_dirPath">the path to refresh</param>
        internal void RefreshDirectory(string p_dirPath)
        {
          DirEntity res = null;
          using (this.ReaderLock)
          {
            foreach (Entity entity in m_entities)
            {
              if (entity is DirEntity)
              {
                // Paths are compared upper-cased, so matching ignores case, and the first matching
                // DirEntity wins.
                if (entity.URL.ToUpper().Equals(p_dirPath.ToUpper()))
                {
                  res = entity as DirEntity;
                  break;
                }
              }
            }
          }
          if (res != null)
            RefreshDirEntity(res, true);
        }

      internal DirEntity GetMainDirEntity()
      {
        // Returns null for an empty list, or when the first entity is not a DirEntity.
        if (m_entities == null || m_entities.Count == 0)
          return null;
        return m_entities[0] as DirEntity;
      }

      /// <summary>
      /// parse the folders on the way to the given url, waiting until each level has appeared
      /// </summary>
      /// <param name="p_url">the url to reach</param>
      public void ParseUrl(string p_url)
      {
        // Walks up with Path.GetDirectoryName until an existing entity is found, recording each
        // missing level deepest first. Path.GetDirectoryName returns null past the root, and that
        // or more than 2.0 timer units ends the method.
        string url = p_url.ToUpper();
        Entity entity = null;
        double startTime = FrameworkTimer.GetMyAbsoluteTime();
        List<string> pendingUrls = new List<string>();
        do
        {
          entity = UrlToEntity(url);
          if (entity == null)
          {
            pendingUrls.Add(url);
            url = Path.GetDirectoryName(url);
            if (url == null || FrameworkTimer.GetMyAbsoluteTime() - startTime > 2.0)
              return;
          }
        } while (entity == null);

        // Goes back down from the nearest existing ancestor, parsing it and polling every 200 ms
        // for the next level. Example: pending [C:\A\B\F, C:\A\B] with C:\A present parses C:\A,
        // waits for C:\A\B, then parses it and waits for C:\A\B\F. The time limit is 5+3*2=11
        // units from the start.
        for (int i = pendingUrls.Count; i > 0; --i)
        {
          DirEntity dirEntity = entity as DirEntity;
          if (dirEntity != null && !dirEntity.ParsingBegan)
          {
            TaskManagerPool.AddTask(new DirParseTask(dirEntity, dirEntity.EntityManager.MainEntity,
              true, CameraForceFieldData));
            dirEntity.ParsingBegan = true;
          }
          do
          {
            Thread.Sleep(200);
            entity = UrlToEntity(pendingUrls[i - 1]);
            if (entity == null)
            {
              if (IsPartOfSpecialDir(pendingUrls[i - 1]))
                break;
              if (FrameworkTimer.GetMyAbsoluteTime() - startTime > 5 + 3 * pendingUrls.Count)
                return;
            }
          } while (entity == null);
        }
      }

      /// <summary>
      /// find the entity for a given url
      /// </summary>
      /// <param name="p_url">the url for which we need the corresponding entity</param>
      /// <returns></returns>
      public Entity UrlToEntity(string p_url)
      {
        // Linear search over a snapshot, comparing upper-cased URLs; the first match is returned.
        string Url = p_url.ToUpper();
        Entity[] entities;
        using (this.ReaderLock)
        {
          entities = m_entities.ToArray();
        }
        for (int i = 0; i < entities.Length; ++i)
        {
          if (String.Equals(entities[i].URL.ToUpper(), Url))
            return entities[i];
        }
        return null;
      }

      public bool IsPartOfSpecialDir(string p_url)
      {
        string Url = p_url.ToUpper();
        Entity[] entities;
        using (this.ReaderLock)
        {
          entities = m_entities.ToArray();
        }
        for (int i = 0; i < entities.Length; ++i)
        {
          if (entities[i] is SpecialFolderEntity)
          {
            // True when the given path is a case-insensitive substring of any special folder's
            // URL. For example, C:\DATA matches a special folder at C:\DATA\DOCS.
            if (entities[i].URL.ToUpper().Contains(Url))
              return true;
          }
        }
        return false;
      }

      #region delicious methods
      public void ClearMyDeliciousDb()
      {
        m_myFileTagsDB.ClearMyDeliciousDb();
      }

      public void AddToMyDeliciousDb(string p_url, string p_description, string p_tags)
      {
        m_myFileTagsDB.AddToMyDeliciousDb(p_url, p_description, p_tags);
      }

      public void GetDescriptionAndTags(string p_url, out string p_description, out string p_tags)
      {
        m_myFileTagsDB.GetDescriptionAndTags(p_url, out p_description, out p_tags);
      }

	 public void GetMyFileTagsList(ref System.Collections.Generic.List<string> p_list)
	 {
		 m_myFileTagsDB.GetMyFileTagsList(ref p_list);
	 }

	 public void GetMyDeliciousTagsList(ref System.Collections.Generic.List<string> p_list)
	 {
		 m_myFileTagsDB.GetMyDeliciousTagsList(ref p_list);
	 }
      /// <summary>
      /// Create the list of all delicious tags sorted by their occurance (descending).
      /// </summary>
      /// <param name="p_list"></param>
      internal void GetCommonDeliciousTagsList(ref List<String> p_list)
      {
        m_myFileTagsDB.GetCommonDeliciousTagsList(ref p_list);
      }

      internal void GetCommonDeliciousTagsList(String p_url, ref List<String> p_list)
      {
        m_myFileTagsDB.GetCommonDeliciousTagsList(p_url, ref p_list);
      }

      public bool RefreshMyTags(FileEntity p_fileEntity, ref string p_tags)
      {
        return m_myFileTagsDB.RefreshMyTags(p_fileEntity, ref p_tags);
      }

      public bool LoadMyFileTags()
      {
        return m_myFileTagsDB.LoadMyFileTags();
      }

      public bool SaveMyFileTags()
      {
        return m_myFileTagsDB.SaveMyFileTags();
      }

      public void FilePathChanged(string p_old, string p_new)
      {
        // An empty old path means nothing to update; an empty new path is treated as a deletion,
        // and otherwise the tags move with the rename.
        if (p_old.Length > 0)
        {
          if (p_new.Length > 0)
            m_myFileTagsDB.FileRenamed(p_old, p_new);
          else
            m_myFileTagsDB.FileDeleted(p_old);
        }
      }
      #endregion
      //--------
      #region delicious sphere
      internal void RefreshDeliciousSphere(bool p_force)
      {
         // Only a main entity of type MyComputerEntity has the bookmark sphere; otherwise nothing
         // is loaded. p_force goes both to the task and to the pool.
         MyComputerEntity computerEntity = GetMainDirEntity() as MyComputerEntity;
         if (computerEntity != null)
         {
            DeliciousLoadTask dlt = new DeliciousLoadTask(computerEntity.DeliciousEntity, p_force);
            computerEntity.EntityManager.TaskManagerPool.AddTask(dlt, p_force);
         }
      }


      #endregion

      internal void ParsingFinished(DirEntity p_dirEntity)
      {
        DirEntity activeDirEntity = ActiveFolderContainer.ActiveFolder.EventReceiver as DirEntity;
        // The file name list box is rebuilt only when the directory that finished parsing is the
        // active folder.
        if (activeDirEntity == p_dirEntity)
          SphereBrowser.g_sphereBrowserWidget.CreateFileNameListBox();
      }
   }

}
