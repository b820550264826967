/*
 * Draws the scene's 3D lines as flat strips on the z = 0 plane. Each line's end points are first
 * projected from the eye onto that plane (Line3D.Calculate2DPosOnXYPlane); a strip of unit length
 * along +X and unit half width is then scaled to the line's length and radius and placed by
 * Line3D.WorldMatrix. A radius of 0 or a Transparent colour given to Draw means that each line's
 * own radius or colour is used.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;

namespace XnaSM {
	internal class LineManager {
		private GraphicsDevice  m_device;
		private BasicEffect     m_effect;
		private VertexBuffer    m_vertexBuffer;
		private IndexBuffer     m_indexBuffer;

		/// <summary>
		/// The content manager is not needed: the strip is built here and drawn with a BasicEffect.
		/// </summary>
		internal void Init(GraphicsDevice p_device, ContentManager p_content) {
			m_device = p_device;
			m_effect = new BasicEffect(p_device);

			Vector3[] t_vertices = new Vector3[] {
				new Vector3(0f, -1f, 0f), new Vector3(0f, 1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f)
			};
			VertexDeclaration t_declaration = new VertexDeclaration(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0));
			m_vertexBuffer = new VertexBuffer(p_device, t_declaration, t_vertices.Length, BufferUsage.WriteOnly);
			m_vertexBuffer.SetData(t_vertices);

			short[] t_indices = new short[] { 0, 1, 2, 2, 1, 3 };
			m_indexBuffer = new IndexBuffer(p_device, IndexElementSize.SixteenBits, t_indices.Length, BufferUsage.WriteOnly);
			m_indexBuffer.SetData(t_indices);
		}

		/// <summary>
		/// The time and technique name are not used by the BasicEffect.
		/// </summary>
		internal void Draw(List<Line3D> p_lines, float p_radius, Color p_color, CameraData p_cameraData, float p_time, string p_technique) {
			if (p_lines.Count == 0) {
				return;
			}

			m_effect.View       = p_cameraData.ViewMx;
			m_effect.Projection = p_cameraData.ProjectionMx;
			m_device.SetVertexBuffer(m_vertexBuffer);
			m_device.Indices    = m_indexBuffer;

			foreach (Line3D t_line in p_lines) {
				// A line with an end point not in front of the eye's z has no place on the plane.
				if (!t_line.Calculate2DPosOnXYPlane(p_cameraData)) {
					continue;
				}
				float t_radius = (p_radius != 0f) ? p_radius : t_line.radius;
				Color t_color  = (p_color != Color.Transparent) ? p_color : t_line.color;

				m_effect.World        = Matrix.CreateScale(t_line.Rho, t_radius, 1f) * t_line.WorldMatrix();
				m_effect.DiffuseColor = t_color.ToVector3();
				m_effect.Alpha        = t_color.A / 255f;
				for (int t_pass = 0; t_pass < m_effect.CurrentTechnique.Passes.Count; t_pass++) {
					m_effect.CurrentTechnique.Passes[t_pass].Apply();
					m_device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4, 0, 2);
				}
			}
		}
	}
}
