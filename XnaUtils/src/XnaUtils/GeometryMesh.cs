/*
 * Indexed triangle-list meshes of VertexPositionNormalTextureTangentBinormal vertices in vertex and
 * index buffers: a flat page for file entities and a unit sphere for folders. Both keep the front
 * faces wound clockwise as seen from outside, the winding XNA draws by default.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    public class GeometryMesh
    {
        VertexBuffer m_vertexBuffer;
        IndexBuffer m_indexBuffer;
        int m_vertexCount;
        int m_faceCount;

        private GeometryMesh(GraphicsDevice p_device, VertexPositionNormalTextureTangentBinormal[] p_vertices, short[] p_indices)
        {
            m_vertexCount = p_vertices.Length;
            m_faceCount = p_indices.Length / 3;

            m_vertexBuffer = new VertexBuffer(p_device, VertexPositionNormalTextureTangentBinormal.VertexDeclaration, m_vertexCount, BufferUsage.WriteOnly);
            m_vertexBuffer.SetData(p_vertices);
            m_indexBuffer = new IndexBuffer(p_device, IndexElementSize.SixteenBits, p_indices.Length, BufferUsage.WriteOnly);
            m_indexBuffer.SetData(p_indices);
        }

        public VertexBuffer VertexBuffer
        {
            get { return m_vertexBuffer; }
        }

        public IndexBuffer IndexBuffer
        {
            get { return m_indexBuffer; }
        }

        public PrimitiveType PrimitiveType
        {
            get { return PrimitiveType.TriangleList; }
        }

        public int VertexCount
        {
            get { return m_vertexCount; }
        }

        public int FaceCount
        {
            get { return m_faceCount; }
        }

        /// <summary>
        /// A p_w by p_h rectangle centred at the origin in the XY plane, facing +Z, with the
        /// texture's top left at its top left corner; tangent +X, binormal normal x tangent.
        /// </summary>
        public static GeometryMesh CreatePage(GraphicsDevice p_device, float p_w, float p_h)
        {
            VertexPositionNormalTextureTangentBinormal[] vertices = new VertexPositionNormalTextureTangentBinormal[4];
            for (int i = 0; i < 4; i++)
            {
                float u = i % 2;
                float v = i / 2;
                vertices[i].Position = new Vector3((u - 0.5f) * p_w, (0.5f - v) * p_h, 0);
                vertices[i].Normal = Vector3.UnitZ;
                vertices[i].TextureCoordinate = new Vector2(u, v);
                vertices[i].Tangent = Vector3.UnitX;
                vertices[i].Binormal = Vector3.UnitY;
            }
            return new GeometryMesh(p_device, vertices, new short[] { 0, 1, 2, 2, 1, 3 });
        }

        /// <summary>
        /// A sphere of radius 1 around the origin, p_slices segments around Y and p_stacks from
        /// the north pole down. Each vertex carries its normal, the tangent along which the
        /// texture's u grows (eastwards) and the binormal normal x tangent (northwards).
        /// </summary>
        public static GeometryMesh CreateSphereWithBinormalData2(GraphicsDevice p_device, int p_slices, int p_stacks)
        {
            int columns = p_slices + 1;
            VertexPositionNormalTextureTangentBinormal[] vertices = new VertexPositionNormalTextureTangentBinormal[columns * (p_stacks + 1)];
            for (int stack = 0; stack <= p_stacks; stack++)
            {
                float theta = MathHelper.Pi * stack / p_stacks;
                float sinTheta = (float)Math.Sin(theta);
                float cosTheta = (float)Math.Cos(theta);
                for (int slice = 0; slice <= p_slices; slice++)
                {
                    float phi = MathHelper.TwoPi * slice / p_slices;
                    float sinPhi = (float)Math.Sin(phi);
                    float cosPhi = (float)Math.Cos(phi);

                    int i = stack * columns + slice;
                    Vector3 normal = new Vector3(sinTheta * cosPhi, cosTheta, -sinTheta * sinPhi);
                    vertices[i].Position = normal;
                    vertices[i].Normal = normal;
                    vertices[i].TextureCoordinate = new Vector2((float)slice / p_slices, (float)stack / p_stacks);
                    vertices[i].Tangent = new Vector3(-sinPhi, 0, -cosPhi);
                    vertices[i].Binormal = new Vector3(-cosTheta * cosPhi, sinTheta, cosTheta * sinPhi);
                }
            }

            short[] indices = new short[p_slices * p_stacks * 6];
            int n = 0;
            for (int stack = 0; stack < p_stacks; stack++)
            {
                for (int slice = 0; slice < p_slices; slice++)
                {
                    short topLeft = (short)(stack * columns + slice);
                    short topRight = (short)(topLeft + 1);
                    short bottomLeft = (short)(topLeft + columns);
                    short bottomRight = (short)(bottomLeft + 1);
                    indices[n++] = topLeft;
                    indices[n++] = topRight;
                    indices[n++] = bottomLeft;
                    indices[n++] = bottomLeft;
                    indices[n++] = topRight;
                    indices[n++] = bottomRight;
                }
            }
            return new GeometryMesh(p_device, vertices, indices);
        }
    }
}
