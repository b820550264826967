using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public class PickData
    {
        public int x; // mouse position x in pixel-space
        public int y; // y
        public Vector3 pickPos; // position in world-space of the clicked position
        public Vector3 pStart;
        public Vector3 pTarget; // position in world-space which will be the next (new) center of the 3d space
        public Vector3 vDir; // the direction between pStart and pTarget
    }

    public class FishEyeLink : TransformationLink
    {
        private PickData m_data;
        private Matrix m_storedTr;
        private float m_radius;
        bool m_zoomOnly;

        public FishEyeLink(ITransformationLink p_nextLink,
            float p_radius , bool p_bZoomOnly, PickData p_pickData) : base(p_nextLink)
        {
            m_data = p_pickData;
            m_radius = p_radius;
            m_zoomOnly = p_bZoomOnly;
        }

        public override Matrix getTr(TransformationRequestType p_request)
        {
            m_storedTr = m_nextLink.getTr(p_request);

            return CalcShift();
        }

        // extra-fast function
        private float ShiftFunction(float p_dist,float p_radius,float p_scale)
        {
            if (p_dist > 2 * p_radius) return 0;
            if (p_dist > p_radius) return (float)(Math.Sqrt(2.0f * p_radius - p_dist) * Math.Sqrt(p_radius)) * p_scale;

            return (float)(Math.Sqrt(p_dist) * Math.Sqrt(p_radius)) * p_scale;
        }

        private Matrix CalcShift()
        {
            // I have eliminated all optics theory here, since it was too slow and the outcome is a similar (and even nicer) effect.
            Vector3 vDir = m_data.vDir;
            vDir.Normalize();
            Vector3 origin = new Vector3(0, 0, 0);
            float maxAngle = 45;
            float maxAngleCos = (float)Math.Cos((maxAngle / 180.0) * Math.PI);

            Vector3 vZero = new Vector3(0, 0, 1);

            Vector3 objectCenter = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
           
            Vector3 otherTarget = Vector3.Transform(origin, m_storedTr);

            // Vector from object center to prior center
            Vector3 dirOb2Old = otherTarget - m_data.pStart;

            // Scalar product enables us to compute the projected length of the priorPos-objCenter vector into the new direction
            float proDist = Vector3.Dot(dirOb2Old, vDir);

            Vector3 proDir = vDir * (proDist);

            Vector3 perDir = dirOb2Old - proDir;

            float perLen = perDir.Length();

            if (perLen > 0) perDir.Normalize(); // an object on the pick line is not shifted
            dirOb2Old.Normalize();

            // Just a scalar. Indicates how strong the effect should be applied (f(perLen))
            Vector3 tranVec = 0.5f * ShiftFunction(perLen, m_radius / 4.0f, 1.0f) * perDir;

            // Dependent on perLen. forZoom == 1 ? No shift at all : greater zoomfactor as greater perLen
            float scale = ((m_radius - perLen) / m_radius) * 3;

            if (scale < 1) scale = 1;

            if (m_zoomOnly) return Matrix.CreateScale(scale) * m_storedTr;

            return Matrix.CreateScale(scale) * m_storedTr * Matrix.CreateTranslation(tranVec);
        }

    } // FishEyeLink
}
