using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    /// <summary>
    /// All information about the camera.
    /// </summary>
    public class CameraForceFieldData
    {
        public Matrix m_CamWorld; // world-space -> camera-space
        public Matrix m_CameraViewNoShiftInverse; // the inverse of the camera: (camera-space with position only at origin) -> world-space
        public Vector3 m_EyePos; // the camera position in the world-space frame.
        public Vector3 m_TargetPos; // the point the camera aimes to.
    } // CameraForceFieldData

    /// <summary>
    /// This field manipulates the transformation of this volume's objects
    /// depending on their position relative to the camera. In effect, objects
    /// may rotate to look at the camera, and they will grow/shrink according to their direction towards the camera.
    /// Objects with identical transformation matrix will be scaled and transformed to look at the camera as an identically, indivisible "bag" object.
    /// </summary>
    public class CameraForceFieldLink : TransformationLink
    {
        private Matrix m_storedTr; // current matrix of the object in world space.
        private CameraForceFieldData m_camData; // all information about the camera
        private PhysicsVolume m_parentVolume; // is it in a bag?
        private int m_iNumAll; // The total number of objects in a bag is required when calculating the "bag size".
        private bool m_bFacing;

        /// <summary>
        /// Creates a force field link.
        /// </summary>
        /// <param name="p_nextLink">The next link in the transformation chain (ie. the link to this one
        /// is "closer to the object").</param>
        /// <param name="p_camData">Camera data holder.</param>
        /// <param name="p_parentVolume">If the object in question is a bag, provide reference to the bag.
        /// This is important for the size factors.</param>
        /// <param name="p_iNumAll">When the child of this link is a bag, provide the total number of objects
        /// in the bag here.</param>
        /// <param name="p_bFacing">Whether the object is rotated to face the camera.</param>
        public CameraForceFieldLink(ITransformationLink p_nextLink, CameraForceFieldData p_camData,
            PhysicsVolume p_parentVolume, int p_iNumAll, bool p_bFacing) :
                base(p_nextLink)
        {
            m_camData = p_camData;
            m_parentVolume = p_parentVolume;
            m_iNumAll = p_iNumAll;
            m_bFacing = p_bFacing;
        }

        /// <summary>
        /// required by the interface. Call the layout to manipulate the transformation,
        /// combine its result with the previous, and return.
        /// Bouncebacks will occur.
        /// </summary>
        /// <param name="p_request">Notification of a request from an outer link.</param>
        /// <returns>Transformation matrix to use in outer links.</returns>
        public override Matrix getTr(TransformationRequestType p_request)
        {
            m_storedTr = m_nextLink.getTr(p_request);


            return CalcCameraFacingTransformation();

        }

        //=========
        private Matrix CalcCameraFacingTransformation()
        {

            // Extract the translation part of the storedTr.
            Vector3 objectLocalPos = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
            
            float objRadius = (float)Math.Pow(m_storedTr.Determinant(),1.0/3.0);

            Vector3 parentPos = Vector3.Transform(new Vector3(0, 0, 0), m_parentVolume.getTr(TransformationRequestType.DontInvoke));
            Vector3 dirToCam = parentPos - m_camData.m_EyePos;
            Vector3 dirToParent = parentPos - objectLocalPos;
            dirToCam.Normalize();
            dirToParent.Normalize();

            // scalar dot product of normalized vectors: 1 = objectDir and camDir identical. 0 = for 90 degrees, -1 = for 180
            float costheta = Vector3.Dot(dirToParent, dirToCam);

            float realScale = (costheta + 0.5f) * 1.5f;
            if (realScale < 0.001f) realScale = 0.001f;
            realScale = objRadius * realScale * realScale;
            // calcvolumelike accumulation. i dont know why but it looked better back then
            float s1 = 4 * objRadius * objRadius * 3.1415927f;
            float s2 = 0.75f * objRadius * objRadius * m_iNumAll;
            realScale *= (float)(Math.Sqrt(s1 / s2)) * 1.2f * (TransformationLink.PreviewPlacementSize - 6) / 50;

            if (m_bFacing)
            {
                return Matrix.CreateScale(realScale*0.8f) *
                Matrix.CreateRotationY((float)Math.PI) *
                Matrix.CreateRotationX(-(float)(Math.PI / 2.0f)) *
                m_camData.m_CameraViewNoShiftInverse *
                Matrix.CreateTranslation(m_storedTr.M41, m_storedTr.M42, m_storedTr.M43);
            }
            else
            {
                 return Matrix.CreateScale(realScale*0.45f) *
                
                Matrix.CreateTranslation(m_storedTr.M41, m_storedTr.M42, m_storedTr.M43);
            }

      }

    } // CameraForceFieldLink
}
