/*
 * Loads a texture for a graphics device from a file path or an open stream into the caller's ref
 * parameter. If any step throws, it substitutes a blank 1x1 Color texture. The cube-map overload
 * reads only through the DDS loader.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    internal static class TextureImporter
    {
        public static void LoadTextureFromFile(GraphicsDevice device, string fileName, int width, int height, ref Texture2D texture)
        {
            FileStream fs;
            try
            {
                using (fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Only positive width and height request a sized load. With 256 and 0, both
                    // sizes are ignored and the format check decides.
                    if (width > 0 && height > 0)
                        texture = Texture2D.FromStream(device, fs, width, height, false);
                    else
                        if (fileName.Contains("dds"))
                            AlphaSubmarines.DDSLib.DDSFromStream(fs, device, 0, false, out texture);
                        else
                            texture = Texture2D.FromStream(device, fs);
                    fs.Close();
                }
            }
            catch (Exception)
            {
                texture = new Texture2D(device, 1, 1, false, SurfaceFormat.Color);
            }
        }

        public static void LoadTextureFromFile(GraphicsDevice device, Stream stream, int width, int height, ref Texture2D texture)
        {
            try
            {
                if (width > 0 && height > 0)
                    texture = Texture2D.FromStream(device, stream, width, height, false);
                else
                    texture = Texture2D.FromStream(device, stream);
                // The caller's stream is closed only when loading succeeds. If loading throws, the
                // stream stays open.
                stream.Close();
                stream = null;
            }
            catch (Exception)
            {
                texture = new Texture2D(device, 1, 1, false, SurfaceFormat.Color);
            }
        }

        public static void LoadTextureFromFile(GraphicsDevice device, String fileName, ref TextureCube texture)
        {
            try
            {
                AlphaSubmarines.DDSLib.DDSFromFile(fileName, device, false, out texture);
            }
            catch (Exception)
            {
                texture = new TextureCube(device, 1, false, SurfaceFormat.Color);
            }
        }
    }
}
