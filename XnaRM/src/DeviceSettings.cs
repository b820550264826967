/*
 * The settings the main device is created and reset with: the adapter it runs on and the
 * presentation parameters, which RenderingManagerXna changes in place before each Reset.
 */
using Microsoft.Xna.Framework.Graphics;

namespace XnaRM
{
    class DeviceSettings
    {
        public int AdapterOrdinal;
        public PresentationParameters presentParams;
    }
}
