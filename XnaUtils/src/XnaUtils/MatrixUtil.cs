/*
 * Matrix helpers under the names the cameras call.
 */
using Microsoft.Xna.Framework;

namespace XnaUtils
{
    public static class MatrixUtil
    {
        /// <summary>
        /// Rotation by roll about Z, then pitch about X, then yaw about Y.
        /// </summary>
        public static Matrix RotationYawPitchRoll(float p_yaw, float p_pitch, float p_roll)
        {
            return Matrix.CreateFromYawPitchRoll(p_yaw, p_pitch, p_roll);
        }
    }
}
