/*
 * Holds one process-wide ContentManager built on a given GraphicsDevice. Init wraps the device in
 * WWXnaServices, a minimal service provider that answers only the graphics-device service request
 * a ContentManager makes when it loads graphics content. The resulting manager is stored for the
 * static ContentManager property, so Init has to run before that property is read.
 */
using System;

using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.ComponentModel.Design;

namespace XnaUtils
{
    public class WWContentManager
    {
        static WWContentManager g_wwContentManager;

        ContentManager m_contentManager;
        GraphicsDevice m_device;

        public static ContentManager ContentManager
        {
            // Until Init has run, g_wwContentManager is null and this getter throws
            // NullReferenceException.
            get { return g_wwContentManager.m_contentManager; }
        }

        private WWContentManager(GraphicsDevice p_device)
        {
            m_device = p_device;

            WWXnaServices ws = new WWXnaServices(m_device);

            // Not sure whether we can use the game.services or even have to,
            // but when in doubt, use the way described in XNA 4 documentation :)
	        m_contentManager = new ContentManager( ws );
        }

        public static void Init(GraphicsDevice p_device)
        {
            // A second call replaces the stored manager. The previous one is neither disposed nor
            // unloaded.
            g_wwContentManager = new WWContentManager( p_device );
        }
    }


    /// <summary>
    /// Class providing services like required for initializing a ContentManager.
    /// </summary>
    internal class WWXnaServices : IDisposable, IServiceProvider, IGraphicsDeviceService
    {
        private GraphicsDevice m_graphicsDevice;
        public WWXnaServices(GraphicsDevice p_graphicsDevice)
        {
            m_graphicsDevice = p_graphicsDevice;

            if (DeviceCreated != null)
                DeviceCreated(null, null);

            if (DeviceDisposing != null)
                DeviceDisposing(null, null);

            if (DeviceReset != null)
                DeviceReset(null, null);
            if (DeviceResetting != null)
                DeviceResetting(null, null);
        }

        #region IServiceProvider Members

        public Object GetService(Type serviceType)
        {
            // Any other service request throws, so content types that need further services cannot
            // be loaded through this provider.
            if (serviceType == typeof(IGraphicsDeviceService))
                return this;
            else
                throw new Exception("type not supported");
        }

        #endregion

        #region IGraphicsDeviceService Members

        public event EventHandler<EventArgs> DeviceCreated;

        public event EventHandler<EventArgs> DeviceDisposing;

        public event EventHandler<EventArgs> DeviceReset;

        public event EventHandler<EventArgs> DeviceResetting;

        /// <summary>
        /// Returns the device passed to the constructor, which stays owned by the caller.
        /// </summary>
        public GraphicsDevice GraphicsDevice
        {
            get { return m_graphicsDevice; }
        }

        /// <summary>
        /// Nothing is released here, because the device belongs to the caller.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion


    }
}
