/*
 * Keeps one shared cache of GPU resources and system icons, keyed by source and load parameters,
 * so repeated requests return the same object instead of loading it again. Each Create method
 * builds a key and looks it up. On a miss it loads through TextureImporter, EffectImporter,
 * BitmapFont or FileIconReader and stores the result. Texture loads and DeleteTexture also keep a
 * running estimate of texture memory in m_usedBytes, counting four bytes per texel and doubling
 * the figure when mip levels exist. GetGlobalInstance creates the instance on first use, and it
 * lives for the rest of the process.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using Microsoft.Xna.Framework;

using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace XnaUtils
{
    public class ResourceCache
    {
        private static ResourceCache localObject = null;

        /// <summary>
        /// This is an estimate only. It grows on every texture load and shrinks in DeleteTexture by
        /// the same formula, so the two calculations must stay in step.
        /// </summary>
        private int m_usedBytes = 0;

        Dictionary<CachedTextureKey, Texture> m_textureCache = new Dictionary<CachedTextureKey, Texture>(100);
        Dictionary<CachedEffectKey, Effect> m_effectCache = new Dictionary<CachedEffectKey, Effect>();



        /// <summary>
        /// Maps a lowercased file extension to its small system icon texture. A null value records
        /// that no icon could be made.
        /// </summary>
        private Dictionary<string, Texture2D> m_fileIcons = new Dictionary<string, Texture2D>(30);


        Dictionary<FontDescriptionKey, BitmapFont> m_fontCache = new Dictionary<FontDescriptionKey, BitmapFont>();
        /// <summary>
        /// CreateBitmapText keeps this bounded by emptying it once it passes 300 entries.
        /// </summary>
        Dictionary<BitmapTextDescriptionKey, BitmapText> m_bitmapTextCache = new Dictionary<BitmapTextDescriptionKey, BitmapText>(4000);

        private ResourceCache()
        { 
        }


        public static ResourceCache GetGlobalInstance()
        {
            // The instance is built on the first request and returned unchanged afterwards.
            if (localObject == null)
            {
                localObject = new ResourceCache();
            }

            return localObject;
        }

        public int UsedBytes
        {
            get { return m_usedBytes; }
        }



        public Texture2D CreateTextureFromFile(GraphicsDevice device, string filename)
        {
            // Width and height of -1 form the key that DeleteTexture looks for, so textures
            // created through this overload are the ones it can remove.
            return this.CreateTextureFromFileEx(device, filename, -1, -1);
        }

        public Texture2D CreateTextureFromFileEx(GraphicsDevice device, string filename, int w, int h)
        {
            Texture2D result = null;

            CachedTextureKey key = new CachedTextureKey();
            key.Source = filename;
            key.Width = w;
            key.Height = h;

            Texture retFromDict;
            // A hit returns the cached object. The as-cast yields null if the entry under this key
            // is not a Texture2D.
            m_textureCache.TryGetValue(key, out retFromDict);

            if (retFromDict != null)
                return retFromDict as Texture2D;
            else
            {
                // w and h are part of the key, so loads of one file at different sizes are cached
                // as separate entries.
                TextureImporter.LoadTextureFromFile(device, filename, w, h, ref result);
                m_textureCache[key] = result;

                int bytesPerPixel = 4;
                // A 512 by 256 texture without mips counts as 512*256*4 = 524,288 bytes. With mip
                // levels it counts as 1,048,576, which covers the smaller levels that add about a
                // third.
                int texSize = result.Width * result.Height * bytesPerPixel;
                if (result.LevelCount != 1)
                    texSize = texSize * 2;

                m_usedBytes += texSize;

                return result;
            }
        }

        public void DeleteTexture(string p_fileName)
        {
            CachedTextureKey key = new CachedTextureKey();
            key.Source = p_fileName;
            // Only entries cached with width and height -1 match this key, so textures from
            // CreateTextureFromFileEx with other dimensions are not found here.
            key.Width = -1;
            key.Height = -1;

            Texture t;
            m_textureCache.TryGetValue(key, out t);
            if (t == null)
                return;

            int bytesPerPixel = 4;
            int texSize = 0;
            // The size is recomputed from the texture itself with the formula used when it was
            // added, so m_usedBytes returns to its earlier value.
            if( t is Texture2D)
            {
                texSize = (t as Texture2D).Width * (t as Texture2D).Height * bytesPerPixel;
                if (t.LevelCount != 1)
                    texSize = texSize * 2;
            }
            if( t is TextureCube )
            {
                texSize = (t as TextureCube).Size * (t as TextureCube).Size * 6 * bytesPerPixel;
                if (t.LevelCount != 1)
                    texSize = texSize * 2;
            }

            m_usedBytes -= texSize;

            m_textureCache.Remove(key);

            // The texture is disposed after removal, so any caller still holding it must not use
            // it again.
            t.Dispose();
        }


        public TextureCube CreateCubeTextureFromFile(GraphicsDevice device, string filename)
        {
            return CreateCubeTextureFromFileEx(device, filename);

        }

        /// <summary>
        /// Cube maps share m_textureCache and the -1 key with 2D textures, so one file name maps to
        /// a single entry of either kind.
        /// </summary>
        public TextureCube CreateCubeTextureFromFileEx(GraphicsDevice device, string filename)
        {
            TextureCube result = null;

            CachedTextureKey key = new CachedTextureKey();
            key.Source = filename;
            key.Width = -1;
            key.Height = -1;

            Texture retFromDict;
            m_textureCache.TryGetValue(key, out retFromDict);

            if (retFromDict != null)
                return retFromDict as TextureCube;
            else
            {
                TextureImporter.LoadTextureFromFile(device, filename, ref result);
                m_textureCache[key] = result;

                int bytesPerPixel = 4;
                // A cube has six square faces: a 256-texel cube counts as 256*256*6*4 = 1,572,864
                // bytes, doubled when mip levels exist.
                int texSize = result.Size * result.Size * 6 * bytesPerPixel;
                if (result.LevelCount != 1)
                    texSize = texSize * 2;

                m_usedBytes += texSize;

                return result;
            }
        }

        public Effect CreateEffectFromFile(GraphicsDevice device, string filename)
        {
            CachedEffectKey key = new CachedEffectKey();
            key.Source = filename;

            Effect retFromDict;
            m_effectCache.TryGetValue(key, out retFromDict);

            if (retFromDict != null)
                return retFromDict;
            else
            {
                Microsoft.Xna.Framework.Content.Pipeline.Processors.CompiledEffectContent ce = EffectImporter.CompileEffectFromFile(filename);
                // If compilation yields no code, retFromDict stays null and null is stored. The
                // lookup above treats null as a miss, so the next call compiles the file again.
                if (ce != null && ce.GetEffectCode() != null)
                    retFromDict = new Effect(device, ce.GetEffectCode());
                 
                m_effectCache[key] = retFromDict;

                return retFromDict;
            }
        }

        public BitmapFont CreateFont( GraphicsDevice p_device, string p_fontName)
        {
            FontDescriptionKey key = new FontDescriptionKey();
            key.Name = p_fontName;

            BitmapFont retFromDict;
            m_fontCache.TryGetValue(key, out retFromDict);

            if (retFromDict != null)
                return retFromDict;

            // The font name is resolved to a file path through Base.FindMediaFile before loading.
            string path = Base.FindMediaFile(key.Name);

            retFromDict = new BitmapFont(path);
            // The font is prepared against the device given on the first request. Later calls
            // return it whatever device they pass.
            retFromDict.Reset(p_device);
            m_fontCache[key] = retFromDict;

            return retFromDict;
        }

        public BitmapText CreateBitmapText(string p_text, BitmapFont p_font, Microsoft.Xna.Framework.Color p_color, bool p_hasOuterGlow )
        {
            BitmapTextDescriptionKey key = new BitmapTextDescriptionKey();
            key.Text = p_text;
            key.BitmapFont = p_font;
            key.Color = p_color;
            key.HasOuterGlow = p_hasOuterGlow;

            BitmapText retFromDict = null;
            m_bitmapTextCache.TryGetValue(key, out retFromDict);

            if (retFromDict != null)
                return retFromDict;

            retFromDict = new BitmapText(p_text, p_font, p_color, p_hasOuterGlow);


            // The cache is emptied in one step rather than trimmed. On a miss with 301 entries
            // everything is dropped and only the new text remains, so it never holds more than
            // 301.
            if( m_bitmapTextCache.Count > 300)
                m_bitmapTextCache.Clear();

            m_bitmapTextCache[key] = retFromDict;

            return retFromDict;
        }


        public Texture2D GetFileIcon( string p_filePath, GraphicsDevice p_device )
        {
            // Icons are shared per extension and lowercased, so ".PNG" and ".png" hit the same
            // entry. A null path makes GetExtension return null, and ToLower then throws.
            string ext = System.IO.Path.GetExtension(p_filePath).ToLower();
            string extOrEmpty;
            
            // A path with no extension is treated as a folder and cached under the placeholder key
            // "c:".
            if (String.IsNullOrEmpty(ext))
                extOrEmpty = "c:";
            else
                extOrEmpty = ext;

            Texture2D fromCache;
            if (m_fileIcons.TryGetValue(extOrEmpty, out fromCache))
                return fromCache;

            System.Drawing.Icon sysIco = null;
            if( String.IsNullOrEmpty(ext))
                sysIco = FileIconReader.GetFolderIcon(FileIconReader.EnumIconSize.Small, FileIconReader.EnumFolderType.Open);
            else
                sysIco = FileIconReader.GetFileIcon(p_filePath, FileIconReader.EnumIconSize.Small, false);

            // TryGetValue finds the stored null on the next call for the same key. That call
            // returns null from the cache without asking the system again.
            if (sysIco == null)
            {
                m_fileIcons[extOrEmpty] = null;
                return null;
            }

            Bitmap bmp = sysIco.ToBitmap();
            BitmapData bData = bmp.LockBits(new System.Drawing.Rectangle(new System.Drawing.Point(), bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Get bitmap buffer
            int iconSize = bData.Stride / 4 * bmp.Height;
            // Stride divided by four gives ints per row, so a 16 by 16 icon with a 64-byte stride
            // yields 256 values.
            int[] pixelData = new int[iconSize];
            Marshal.Copy(bData.Scan0, pixelData, 0, iconSize);

            // The bits are unlocked as soon as they are copied. The int array no longer depends on
            // the bitmap after that.
            bmp.UnlockBits(bData);

            // GDI+ keeps blue in the low byte, the texture red: the two are swapped
            for (int i = 0; i < iconSize; i++)
                pixelData[i] = (int)(((uint)pixelData[i] & 0xFF00FF00) | (((uint)pixelData[i] & 0xFF) << 16) | (((uint)pixelData[i] >> 16) & 0xFF));


            // Mip levels are off, so the single SetData call fills the whole texture.
            Texture2D result = new Texture2D( p_device, sysIco.Width, sysIco.Height, false, SurfaceFormat.Color);
            result.SetData<int>(pixelData);

            m_fileIcons[extOrEmpty] = result;

            return result;
        }
    }
}
