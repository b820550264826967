/*
 * Declares a vertex with position, normal, one texture coordinate, tangent and binormal, together
 * with the XNA vertex declaration that lets buffers of it be drawn.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace XnaUtils
{
    [Serializable]
    public struct VertexPositionNormalTextureTangentBinormal : IVertexType
    {
        /// <summary>
        /// Field order has to match the offsets in VertexElements, because the declaration
        /// describes the struct's raw memory.
        /// </summary>
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public Vector3 Tangent;
        public Vector3 Binormal;

        #region IVertexType Members

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        /// <summary>
        /// Each offset adds up the sizes of the earlier elements: a Vector3 takes 12 bytes and a
        /// Vector2 takes 8, giving 0, 12, 24, 32 and 44 and a 56-byte vertex.
        /// </summary>
        public static readonly VertexElement[] VertexElements = 
        {
            // Do NOT change the order!
            new VertexElement(0, VertexElementFormat.Vector3,VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),
			new VertexElement(44, VertexElementFormat.Vector3, VertexElementUsage.Binormal, 0),
        };

        #endregion

        /// <summary>
        /// Static fields are initialized in textual order, so VertexElements must stay declared
        /// above this line or the declaration is built from null.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(VertexElements);
    }
}
