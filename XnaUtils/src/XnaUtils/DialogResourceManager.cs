/*
 * The one store of what dialogs draw with: the two sprite batches, the fonts and images that
 * dialogs name by file, and a white pixel that solid rectangles stretch. Fonts load on first
 * request and images become textures when first drawn, so dialogs can be built and measured
 * before a device exists. The device hooks of the rendering manager create the sprite batches
 * and the pixel, hand the device to the fonts, and drop everything device-side again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;

namespace XnaUtils
{
    public class DialogResourceManager
    {
        private static DialogResourceManager localObject = null;

        GraphicsDevice m_device = null;
        SpriteBatch m_sprite = null;
        SpriteBatch m_extraSprite = null;
        Texture2D m_whiteTexture = null;
        List<FontNode> m_fonts = new List<FontNode>();
        /// <summary>
        /// Keyed by the name a dialog gave, which may be a bare file name of the media folder.
        /// </summary>
        Dictionary<string, TextureNode> m_textures = new Dictionary<string, TextureNode>();

        private DialogResourceManager()
        {
        }

        public static DialogResourceManager GetGlobalInstance()
        {
            if (localObject == null)
                localObject = new DialogResourceManager();
            return localObject;
        }

        /// <summary>
        /// The batch every dialog draws into between Begin and End of its OnRender.
        /// </summary>
        public SpriteBatch Sprite
        {
            get { return m_sprite; }
        }

        /// <summary>
        /// A second batch for what has to be drawn apart from Sprite's sorting.
        /// </summary>
        public SpriteBatch ExtraSprite
        {
            get { return m_extraSprite; }
        }

        internal Texture2D WhiteTexture
        {
            get { return m_whiteTexture; }
        }

        public void OnCreateDevice(GraphicsDevice p_device)
        {
            m_device = p_device;
            m_sprite = new SpriteBatch(p_device);
            m_extraSprite = new SpriteBatch(p_device);
            m_whiteTexture = new Texture2D(p_device, 1, 1, false, SurfaceFormat.Color);
            m_whiteTexture.SetData<uint>(new uint[] { 0xFFFFFFFF });
            foreach (FontNode node in m_fonts)
                node.Font.Reset(p_device);
        }

        /// <summary>
        /// Textures and batches live through a reset, so only the device is taken again.
        /// </summary>
        public void OnResetDevice(GraphicsDevice p_device)
        {
            m_device = p_device;
        }

        public void OnLostDevice()
        {
        }

        public void OnDestroyDevice()
        {
            foreach (TextureNode node in m_textures.Values)
            {
                if (node.Texture != null)
                    node.Texture.Dispose();
                node.Texture = null;
            }
            if (m_whiteTexture != null)
                m_whiteTexture.Dispose();
            m_whiteTexture = null;
            m_sprite = null;
            m_extraSprite = null;
            m_device = null;
        }

        /// <summary>
        /// The font of a media file, loaded the first time it is asked for.
        /// </summary>
        internal FontNode GetFont(string p_fileName)
        {
            foreach (FontNode n in m_fonts)
                if (n.FileName == p_fileName)
                    return n;

            FontNode node = new FontNode();
            node.FileName = p_fileName;
            node.Font = new BitmapFont(Base.FindMediaFile(p_fileName));
            if (m_device != null)
                node.Font.Reset(m_device);
            m_fonts.Add(node);
            return node;
        }

        /// <summary>
        /// The node of an image file, found through the media folders the first time.
        /// </summary>
        internal TextureNode GetTextureNode(string p_fileName)
        {
            TextureNode node;
            if (!m_textures.TryGetValue(p_fileName, out node))
            {
                node = new TextureNode();
                node.Filename = Base.FindMediaFile(p_fileName);
                m_textures[p_fileName] = node;
            }
            return node;
        }

        /// <summary>
        /// The node's texture, made from its file once a device exists. A file that cannot be
        /// decoded gives a 1x1 texture, as the texture importer does.
        /// </summary>
        internal Texture2D GetTexture(TextureNode p_node)
        {
            if (p_node.Texture == null && m_device != null)
            {
                try
                {
                    using (Stream s = File.OpenRead(p_node.Filename))
                        p_node.Texture = Texture2D.FromStream(m_device, s);
                }
                catch (Exception)
                {
                    p_node.Texture = new Texture2D(m_device, 1, 1, false, SurfaceFormat.Color);
                }
            }
            return p_node.Texture;
        }
    }
}
