/*
 * Draws one window's view with an XNA graphics device and keeps its camera projection matched to
 * the client area. Each RenderScreen call waits out the frame-rate limit, then clears the device,
 * draws the optional background image, the scene from the scene manager, the stats and message
 * texts, and the dialogs, and then presents. Resize, on the main thread, works with RenderScreen
 * through the render-allowed and render-in-progress flags so that the device is not resized
 * mid-frame. The dialog list is guarded by a reader-writer lock, and camera changes are guarded by
 * the camera's writer lock. Init must run before rendering because it fetches the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using System.Timers;
using System.Threading;
using System.Drawing;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using XnaSM;
using XnaUtils;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace XnaRM
{
   public class RenderingViewXna : RenderingView
   {
      private RenderingManagerXna m_renderingManager;
      private GraphicsDevice m_device;
      private ISceneManager m_sceneManager;
      private Camera m_camera;
      private bool m_isShowFps=false;

      private VertexBuffer m_triadVB;
      protected List<Dialog> m_dialogs = new List<Dialog>();
      private System.Threading.ReaderWriterLock dialogsRwLock = new System.Threading.ReaderWriterLock();
      /// <summary>
      /// The minimum starts high and the maximum starts low, so with no dialogs the depth loop in
      /// RenderDialogs runs zero times; after one dialog at depth 5 is added, both become 5.
      /// </summary>
      private int m_minDlgScreenDepth = 11;
      private int m_maxDlgScreenDepth = -1;

      private double m_lastRenderTime=0;
      /// <summary>
      /// StatsData is a struct held as a field, so UpdateFrameStats changes it in place through
      /// m_statsData.
      /// </summary>
      StatsData m_statsData;
      System.Drawing.Size m_clientSize;

      public RenderingViewXna(Control p_form, Camera p_camera, ISceneManager p_sceneManager, RenderingManagerXna p_renderingManager)
         : base(p_form)
      {
         m_renderingManager = p_renderingManager;
         m_form = p_form;
         m_camera = p_camera;
         m_sceneManager = p_sceneManager;
         // Because DebugModeInit is marked Conditional("DEBUG"), this call is dropped from
         // non-debug builds, so the FPS display then starts off.
         DebugModeInit();
      }

      [Conditional("DEBUG")]
      protected void DebugModeInit()
      {
         m_isShowFps = true;
      }

      public GraphicsDevice Device
      {
         get { return m_device; }
         set { m_device = value; }
      }
      private SpriteBatch m_backgroundSprite= null;
      private Texture2D m_backgroundTexture = null;
      private string m_backgroundImageUrlOld = null;
      /// <summary>
      /// Set by the BackgroundImageUrl setter; DrawBackgroundSprite reloads the texture and clears
      /// the flag.
      /// </summary>
      private bool m_isBackgroundTextureDirty = false;

      public System.Drawing.Size ClientSize
      {
         get
         {
            return m_clientSize;
         }
      }

      private CameraData m_cameraStoredData = new CameraData();
      public override Camera ThreadUnsafeCamera
      {
         get { return m_camera; }
      }

      public override void SetCamera(Camera p_camera)
      {
         if (m_camera == p_camera) return;
         // The projection is applied to the incoming camera before the swap, so it never renders
         // with a stale aspect ratio.
         SetCameraAspectRatio(p_camera);

         // The swap happens under the old camera's writer lock, which RenderScreen also takes
         // while filling m_cameraStoredData, so a frame reading the old camera finishes that step
         // first.
         using (m_camera.WriterLock)
         {
            m_camera = p_camera;
         }
      }

      public override bool IsShowFps
      {
         get
         {
            return m_isShowFps;
         }
         set
         {
            m_isShowFps=value;
         }
      }

      public override string BackgroundImageUrl
      {
         get { return m_backgroundImageUrl; }
         set
         {
            if (m_backgroundImageUrl == value) return;
            // The previous URL is kept so that DrawBackgroundSprite can delete its cached texture
            // when the new one is loaded.
            m_backgroundImageUrlOld = m_backgroundImageUrl;
            m_backgroundImageUrl = value;
            m_isBackgroundTextureDirty = true;
         }
      }

      public override void Init()
      {
         base.Init();
         m_device = m_renderingManager.Device;
         m_dlgframework = new DialogFrameWork(m_form, m_device);

         // The client size is cached here and refreshed only by Resize and
         // InformFullScreenToggled; SetCameraAspectRatio and ClientSize read this copy.
         m_clientSize = m_form.ClientSize;

         OnCreateDevice(this, null);
         OnResetDevice(this, null);
      }

      protected override void Dispose(bool p_disposing)
      {
         if (!m_isDisposed)
         {
            if (p_disposing)
            {
               OnDestroyDevice(this, null);
            }
         }
         // The flag is set whether or not p_disposing is true, so a second Dispose call does
         // nothing.
         m_isDisposed = true;
      }

      internal void OnCreateDevice(Object sender, EventArgs e)
      {
      }

      public void OnLostDevice(Object sender, System.EventArgs e)
      {
      }

      internal void OnResetDevice(Object sender, System.EventArgs e)
      {
      }

      internal void OnDestroyDevice(Object sender, System.EventArgs e)
      {
         if (m_triadVB != null)
         {
            m_triadVB.Dispose();
            m_triadVB = null;
         }
      }

      public override void Resize()
      {
         Debug.Assert(Thread.CurrentThread.Name == "Main Thread");
         
         // FullScreen toggling resizes m_form. That resizing can cause asynchronous Resize() notifications. 
         // Ignore those.
         if (!m_renderingManager.IsFullScreen &&
             !m_renderingManager.IsUnderGoingToFullScreen)
         {
            bool wasRenderAllowed = m_isRenderAllowed;
            // Clearing the flag stops any new frame from starting; the memory barrier makes the
            // write visible before the in-progress flag is read, which matches the barrier
            // RenderScreen uses after setting that flag.
            if (wasRenderAllowed) m_isRenderAllowed = false;
            Thread.MemoryBarrier();

            // Spins until a frame that has already started finishes, so the rendering manager is
            // not resized while it draws.
            while (m_isRenderScreenInProgress)
            {
               Thread.Sleep(1);
            }
            m_renderingManager.RenderingViewResized();

            m_clientSize = m_form.ClientSize;
            
            SetCameraAspectRatio(m_camera);

            // Renderer can be allowed to resume:
            if (wasRenderAllowed) m_isRenderAllowed = true;
         }
      }

      public override void InformFullScreenToggled()
      {
         if (m_renderingManager.IsFullScreen)
         {
            // In full screen the size comes from the first adapter's current display mode rather
            // than from the form.
            DisplayMode fsDisplayMode = GraphicsAdapter.Adapters[0].CurrentDisplayMode;
            m_clientSize = new Size(fsDisplayMode.Width, fsDisplayMode.Height);
         }
         else
         {
            m_clientSize = m_form.ClientSize;
         }

         SetCameraAspectRatio(m_camera);
      }

      private void SetCameraAspectRatio(Camera p_camera)
      {
         // For example, 1280 by 720 gives 1280 / 720 ≈ 1.78, used with a 45 degree field of view,
         // a 0.1 near plane and a 50000 far plane.
         float aspectRatio = (float)m_clientSize.Width / (float)m_clientSize.Height;
         p_camera.SetProjectionParameters(
                                    MathHelper.ToRadians(45.0f),
                                    aspectRatio,
                                    0.1f,
                                    50000.0f);

         p_camera.SetWindow(m_clientSize.Width, m_clientSize.Height);
      }

      public override void AddDialog(Dialog p_dialog)
      {
         dialogsRwLock.AcquireWriterLock(Timeout.Infinite);
         try
         {
            m_dialogs.Add(p_dialog);

            // To easily traverse the dialogs from the smallest zIndex to the largest zIndex during a rendering:
            int screenDepth = p_dialog.ScreenDepth;
            // These bounds only widen and are not recalculated in RemoveDialog, so the render loop
            // may visit depths that no longer hold any dialog.
            if (screenDepth < m_minDlgScreenDepth) m_minDlgScreenDepth = screenDepth;
            if (m_maxDlgScreenDepth < screenDepth) m_maxDlgScreenDepth = screenDepth;
         }
         finally { dialogsRwLock.ReleaseWriterLock(); }
      }

      public override void RemoveDialog(Dialog p_dialog)
      {
         dialogsRwLock.AcquireWriterLock(Timeout.Infinite);
         try
         {
            m_dialogs.Remove(p_dialog);
         }
         finally { dialogsRwLock.ReleaseWriterLock(); }
      }

      public override List<Dialog> DialogsCopyTS
      {
         get
         {
            dialogsRwLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
               // A copy is returned so that callers, such as RenderDialogs, can iterate without
               // holding the lock while other threads add or remove dialogs.
               return new List<Dialog>(m_dialogs);
            }
            finally { dialogsRwLock.ReleaseReaderLock(); }
         }
      }

      private void RenderDialogs()
      {
         List<Dialog> dialogsCopy=DialogsCopyTS;
         // Walks from the largest screen depth down to the smallest, so dialogs with a lower
         // ScreenDepth are drawn later and appear on top; null entries are skipped.
         for (int depth = m_maxDlgScreenDepth; depth >= m_minDlgScreenDepth; depth--)
         {
            foreach (Dialog d in dialogsCopy)
            {
               if (d == null || d.ScreenDepth != depth) continue;
               d.OnRender(1.0f);
            }
         }
      }

      public override void RenderScreen()
      {
         if (MaxFPS > 0)
         {
            // For example, with MaxFPS 60, minWait is about 16.7 ms, and the loop sleeps until
            // about 14.7 ms have passed since the last frame; the 2 ms margin allows for Sleep
            // overshoot.
            double minWait = 1.0 / m_MaxFPS;
            while (FrameworkTimer.GetAbsoluteTime() - m_lastRenderTime < (minWait - 0.002))
            {
               Thread.Sleep(1);
            }
         }
         // The timestamp is taken before the early returns below, so skipped frames also restart
         // the rate-limit interval.
         m_lastRenderTime = FrameworkTimer.GetAbsoluteTime();
         Thread.Sleep(1);

         if (m_renderingManager.IsDeviceLost) return;
         if (!m_isRenderAllowed) return;
         if (m_renderingManager.IsFullScreen &&
            m_renderingManager.FullScreenRenderingView != this) return;

         m_isRenderScreenInProgress = true;
         Thread.MemoryBarrier();
         // a resize that stopped rendering meanwhile did not see this render in progress
         if (!m_isRenderAllowed) { m_isRenderScreenInProgress = false; return; }
         // When a background image is set, only the depth buffer is cleared, because the sprite
         // covers the whole viewport.
         bool isBackgroundImageExists = (m_backgroundImageUrl == null) ? false : true;

         if (!isBackgroundImageExists)
            m_device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, m_backgroundColor, 1.0f, 0);
         else
         {
            // A mandatory Z-reset if a BackgroundImage is used:
            m_device.Clear(ClearOptions.DepthBuffer, Color.White, 1.0f, 0);
         }

         using (m_camera.WriterLock)
         {
            InvokeEventOnBeforeRenderScreen();
            // The camera state is copied into m_cameraStoredData while the lock is held, so the
            // scene renders from a consistent snapshot even if the camera changes afterwards.
            m_camera.FillCameraData(m_cameraStoredData);
         }

         // The data will be used to render frame stats:
         UpdateFrameStats();

         if (isBackgroundImageExists) DrawBackgroundSprite();
         m_sceneManager.Render(m_cameraStoredData);

         RenderTriad();
         RenderTexts();
         RenderDialogs();

         try
         {
            m_device.Present();
         }
         catch (DeviceLostException)
         {
            // Marks the device lost so that later RenderScreen calls return early at the
            // IsDeviceLost check; other exceptions are shown in a message box.
            m_renderingManager.IsDeviceLost = true;
            Trace.WriteLine("RenderScreenError 15: " + FrameworkTimer.GetMyElapsedTime());
         }
         catch (Exception Exp)
         {
            MessageBox.Show("DX DeviceLost: " + Exp.Message);
         }
         // Clearing this lets a waiting Resize continue.
         m_isRenderScreenInProgress = false;
      }

      private void DrawBackgroundSprite()
      {
         Debug.Assert(m_backgroundImageUrl != null);

         // On the first call, the texture is loaded for the current URL and the dirty flag is
         // cleared, so no previous texture is deleted.
         if (m_backgroundSprite == null)
         {
            m_backgroundSprite = new SpriteBatch(m_device);
            m_backgroundTexture=ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_device, m_backgroundImageUrl);
            m_isBackgroundTextureDirty = false;
         }

         if (m_isBackgroundTextureDirty)
         {
            ResourceCache.GetGlobalInstance().DeleteTexture(m_backgroundImageUrlOld);
            m_backgroundTexture = ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_device, m_backgroundImageUrl);
            m_isBackgroundTextureDirty = false;
         }

         m_backgroundSprite.Begin(SpriteSortMode.Deferred, BlendState.Opaque);

         // Resetting needed if dialog rendering enabled:
         m_device.DepthStencilState = DepthStencilState.None;
         m_device.BlendState = BlendState.Opaque;

         Rectangle destRect = new Rectangle(0, 0, m_device.Viewport.Width, m_device.Viewport.Height);
         m_backgroundSprite.Draw(m_backgroundTexture, destRect, null, Color.White);
         m_backgroundSprite.End();
         m_device.DepthStencilState = DepthStencilState.Default;
      }

      public void RenderTexts()
      {
         if (m_renderingManager.DefaultFont == null) return;

         // Show Fps data:
         if (m_isShowFps)
         {
            int lineHeight = m_renderingManager.DefaultFont.LineHeight;
            string cameraLoc = "CamPos: " + m_camera.EyeLocation.X + ";" + m_camera.EyeLocation.Y + ";" + m_camera.EyeLocation.Z;
            string cameraDir = m_camera.LookAtPoint.X + ";" + m_camera.LookAtPoint.Y + ";" + m_camera.LookAtPoint.Z;
            // currentFrameRate and usedVgaMemory are refreshed only once per second by
            // UpdateFrameStats; usedVgaMemory already begins with its own comma.
            string stats = m_statsData.currentFrameRate + m_statsData.usedVgaMemory +
               ", MeshCount: " + this.m_sceneManager.MeshCount +
               ", FaceCount: " + this.m_sceneManager.FaceCount +
               ", LabelCount: " + this.m_sceneManager.LabelCount;
            string fpsText = stats + " " + cameraLoc;
            m_renderingManager.DefaultFont.DrawString(0, lineHeight + 2, Color.Black, fpsText);
         }

         int posY = 60; // In Renderer.Init() first descent of 60 pixels has to be compensated.
         int curY = posY;
         // Each further text is drawn one line height higher than the previous one, starting at y
         // = 60.
         foreach (RenderableText renderableText in m_renderingManager.RenderableTextsCopy)
         {
            m_renderingManager.DefaultFont.DrawString(0, curY, renderableText.Color, renderableText.Text);
            curY -= m_renderingManager.DefaultFont.LineHeight;
         }
      }

      private void RenderTriad()
      {
      }

      public void UpdateFrameStats()
      {
         if (!m_isShowFps) return;

         // Keep track of the time lapse and frame count
         double fTime = FrameworkTimer.GetAbsoluteTime();    // Get current time in seconds
         // The frame is counted before the timing so that the once-per-second average includes
         // this frame.
         m_statsData.nRenderedFrames++;

         // Store the time for the next rendering
         double curTimeDiff = 1.0 / (fTime - m_statsData.lastTime);
         if (curTimeDiff < m_statsData.minFPS)
         {
            m_statsData.minFPS = curTimeDiff;
            m_statsData.maxWait = (fTime - m_statsData.lastTime) * 1000.0;
         }
         m_statsData.lastTime = fTime;

         // Update the scene stats once per second
         if (fTime - m_statsData.lastStatsUpdateTime > 1.0)
         {
            // For example, 61 frames over 1.01 s give about 60.4 fps and 1.01 / 61 ≈ 16.6 ms per
            // frame.
            float fFPS = (float)(m_statsData.nRenderedFrames / (fTime - m_statsData.lastStatsUpdateTime));
            float msecPerFrame = (float)(fTime - m_statsData.lastStatsUpdateTime) / (float)m_statsData.nRenderedFrames;
            m_statsData.nRenderedFrames = 0;
            m_statsData.lastStatsUpdateTime = fTime;
            m_statsData.currentFrameRate = (string.Format("fps = {0:f3} ({1:f3} msec) minfps = {2:f3} ({3:f3} msec)", fFPS, msecPerFrame * 1000, m_statsData.minFPS, m_statsData.maxWait));
            // Resetting minFPS lets the next one-second window record its own slowest frame.
            m_statsData.minFPS = Double.MaxValue;
            // Estimates the memory used by the render targets as width × height × 4 bytes × 4
            // surfaces; an 800 by 600 viewport gives 7,680,000 bytes (7500 KB) before the cached
            // resources are added.
            int usedBytes = this.m_device.Viewport.Width * this.m_device.Viewport.Height * 4 * 4;
            usedBytes += ResourceCache.GetGlobalInstance().UsedBytes;
            m_statsData.usedVgaMemory = string.Format(", Used VgaMem = {0} KB", usedBytes / 1024);
         }
      }
   }

   /// <summary>
   /// Holds the frame-timing counters and formatted text that UpdateFrameStats builds and
   /// RenderTexts displays.
   /// </summary>
   struct StatsData
   {
      public uint nRenderedFrames;
      public double lastStatsUpdateTime;
      public string currentFrameRate;
      public double minFPS;
      public double maxWait;
      public string usedVgaMemory;
      public double lastTime;
   }
}
