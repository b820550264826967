/*
 * An image that dialogs draw with: the path of its file and, once a device exists and the image
 * has been drawn, its texture.
 */
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public class TextureNode
    {
        public string Filename;
        public Texture2D Texture;
    }
}
