using System;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using XnaSM;

namespace XnaRM
{
    public abstract class RenderingView
    {
        protected Control m_form;
        public Control Form
        {
            get { return m_form; }
        }
        protected IntPtr m_formHandle;
        public RenderingView(Control p_form)
        {
            m_form = p_form;
            m_formHandle = p_form.Handle;
        }

        public virtual void Init()
        {
        }

        // Trivial photo background
        protected string m_backgroundImageUrl;
        abstract public bool IsShowFps { get; set; }
        abstract public string BackgroundImageUrl { get; set; }

        abstract public void RenderScreen();

        abstract public void Resize();

        abstract public void InformFullScreenToggled();
        
        // Dialogs
        abstract public void AddDialog(Dialog p_dialog);
        abstract public void RemoveDialog(Dialog p_dialog);
        abstract public List<Dialog> DialogsCopyTS {get;}

        public DialogFrameWork DialogFramework
        {
            get { return m_dlgframework; }
        }

        
        protected bool m_isDisposed = false;
        
        protected virtual void Dispose(bool p_disposing)
        {
            if (!m_isDisposed)
            {
                if (p_disposing)
                {
                    // If disposing equals true, dispose all managed 
                    // and unmanaged resources. 
                    Console.WriteLine("Not in destructor, OK to reference other objects");
                }

                // Call the appropriate methods to clean up 
                // unmanaged resources here.
                // If disposing is false, 
                // only the following code is executed.
                
                Console.WriteLine("Disposing...");
            }
            m_isDisposed = true;           
        }
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        ~RenderingView()
        {
            Dispose(false);
        }

        protected Color m_backgroundColor = new Color(117, 117, 255, 0);

        // Avoid collisions between render thread and other threads  (like main window thread
        // (possibly for full screen mode change)
        protected bool m_isRenderScreenInProgress = false;
         
        // Multithread access by others to query the state
        public bool IsRenderScreenInProgress
        {
            get { return m_isRenderScreenInProgress; }
        }



        // Length of the triad axes
        protected float m_triadAxesLength = 1;

        // Stop rendering (if false) while other threads change the device state,
        // and put it into true after this is done. This is important because thread is unsafe.
        protected bool m_isRenderAllowed = true;

        // Material dialog e.t.c.

        protected XnaUtils.DialogFrameWork m_dlgframework = null;

        // Preferences dialog
        protected Dialog m_preferencesDlg = null;
        protected bool m_isVisiblePreferencesDlg = false;
        public bool IsVisiblePreferencesDlg
        {
            get { return m_isVisiblePreferencesDlg; }
            set { m_isVisiblePreferencesDlg = value; }
        }


        // Help and error messages
        protected Dialog m_messageBox = null;
        protected Dialog m_messageBoxFrame = null;
        protected bool m_isVisibleMessageBox = false;
        
        
        #region Synchronization (thread safety) with the main thread.

        public bool IsRenderAllowed
        {
            get { return m_isRenderAllowed; }
            set { m_isRenderAllowed = value; System.Threading.Thread.MemoryBarrier(); }
        }
        
        // Camera must be created by the application for different types of renderers can be needed
        // But the camera dependent parameters could exist separately (the assumption is made
        // that the same camera is present for all viewers.
        
        // Async camera change support
        abstract public Camera ThreadUnsafeCamera { get; }
        
        // Should not usually be called when device is in rendering mode
        abstract public void SetCamera(Camera p_camera);

        
        #endregion Synchronization (thread safety) with the main thread.

        public bool IsShowTriad
        {
            get { return m_isShowTriad; }
            set { m_isShowTriad = value; }
        }
        protected bool m_isShowTriad;


        public float TriadAxesLength
        {
            get
            {
                return m_triadAxesLength;
            }
            set
            {
                m_triadAxesLength = value;
            }
        }

        public Color BackgroundColor
        {
            get
            {
                return m_backgroundColor;
            }
            set
            {
                m_backgroundColor = value;
            }
        }

        public event XnaUtils.EmptyDelegate EvOnBeforeRenderScreen;
        public void InvokeEventOnBeforeRenderScreen()
        {
            if (EvOnBeforeRenderScreen != null)
                EvOnBeforeRenderScreen();
        }

        protected int m_MaxFPS = -1;
        // 600 is a reasonable value on top end computers
        public int MaxFPS
        {
            get
            {
                return m_MaxFPS;
            }
            set
            {
                m_MaxFPS = value;
            }
        }
    }
}
