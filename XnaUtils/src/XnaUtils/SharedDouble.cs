/*
 * SharedDouble holds one double and a fixed twenty-element array, shared through its
 * SharedResource base.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XnaUtils
{
    public class SharedDouble : SharedResource
    {
        public double value = 0.0;
        public double[] values = new double[20];
    }
}
