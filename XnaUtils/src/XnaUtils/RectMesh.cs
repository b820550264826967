/*
 * Caches rectangle meshes keyed by width and height. FindMesh returns null on a miss, and
 * StoreMesh keeps only the first mesh stored for each size.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
    /// <summary>
    /// Key struct that relies on default value equality over both floats, so only exactly equal
    /// sizes match.
    /// </summary>
    struct RectParam
    {
        float m_w;
        float m_h;

        public RectParam(float p_w, float p_h)
        {
            m_w = p_w;
            m_h = p_h;
        }
    }

    public class RectMeshCache
    {
        Dictionary<RectParam, GeometryMesh> m_rects = new Dictionary<RectParam, GeometryMesh>();

        public GeometryMesh FindMesh(float p_w, float p_h)
        {
            RectParam param = new RectParam(p_w, p_h);

            if (m_rects.ContainsKey(param))
            {
                return m_rects[param];
            }

            return null;
        }

        public void StoreMesh(float p_w, float p_h, GeometryMesh p_mesh)
        {
            RectParam param = new RectParam(p_w, p_h);

            // A size that is already stored keeps its first mesh, and later meshes for it are
            // ignored.
            if (!m_rects.ContainsKey(param))
            {
                m_rects[param] = p_mesh;
            }
        }
    }
}
