/*
 * Defines the base for a rendering backend that owns a list of rendering views bound to window
 * controls, plus a keyed set of colored text items. Subclasses supply device setup, view creation
 * and removal, fullscreen toggling and the stop and start rendering handshake. The base drives a
 * frame by rendering each view from a snapshot of the view list. Text items are written under a
 * writer lock and read back as an array copy under a reader lock, so a render thread can read them
 * while other threads add more.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
namespace XnaRM
{
    public abstract class RenderingManager
    {
        protected Control m_mainForm;
        abstract public bool IsFullScreen { get; }
        abstract public bool IsUnderGoingToFullScreen { get; }
        abstract public bool IsUnderGoingToWindowedMode { get; }
        
        public RenderingManager(Control p_mainForm)
        {
            m_mainForm = p_mainForm;
        }
        
        abstract public void Init();

        abstract public void Exit();

        abstract public RenderingView AddView(Control p_form, ISceneManager p_sceneManager);
        
        abstract public void RemoveView(RenderingView p_rView);

        public RenderingView GetView(int p_index)
        {
            // Thread unsafe
            return m_renderingViews[p_index];
        }

        abstract public int GetVgaCardSpeedRating();

        abstract public void ToggleFullscreen(ref int p_width, ref int p_height);
        
        // must be called by extending classes in the main thread to keep atomicity of calls
        abstract public void StopRenderingAndWaitForStop();
        
        abstract public void StartRendering();

        protected List<RenderingView> m_renderingViews = new List<RenderingView>();
        public int NumberOfViews
        {
            get { return m_renderingViews.Count; }
        }

        /// <summary>
        /// The list is copied under its lock and the views are rendered outside it. A view removed
        /// meanwhile can still be rendered once from the snapshot, but the list is never changed
        /// while it is being copied.
        /// </summary>
        public void RenderAllViews()
        {
            List<RenderingView> renderingViewsCopy;
            lock (m_renderingViews)
            {
                renderingViewsCopy = new List<RenderingView>(m_renderingViews); // thread safe
            }
         
            foreach (RenderingView rView in renderingViewsCopy)
            {
                rView.RenderScreen();
            }
        }

        /// <summary>
        /// Keyed by a caller-chosen id. Adding with an id that already exists replaces the earlier
        /// text instead of throwing.
        /// </summary>
        private Dictionary<String, RenderableText> m_renderableTexts = new Dictionary<string, RenderableText>();
        private ReaderWriterLock m_renderableTextsLock = new ReaderWriterLock();

        public void AddRenderableText(String p_id, RenderableText p_text)
        {
            // A timeout of -1 waits for the lock indefinitely.
            m_renderableTextsLock.AcquireWriterLock(-1);
            try
            {
                m_renderableTexts[p_id] = p_text;
                Thread.MemoryBarrier();
            }
            finally
            {
                m_renderableTextsLock.ReleaseWriterLock();
            }
        }

        public RenderableText[] RenderableTextsCopy
        {
            get {
                m_renderableTextsLock.AcquireReaderLock(-1);
                try
                {
                    // The array is sized from Count while the reader lock is held, so no writer
                    // can change the count between sizing and copying.
                    RenderableText[] ret = new RenderableText[m_renderableTexts.Count];
                    m_renderableTexts.Values.CopyTo(ret, 0);
                    return ret;
                }
                finally
                {
                    m_renderableTextsLock.ReleaseReaderLock();
                }
            }
        }
    }
}
