/*
 * A spherical volume that tests rays against a sphere taken from its own matrix, ignores camera
 * moves and refuses force fields. The sphere's centre is the matrix's origin and its radius the
 * length of the matrix's X axis.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    /// <summary>
    /// A simple volume that is spherical of nature.
    /// </summary>
    public class SphereVolume : PhysicsVolume
    {
        private float m_Radius;

        public SphereVolume(IPhysicsEventReceiver p_EventReceiver, ITransformationLink p_nextLink,
                Microsoft.Xna.Framework.Matrix p_tr, float p_Radius) :
                base(p_EventReceiver, p_nextLink)
        {
            m_Radius = p_Radius;
            // m_tr is inherited from PhysicsVolume; IsIntersecting reads it under the reader lock.
            m_tr = p_tr;
        }


        public override void OnCameraMoved(ref Matrix p_CamWorld, ref Vector3 p_EyePos,
                ref Matrix p_CameraViewNoShiftInverse)
        {
            // no implementation
        }

        /// <summary>
        /// We don't want force fields from some center to be applied onto a large sphere.
        /// </summary>
        public override bool ForceFieldAllowed
        {
            get { return false; }
        }

        public override bool IsIntersecting(Vector3 p_rayStart, Vector3 p_rayDir, out Vector3 p_pos)
        {
            // As an out parameter p_pos must be set on every path, so it starts at zero and stays
            // zero on any miss.
            p_pos = new Vector3(0.0f);

            try
            {
                using (ReaderLock)
                {
                    Vector3 vCenter = Vector3.Transform(new Vector3(0, 0, 0), m_tr);
                    Vector3 vRad = new Vector3(1, 0, 0);
                    // TransformNormal ignores translation, so this length is the matrix's scale
                    // along X; with a non-uniform scale only the X scale sets the radius.
                    vRad = Vector3.TransformNormal(vRad, m_tr);

                    BoundingSphere sphere = new BoundingSphere(vCenter, vRad.Length());

                    Ray ray = new Ray(p_rayStart, p_rayDir);

                    // Ray.Intersects gives null when the ray misses the sphere.
                    float? intersectionDistanceNullable = ray.Intersects(sphere);

                    // A distance of exactly 0 is rejected, so only hits strictly ahead of the ray
                    // start report true.
                    if (intersectionDistanceNullable != null && intersectionDistanceNullable > 0)
                    {
			            float intersectionDistance = (float)intersectionDistanceNullable;
                        p_pos = p_rayStart + Vector3.Multiply(p_rayDir, intersectionDistance);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception inside the lock or the test counts as a miss, with p_pos still
                // zero.
                return false;
            }

            return false;
        }
    }

}
