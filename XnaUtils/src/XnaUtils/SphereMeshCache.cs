/*
 * Caches sphere meshes keyed by radius and fineness, so a caller can try FindMesh first and
 * StoreMesh after building the mesh on a miss.
 */
using System.Collections.Generic;

namespace XnaUtils
{
    /// <summary>
    /// Used as a dictionary key through default struct equality, which compares both fields
    /// exactly: radius 1.0f and 1.0000001f are separate keys.
    /// </summary>
    struct SphereParam
    {
        float m_radius;
        int m_fineness;

        public SphereParam(float p_radius, int p_fineness)
        {
            m_radius = p_radius;
            m_fineness = p_fineness;
        }
    }

    public class SphereMeshCache
    {
        Dictionary<SphereParam, GeometryMesh> m_spheres = new Dictionary<SphereParam, GeometryMesh>();

        public GeometryMesh FindMesh(float p_radius, int p_fineness)
        {
            SphereParam param = new SphereParam(p_radius, p_fineness);

            GeometryMesh mesh;

            m_spheres.TryGetValue(param, out mesh);

            return mesh;
        }

        public void StoreMesh(float p_radius, int p_fineness, GeometryMesh p_mesh)
        {
            SphereParam param = new SphereParam(p_radius, p_fineness);

            // Replaces any mesh already stored for the same pair.
            m_spheres[param] = p_mesh;
        }
    }
}
