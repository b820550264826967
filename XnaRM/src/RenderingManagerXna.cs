/*
 * Implements the rendering backend on the XNA graphics device. A single main device is created
 * against the main form at init, shared with the views, and reset whenever the window size, the
 * fullscreen state or a lost-device condition calls for it. Init must run first, because it builds
 * the presentation parameters that every later reset reuses and edits in place. Device events fan
 * out to the global dialog resource manager and then to each view. Fullscreen toggling stops each
 * view's rendering, rewrites the parameters, forces a reset and re-enables the views. Failed
 * resets are retried every second by a WinForms timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using Device = Microsoft.Xna.Framework.Graphics.GraphicsDevice;

using GraphicsAdapter = Microsoft.Xna.Framework.Graphics.GraphicsAdapter;
using GraphicsProfile = Microsoft.Xna.Framework.Graphics.GraphicsProfile;
using GraphicsDevice = Microsoft.Xna.Framework.Graphics.GraphicsDevice;
using Environment = System.Environment;
using XNAExtras;
using DialogResourceManager = XnaUtils.DialogResourceManager;
using ResourceCache = XnaUtils.ResourceCache;
using XnaUtils;
using XnaSM;
using System.Diagnostics;
namespace XnaRM
{
    public class RenderingManagerXna : RenderingManager
    {
        // Main (com) device used internally to create additional views and global resources
        private Device m_mainDevice;
        
        /// <summary>
        /// Created by DetermineDeviceSettings. Its presentParams object is edited by toggling and
        /// resizing, and is passed to every Reset.
        /// </summary>
        private DeviceSettings m_deviceSettings;
        
        /// <summary>
        /// Set to the first view when the parameters say fullscreen after a successful create or
        /// reset, otherwise null. IsFullScreen is derived from it.
        /// </summary>
        private RenderingViewXna m_fullScreenRenderingView;
        
        private BitmapFont m_defaultFont;

        /// <summary>
        /// Retry timer for device resets: it is started after a failed Reset and stopped after a
        /// successful one. As a WinForms timer, its ticks run on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer m_resetDeviceTimer = new System.Windows.Forms.Timer();
        
        public RenderingManagerXna(Control p_mainForm)
            : base(p_mainForm)
        {
            // One second between reset retries.
            m_resetDeviceTimer.Interval = 1000;
            m_resetDeviceTimer.Tick += new EventHandler(ResetDeviceTimerFunc);
        }
        
        public Device Device
        {
            get { return m_mainDevice; }
        }
        
        /// <summary>
        /// OnCreateDevice overwrites this with the font it loads whenever the init path runs.
        /// </summary>
        public BitmapFont DefaultFont
        {
            get { return m_defaultFont; }
            set { m_defaultFont = value; }
        }
        
        private bool m_isDeviceLost = false;

        public bool IsDeviceLost
        {
            get { return m_isDeviceLost; }
            // Setting the flag to either value queues a reset attempt on the main form's thread
            // through BeginInvoke. That attempt is forced, so it proceeds whatever value was
            // stored.
            set
            {
                m_isDeviceLost = value;
                m_mainForm.BeginInvoke(new EventHandler(ResetDeviceTimerFunc));
            }
        }

        override public bool IsFullScreen
        {
            get { return m_fullScreenRenderingView != null; }
        }

        private bool m_isUnderGoingToFullScreen = false;
        override public bool IsUnderGoingToFullScreen
        {
            get { return m_isUnderGoingToFullScreen; }
        }
        
        private bool m_isUnderGoingToWindowedMode = false;
        override public bool IsUnderGoingToWindowedMode
        {
            get { return m_isUnderGoingToWindowedMode; }
        }

        public RenderingViewXna FullScreenRenderingView
        {
            get { return m_fullScreenRenderingView;  }
        }

        /// <summary>
        /// Order matters here: the device is created from the settings, so the settings must exist
        /// first.
        /// </summary>
        override public void Init()
        {
            DetermineDeviceSettings();
            CreateMainDeviceAtInit();
        }
        
        /// <summary>
        /// The retry timer is stopped first so that no tick resets a disposed device. Disposing the
        /// device raises its Disposing event, which runs OnDestroyDevice.
        /// </summary>
        override public void Exit()
        {
            m_resetDeviceTimer.Stop();
            m_mainDevice.Dispose();
            m_mainDevice = null;
        }

        /// <summary>
        /// Each new view gets a fresh FirstPersonCamera and is appended before its Init runs. Index
        /// 0 therefore stays the earliest added view unless that view is removed, and toggling
        /// relies on index 0.
        /// </summary>
        override public RenderingView AddView(Control p_form, ISceneManager p_sceneManager)
        {
            RenderingViewXna ret = new RenderingViewXna(p_form, new FirstPersonCamera(), p_sceneManager, this);
            m_renderingViews.Add(ret);
            ret.Init();
            return ret;
        }
        
        /// <summary>
        /// Views of other types are ignored. Rendering is disabled, then the method waits in 1 ms
        /// sleeps until any running RenderScreen finishes, so the view is not disposed mid-frame.
        /// Only then is it removed, under the same lock RenderAllViews copies with.
        /// </summary>
        override public void RemoveView(RenderingView p_rView)
        {
            RenderingViewXna rView = p_rView as RenderingViewXna;
            if (rView == null) return;

            rView.IsRenderAllowed = false;
            while (rView.IsRenderScreenInProgress)
                Thread.Sleep(1);
        
            rView.Dispose();
            lock (m_renderingViews)
            {
                m_renderingViews.Remove(rView);
            }
        }

        /// <summary>
        /// Tests digit substrings of the already lower-cased description in a fixed order; the
        /// first match wins, and anything unmatched rates 5. For example, a description containing
        /// 6800 matches none of the earlier groups and returns 8.
        /// </summary>
        private int NvidiaAdapterDescriptionRating(String p_description)
        {
            if (p_description.IndexOf("5200") != -1 || p_description.IndexOf("5300") != -1 ||
                p_description.IndexOf("5200") != -1 || p_description.IndexOf("5200") != -1 ||
                p_description.IndexOf("5200") != -1 || p_description.IndexOf("5300") != -1)
                return 1;
            if (p_description.IndexOf("5500") != -1 || p_description.IndexOf("5600") != -1 ||
                p_description.IndexOf("5700") != -1 || p_description.IndexOf("5750") != -1)
                return 3;
            if (p_description.IndexOf("5800") != -1 || p_description.IndexOf("5900") != -1 ||
                p_description.IndexOf("5950") != -1)
                return 5;
            if (p_description.IndexOf("6100") != -1 || p_description.IndexOf("6150") != -1 ||
                p_description.IndexOf("6200") != -1)
                return 3;
            if (p_description.IndexOf("6500") != -1 || p_description.IndexOf("6600") != -1 ||
                p_description.IndexOf("6610") != -1 || p_description.IndexOf("6700") != -1)
                return 5;
            if (p_description.IndexOf("6800") != -1)
                return 8;
            if (p_description.IndexOf("7100") != -1)
                return 4;
            if (p_description.IndexOf("7300") != -1)
                return 5;
            if (p_description.IndexOf("7600") != -1)
                return 8;
            if (p_description.IndexOf("7800") != -1 || p_description.IndexOf("7900") != -1 ||
                p_description.IndexOf("7950") != -1)
                return 10;
            if (p_description.IndexOf("8800") != -1)
                return 10;

            return 5;
        }

        /// <summary>
        /// Same scheme as the method above, applied to the other vendor keyword. The x-prefixed
        /// tests match only because the caller lower-cases the text. For example, text containing
        /// x1950 matches no earlier group and returns 10.
        /// </summary>
        private int AtiAdapterDescriptionRating(String p_description)
        {
            if (p_description.IndexOf("9500") != -1 || p_description.IndexOf("9550") != -1 ||
                p_description.IndexOf("9600") != -1)
                return 1;
            if (p_description.IndexOf("9700") != -1 || p_description.IndexOf("9800") != -1)
                return 3;
            if (p_description.IndexOf("x300") != -1)
                return 2;
            if (p_description.IndexOf("x600") != -1)
                return 4;
            if (p_description.IndexOf("x700") != -1 || p_description.IndexOf("x740") != -1)
                return 5;
            if (p_description.IndexOf("x800") != -1 || p_description.IndexOf("x850") != -1)
                return 6;
            if (p_description.IndexOf("x1300") != -1 || p_description.IndexOf("x1350") != -1 ||
                p_description.IndexOf("x1400") != -1)
                return 4;
            if (p_description.IndexOf("x1550") != -1 || p_description.IndexOf("x1600") != -1 ||
                p_description.IndexOf("x1650") != -1 || p_description.IndexOf("x1700") != -1)
                return 5;
            if (p_description.IndexOf("x1700") != -1)
                return 8;
            if (p_description.IndexOf("x1800") != -1 || p_description.IndexOf("x1900") != -1 ||
                p_description.IndexOf("x1950") != -1)
                return 10;

            return 5;
        }

        /// <summary>
        /// Lower-cases once so that the keyword and digit tests ignore case. The first keyword is
        /// checked first, so a description containing both goes to the first rating method. Text
        /// with neither keyword rates 5.
        /// </summary>
        private int AdapterDescriptionRating(String p_description)
        {
            String adapterDescription = p_description.ToLower();
            if (adapterDescription.IndexOf("nvidia") != -1)
                return NvidiaAdapterDescriptionRating(adapterDescription);
            if (adapterDescription.IndexOf("radeon") != -1)
                return AtiAdapterDescriptionRating(adapterDescription);
            return 5;
        }
        
        /// <summary>
        /// The processor part is fixed at 5, so the result is the integer average of 5 and the
        /// adapter rating. An adapter rated 8 gives (5 + 8) / 2 = 6, and one rated 1 gives 3.
        /// </summary>
        override public int GetVgaCardSpeedRating()
        {
            GraphicsAdapter adapter = GraphicsAdapter.DefaultAdapter;
            int adapRating = AdapterDescriptionRating(adapter.Description);
            int cpuRating = 5;

            return (cpuRating + adapRating) / 2;
        }

        /// <summary>
        /// Prefers the HiDef profile when the default adapter supports it, otherwise Reach. If
        /// construction throws, a Reach device is tried once more; if that also fails, the error is
        /// shown and the process exits.
        /// </summary>
        private void CreateMainDeviceAtInit()
        {
            try
            {
                if (GraphicsAdapter.DefaultAdapter.IsProfileSupported(GraphicsProfile.HiDef))
                {
                    m_mainDevice = new Device(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, m_deviceSettings.presentParams);
                }
                else
                {
                    m_mainDevice = new Device(GraphicsAdapter.DefaultAdapter, GraphicsProfile.Reach, m_deviceSettings.presentParams);
                }
            }
            catch (Exception)
            {
                try
                {
                    m_mainDevice = new Device(GraphicsAdapter.DefaultAdapter, GraphicsProfile.Reach, m_deviceSettings.presentParams);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + "Cannot create Direct3D Reference device. Please, contact the developers.");
                    Environment.Exit(1300); // Couldn't create a device. Exit the application.
                }
            }

            // Here we make the main device available to all views
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.Device = m_mainDevice;
            }

            // Update the current fs instance
            if (m_deviceSettings.presentParams.IsFullScreen)
                m_fullScreenRenderingView = m_renderingViews[0] as RenderingViewXna;
            else
                m_fullScreenRenderingView = null;

            // finally trigger all device events at init
            OnCreateDevice(this, null);
            // OnResetDevice also sets the rasterizer state, so it must run once at init even
            // though no reset has happened yet.
            OnResetDevice(this, null);

            // Device method registration
            m_mainDevice.DeviceReset += new EventHandler<EventArgs>(this.OnResetDevice);
            // Handlers are attached only after the direct calls above, so those calls are not
            // doubled at init. From here on, each Reset raises DeviceReset and so runs
            // OnResetDevice.
            m_mainDevice.DeviceLost += new EventHandler<EventArgs>(this.OnLostDevice);
            m_mainDevice.Disposing += new EventHandler<EventArgs>(this.OnDestroyDevice);

        }

        /// <summary>
        /// Shared by the retry timer and the IsDeviceLost setter; it always passes force, so the
        /// lost flag is not consulted.
        /// </summary>
        private void ResetDeviceTimerFunc(object sender, EventArgs e)
        {
            DoResetDevice(sender, e, true);
        }
        
        /// <summary>
        /// Without force, it does nothing unless the device is flagged lost. It adjusts the window,
        /// waits 100 ms, then resets with the current presentation parameters. On success it stops
        /// the retry timer, clears the lost flag and recomputes the fullscreen view. On any
        /// exception it waits 50 ms and starts the timer, which calls back here with force until a
        /// reset succeeds.
        /// </summary>
        internal void DoResetDevice(object sender, EventArgs e, bool p_forceReset) // let it be package accessible
        {
            
            // Check to see if the device is lost or there is a need for a resetdevice according to the parameters
            if (!m_isDeviceLost && !p_forceReset)
                return;

            AdjustWindowStyle();
            Thread.Sleep(100);

            try
            {
                m_mainDevice.Reset(m_deviceSettings.presentParams);
                if (m_resetDeviceTimer.Enabled)
                    m_resetDeviceTimer.Stop();

                m_isDeviceLost = false;

                // Recomputed after each successful reset, so IsFullScreen follows the parameters
                // that last reset used. A failed reset leaves the previous value in place.
                if (m_deviceSettings.presentParams.IsFullScreen)
                    m_fullScreenRenderingView = m_renderingViews[0] as RenderingViewXna;
                else
                    m_fullScreenRenderingView = null;
            }
            catch (DeviceLostException)
            {
                Thread.Sleep(50);
                // Starting a timer that is already enabled changes nothing, so repeated failures
                // keep a single one-second retry cycle.
                m_resetDeviceTimer.Start();
            }
            catch
            {
                Thread.Sleep(50);
                m_resetDeviceTimer.Start();
            }
        }
        
        /// <summary>
        /// Acts only when the main control is a Form. In fullscreen it leaves the window alone; in
        /// windowed mode it un-minimizes the form, then shows and focuses it.
        /// </summary>
        private void AdjustWindowStyle()
        {
            Form form = m_mainForm as Form;
            if (form == null) return;

            if (m_deviceSettings.presentParams.IsFullScreen)
            {
            }
            else
            {
                if (form.WindowState == FormWindowState.Minimized)
                    form.WindowState = FormWindowState.Normal;
                m_mainForm.Show();
                m_mainForm.Focus();
            }
        }
        
        /// <summary>
        /// Builds windowed parameters bound to the main form's handle and sized to its client area
        /// at the moment of the call, with a 24-bit depth and 8-bit stencil buffer. Later toggles
        /// and resizes edit this same object.
        /// </summary>
        private void DetermineDeviceSettings()
        {
            m_deviceSettings = new DeviceSettings();
            m_deviceSettings.AdapterOrdinal = 0;

            // PresentationParameters for the Main device. Additional ones for additional Screens will be set
            // separately at their creation
            // Normal XNA windowed mode
            PresentationParameters pp = new PresentationParameters();
            pp.DeviceWindowHandle = m_mainForm.Handle;
            pp.PresentationInterval = PresentInterval.Default;
            pp.IsFullScreen = false;                                // Windowed
            pp.BackBufferWidth = m_mainForm.ClientSize.Width;
            pp.BackBufferHeight = m_mainForm.ClientSize.Height;
            pp.DepthStencilFormat = DepthFormat.Depth24Stencil8;    // For stencil
            m_deviceSettings.presentParams = pp;
        }
        
        /// <summary>
        /// Hands the new device to the global dialog resource manager and loads the default font
        /// through the global resource cache. It is not attached to any device event; only
        /// CreateMainDeviceAtInit calls it.
        /// </summary>
        private void OnCreateDevice(Object sender, EventArgs e)
        {
            Debug.Assert(m_renderingViews.Count == 0);
            
            DialogResourceManager.GetGlobalInstance().OnCreateDevice(Device);
            m_defaultFont = ResourceCache.GetGlobalInstance().CreateFont(m_mainDevice, "Segoe_ui_8.xml");
        }
        
        /// <summary>
        /// Runs on the device's Disposing event. Global dialog resources are released first, then
        /// each view's handler runs in list order.
        /// </summary>
        private void OnDestroyDevice(Object sender, EventArgs e)
        {
            DialogResourceManager.GetGlobalInstance().OnDestroyDevice();
            
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.OnDestroyDevice(sender, e);
            }
        }
        
        /// <summary>
        /// Runs at init and on every DeviceReset. It sets counter-clockwise culling on the device,
        /// then passes the reset to the global dialog resources and to each view in list order.
        /// </summary>
        private void OnResetDevice(Object sender, EventArgs e)
        {
            m_mainDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            DialogResourceManager.GetGlobalInstance().OnResetDevice(Device);
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.OnResetDevice(sender, e);
            }
        }
        
        private void OnLostDevice(Object sender, EventArgs e)
        {
            // The global dialog resources are always notified. Views are notified only when the
            // current thread is named "Main Thread"; on any other thread, including an unnamed
            // one, the loop is skipped.
            DialogResourceManager.GetGlobalInstance().OnLostDevice();
            // simulatein a lost device is dangerous during lost device callbacks
            // this is why the following test has been activated
            if (Thread.CurrentThread.Name != "Main Thread")
                return;
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.OnLostDevice(sender, e);
            }
        }

        // Toggle to windowed to/from FullScreen. Resets the device and reinitializes
        // device objects
        //
        override public void ToggleFullscreen(ref int p_width, ref int p_height) 
        {
            // Both branches follow the same order: set a transition flag, stop all views, edit the
            // shared presentation parameters, force a reset, inform each view and re-enable it,
            // then clear the flag. While a switch is in progress, other code can see it through
            // the flags.
            if (IsFullScreen)
            {
                // FullScreen -> Windowed
                Trace.WriteLine("FullScreen: change from FS to windowed");
                m_isUnderGoingToWindowedMode = true;
                StopRenderingAndWaitForStop();
                
                // Set the new params
                m_deviceSettings.presentParams.IsFullScreen = false;
                // The windowed back buffer follows the main form's current client size, and
                // presentation goes back to the main form's handle.
                m_deviceSettings.presentParams.BackBufferWidth = m_mainForm.ClientSize.Width;
                m_deviceSettings.presentParams.BackBufferHeight = m_mainForm.ClientSize.Height;
                m_deviceSettings.presentParams.DeviceWindowHandle = m_mainForm.Handle;

                // Do a complete device reset to reinitialize all device resources
                DoResetDevice(this, null, true);

                // reorganize the views according to their new positions
                foreach (RenderingViewXna rView in m_renderingViews)
                {
                    rView.InformFullScreenToggled();
                    rView.IsRenderAllowed = true;
                }
                m_isUnderGoingToWindowedMode = false;
            }
            else
            {
                // Windowed -> FullScreen
                Trace.WriteLine("FullScreen: change from windowed to FS");
                m_isUnderGoingToFullScreen = true;
                StopRenderingAndWaitForStop();
                
                // Fullscreen takes its size from the first adapter's current display mode. That
                // size is also returned through the ref parameters, which the windowed branch
                // leaves unchanged.
                DisplayMode displayMode = GraphicsAdapter.Adapters[0].CurrentDisplayMode;
                
                // Set the new params
                m_deviceSettings.presentParams.IsFullScreen = true;
                m_deviceSettings.presentParams.BackBufferWidth = displayMode.Width;
                m_deviceSettings.presentParams.BackBufferHeight = displayMode.Height;
                // Presentation moves to the first view's form, the same view that becomes the
                // fullscreen view after the reset. At least one view must exist, or the indexer
                // throws.
                m_deviceSettings.presentParams.DeviceWindowHandle = m_renderingViews[0].Form.Handle;
                p_width = displayMode.Width;
                p_height = displayMode.Height;
                
                // Do a complete device reset to reinitialize all device resources
                DoResetDevice(this, null, true);

                // reorganize the views according to their new positions
                foreach (RenderingViewXna rView in m_renderingViews)
                {
                    // Views are re-enabled even when the reset failed and was left to the retry
                    // timer.
                    rView.InformFullScreenToggled();
                    rView.IsRenderAllowed = true;
                }
                m_isUnderGoingToFullScreen = false;
            }
        }
        
        // Called in response to window resizing.
        internal void RenderingViewResized() // to let it be package accessible
        {
            // this assert test is not valid as there are attempts to Reset the device while
            // in Fullscreen: Strange
            Debug.Assert(!m_deviceSettings.presentParams.IsFullScreen, "only windowed mode can be resized (now)");
                
            // Nothing to do if the back buffer already matches the client size
            if (m_deviceSettings.presentParams.BackBufferWidth == m_mainForm.ClientSize.Width &&
                m_deviceSettings.presentParams.BackBufferHeight == m_mainForm.ClientSize.Height)
                    return;

            // For a back buffer of 800x600 and a client area that is now 1024x600, both sizes are
            // rewritten and a forced reset follows. Rendering is not stopped first.
            m_deviceSettings.presentParams.BackBufferWidth = m_mainForm.ClientSize.Width;
            m_deviceSettings.presentParams.BackBufferHeight = m_mainForm.ClientSize.Height;
            DoResetDevice(this, null, true);
        }
        
        // Wait for the rendering in views to come to a complete stop. Useful if one need to
        // put the device to offline rendering state, before toggling etc.
        override public void StopRenderingAndWaitForStop()
        {
            // Views are handled one at a time in list order: each is disabled, then awaited with 1
            // ms sleeps before the next. When the loop ends, no view is mid-frame. The
            // IsRenderAllowed setter issues a memory barrier so the render thread sees the flag.
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.IsRenderAllowed = false;
                while (rView.IsRenderScreenInProgress)
                    Thread.Sleep(1);
            }
        }

        // Renderling can start
        override public void StartRendering()
        {
            // Only sets the flags; the parameters and the device are left as they are.
            foreach (RenderingViewXna rView in m_renderingViews)
            {
                rView.IsRenderAllowed = true;
            }
        }
    }
}
