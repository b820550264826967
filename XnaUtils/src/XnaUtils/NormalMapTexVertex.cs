/*
 * Vertex layout with position, normal, texture coordinate, tangent and binormal.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public struct NormalMapTexVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 Texture;
        public Vector3 Tangent;
        public Vector3 Binormal;

        /// <summary>
        /// Four Vector3 fields at 12 bytes each make 48, and one Vector2 adds 8, for 56 in total.
        /// </summary>
        public const int SizeInBytes = 56;
    }
}
