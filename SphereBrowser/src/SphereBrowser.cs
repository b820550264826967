/*
 * Hosts the 3D folder-sphere browser as a widget: PostInit builds the entity factory, four task
 * managers and their pool, the entity manager, the My Computer and Clipboard spheres, the dialogs,
 * the tag lists and the halo meshes. Window and user messages then arrive on the main thread and
 * become selection, folder changes, rotate-in-place, zoom, drag and drop, search and preference
 * updates, with entity work queued as EntityTasks. The active folder lives in
 * m_activeFolderContainer, and ChangeActiveFolder keeps visibility tasks, the URL editor, the
 * lists and the file watcher in step with it. A per-frame callback drives the camera task,
 * animations and the growing halo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SysDraw = System.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using PhysicsManagement;

namespace SphereBrowser
{
	// This class belongs to the main thread
	public class SphereBrowser : IWidget
	{
		// this member is referenced from EntityManager and CpuUsageManager to avoid using Invoke
		public static SphereBrowser g_sphereBrowserWidget = null;

		internal TagList TagListMyDelicious { get { return m_tagListMyDelicious; } } // used from EntityManager
		internal TagList TagListCommonDelicious { get { return m_tagListCommonDelicious; } } // used from EntityManager
		internal TagList TagListMyFiles { get { return m_tagListMyFiles; } } // used from EntityManager
		internal TagList FileNameList { get { return m_fileNameList; } } // used from EntityManager
		internal SysDraw.Size ClientSize { get { return m_clientSize; } }
		public string Name { get { return "SphereBrowser"; } }

		/// <summary>
		/// While set, mouse moves are offered to drag and drop even without a modifier key or the
		/// right button.
		/// </summary>
		public bool DragFromClipboard { set { m_dragFromClipboard = value; } }
		// It is necessary to override the default clipboard handling, because in Sphere browser
		// the files copied into the "Clipboard Planet" are not copied really into
		// the system clipboard.
		internal ClipboardEntity ClipboardEntity { get { return m_clipboardEntity; } }
		internal MyComputerEntity MyComputerEntity { get { return m_myComputerEntity; } set { m_myComputerEntity = value; } }

		public XnaRM.RenderingView RenderingView { get { return m_renderingView; } }
		internal EntityManager MyEntityManager { get { return m_EntityManager; } }
		/// <summary>
		/// Null when the receiver of the previously active folder is not a DirEntity.
		/// </summary>
		internal DirEntity PrevActiveDirEntity { get { return m_activeFolderContainer.PrevActiveFolder.EventReceiver as DirEntity; } }
		internal DirEntity ActiveDirEntity { get { return m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity; } }

		////////////////////////////////////////////////////////////////////////		
		//
		// IWidget Interface functions
		//
		public void Init(IWidgetManager p_widgetManager)
		{
			// Publishes this instance through the static field that SBMenu and other classes use,
			// so Init has to run before PostInit.
			g_sphereBrowserWidget = this;
			Trace.WriteLine("SphereBrowser.Init");
		}
		/// <summary>
		/// Valid only after PostInit has fetched the view, and only for an XNA rendering view.
		/// </summary>
		internal GraphicsDevice Device { get { return (m_renderingView as XnaRM.RenderingViewXna).Device; } }
		public bool BRotateInPlaceStarted { get { return m_bRotateInPlaceStarted; } }

		////////////////////////////////////////////////////////////////////////		
		// 
		// Called from the GRAPHICS LOOP THREAD (with lock_guard)
		// (After the renderingmanager was initialized).
		//
		public void PostInit()
		{
			// The steps below depend on each other: the view first, then factory, task managers,
			// entity manager and menu, then the root spheres, the active folder container, the
			// dialogs and the halo meshes.
			m_renderingView = Main.Controller.g_renderingManager.GetView(0);

			////////////////////////////////////////////////////////////////////////		
			// 
			// Non-static classes
			//

			// The size of the renderingview is smaller than this.
			Main.Controller.g_mainForm.MinimumSize = new SysDraw.Size(1000, 760);

			m_sceneManager = Main.Controller.g_sceneManager;

			m_EntityFactory = new EntityFactory(Device, m_sceneManager);

			// Four slots, filled below one per TaskSpeedCategory: Instant, Medium, Slow and
			// SlowAndCanHang.
			TaskManagerPool taskManagerPool = new TaskManagerPool(4);

			// The first manager gets no companion; the other three get it as their fourth
			// argument. The numeric and boolean settings differ per manager and are passed as they
			// are.
			EntityTaskManager threadUnsafeTaskManager = new EntityTaskManager(m_EntityFactory, 10, 10, null, false);
			EntityTaskManager mainThreadUnsafeTaskManager = new EntityTaskManager(m_EntityFactory, 100, 20, threadUnsafeTaskManager, false);
			EntityTaskManager graphicsThreadUnsafeTaskManager = new EntityTaskManager(m_EntityFactory, 100, 20, threadUnsafeTaskManager, true);
			EntityTaskManager entityThreadSafeTaskManager = new EntityTaskManager(m_EntityFactory, 100, 20, threadUnsafeTaskManager, true);

			taskManagerPool.SetEntityTaskManager((int)TaskSpeedCategory.Instant, threadUnsafeTaskManager);
			taskManagerPool.SetEntityTaskManager((int)TaskSpeedCategory.Medium, mainThreadUnsafeTaskManager);
			taskManagerPool.SetEntityTaskManager((int)TaskSpeedCategory.Slow, graphicsThreadUnsafeTaskManager);
			taskManagerPool.SetEntityTaskManager((int)TaskSpeedCategory.SlowAndCanHang, entityThreadSafeTaskManager);

			// m_activeFolderContainer is still null here; the real container is created once My
			// Computer has its physics volume and is then handed to the entity manager.
			m_EntityManager = new EntityManager(taskManagerPool, m_sceneManager, m_EntityFactory, m_activeFolderContainer);

			// SBMenu builds its dialog from RenderingView, which was fetched at the top of this
			// method.
			m_sbMenu = new SBMenu(m_EntityManager);

			// Working copies of the saved Delicious credentials; preference edits change these and
			// OK writes them back.
			m_deliciousLogin = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
			m_deliciousPassword = XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword;

			// Start Threads
			threadUnsafeTaskManager.StartThread(); // Preview image and icon loading
			mainThreadUnsafeTaskManager.StartThread(); // Directory reading
			graphicsThreadUnsafeTaskManager.StartThread(); // Mesh loading
			entityThreadSafeTaskManager.StartThread();
			// The entity manager's own thread starts after the task managers it feeds.
			m_EntityManager.StartThread();

			m_EntityManager.LoadMyFileTags();

			// Executed every frame from CallbackOnBeforeRenderScreen, right after the camera has
			// moved.
			m_cameraPosChangedTask = new CameraPosChangedTask(null, Main.Controller.g_PhysicsManager, m_renderingView.ThreadUnsafeCamera, m_EntityManager.CameraForceFieldData);

			// My Computer gets scale 1000 and size 1000; ResetViewFunc restores the same scale.
			m_myCompScale.Scale = 1000f;
			ScaleLink tr = new ScaleLink(null, m_myCompScale);
			m_myComputerEntity = new MyComputerEntity(null, "My Computer");
			m_myComputerEntity.CreatePhysicsVolumeAndSetTransform(1000f, tr);

			// This has to be done when all DirEntity and PhysicsVolume objects were created.
			m_activeFolderContainer = new ActiveFolderContainer(m_myComputerEntity.PhysicsVolume);

			// Completes the entity manager's setup now that the container exists.
			m_EntityManager.ActiveFolderContainer = m_activeFolderContainer;

			m_EntityManager.AddEntityTS(m_myComputerEntity);

			// The clipboard sphere is sized 100, has no scale link and starts with an identity
			// rotation.
			m_clipboardEntity = new ClipboardEntity(null, "Clipboard", 100f);
			m_clipboardEntity.CreatePhysicsVolumeAndSetTransform(100f, null);
			m_clipboardEntity.RotationMatrix = new SharedTransformation(Matrix.Identity);
			m_EntityManager.AddEntityTS(m_clipboardEntity);

			///////////////////////////////////////////
			// Create Dialogs
			//

			string myDocs = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			m_urlEditor = new URLEditor(this, m_renderingView, 0, 28);
			m_tooltip = new XnaSM.TooltipDlg();
			m_dragAndDrop = new DragAndDrop(this, m_clipboardEntity);
			m_fileSystemWatch = new FileSystemWatch(m_EntityManager);
			m_previewDialogsManager = new PreviewDialogsManager(m_renderingView);

			// The three tag lists pass true for the first and last flags and differ only in the
			// middle one; the file name list passes false for all three.
			m_tagListMyDelicious = new TagList(this, m_renderingView, TagList.ListType.LT_MyDeliciousTags, true, true, true, "My Tags");
			m_tagListCommonDelicious = new TagList(this, m_renderingView, TagList.ListType.LT_CommonDeliciousTags, true, false, true, "Common Tags");
			m_tagListMyFiles = new TagList(this, m_renderingView, TagList.ListType.LT_MyFileTags, true, true, true, "My Tags");
			m_fileNameList = new TagList(this, m_renderingView, TagList.ListType.LT_FileNameList, false, false, false, "File Names");


			// Starts the throttle clock that DisplayEntityURL checks.
			m_lastEntityURLDisplaySearchTime = FrameworkTimer.GetAbsoluteTime();

			m_renderingView.ThreadUnsafeCamera.OppositeMoveLR = true;
			m_renderingView.ThreadUnsafeCamera.OppositeMoveUD = true;

			Animations.Initialize(this);
			// Runs CallbackOnBeforeRenderScreen before each rendered screen.
			m_renderingView.EvOnBeforeRenderScreen += CallbackOnBeforeRenderScreen;

			#region halo

			// Five effect parameters per texture, with attenuations 0.32 to 0.56 in steps of 0.06,
			// one per halo growth step. Row m_haloFileIndex uses the file texture on a 0.84 by
			// 1.12 rectangle, row m_haloDirIndex the folder texture on a 1.12 square.
			XnaSM.SpecularEffect specEff = m_EntityManager.SceneManager.GetWWEffect(typeof(XnaSM.SpecularEffect)) as XnaSM.SpecularEffect;

			string filename = Base.FindMediaFile("blob5.dds");
			Color lightColor = new Color(255, 255, 255);
			float[] att = { 0.32f, 0.38f, 0.44f, 0.5f, 0.56f };

			XnaSM.SpecularEffectParam[] specEffParam = new XnaSM.SpecularEffectParam[5];

			for (int i = 0; i < 5; i++)
				specEffParam[i] = specEff.GetEffectParam(filename, lightColor, att[i]);

			GeometryMesh mesh = m_EntityFactory.GetRect(0.84f, 1.12f);
			// Local transform shared by all ten halo meshes: scaled by 2000 and turned a quarter
			// turn about X; WorldMx is set later per entity.
			Matrix lt = Matrix.CreateScale(2000, 2000, 2000) * Matrix.CreateRotationX(MathHelper.PiOver2);

			for (int i = 0; i < 5; i++)
				m_haloEffectMeshes[m_haloFileIndex, i] = new XnaSM.EffectMesh(mesh, lt, "haloFile", specEffParam[i]);


			filename = Base.FindMediaFile("blobSphere.dds");

			for (int i = 0; i < 5; i++)
				specEffParam[i] = specEff.GetEffectParam(filename, lightColor, att[i]);

			mesh = m_EntityFactory.GetRect(1.12f, 1.12f);

			for (int i = 0; i < 5; i++)
				m_haloEffectMeshes[m_haloDirIndex, i] = new XnaSM.EffectMesh(mesh, lt, "haloFolder", specEffParam[i]);
			#endregion

			// m_clipboardRect is still an empty rectangle here; it gets real bounds when the first
			// window size message arrives.
			m_clipboardEntity.Reposition(m_clipboardRect, m_clientSize);
		}

		////////////////////////////////////////////////////////////////////////		
		// 
		// The following functions are located in a lower .DLL than this.
		//
		#region CpuUsage
		// 
		// Called from my CpuUsage thread
		public void NewProcessEvent(CpuUsageManaged.ProcessInfo TempProcess)
		{ 
			// The process events only produce trace output: the name padded to 20 characters, then
			// the two usage values.
			string output = TempProcess.Name.PadRight(20) + TempProcess.CpuUsage + " " + TempProcess.MyCpuUsage;
			Trace.WriteLine("New process: " + output);
		}

		// 
		// Called from my CpuUsage thread
		public void UpdateProcessEvent(CpuUsageManaged.ProcessInfo TempProcess)
		{
			string output = TempProcess.Name.PadRight(20) + TempProcess.CpuUsage + " " + TempProcess.MyCpuUsage;
			Trace.WriteLine("Update process: " + output);
		}

		// 
		// Called from my CpuUsage thread
		public void CloseProcessEvent(CpuUsageManaged.ProcessInfo TempProcess)
		{
			string output = TempProcess.Name.PadRight(20) + TempProcess.CpuUsage + " " + TempProcess.MyCpuUsage;
			Trace.WriteLine("Close process: " + output);
		}
		#endregion

		//
		// Called from the main thread.
		// At this time the Rendering thread is dead.
		public void Exit()
		{
			// Persists the file tags that PostInit loaded.
			m_EntityManager.SaveMyFileTags();
		}

		public void HideTooltip()
		{
			if (m_tooltip != null)
				m_tooltip.Finish();
			m_tooltipEntity = null;
		}

		// 
		// True at Dockingbar tooltips
		internal void ArrangeDockingBarTooltip(Entity p_entity, int p_x, int p_y)
		{
			// Restarts the tooltip only when the entity changes, so calls over the same entity
			// keep the current tooltip; a null entity hides it.
			if (m_tooltip == null)
				return;

			if (p_entity == null)
			{
				HideTooltip();
			}
			else if (!object.ReferenceEquals(m_tooltipEntity, p_entity))
			{
				m_tooltipEntity = p_entity;
				m_tooltip.Start(m_tooltipEntity.URL, new System.Drawing.Point(p_x, p_y), false);
			}
		}

		/// <summary>
		/// Like the docking bar variant, but the text gains ToolTipInfo for selected entities and
		/// the last Start argument is true for folders.
		/// </summary>
		private void ArrangeMainRenderingViewTooltip(Entity p_pickedEntity, int p_x, int p_y)
		{
			if (m_tooltip == null)
				return;

			if (p_pickedEntity == null)
			{
				if (m_tooltipEntity != null)
					HideTooltip();
			}
			else if (!object.ReferenceEquals(m_tooltipEntity, p_pickedEntity))
			{
				m_tooltipEntity = p_pickedEntity;

				string tooltip = m_tooltipEntity.URL;

				if (m_tooltipEntity.IsSelected)
					tooltip += m_tooltipEntity.ToolTipInfo;

				m_tooltip.Start(tooltip, new System.Drawing.Point(p_x, p_y), m_tooltipEntity is DirEntity);
			}
		}

		internal void HideHalo()
		{

		}

		internal void ShowLastHalo()
		{

		}
		private void ShowHighLightLabelEntity(Entity p_targetEntity)
		{

			// A previous label highlight is removed whenever the target changes, including a
			// change to null.
			if (m_highLightLabelEntity != null && p_targetEntity != m_highLightLabelEntity)
			{
				m_sceneManager.SetLabelHighLight(m_highLightLabelEntity.URL, false);
				m_highLightLabelEntity.EntityManager.ShowSemiTransparentEntityLabel(null);
				m_highLightLabelEntity = null;

			}

			// Only folders get a highlighted label; a folder with opacity below 0.9 also gets the
			// semi-transparent entity label.
			if (p_targetEntity != null && p_targetEntity is DirEntity)
			{
				if (p_targetEntity.Opacity < 0.9)
					p_targetEntity.EntityManager.ShowSemiTransparentEntityLabel(p_targetEntity);
				m_sceneManager.SetLabelHighLight(p_targetEntity.URL, true);
				m_highLightLabelEntity = p_targetEntity;

			}

		}
		private void ModifyHaloForEntity(Entity p_targetEntity, bool p_increase)
		{
			// m_haloCurrentIndex must be 0 to 4, the second dimension of m_haloEffectMeshes;
			// outside that range the call does nothing.
			if (m_haloCurrentIndex >= 0 && m_haloCurrentIndex < 5)
			{

				// The previous halo mesh leaves the scene before a new one is added, so this
				// method keeps one halo mesh in the scene at a time.
				if (m_haloEntity != null)
				{
					int index;
					if (m_haloEntity is DirEntity)
					{
						index = m_haloDirIndex;

					}
					else
					{
						index = m_haloFileIndex;
					}
					m_sceneManager.RemoveMesh(m_haloEffectMeshes[index, m_haloCurrentIndex]);

					m_haloEntity = null;
				}


				if (p_targetEntity != null)
				{
					int index;
					if (p_targetEntity is DirEntity)
					{
						index = m_haloDirIndex;
					}
					else
					{
						index = m_haloFileIndex;
					}

					// The step grows only when asked and stops at 4.
					if (m_haloCurrentIndex < 4 && p_increase)
						m_haloCurrentIndex++;


					// Folders and files use different transforms: the folder halo is turned toward
					// the camera, the file halo keeps the entity's own orientation.
					if (p_targetEntity is DirEntity)
						m_haloEffectMeshes[index, m_haloCurrentIndex].WorldMx = CalculateHaloDirMeshTransform(p_targetEntity);
					else
						m_haloEffectMeshes[index, m_haloCurrentIndex].WorldMx = CalculateHaloFileMeshTransform(p_targetEntity);

					m_sceneManager.AddMesh(m_haloEffectMeshes[index, m_haloCurrentIndex]);
					m_haloEntity = p_targetEntity;
				}

			}
		}
		/// <summary>
		/// Called on mouse moves and every frame. A new target starts at step 0 and records the
		/// time; staying on it grows the step once more than (step + 1) * 0.1 has passed since that
		/// start, so the steps fall at 0.1, 0.2, 0.3 and 0.4. Between thresholds it returns without
		/// touching the scene, and at step 4 on the same target no branch matches.
		/// </summary>
		internal void ShowHaloForEntity(Entity p_targetEntity)
		{
			if (p_targetEntity != null && (m_haloEntity == null || (p_targetEntity == m_haloEntity && m_haloCurrentIndex < 4)))
			{
				bool increase;
				if (m_haloEntity == null)
				{
					m_haloCurrentIndex = 0;
					increase = false;
					m_haloTime = FrameworkTimer.GetMyAbsoluteTime();
				}
				else
				{
					double increaseTimeDistLocal = 0.1;
					double timeLocal = FrameworkTimer.GetMyAbsoluteTime();
					if (timeLocal - m_haloTime > (m_haloCurrentIndex + 1) * increaseTimeDistLocal)
						increase = true;
					else
						return;

				}
				ModifyHaloForEntity(p_targetEntity, increase);
			}
			else if (p_targetEntity == null && m_haloEntity != null)
			{
				// Leaving every entity removes the halo and resets the step.
				ModifyHaloForEntity(null, false);
				m_haloCurrentIndex = 0;

			}
			else if (p_targetEntity != null && p_targetEntity != m_haloEntity)
			{
				// Switching targets removes the old halo and recurses; with m_haloEntity now null,
				// the recursion takes the first branch and starts at step 0.
				ModifyHaloForEntity(null, false);
				m_haloCurrentIndex = 0;
				ShowHaloForEntity(p_targetEntity);
			}

		}

		// Called from the graphics loop thread
		public void AdoptHaloMeshTransform(object sender, EventArgs e)
		{
			// Keeps the halo following its entity; events from any other sender, or while no halo
			// is shown, are ignored.
			if (m_haloEntity == null)
				return;
			Entity sendEntity = sender as Entity;

			if (sendEntity == null)
				return;

			if (sendEntity != m_haloEntity)
				return;


			if (m_haloEntity is DirEntity)
			{
				m_sceneManager.SetWorldMatrix(m_haloEffectMeshes[m_haloDirIndex, m_haloCurrentIndex], CalculateHaloDirMeshTransform(m_haloEntity));
			}
			else if (m_haloEntity is FileEntity)
			{
				m_sceneManager.SetWorldMatrix(m_haloEffectMeshes[m_haloFileIndex, m_haloCurrentIndex], CalculateHaloFileMeshTransform(m_haloEntity));
			}
		}

		private Matrix CalculateHaloFileMeshTransform(Entity p_entity)
		{
			// camera that is used by the current RenderingView in this SphereBrowser instance
			Camera camera = m_renderingView.ThreadUnsafeCamera;

			CameraData cameraData = new CameraData();
			camera.FillCameraDataTS(cameraData);

			Vector3 eyeLocation = camera.EyeLocation;

			// vector pointing at the eyeLocation from the entity
			Vector3 across = p_entity.Pos - eyeLocation;

			// this vector of 0.005 * length will point from entity towards the camera
			Vector3 translateVector = across * 0.005f;


			// length of this vector is the distance of the sphere and camera
			//			
			// helper values to calculate the scaling factor
			float sphereCamDist = across.Length();

			double evalangle = 0.006981317112007048;

			// The constant is tan(evalangle) times the camera distance, so the halo rim widens in
			// proportion to distance. Example: radius 10 and a constant of 2 give a ratio of (10 +
			// 2) / 10 = 1.2.
			float scaleConstant = (float)(Math.Tan(evalangle) * sphereCamDist);

			float entityRadius = p_entity.EstimatedSize;

			float entityHaloRatio = (entityRadius + scaleConstant) / entityRadius;


			// zero the translational component
			Matrix orgMatrix = p_entity.Tr;

			// across runs from the eye to the entity, so adding 0.5% of it moves the halo slightly
			// farther from the camera than the entity's centre. The entity's rotation and scale
			// are kept, the ratio scales them uniformly, and the translation is added back last.
			Vector3 transVect = orgMatrix.Translation;
			orgMatrix.Translation = Vector3.Zero;


			return orgMatrix * Matrix.CreateScale(entityHaloRatio) * Matrix.CreateTranslation(transVect + translateVector);
		}

		private Matrix CalculateHaloDirMeshTransform(Entity p_entity)
		{
			// camera that is used by the current RenderingView in this SphereBrowser instance
			Camera camera = m_renderingView.ThreadUnsafeCamera;

			CameraData cameraData = new CameraData();
			camera.FillCameraDataTS(cameraData);

			// vector pointing at the eyeLocation from the entity
			Vector3 eyeVect = p_entity.Pos - cameraData.EyeLocation;

			// length of this vector is the distance of the sphere and camera
			//			
			// helper values to calculate the scaling factor
			float sphereCamDist = eyeVect.Length();

			double evalangle = 0.0034906585560035238;

			float scaleConstant = (float)(Math.Tan(evalangle) * sphereCamDist);

			float entityRadius = p_entity.EstimatedSize;

			float entityHaloRatio = (entityRadius + scaleConstant) / entityRadius;

			entityHaloRatio -= (1000f/p_entity.EstimatedSize - 1f) * 0.007f;

			// zero the translational component
			Matrix orgMatrix = p_entity.Tr;

			Vector3 originalTransVect = orgMatrix.Translation;
			orgMatrix.Translation = Vector3.Zero;


			// derive a rotation	
			// world to camera mertix			
			Matrix worldCameraMatrix = cameraData.ViewMx;

			// Zeroing the translation row leaves the view rotation; inverting it gives the
			// camera's orientation in world space, which turns the halo rectangle toward the
			// viewer.
			worldCameraMatrix.M43 = worldCameraMatrix.M42 = worldCameraMatrix.M41 = 0;

			// world to camera transformation
			Matrix wctMx = Matrix.Invert(worldCameraMatrix);



			// d is the camera direction and f the direction from the eye to the entity; rotating
			// by their angle about d × f turns the rectangle from the screen centre toward an
			// entity away from it.
			Vector3 d = cameraData.CameraDirNormalized;
			// from entity to camera
			Vector3 f = Vector3.Normalize(originalTransVect - cameraData.EyeLocation);

			// calculate angle between vectors
			float cosphi = Vector3.Dot(d, f);

			float phi = (float)Math.Acos(cosphi);



			Vector3 ax = Vector3.Cross(d, f);

			// Nearly parallel vectors give an axis close to zero, and the extra rotation is
			// dropped. This also covers a dot product rounded above 1, where Acos returns NaN.
			if (ax.LengthSquared() < 1e-4f)
			{
				ax = new Vector3(0, 1f, 0f);
				phi = 0;
			}
			else
				ax.Normalize();

			// The cube root of the determinant of the entity's rotation-scale part is its uniform
			// scale factor; the halo is 2.05 times that, laid flat by the −90° X turn before
			// facing the camera.
			return Matrix.CreateScale((float)Math.Pow(orgMatrix.Determinant(), 1.0/3.0) * 2.05f) *
				Matrix.CreateRotationX(-MathHelper.PiOver2) *
				wctMx *
				Matrix.CreateFromAxisAngle(ax, phi) *
				Matrix.CreateTranslation(originalTransVect);
		}

		////////////////////////////////////////////////////////////////////////		
		
		////////////////////////////////////////////////////////////////////////		
		// 
		// These functions run on the MAIN thread
		//
		#region WndProc functions

		private const int WM_KEYDOWN = 0x0100;
		/// <summary>
		/// Mouse messages lie from WM_MOUSEFIRST to WM_MOUSELAST; every one above WM_MOUSEMOVE in
		/// that range hides the tooltip.
		/// </summary>
		private const int WM_MOUSEFIRST = 0x0200;
		private const int WM_MOUSEMOVE = 0x0200;
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_LBUTTONUP = 0x0202;
		private const int WM_LBUTTONDBLCLK = 0x0203;
		private const int WM_RBUTTONDOWN = 0x0204;
		private const int WM_RBUTTONUP = 0x0205;
		private const int WM_MBUTTONDOWN = 0x0207;
		private const int WM_MOUSEWHEEL = 0x020A;
		private const int WM_MOUSELAST = 0x020D;

		/// <summary>
		/// Returns true when the move was consumed, either by drag and drop or by rotate in place.
		/// </summary>
		private bool OnMainFormMouseMove(int p_x, int p_y, Message p_message)
		{
			bool returnVal = false;

			// normalMode reflects the rotation state from before this move; the flag itself is
			// updated further down.
			bool normalMode = !m_bRotateInPlaceStarted;
			bool ctrlDown = NativeMethods.IsKeyDown(Keys.ControlKey);
			bool shiftDown = NativeMethods.IsKeyDown(Keys.ShiftKey);
			bool rmbDown = !(NativeMethods.GetAsyncKeyState((uint)Keys.RButton) == 0);


			Main.Controller.g_controller.SetCursor(Cursors.Arrow);
			m_bIsCursorOnfileNameList = m_fileNameList != null && m_fileNameList.IsCursorOnMe();




			// Drag and drop gets the move first while Ctrl, Shift or the right button is down, or
			// while dragging from the clipboard; if it takes the move, picking, tooltips and
			// rotation are skipped.
			if (normalMode && (ctrlDown || shiftDown || m_dragFromClipboard || rmbDown))
			{
				returnVal = m_dragAndDrop.OnMouseMove(p_x, p_y);
				if (returnVal)
					return returnVal;
			}

			// The picked entity is kept for the per-frame halo refresh as well.
			m_currentPickedEntity = GetPickedEntity(p_x, p_y);

			DisplayEntityURL(m_currentPickedEntity);

			// Tooltip, halo, label and the file name list highlight are left alone while rotating
			// or while the preferences dialog is visible.
			if (normalMode && !Main.Controller.g_controller.IsPrefsDlgVisible())
			{
				ArrangeMainRenderingViewTooltip(m_currentPickedEntity, p_x, p_y);
				ShowHaloForEntity(m_currentPickedEntity);
				ShowHighLightLabelEntity(m_currentPickedEntity);

				if (m_fileNameList != null && m_fileNameList.IsVisible())
				{
					if (m_currentPickedEntity == null)
						m_fileNameList.ClearSelection();
					else
					{
						string path = m_currentPickedEntity.URL;
						bool bSet = false;

						// The list is matched by full path first, then by bare file name; with no
						// match its highlight is cleared.
						bSet = m_fileNameList.SetHighlightedItem(path);

						if (!bSet)
							bSet = m_fileNameList.SetHighlightedItem(System.IO.Path.GetFileName(path));

						if (!bSet)
							m_fileNameList.ClearSelection();
					}

				}
			}

			// Rotation starts on the first move after a left press picked a volume. The first two
			// deltas count from the previous move and are stored as shorts; the last two arguments
			// are the offsets from the press.
			m_bRotateInPlaceStarted = (m_RotateInPlaceVolume != null);
			if (m_bRotateInPlaceStarted)
			{
				// it has been initiated by a click on an entity, and this.m_RotateInPlaceVolume is that entity
				short deltaX = (short)(p_x - m_RotateInPlaceX);
				short deltaY = (short)(p_y - m_RotateInPlaceY);
				m_RotateInPlaceX = (short)p_x;
				m_RotateInPlaceY = (short)p_y;  // my current x and y position



				if (m_RotateInPlaceVolume != null)
				{
					m_RotateInPlaceVolume.EventReceiver.RotateInPlace(deltaX, deltaY, m_RotateInPlaceMatrix, p_x - m_mouseLeftDownX, p_y - m_mouseLeftDownY);
				}
				returnVal = true;
			}


			if (!returnVal)
			{
				// Moves nobody consumed refresh the preview with the last selected file, or else
				// with the file under the cursor.
				if (m_previewDialogsManager != null)
				{
					FileEntity lastSelectedFileEntity = m_EntityManager.GetLastSelectedFileEntity();
					if (lastSelectedFileEntity == null)
						lastSelectedFileEntity = m_currentPickedEntity as FileEntity;
					RefreshPreviewDlg(lastSelectedFileEntity, false);
				}
			}


			return returnVal;
		}

		// 
		// Called from the MAIN thread
		//
		public bool MainFormWndProc(ref Message p_message)
		{
			// Returns true when the message was consumed; runs every mouse and key message of the
			// main form through selection, rotation, drag and drop, zoom and shortcuts.
			bool returnValue = false;

			// Client coordinates come from the low and high words of LParam as signed shorts, so
			// positions left of or above the window stay negative while the mouse is captured.
			short x = NativeMethods.LoWord((uint)(int)p_message.LParam);
			short y = NativeMethods.HiWord((uint)(int)p_message.LParam);

			bool ctrlDown = NativeMethods.IsKeyDown(Keys.ControlKey);
			bool shiftDown = NativeMethods.IsKeyDown(Keys.ShiftKey);

			// A folder booked from another thread by ChangeFolderFromMainThread is applied at the
			// start of the next message, here on the main thread.
			if (m_bookedActiveUrl.Length > 0)
			{
				ChangeFolder(m_bookedActiveUrl, false);
				DirEntity entity = m_EntityManager.UrlToEntity(m_bookedActiveUrl) as DirEntity;
				if (entity != null)
					ChangeActiveFolder(entity.PhysicsVolume);
				m_bookedActiveUrl = "";
			}


			if (p_message.Msg == WM_MBUTTONDOWN)
			{
				return true; // we do not want to process this event any further
			}

			if (p_message.Msg == WM_MOUSEMOVE)
			{
				// A rotation whose left button is no longer down, though no up message has
				// arrived, is cancelled before the move is handled.
				if (m_bRotateInPlaceStarted && NativeMethods.GetAsyncKeyState((uint)Keys.LButton) == 0)
				{ // LMB released in a not expected way
					m_bRotateInPlaceStarted = false;
					m_RotateInPlaceVolume = null;
				}

				returnValue = OnMainFormMouseMove(x, y, p_message);
				if (returnValue)
					return returnValue;

			}

			if (p_message.Msg > WM_MOUSEFIRST && p_message.Msg <= WM_MOUSELAST)
				HideTooltip();


			if (p_message.Msg == WM_LBUTTONDOWN)
			{
				// Capture keeps mouse messages coming while the button is held outside the window;
				// the LBUTTONUP branch releases it.
				NativeMethods.SetCapture(Main.Controller.g_controller.MainControl.Handle);

				m_mouseLeftDownX = x;
				m_mouseLeftDownY = y;

				// Ctrl without Shift starts drag and drop and skips rotation.
				if (ctrlDown && !shiftDown)
				{
					m_dragAndDrop.OnMouseDown(x, y);
					returnValue = true;
					return returnValue;
				}

				m_RotateInPlaceX = x;
				m_RotateInPlaceY = y;
				// The volume under the press becomes the rotate-in-place target; the next mouse
				// move starts the rotation.
				m_RotateInPlaceVolume = GetPickedVolume(m_RotateInPlaceX, m_RotateInPlaceY);


				Entity picked = (m_RotateInPlaceVolume==null) ? null : m_RotateInPlaceVolume.EventReceiver as Entity;
				DirEntity pickedDir = (picked == null) ? null : picked as DirEntity;

				if (m_RotateInPlaceVolume != null)
				{

					Entity activeEntity = GetActiveEntity();

					// The lists turn semi-transparent while a volume is held and return to normal
					// on release.
					SetDisplayListsStyle(true);





					// For a folder with a rotation matrix, rotation starts from its current
					// orientation, and a DynamicSpiralLayout restarts its spiral from the current
					// shift.
					if (pickedDir != null && pickedDir.RotationMatrix != null)
					{
						m_RotateInPlaceMatrix = picked.RotationMatrix.Tr;


						DynamicSpiralLayout dsp = pickedDir.LayoutStrategy as DynamicSpiralLayout;

						if (dsp != null)
						{
							dsp.StartSpiral = (dsp.SpiralShift);
						}
					}
				}



				// The press is consumed only when it hit a volume.
				returnValue = m_RotateInPlaceVolume != null;
			}

			if (p_message.Msg == WM_LBUTTONUP)
			{
				NativeMethods.ReleaseCapture();

				// The up message that ends a double click is swallowed, because the double click
				// has already acted.
				if (m_doubleClick)
				{
					m_doubleClick = false;
					returnValue = true;
					return returnValue;
				}
				m_RotateInPlaceVolume = null;

				SetDisplayListsStyle(false);

				// With Ctrl down, the release goes to drag and drop first.
				if (ctrlDown)
				{
					returnValue = m_dragAndDrop.OnMouseUp(false);
					if (returnValue)
						return returnValue;
				}
					
				// A release after rotating is consumed unless it also counts as a click below.
				if (m_bRotateInPlaceStarted)
				{
					m_bRotateInPlaceStarted = false;
					returnValue = true;
				}

				// A release within one pixel of the press on both axes is a click: a press at
				// (100, 100) and a release at (101, 99) qualify, a release at (102, 100) does not.
				if (Math.Abs(m_mouseLeftDownX - x) <= 1 && Math.Abs(m_mouseLeftDownY - y) <= 1)
				{
					returnValue = false;

					Entity pickedEntity = GetPickedEntity(x, y);

					// Shift toggles the picked entity in the selection.
					if (shiftDown)
					{
						if (pickedEntity != null)
						{
							if (pickedEntity.IsSelected)
								m_EntityManager.DeselectEntity(pickedEntity);
							else
								SelectAppendClickedEntity(x, y);
						}
					}
					else
					{
						if (pickedEntity != null)
						{
							// A click on an already selected file waits for the double-click time
							// before changing folder; a click on a selected folder enters it at
							// once; an unselected entity becomes the single selection; empty space
							// clears the selection.
							if (pickedEntity.IsSelected)
							{
								if (pickedEntity is FileEntity)
									StartDoubleClickTimer();
								else
									ChangeFolder(x, y, true);
							}
							else
								SelectClickedEntity(x, y, true);
						}
						else
							m_EntityManager.DeselectEntities();
					}
				}
			}

			if (p_message.Msg == WM_LBUTTONDBLCLK)
			{
				NativeMethods.SetCapture(Main.Controller.g_controller.MainControl.Handle);

				// The flag makes the following LBUTTONUP return early, and the pending
				// single-click timer is cancelled.
				m_doubleClick = true;
				StopDoubleClickTimer();

				// A file is opened with its application; when none was hit or the launch fails,
				// the folder change runs instead.
				if (!LaunchPickedEntityApplication(x, y))
					ChangeFolder(x, y, true);

				returnValue = true;
			}

			// The right button drives drag and drop too; its release is always consumed.
			if (p_message.Msg == WM_RBUTTONDOWN)
			{
				m_dragAndDrop.OnMouseDown(x, y);
			}

			if (p_message.Msg == WM_RBUTTONUP)
			{
				m_dragAndDrop.OnMouseUp(false);
				return true;
			}

			if (p_message.Msg == WM_MOUSEWHEEL)
			{
				// The delta is the signed high word of WParam in steps of 120: 240 gives 2, −120
				// gives −1, and a delta smaller than 120 in size gives 0, which zooms neither way.
				int wheelDelta = NativeMethods.HiWord((uint)p_message.WParam.ToInt32()) / 120;

				MyZoomFunction(wheelDelta);
			}

			// Keys are handled only when no mouse branch consumed the message; the arrow keys pass
			// ±120, and zoom looks only at the sign.
			if (returnValue == false && p_message.Msg == WM_KEYDOWN)
			{
				if (p_message.WParam.ToInt32() == (int)Keys.Down)
				{
					MyZoomFunction(-120);
					returnValue = true;
				}
				else if (p_message.WParam.ToInt32() == (int)Keys.Up)
				{
					MyZoomFunction(120);
					returnValue = true;
				}
				if (p_message.WParam.ToInt32() == (int)Keys.H)
				{
					if (NativeMethods.IsKeyDown(Keys.ControlKey))
					{
						m_EntityManager.ToggleHires();
					}
				}
				if (p_message.WParam.ToInt32() == (int)Keys.F1)
				{
					if (m_sbMenu != null)
						m_sbMenu.StartHelp();
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Only the sign of the argument counts. Zooming in enters a folder that has grown too
		/// large or raises the active volume's power; zooming out lowers the power while it is
		/// above 10, and otherwise moves to the parent folder.
		/// </summary>
		private void MyZoomFunction(int p_mouseWheelDelta)
		{

			Entity activeEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as Entity;
			HyperbolicParam activeHypParam = m_activeFolderContainer.ActiveFolder.HypParam;
			float power = activeHypParam.Power;

			EntityTask task = null;

			DirEntity activeDirEntity = activeEntity as DirEntity;

			float th = 50;
			if (p_mouseWheelDelta > 0)
			{
				Entity tooLargeChild = null;
				if (activeDirEntity != null)
					tooLargeChild = activeDirEntity.GetTooLargeChild(true);

				if (tooLargeChild != null && tooLargeChild is DirEntity)
				{
					ChangeFolder(tooLargeChild.URL, true);
					return;
				}

				// A too-large child that is a file leaves task null, so nothing is queued.
				if (tooLargeChild == null)
				{
					// Power grows faster while small: 8 becomes 12, 12 becomes 14, 25 becomes 26,
					// 40 becomes 40.5, and from 50 on it stays.
					if (activeHypParam.Power < 10) // up max to 10, do it faster
						power = activeHypParam.Power + 4;

					else if (activeHypParam.Power < 20) // up max to 20, do it faster
						power = activeHypParam.Power + 2;

					else if (activeHypParam.Power < 30) // up max to 30, do it faster
						power = activeHypParam.Power + 1;

					else if (activeHypParam.Power < th) // intended to be used at childentity
						power = activeHypParam.Power + 0.5f;


					// The new power is applied through a queued MouseWheelTask rather than set
					// here.
					task = new MouseWheelTask(activeEntity, activeEntity, activeHypParam, power);
				}
			}

			if (p_mouseWheelDelta < 0)
			{
				// Above 10 the power is scaled directly, for example 20 becomes 18; the
				// transformation update queued below applies it.
				if (activeHypParam.Power > 10)
				{
					activeHypParam.Power = activeHypParam.Power * 0.9f;
				}
				else
				{
					// At power 10 or less the view moves to the parent; at the root a folder
					// animates to its first child, anything else resets the view.
					if (activeEntity.Parent != null)
						ChangeActiveFolder(activeEntity.Parent.PhysicsVolume);
					else
					{
						if (activeDirEntity != null)
						{
							Entity firstChild = activeEntity.ChildrenCopyTS[0];
							Animations.StartAnimationMethod(firstChild, activeDirEntity, m_clipboardEntity, false);
						}
						else
							ResetViewFunc();

					}
				}

				task = new RecursiveTransformationUpdateTask(activeEntity, true);

			}
			// Read again because the branches above may have changed the active folder.
			activeDirEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;

			if (activeDirEntity != null)
			{
				activeDirEntity.SetCamFOV();
				m_clipboardEntity.Reposition(m_clipboardRect, m_clientSize);
			}
			if (task != null)
			{
				m_EntityManager.TaskManagerPool.AddTask(task, true);
			}
		}

		/// <summary>
		/// The timer is created once with the system double-click time, and the wait cursor shows
		/// while a single click is pending.
		/// </summary>
		private void StartDoubleClickTimer()
		{
			if (m_timer == null)
			{
				m_timer = new System.Windows.Forms.Timer();
				m_timer.Interval = SystemInformation.DoubleClickTime;
				m_timer.Tick += new System.EventHandler(DoubleClickTimerTick);
			}
			if (!m_timerOn)
			{
				m_timerOn = true;
				m_timer.Start();
				Main.Controller.g_controller.SetCursor(Cursors.WaitCursor);
			}

		}

		// This is always called regardless of whether the timer is running.  

		private void StopDoubleClickTimer()
		{
			// Guarded so that stopping a missing or idle timer does nothing.
			if (m_timer != null && m_timerOn)
			{
				m_timerOn = false;
				m_timer.Stop();
				Main.Controller.g_controller.SetCursor(Cursors.Arrow);
			}
		}

		private void DoubleClickTimerTick(object sender, EventArgs eArgs)
		{
			// A tick means no double click came in time, so the click on the selected file now
			// changes folder at the press position.
			if (sender == m_timer)
			{
				// the timer has not been stoped => a doubleclick was not executed
				// in the given time frame
				StopDoubleClickTimer();
				ChangeFolder(m_mouseLeftDownX, m_mouseLeftDownY, true);
			}
		}

		// 
		// 
		public void MainFormKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{

			// Escape stops the animations and tells the preview manager.
			if (e.KeyCode == Keys.Escape)
			{
				Animations.ClearAnimList();
				m_previewDialogsManager.EscPressed();

			}
			if (e.KeyCode == Keys.Back)
				FolderUp();


			if (m_sbMenu != null)
			{
				// Delete is ignored while a context menu is open. DeleteFunc only shows the
				// confirmation; the selection and preview icon are cleared at once, before the
				// user answers.
				if (e.KeyCode == Keys.Delete && !m_bContextmenuVisible)
				{
					m_sbMenu.DeleteFunc();
					m_EntityManager.DeselectEntities();
					m_previewDialogsManager.SetIcon(null);
				}

				if (e.KeyCode == Keys.Home)
					if (!Animations.IsActive())
						ResetViewFunc();

				if (e.Control)
				{
					// Shortcuts pass the same enable checks as the menus; IsEnablePaste also
					// stores the paste target that PasteFunc uses.
					if (m_sbMenu.IsEnableCutCopy())
					{
						if (e.KeyCode == Keys.C)
							m_sbMenu.CopyFunc();
						else if (e.KeyCode == Keys.X)
							m_sbMenu.CutFunc();
					}


					if (m_sbMenu.IsEnablePaste())
					{
						if (e.KeyCode == Keys.V)
							m_sbMenu.PasteFunc();
					}
				}
			}
		}

		/// <summary>
		/// Clicking empty space clears the selection even in append mode.
		/// </summary>
		public void SelectClickedEntity(int p_x, int p_y, bool p_single)
		{
			PhysicsVolume volume = GetPickedVolume(p_x, p_y);

			if (volume == null)
			{
				m_EntityManager.DeselectEntities();
			}
			else
			{
				Entity l_entity = volume.EventReceiver as Entity;

				if (p_single)
					m_EntityManager.SelectSingleEntity(l_entity);
				else
					m_EntityManager.SelectAppendEntity(l_entity);
			}
		}

		/// <summary>
		/// Unlike SelectClickedEntity, empty space leaves the selection unchanged.
		/// </summary>
		public void SelectAppendClickedEntity(int p_x, int p_y)
		{
			PhysicsVolume volume = GetPickedVolume(p_x, p_y);

			if (volume != null)
			{
				Entity l_entity = volume.EventReceiver as Entity;
				m_EntityManager.SelectAppendEntity(l_entity);
			}

		}

		private void DisplayEntityURL(Entity p_entity)
		{
			// Throttled: a call less than 0.1 after the last update returns without changing the
			// text.
			double currentTime = FrameworkTimer.GetAbsoluteTime();
			if ((currentTime - m_lastEntityURLDisplaySearchTime) < 0.1)
				return;
			m_lastEntityURLDisplaySearchTime = currentTime;

			string text = " ";

			if (p_entity != null)
			{			
				text = p_entity.Description;
			}
			// A blank black text clears the "currentPath" line; an entity shows its description in
			// orange.
			if (p_entity == null)
				Main.Controller.g_renderingManager.AddRenderableText("currentPath", new XnaRM.RenderableText(" ", Color.Black));
			else
				Main.Controller.g_renderingManager.AddRenderableText("currentPath", new XnaRM.RenderableText(text, Color.Orange));
		}

		/// <summary>
		/// Null when nothing is hit or the receiver of the hit volume is not an Entity.
		/// </summary>
		internal Entity GetPickedEntity(int p_x, int p_y)
		{
			PhysicsVolume pVol = GetPickedVolume(p_x, p_y);
			if (pVol == null)
				return null;

			return pVol.EventReceiver as Entity;
		}

		/// <summary>
		/// Force-field hit and hit point from the latest pick; every pick overwrites them.
		/// </summary>
		PhysicsVolume m_pickedWithFF = null;
		Vector3 m_pickPoint;
		/// <summary>
		/// Casts a ray through the pixel into the physics scene and returns the volume the physics
		/// manager reports.
		/// </summary>
		private PhysicsVolume GetPickedVolume(int p_x, int p_y)
		{
			Vector3 rayOrigin; Vector3 rayEnd;

			GeometryUtil.ViewToSpace(p_x, p_y, (m_renderingView as XnaRM.RenderingViewXna).ClientSize, m_renderingView.ThreadUnsafeCamera, out rayOrigin, out rayEnd);

			Vector3 normalizedRayDir = rayEnd - rayOrigin;
			normalizedRayDir.Normalize();

			float rayDistanceT;
			float mass;

			PhysicsVolume pVol = Main.Controller.g_PhysicsManager.PickedVolume
				(rayOrigin, normalizedRayDir, out rayDistanceT, out m_pickedWithFF, out m_pickPoint, out mass);

			// When the pick reports a force-field volume, rays one pixel to the left and one pixel
			// up are cast too; they only update m_pickedWithFF and m_pickPoint, and the returned
			// volume stays the one from the first ray.
			if (m_pickedWithFF != null)
			{
				GeometryUtil.ViewToSpace(p_x - 1, p_y, (m_renderingView as XnaRM.RenderingViewXna).ClientSize, m_renderingView.ThreadUnsafeCamera, out rayOrigin, out rayEnd);

				normalizedRayDir = rayEnd - rayOrigin;
				normalizedRayDir.Normalize();

				Main.Controller.g_PhysicsManager.PickedVolume
					(rayOrigin, normalizedRayDir, out rayDistanceT, out m_pickedWithFF, out m_pickPoint, out mass);


				GeometryUtil.ViewToSpace(p_x, p_y - 1, (m_renderingView as XnaRM.RenderingViewXna).ClientSize, m_renderingView.ThreadUnsafeCamera, out rayOrigin, out rayEnd);


				normalizedRayDir = rayEnd - rayOrigin;
				normalizedRayDir.Normalize();

				Main.Controller.g_PhysicsManager.PickedVolume
					(rayOrigin, normalizedRayDir, out rayDistanceT, out m_pickedWithFF, out m_pickPoint, out mass);
			}
			return pVol;
		}
		

		/// <summary>
		/// A file gets its icon; otherwise the icon is cleared and the folder info shows the single
		/// selected folder, or, with p_showPickedDirinfo and no such folder, the given folder
		/// itself.
		/// </summary>
		private void RefreshPreviewDlg(Entity p_entity, bool p_showPickedDirinfo)
		{

			if (m_previewDialogsManager != null)
			{
				FileEntity l_fileEntity = p_entity as FileEntity;
				m_previewDialogsManager.SetIcon(l_fileEntity);
				if (l_fileEntity == null)
				{
					DirEntity l_dirEntity = null;
					List<Entity> selected = m_EntityManager.GetSelectedEntities();
					if (selected != null && selected.Count == 1)
						l_dirEntity = selected[0] as DirEntity;
					m_previewDialogsManager.WriteDirEntityInfo(l_dirEntity);

					if (l_dirEntity == null && p_showPickedDirinfo != false && p_entity is DirEntity)
						m_previewDialogsManager.WriteDirEntityInfo(p_entity as DirEntity);

				}
			}
		}

		/// <summary>
		/// Clears every visible tag list and reports whether any had a selection; all three calls
		/// run before the results are combined.
		/// </summary>
		private bool ClearTaglistsSelection()
		{
			bool hadSelection = false;

			bool hadSelection1 = false;
			bool hadSelection2 = false;


			if (m_tagListMyFiles != null && m_tagListMyFiles.IsVisible())
				hadSelection = m_tagListMyFiles.DeselectAllInListboxBool();


			if (m_tagListMyDelicious != null && m_tagListMyDelicious.IsVisible())
				hadSelection1 = m_tagListMyDelicious.DeselectAllInListboxBool();

			if (m_tagListCommonDelicious != null && m_tagListCommonDelicious.IsVisible())
				hadSelection2 = m_tagListCommonDelicious.DeselectAllInListboxBool();


			

			return hadSelection | hadSelection1 | hadSelection2;

		}

		/// <summary>
		/// Entry point for text and tag searches. A search of "*" marks a tag search: it skips
		/// clearing the tag selection, which ordinary text triggers.
		/// </summary>
		public void SetUrlAndSearchStrings(string p_url, string p_search, List<string> p_list)
		{
			if (m_tagListMyFiles != null && p_search.Length > 0 && p_search != "*")
			{
				// Text search is not run in the Delicious folder.
				if (m_activeFolderContainer.ActiveFolder.EventReceiver == m_myComputerEntity.DeliciousEntity)
				{
					return;
				}
				
				if (ClearTaglistsSelection())
				{
					int i = 0;
					// Waits for a queued path search to leave the queue, at most 21 sleeps of 50
					// ms, about one second.
					while (m_EntityManager.TaskManagerPool.IsTaskInQueue("PathSearchTask") && i++ < 21)
						System.Threading.Thread.Sleep(50);
				}
			}



			string url = p_url;
			// A URL that is not an existing directory is replaced by the active folder's path.
			DirectoryInfo pathRecognizer = new DirectoryInfo(p_url);
			if (!pathRecognizer.Exists)
			{

				url = (m_activeFolderContainer.ActiveFolder.EventReceiver as Entity).CleanURL;
			}



			Entity activeEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as Entity;

			// m_flattenedEntities being set means the active folder shows search results. An empty
			// search, or a search while another folder is active, restores the saved children;
			// otherwise the search runs again on the same folder.
			if (m_flattenedEntities != null)
			{
				if (p_search.Trim() == "" || (p_search.Trim() != "" && m_flattenedEntity != activeEntity))
					FromSearchSphereToNormal();
				else
					NewSearchOnSearchSphere(p_search, url, activeEntity, p_list);
			}

			// Entering search mode needs a non-empty search outside My Computer; after a restore
			// above, this can start a fresh search in the folder that is now active.
			if (m_flattenedEntities == null && activeEntity != m_myComputerEntity && p_search != "")
				NormalToSearchSphere(p_search, url, activeEntity, p_list);
		}

		private void NewSearchOnSearchSphere(string p_search, string url, Entity activeEntity, List<string> p_list)
		{
			if (m_flattenedEntity == activeEntity && activeEntity != m_myComputerEntity)
			{
				EntityTask searchTask = new PathSearchTask(m_flattenedEntity, true, url, p_search.ToLower(), m_EntityManager.CameraForceFieldData, null, p_list);
				m_EntityManager.TaskManagerPool.AddTask(searchTask, true);
			}
		}

		private void FromSearchSphereToNormal()
		{
			// An empty URL and search with the saved children hands them back to the folder; the
			// saved state is cleared right after queuing.
			EntityTask searchTask = new PathSearchTask(m_flattenedEntity, true, "", "", m_EntityManager.CameraForceFieldData, m_flattenedEntities, new List<string>());
			m_EntityManager.TaskManagerPool.AddTask(searchTask, true);

			m_flattenedEntities = null;
			m_flattenedEntity = null;
		}

		private void NormalToSearchSphere(string p_search, string url, Entity activeEntity, List<string> p_list)
		{
			// Under the writer lock the children are saved, neutralized and removed before the
			// search task refills the folder, so the restore can put them back later.
			using (m_myComputerEntity.EntityManager.WriterLock)
			{
				m_flattenedEntities = activeEntity.ChildrenCopyTS;
				m_flattenedEntity = activeEntity;

				m_flattenedEntity.NeutralizeChildrenTS(false, true, true);
				m_flattenedEntity.ClearChildrenTS();

				EntityTask searchTask = new PathSearchTask(m_flattenedEntity, true, url, p_search.ToLower(), m_EntityManager.CameraForceFieldData, null, p_list);
				m_EntityManager.TaskManagerPool.AddTask(searchTask, true);

			}
		}

		/// <summary>
		/// Handles the application's custom window messages; each test is a separate if, so only
		/// the matching branch acts.
		/// </summary>
		public void UserMessageHandler(UInt32 p_message, UInt32 p_wparam, int p_lparam, string p_string)
		{
			// The URL comes from a registry value rather than from the message; when one is found,
			// the editor and the folder follow it, and the main window is brought to the front
			// either way.
			if (p_message == Main.Controller.WM_WWUSER_SETURL)
			{
				// that must be read from the registry file of the RU
				// because those messages slipped through the mutex pattern
				// and popped up at the currently running sphere browser

				string text = ReadIE_UrlFromRegistry();

				if (!string.IsNullOrEmpty(text))
				{
					if (m_urlEditor != null)
						m_urlEditor.SetCurrentPath(text);

					ChangeFolder(text, false);


				}

				Main.Controller.g_mainForm.Show();
				Main.Controller.g_mainForm.BringToFront();
				Main.Controller.g_mainForm.Activate();
				Main.Controller.g_mainForm.Focus();
				Main.Controller.g_mainForm.Refresh();

			}
			if (p_message == Main.Controller.WM_WWUSER_SHOWCONTEXTMENU)
			{
				// lparam 1 means a context menu is open; both parameters 0 also clear the
				// selection.
				m_bContextmenuVisible = (p_lparam == 1);
				if (p_lparam == 0 && p_wparam == 0)
				{
					m_EntityManager.DeselectEntities();
				}
			}

			if (p_message == Main.Controller.WM_WWUSER_COMMAND)
			{
				switch (p_wparam)
				{
					// Credentials typed in the preferences are kept trimmed in fields and saved
					// only on OK.
					case (UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_LOGIN: // Flickr and del.icio.us login
						m_deliciousLogin = p_string.Trim();
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_PASSWORD: // Flickr and del.icio.us password
						m_deliciousPassword = p_string.Trim();
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_DELTMP: // Flickr and del.icio.us delete tmp
						HTMLUtils.DeleteTempDeliciousFiles(m_deliciousLogin, "SphereBrowser");
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.OK_BUTTON:
						// OK saves and applies changed credentials: refresh the Delicious sphere,
						// clear tag selections, wait 100 ms, then rebuild the file name list.
						if (XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin != m_deliciousLogin ||
							XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword != m_deliciousPassword)
						{
							XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin = m_deliciousLogin;
							XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword = m_deliciousPassword;
							XnaSphereBrowser.Properties.Settings.Default.Save();
							m_EntityManager.RefreshDeliciousSphere(true);
							ClearTaglistsSelection();
							Thread.Sleep(100);
							CreateFileNameListBox();
							
						}
						break;
					// The two radio buttons choose And or Or for combining selected tags.
					case (UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET1:
						TaglistsLogicalConnectionChanged(true);
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET2:
						TaglistsLogicalConnectionChanged(false);
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.DIST_SLIDER:
						m_bShowDistanceSliders = (p_lparam == 1);
						m_urlEditor.ShowSliders(m_bShowDistanceSliders);
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.SOUNDEFFECTS:
						SoundEffectChanged(p_lparam == 1);
						break;
					case (UInt32)Main.PrefsDlg.ControlIds.HOTKEYS:
						break;
				}
			}


			if (p_message == Main.Controller.WM_WWUSER_WINDOWSIZECHANGED)
			{
				// WParam carries the client width and LParam the height.
				m_clientSize = new System.Drawing.Size((int)p_wparam, p_lparam);

				if (m_previewDialogsManager != null)
					m_previewDialogsManager.OnSize(m_clientSize);
				TagListBoxOnSize(m_clientSize);

				// The clipboard rectangle depends on the preview dialog size, so it is computed
				// only once that manager exists.
				if (m_previewDialogsManager != null)
					m_clipboardRect = GetClipboardRectangle();

				if (m_clipboardEntity != null)
					m_clipboardEntity.Reposition(m_clipboardRect, m_clientSize);

				// if we are in active mode
				if (m_activeFolderContainer != null && m_EntityManager != null)
				{
					// The first resize only sets m_specZoomValue to 1; later ones zoom by +1 and
					// −1 in turn: 0 becomes 1 without zoom, then a zoom in leaves −1, then a zoom
					// out leaves 1.
					if (m_specZoomValue == 0)
						m_specZoomValue = 1;
					else
					{
						MyZoomFunction(this.m_specZoomValue);
						this.m_specZoomValue = -this.m_specZoomValue;
					}
				}
			}

			if (p_message == Main.Controller.WM_WWUSER_COPYTOCLIPBOARDWAS)
			{
				if (m_clipboardEntity != null)
					m_clipboardEntity.DeleteChildrenTS(false);

			} // WM_WWUSER_COPYTOCLIPBOARDWAS

			if (p_message == Main.Controller.WM_WWUSER_CLIPBOARDCHANGEDOUTSIDE)
			{
				// Tries to rebuild the clipboard sphere from the changed system clipboard; if that
				// fails, the sphere is emptied.
				BrowserClipboard clip = new BrowserClipboard(m_EntityManager, m_clipboardEntity);
				if (!clip.ClipboardSphereFilling())
				{
					if (this.ClipboardEntity != null)
						this.ClipboardEntity.DeleteChildrenTS(false);
				}
			} // WM_WWUSER_CLIPBOARDCHANGEDOUTSIDE
		}


		/// <summary>
		/// The control ids added here are the ones the WM_WWUSER_COMMAND branch of
		/// UserMessageHandler switches on. The two radio buttons share one group, and both they and
		/// the check box start from the saved settings.
		/// </summary>
		public void AppendPrefsDialog(object p_prefsDlg)
		{
			Main.PrefsDlg prefsDlg = p_prefsDlg as Main.PrefsDlg;
			String title = Name + " Settings";

			prefsDlg.AddTitle(true, title, -85);
			prefsDlg.AddGap(true, 1);
			prefsDlg.AddGap(true, 16);
			Color color = new Color(72, 207, 255, 255);
			prefsDlg.AddGroupBox(true, 0, 260, 114, color);
			prefsDlg.AddGap(true, 15);
			prefsDlg.AddText(true, "Del.icio.us Login:", 120, 10);
			prefsDlg.AddGap(true, -30);
			prefsDlg.AddEditBox(true, m_deliciousLogin,
				(UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_LOGIN, 130, true);
			prefsDlg.AddGap(true, 8);
			prefsDlg.AddText(true, "Del.icio.us Password:", 120, 10);
			prefsDlg.AddGap(true, -30);
			prefsDlg.AddEditBox(true, m_deliciousPassword,
				(UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_PASSWORD, 130, true);
			prefsDlg.AddGap(true, 5);

			prefsDlg.AddGap(true, 5);
			prefsDlg.AddButton(true, "Delete temporary files",
				(UInt32)Main.PrefsDlg.ControlIds.DELICIOUS_DELTMP, 30);
			prefsDlg.AddGap(true, 5);

			prefsDlg.AddGap(true, 16);
			prefsDlg.AddGroupBox(true, 0, 260, 95, color);
			prefsDlg.AddGap(true, 5);
			prefsDlg.AddText(true, "Logical connection between selected tags", 10);
			prefsDlg.AddGap(true, 5);
			UInt32 nextRadioGroup = prefsDlg.GetNextRadioGroup();
			prefsDlg.AddRadioButton(true, "And (conjunction)",
				(UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET1, nextRadioGroup, 15);
			prefsDlg.AddRadioButton(true, "Or (disjunction)",
				(UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET2, nextRadioGroup, 15);

			prefsDlg.AddGap(true, 25);

			prefsDlg.AddCheckBox(true, "Sound Effect",
				(UInt32)Main.PrefsDlg.ControlIds.SOUNDEFFECTS, 0);
			prefsDlg.SetCheckedCheckBox((UInt32)Main.PrefsDlg.ControlIds.SOUNDEFFECTS,
				XnaSphereBrowser.Properties.Settings.Default.SoundEffect);

			prefsDlg.SetCheckedRadioButton((XnaSphereBrowser.Properties.Settings.Default.TagsLogicalAnd == true) ?
				(UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET1 :
				(UInt32)Main.PrefsDlg.ControlIds.TAILLOGICRET2,
				true);
		}

		// Called from the Main thread.
		public void OnMainFormWndProcEnd(ref Message p_message)
		{
		}

		// Called from the main thread.
		public void AppendMainMenu(IWidgetMenu p_menu)
		{
			// m_sbMenu is null until PostInit, so menus requested earlier stay empty and the
			// context menu reports false.
			if (m_sbMenu != null)
				m_sbMenu.AppendMainMenu(p_menu);
		}
		public bool AppendContextMenu(int p_x, int p_y, int p_which, IWidgetMenu p_menu)
		{
			if (m_sbMenu != null)
				return m_sbMenu.AppendContextMenu(p_x, p_y, p_which, p_menu);

			return false;
		}

		/// <summary>
		/// Only "Low", "Medium" and "High" are accepted; any other string asserts in debug builds
		/// and changes nothing.
		/// </summary>
		public void SetGraphicsQuality(string p_quality)
		{
			switch (p_quality)
			{
				case "Low":
					m_EntityManager.DisplayQualitySettings.SetQuality(DisplayQualityLevel.Low);
					break;

				case "Medium":
					m_EntityManager.DisplayQualitySettings.SetQuality(DisplayQualityLevel.Medium);
					break;

				case "High":
					m_EntityManager.DisplayQualitySettings.SetQuality(DisplayQualityLevel.High);
					break;

				default:
					Debug.Assert(false);
					break;
			}
		}
		#endregion

		// 
		// Called from the main thread
		public void ChangeFolderFromMainThread(string p_url)
		{
			// From other threads the URL is booked and applied by the next MainFormWndProc call.
			if (System.Threading.Thread.CurrentThread == Main.Controller.g_threadManager.MainThread)
				ChangeFolder(p_url, false);
			else
				m_bookedActiveUrl = p_url;
		}

		public void ChangeFolder(int p_x, int p_y, bool p_animate)
		{
			Entity pickedEntity = GetPickedEntity(p_x, p_y);

			if (pickedEntity != null)
				ChangeFolder(pickedEntity.URL, p_animate);
		}

		public void ChangeFolder(string p_url, bool p_animate)
		{
			// Ignored while an animation runs.
			if (Animations.IsActive())
				return;

			Entity entity = m_EntityManager.UrlToEntity(p_url);

			// An unknown URL is parsed into entities without its trailing separator; after 500 ms
			// the lookup is retried with the URL as given, and it may still fail.
			if (entity == null)
			{
				string url = p_url.TrimEnd(new char[] { Path.DirectorySeparatorChar});

				m_EntityManager.ParseUrl(url);
				System.Threading.Thread.Sleep(500);
				entity = m_EntityManager.UrlToEntity(p_url);
			}

			DirEntity entityAsDir = entity as DirEntity;
			DirEntity activeDirEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;


			// For a file, entityAsDir becomes its parent, so the first branch, which needs entity
			// to be the folder itself, is skipped and the file is selected in the second.
			if (entity != null && entityAsDir == null)
				entityAsDir = entity.Parent as DirEntity;


			if (entityAsDir != null && entity == entityAsDir)
			{
				if (p_animate)
					Animations.StartAnimationMethod(entityAsDir, activeDirEntity, m_clipboardEntity, true);

				// The active folder switches here only when the target is a direct child or the
				// parent of the current one.
				if (entityAsDir.Parent == activeDirEntity || activeDirEntity.Parent == entityAsDir)
					ChangeActiveFolder(entityAsDir.PhysicsVolume);

				m_EntityManager.DeselectEntities();
				m_EntityManager.SelectSingleEntity(entityAsDir);
			}
			else if (entity != null)
			{
				if (p_animate)
					Animations.StartAnimationMethod(entity, activeDirEntity, m_clipboardEntity, true);
				m_EntityManager.DeselectEntities();
				m_EntityManager.SelectSingleEntity(entity);
			}
			else
				m_urlEditor.SetCurrentPath(activeDirEntity.URL);

		}

		public bool FolderUp()
		{
			// Returns false when the active entity is not a folder or has no parent; otherwise it
			// animates to the parent.
			DirEntity currentFolderEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;
			if (currentFolderEntity == null)
				return false;

			if (currentFolderEntity.Parent == null)
				return false;


			ChangeFolder(currentFolderEntity.Parent.URL, true);

			return true;
		}

		private string ReadIE_UrlFromRegistry()
		{
			Microsoft.Win32.RegistryKey regKey = null;
			string keyName = "SOFTWARE\\Microsoft\\Internet Explorer\\Extensions\\{E1582C92-B80D-4391-8B2E-19B0071983F7}";
			string returnVal = null;

			// The key is opened read-only under HKEY_LOCAL_MACHINE; if it is missing, OpenSubKey
			// returns null and the exception that follows is swallowed, so null comes back.
			try
			{
				regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, false); // read only: writing needs rights a user may lack
				returnVal = (string)regKey.GetValue("CurrentUrl");
				if (regKey != null)
					regKey.Close();

			}
			catch
			{
			}

			return returnVal;
		}

		////////////////////////////////////////////////////////////////////////
		internal void ResetViewFunc()
		{
			// Skipped while a recursive transformation update is still queued.
			if (m_EntityManager.TaskManagerPool.IsTaskInQueue("RecursiveTransformationUpdateTask"))
				return;

			// The active entity is captured before My Computer becomes active; then every entity
			// from it up to the root gets power 5, and folders also an identity rotation.
			Entity activeEntity = GetActiveEntity();
			ChangeActiveFolder(this.MyComputerEntity.PhysicsVolume);
			m_myCompScale.Scale = 1000f;

			for (Entity victim = activeEntity; victim != null; victim = victim.Parent)
			{
				victim.PhysicsVolume.HypParam.Power = 5f;

				DirEntity actdir = victim as DirEntity;
				if (actdir != null)
					actdir.RotationMatrix.Tr = Matrix.Identity;
			}

			// A full update from My Computer applies the reset, and the field of view goes back to
			// π/4.
			EntityTask resetTask = new RecursiveTransformationUpdateTask(this.MyComputerEntity, true);
			m_EntityManager.TaskManagerPool.AddTask(resetTask, true);
			m_renderingView.ThreadUnsafeCamera.SetFieldOfView(MathHelper.PiOver4);
			m_clipboardEntity.Reposition(m_clipboardRect, m_clientSize);
		}

		private bool LaunchPickedEntityApplication(int p_x, int p_y)
		{
			// Targets that are not files give false, so the double-click handler falls back to a
			// folder change.
			FileEntity pickedFileEntity = GetPickedEntity(p_x, p_y) as FileEntity;

			return LaunchPickedEntityApplication(pickedFileEntity);
		}

		private bool LaunchPickedEntityApplication(FileEntity p_entity)
		{
			if (p_entity == null)
				return false;

			// The selection is cleared before starting, even if the start then fails.
			m_EntityManager.DeselectEntities();

			ProcessStartInfo processInfo = new ProcessStartInfo(p_entity.CleanURL);
			Process process = new Process();
			// The file path is opened through the shell; any exception gives false.
			try
			{
				process.StartInfo = processInfo;
				process.StartInfo.RedirectStandardOutput = false;
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				Main.FileUtils.ShellStart(process.StartInfo);
				return true;
			}
			catch
			{
				return false;
			}
		}
		internal Entity GetActiveEntity()
		{
			return (m_activeFolderContainer.ActiveFolder.EventReceiver as Entity);
		}
		/// <summary>
		/// Makes a folder volume active; files are refused. Visibility tasks are queued by
		/// relationship: into a descendant, back to an ancestor, or, for an unrelated folder,
		/// showing the new one and hiding the old one.
		/// </summary>
		internal void ChangeActiveFolder(PhysicsVolume p_newActiveFolder)
		{

			Entity currentActiveEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as Entity;
			Entity newActiveEntity = p_newActiveFolder.EventReceiver as Entity;

			if (newActiveEntity.IsFile)
				return;

			// IsChildOf is tested both ways; when neither holds and the entity is the same, no
			// visibility task is queued.
			bool target_is_descendant = newActiveEntity.IsChildOf(currentActiveEntity);
			bool current_root_descendant_of_target = currentActiveEntity.IsChildOf(newActiveEntity);

			if (target_is_descendant)
			{
				SetVisibilityTask hideTask = new SetVisibilityTask(currentActiveEntity, newActiveEntity, false, false);
				m_EntityManager.TaskManagerPool.AddTask(hideTask, true);
			}
			else if (current_root_descendant_of_target)
			{
				SetVisibilityTask made_visible = new SetVisibilityTask(newActiveEntity, currentActiveEntity, true, true);
				m_EntityManager.TaskManagerPool.AddTask(made_visible, true);
			}

			else if (currentActiveEntity != newActiveEntity)
			{


				SetVisibilityTask visibleTask = new SetVisibilityTask(newActiveEntity, null, true, true);
				m_EntityManager.TaskManagerPool.AddTask(visibleTask, true);

				SetVisibilityTask invisibleTask = new SetVisibilityTask(currentActiveEntity, null, false, true);
				m_EntityManager.TaskManagerPool.AddTask(invisibleTask, true);


			}

			// The rest runs only on a real change: search text reset, search box off for the
			// Delicious folder, search mode left if its folder was active, then the switch and
			// rebuilt tag and file name lists.
			if (m_activeFolderContainer.ActiveFolder != p_newActiveFolder)
			{
				if (m_urlEditor != null)
				{
					m_urlEditor.InitSearchText();
					m_urlEditor.SearchEditboxEnable = !(newActiveEntity is DeliciousEntity);
				}

                // Restored while m_flattenedEntity still matches the folder being left.
                if (m_flattenedEntities != null && m_flattenedEntity == currentActiveEntity)
                    FromSearchSphereToNormal();

				m_activeFolderContainer.ActiveFolder = p_newActiveFolder;

				CreateTagListBox();
				CreateFileNameListBox();
			}

			DirEntity entityAsDir = newActiveEntity as DirEntity;
			// The path and the file watcher follow the folder even when it was already active.
			if (m_urlEditor != null && entityAsDir != null)
			{
				m_urlEditor.SetCurrentPath(entityAsDir.URL);
				m_fileSystemWatch.WatchFolder(entityAsDir.CleanURL);
			}

		}

		/// <summary>
		/// Runs before each rendered screen.
		/// </summary>
		private void CallbackOnBeforeRenderScreen()
		{
			// the camera has just been moved (the host's FrameMove runs before this, under the camera lock)
			m_cameraPosChangedTask.Execute();

			if (Animations.IsActive())
			{

				Animations.DoRotateAnimation();
			}
			else
			{
				// The halo is not refreshed from the picked entity while the cursor is on the file
				// name list, so a halo set by HighLightEntity stays.
				if (!m_bIsCursorOnfileNameList)
					ShowHaloForEntity(m_currentPickedEntity);
			}

		}

		public void OnBeforeFirstAnimationFrame()
		{
			m_EntityManager.ClearEntityLabelsAndLines();
		}

		// Calculates the screen area of the clipboard sphere: the column under the preview
		// dialog on the right side, above the banners
		internal System.Drawing.Rectangle GetClipboardRectangle()
		{
			// Example: a 1000 by 760 client area, a 200 by 150 dialog, 10 by 10 gaps and 60-pixel
			// banners give x 790, y 160, width 210, height 540.
			int screenWidth = Main.Controller.g_controller.MainControl.ClientSize.Width;
			int screenHeight = Main.Controller.g_controller.MainControl.ClientSize.Height;

			System.Drawing.Size dialogSize = m_previewDialogsManager.DialogSize;
			System.Drawing.Size dialogGaps = m_previewDialogsManager.DialogGaps;
			int bannersHeight = Main.Controller.g_controller.BannersHeight;

			// desired x and y, length and height
			System.Drawing.Rectangle result = new System.Drawing.Rectangle(screenWidth - dialogGaps.Width - dialogSize.Width,
				dialogSize.Height + dialogGaps.Height,
				dialogSize.Width + dialogGaps.Width,
				screenHeight - dialogSize.Height - dialogGaps.Height - bannersHeight);

			return result;
		}

		public void PlaySnapSound()
		{
			if (XnaSphereBrowser.Properties.Settings.Default.SoundEffect)
				System.Media.SystemSounds.Beep.Play();
		}

		// measured in pixels
		internal int CalcEntitySize(Entity p_entity, CameraData p_cameraData)
		{
			// Uses the given camera snapshot or takes a fresh one.
			CameraData coordConvCamData;

			if (p_cameraData != null)
				coordConvCamData = p_cameraData;
			else
				coordConvCamData = GetFilledCameraData();


			Vector3 ps1D; Vector3 ps2D;
			// For a sphere of radius r seen from distance d, the tangent points lie r²/d toward
			// the eye at radius sqrt(r² − (r²/d)²); r = 3, d = 5 gives 1.8 and 2.4. The points are
			// offset along world X and −Z, projected, and their horizontal screen distance is the
			// size. With the eye inside the sphere the root gets a negative argument and yields
			// NaN.
			Vector3 w = p_entity.Pos - coordConvCamData.EyeLocation;

			// pitagoras
			float tangentOffset = p_entity.EstimatedSize * p_entity.EstimatedSize / w.Length();

			float tangentRadius = (float)Math.Sqrt(p_entity.EstimatedSize * p_entity.EstimatedSize - tangentOffset * tangentOffset);

			Vector3 tangentPoint1 = new Vector3(tangentRadius, 0, -tangentOffset);
			Vector3 tangentPoint2 = new Vector3(-tangentRadius, 0, -tangentOffset);

			tangentPoint1 += p_entity.Pos;
			tangentPoint2 += p_entity.Pos;

			GeometryUtil.SpaceToScreen(tangentPoint1, coordConvCamData, Device, out ps1D);
			GeometryUtil.SpaceToScreen(tangentPoint2, coordConvCamData, Device, out ps2D);

			Vector3 diffDist = ps2D - ps1D;
			diffDist.Y = 0;
			diffDist.Z = 0;
			return (int)(diffDist.Length());
		}

		internal bool IsEntityTooLarge(Entity p_entity, int p_windowSize, out bool p_visible)
		{
			// An invisible entity counts as too large and reports p_visible false.
			p_visible = p_entity.IsVisible();
			if (!p_visible)
				return true;

			// A non-positive p_windowSize falls back to the smaller side of the client area.
			int screenSize = (p_windowSize > 0) ? p_windowSize :
				Math.Min(Main.Controller.g_controller.MainControl.ClientRectangle.Width, Main.Controller.g_controller.MainControl.ClientRectangle.Height);
			int eSize = CalcEntitySize(p_entity, null);

			// Files are compared at 42.5% of their size: an 800-pixel window and a file measured
			// at 1000 pixels give 425, not too large.
			if (p_entity is FileEntity)
				eSize = (int)(eSize * 0.425);

			return (screenSize < eSize);
		}


		internal CameraData GetFilledCameraData()
		{
			Camera camera = m_renderingView.ThreadUnsafeCamera;

			CameraData coordConvCamData = new CameraData();
			camera.FillCameraDataTS(coordConvCamData);

			return coordConvCamData;
		}

		// Called from the Graphics thread
		internal void ConstrainPreviewToSmall(bool p_set)
		{
			if (m_previewDialogsManager != null)
			{
				m_previewDialogsManager.ConstrainToSmall(p_set);
			}
		}
		// 
		// This function decides what kind of a tag list do we need to fill
		// and fills a string list with tags. It does not create any output 
		// on the screen. Called by Sphere Browser.
		// 
		private List<string> CreateTagList(out TagList.ListType p_which)
		{
			// The Delicious folder gives the user's Delicious tags, any other folder except the
			// main one gives file tags, and everything else gives LT_None with an empty list.
			DirEntity activeEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;

			List<string> tagList = new List<string>();
			p_which = TagList.ListType.LT_None;

			if (activeEntity != null && activeEntity is DeliciousEntity)
			{
				m_EntityManager.GetMyDeliciousTagsList(ref tagList);
				p_which = TagList.ListType.LT_MyDeliciousTags;
			}
			else if (activeEntity != null && m_EntityManager.GetMainDirEntity() != activeEntity)
			{
				m_EntityManager.GetMyFileTagsList(ref tagList);
				p_which = TagList.ListType.LT_MyFileTags;
			}

			return tagList;
		}



		// 
		// This function creates a file list for the current folder without extending the filenames
		// 

		internal void CreateFileNameListBox()
		{
			// Hidden for the Delicious folder and left unchanged when the active entity is not a
			// folder.
			DirEntity activeEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;

			if (activeEntity != null)
			{

				if (activeEntity is DeliciousEntity)
				{
					m_fileNameList.Show(false);
					return;
				}

				m_fileNameList.Clear();

				m_fileNameList.SetLocation(0, 80);

				foreach (Entity childEntity in activeEntity.ChildrenCopyTS)
				{
					// Path.GetFileName returns an empty string for a path ending in a separator,
					// such as a drive root; the full URL is listed then.
					string fileNameString = System.IO.Path.GetFileName(childEntity.URL);
					if (fileNameString.Length < 1)
						fileNameString = childEntity.URL;

					m_fileNameList.Append(fileNameString, childEntity is DirEntity);


				}

				// Shown only when the list reports ready.
				if (m_fileNameList.Ready())
					m_fileNameList.Show(true);
			}
		}

		// 
		// 
		internal void CreateTagListBox()
		{
			TagList.ListType which;
			List<string> list = CreateTagList(out which);



			// LT_MyDeliciousTags falls through to the common tag list, which CreateTagList never
			// returns by itself. The common list is shown only when it has tags; when empty it is
			// cleared but keeps its visibility.
			switch (which)
			{
				case TagList.ListType.LT_MyFileTags:
					m_tagListMyFiles.Clear();
					foreach (string item in list)
					{
						m_tagListMyFiles.Append(item);
					}
					m_tagListMyFiles.SetLocation(0, 80);
					if (m_tagListMyFiles.Ready())
						m_tagListMyFiles.Show(true);

					m_tagListMyDelicious.Show(false);
					m_tagListCommonDelicious.Show(false);
					break;
				case TagList.ListType.LT_MyDeliciousTags:

					m_tagListMyDelicious.Clear();
					foreach (string item in list)
					{
						m_tagListMyDelicious.Append(item);
					}
					m_tagListMyDelicious.SetLocation(0, 80);
					if (m_tagListMyDelicious.Ready())
						m_tagListMyDelicious.Show(true);

					m_tagListMyFiles.Show(false);
					goto case TagList.ListType.LT_CommonDeliciousTags;
				case TagList.ListType.LT_CommonDeliciousTags:

					m_tagListCommonDelicious.Clear();
					List<string> newlist = new List<string>();

					m_EntityManager.GetCommonDeliciousTagsList(ref newlist);

					if (newlist.Count > 0)
					{
						m_tagListCommonDelicious.Show(false);
						m_tagListCommonDelicious.Clear();
						m_tagListCommonDelicious.SetLocation(0, 80);
						foreach (string item in newlist)
						{
							m_tagListCommonDelicious.Append(item);
						}

						if (m_tagListCommonDelicious.Ready())
							m_tagListCommonDelicious.Show(true);
					}

					break;
				default:
					m_tagListCommonDelicious.Show(false);
					m_tagListMyDelicious.Show(false);
					m_tagListMyFiles.Show(false);
					break;
			}
		}

		// 
		private void TagListBoxOnSize(System.Drawing.Size p_size)
		{
			// Hidden lists are not resized.
			if (m_tagListMyFiles != null && m_tagListMyFiles.IsVisible())
				m_tagListMyFiles.OnSize(p_size);

			if (m_tagListMyDelicious != null && m_tagListMyDelicious.IsVisible())
				m_tagListMyDelicious.OnSize(p_size);

			if (m_tagListCommonDelicious != null && m_tagListCommonDelicious.IsVisible())
				m_tagListCommonDelicious.OnSize(p_size);

			if (m_fileNameList != null && m_fileNameList.IsVisible())
				m_fileNameList.OnSize(p_size);

		}

		/// <summary>
		/// Semi-transparent while a left press holds a volume, back to normal on release.
		/// </summary>
		internal void SetDisplayListsStyle(bool p_setToSemitransparent)
		{
			if (m_tagListMyFiles != null && m_tagListMyFiles.IsVisible())
				m_tagListMyFiles.SetToSemitransparent(p_setToSemitransparent);

			if (m_tagListMyDelicious != null && m_tagListMyDelicious.IsVisible())
				m_tagListMyDelicious.SetToSemitransparent(p_setToSemitransparent);

			if (m_tagListCommonDelicious != null && m_tagListCommonDelicious.IsVisible())
				m_tagListCommonDelicious.SetToSemitransparent(p_setToSemitransparent);

			if (m_fileNameList != null && m_fileNameList.IsVisible())
				m_fileNameList.SetToSemitransparent(p_setToSemitransparent);


		}
		internal void TagListBoxSelectionChanged(List<string> p_list, bool p_and, bool p_initEditbox)
		{

			// In the Delicious folder the tags go to a DeliciousRefreshTask with the And/Or flag;
			// elsewhere they run a path search on the active folder.
			if (m_activeFolderContainer.ActiveFolder.EventReceiver == m_myComputerEntity.DeliciousEntity)
			{
				if(m_urlEditor != null && p_initEditbox)
					m_urlEditor.InitSearchText();
				DeliciousRefreshTask task = new DeliciousRefreshTask(m_myComputerEntity.DeliciousEntity, p_list, p_and);
				m_myComputerEntity.EntityManager.TaskManagerPool.AddTask(task, true);
			}
			else // the active entity points to an own folder
			{
				string url = m_activeFolderContainer.ActiveFolder.EventReceiver.Description;

				// No tags means an empty search, which restores the folder; tags become a "*"
				// search carrying the tag list.
				if (p_list.Count == 0)
					SetUrlAndSearchStrings(url, "", p_list);
				else
				{
					if(m_urlEditor != null)
						m_urlEditor.InitSearchText();
					SetUrlAndSearchStrings(url, "*", p_list);
				}
			}

		}


		internal void HighLightEntity(string p_name)
		{
			Entity entityToHighlight = FindActiveFolderDirectChild(p_name);
			if (entityToHighlight == null)
				return;

			// Marking the cursor as on the name list keeps the per-frame callback from replacing
			// this halo.
			m_bIsCursorOnfileNameList = m_fileNameList != null && m_fileNameList.IsCursorOnMe();
			ShowHaloForEntity(entityToHighlight);
			ShowHighLightLabelEntity(entityToHighlight);
			RefreshPreviewDlg(entityToHighlight, true);
		}

		/// <summary>
		/// Returns the first child whose file name, or full URL for roots, equals p_name exactly;
		/// null when the active entity is not a folder.
		/// </summary>
		internal Entity FindActiveFolderDirectChild(string p_name)
		{
			DirEntity activeEntity = m_activeFolderContainer.ActiveFolder.EventReceiver as DirEntity;
			if (activeEntity == null)
				return null;

			foreach (Entity childEntity in activeEntity.ChildrenCopyTS)
			{
				string fileNameString = System.IO.Path.GetFileName(childEntity.URL);
				if (fileNameString.Length < 1)
					fileNameString = childEntity.URL;

				if (fileNameString == p_name)
					return childEntity;

			}

			return null;
		}

		internal void DoubleClickWasInNameList(string p_name)
		{
			// Only files are launched; folders and unknown names are ignored.
			FileEntity fileEntity = FindActiveFolderDirectChild(p_name) as FileEntity;
			if (fileEntity == null)
				return;

			LaunchPickedEntityApplication(fileEntity);
		}

		internal void SimpleClickWasInNameList(string p_name)
		{
			Entity entity = FindActiveFolderDirectChild(p_name);
			if (entity == null)
				return;

			ChangeFolder(entity.URL, true);
		}

		// refresh is performed after mouse is up in the commontags taglist
		internal void DeliciousTaglistSelectionWas(TagList p_tagList)
		{
			// Selections in the two Delicious lists are kept apart: choosing in one clears the
			// other.
			if (p_tagList == m_tagListMyDelicious && m_tagListCommonDelicious != null)
				m_tagListCommonDelicious.DeselectAllInListbox();
			if (p_tagList == m_tagListCommonDelicious && m_tagListMyDelicious != null)
				m_tagListMyDelicious.DeselectAllInListbox();
		}


		private void TaglistsLogicalConnectionChanged(bool p_and)
		{
			// The choice is saved before each list is notified.
			XnaSphereBrowser.Properties.Settings.Default.TagsLogicalAnd = p_and;
			XnaSphereBrowser.Properties.Settings.Default.Save();

			if (m_tagListCommonDelicious != null)
				m_tagListCommonDelicious.LogicalConnectionChanged(false);
			if (m_tagListMyDelicious != null)
				m_tagListMyDelicious.LogicalConnectionChanged(false);
			if (m_tagListMyFiles != null)
				m_tagListMyFiles.LogicalConnectionChanged(false);
		}

		internal void MagnificationPowerChanged(int value)
		{
			// Each slider handler sets a static TransformationLink value and queues a full update
			// from My Computer so every entity is placed again.
			TransformationLink.PreviewPlacementOffset = value;
			EntityTask moveTask = new RecursiveTransformationUpdateTask(g_sphereBrowserWidget.MyComputerEntity, true);
			m_EntityManager.TaskManagerPool.AddTask(moveTask, true);
		}

		internal void EntitySizeChanged(int value)
		{
			TransformationLink.PreviewPlacementSize = value;
			EntityTask moveTask = new RecursiveTransformationUpdateTask(g_sphereBrowserWidget.MyComputerEntity, true);
			m_EntityManager.TaskManagerPool.AddTask(moveTask, true);
		}

		internal void OrbitFolderOffsetChanged(int value)
		{
			TransformationLink.OrbitDirOffset = value;
			EntityTask moveTask = new RecursiveTransformationUpdateTask(g_sphereBrowserWidget.MyComputerEntity, true);
			m_EntityManager.TaskManagerPool.AddTask(moveTask, true);
		}

		internal void OrbitFileOffsetChanged(int value)
		{
			TransformationLink.OrbitFileOffset = value;
			EntityTask moveTask = new RecursiveTransformationUpdateTask(g_sphereBrowserWidget.MyComputerEntity, true);
			m_EntityManager.TaskManagerPool.AddTask(moveTask, true);
		}

		private void SoundEffectChanged(bool p_on)
		{
			// Saved and mirrored into the preferences dialog when it exists.
			XnaSphereBrowser.Properties.Settings.Default.SoundEffect = p_on;
			XnaSphereBrowser.Properties.Settings.Default.Save();
			if (Main.Controller.g_controller.PreferencesDlg != null)
				Main.Controller.g_controller.PreferencesDlg.SetCheckedCheckBox((UInt32)Main.PrefsDlg.ControlIds.SOUNDEFFECTS, p_on);
		}


		public SphereBrowser()
		{

        }

		private XnaSM.ISceneManager m_sceneManager;
		private XnaRM.RenderingView m_renderingView;
		private URLEditor m_urlEditor;
		private FileSystemWatch m_fileSystemWatch;
		private double m_lastEntityURLDisplaySearchTime;

		private EntityManager m_EntityManager = null;
		private EntityFactory m_EntityFactory = null;


		private MyComputerEntity m_myComputerEntity = null;
		private ClipboardEntity m_clipboardEntity = null;



		// variables for SBMenu class
		private SBMenu m_sbMenu = null;
		/// <summary>
		/// True while a context menu is open; the Delete key is ignored then.
		/// </summary>
		private bool m_bContextmenuVisible = false;



		// Variables for the mouse pointer timer
		private bool m_doubleClick = false;
		/// <summary>
		/// Delays a click on a selected file until the double-click time has passed; m_timerOn
		/// tracks whether it runs.
		/// </summary>
		private System.Windows.Forms.Timer m_timer = null;
		private bool m_timerOn = false;


		// Tooltip data
		private XnaSM.TooltipDlg m_tooltip = null;
		private Entity m_tooltipEntity = null;
		/// <summary>
		/// Entity under the cursor at the last mouse move, reused by the per-frame halo refresh.
		/// </summary>
		private Entity m_currentPickedEntity = null;


		// Drag and drop
		private DragAndDrop m_dragAndDrop = null;
		private bool m_dragFromClipboard = false;


		private PreviewDialogsManager m_previewDialogsManager = null;

		/// <summary>
		/// 0 until the first resize, then alternates between 1 and −1.
		/// </summary>
		private int m_specZoomValue = 0;

		// state variables for engine visual options
		private bool m_bShowDistanceSliders = false;

		// state variables for rotate in place
		private bool m_bRotateInPlaceStarted = false;
		private short m_RotateInPlaceX;
		private short m_RotateInPlaceY;
		/// <summary>
		/// Position of the last left press; the click test and the delayed folder change use it.
		/// </summary>
		private short m_mouseLeftDownX;
		private short m_mouseLeftDownY;
		/// <summary>
		/// Volume held for rotate in place, set from a left press on a volume until release.
		/// </summary>
		private PhysicsVolume m_RotateInPlaceVolume;
		/// <summary>
		/// Orientation of the held folder at the press.
		/// </summary>
		private Matrix m_RotateInPlaceMatrix;


		///////////////
		// variables for halo

		private Entity m_haloEntity;
		private double m_haloTime;
		private int m_haloCurrentIndex;
		/// <summary>
		/// Halo meshes by [kind, step]: row m_haloDirIndex (0) for folders, row m_haloFileIndex (1)
		/// for files, five growth steps each.
		/// </summary>
		private XnaSM.EffectMesh[,] m_haloEffectMeshes = new XnaSM.EffectMesh[2, 5];
		private Entity m_highLightLabelEntity = null;
		private int m_haloDirIndex = 0;
		private int m_haloFileIndex = 1;
		private bool m_bIsCursorOnfileNameList = false;


		private TagList m_tagListCommonDelicious = null;
		private TagList m_tagListMyDelicious = null;
		private TagList m_tagListMyFiles = null;
		private TagList m_fileNameList = null;

		private ActiveFolderContainer m_activeFolderContainer = null;

		private string m_deliciousLogin;
		private string m_deliciousPassword;

		/// <summary>
		/// Scale shared with My Computer's ScaleLink.
		/// </summary>
		private ScaleContainer m_myCompScale = new ScaleContainer();
		private CameraPosChangedTask m_cameraPosChangedTask = null;

		/// <summary>
		/// Folder whose children are replaced by search results, with its saved children below;
		/// both null outside search mode.
		/// </summary>
		private Entity m_flattenedEntity = null;
		private Entity[] m_flattenedEntities = null;
		/// <summary>
		/// URL booked from another thread, empty when none is pending.
		/// </summary>
		private string m_bookedActiveUrl = "";

		private SysDraw.Size m_clientSize;
		/// <summary>
		/// Screen area of the clipboard sphere, empty until the first window size message.
		/// </summary>
		private SysDraw.Rectangle m_clipboardRect;
	}
}
