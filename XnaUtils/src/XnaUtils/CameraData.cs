/*
 * Holds a camera snapshot: eye, target, view and projection matrices, vertical field of view,
 * aspect ratio and direction. It can write part of that snapshot as one tab-separated line to the
 * trace log.
 */
namespace XnaUtils
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    
    public class CameraData
    {
        private Vector3 m_eyeLocation;
        private Vector3 m_lookAtPoint;

        private Matrix m_viewMx;
        private Matrix m_projectionMx;

        private float m_fullFieldOfViewY;
        private float m_aspectRatio;
        
		private Vector3 m_cameraDir;

        public CameraData()		
        {
        }

        ~CameraData()		
        {			
        }

        public Vector3 EyeLocation
        {
            get 	{	return m_eyeLocation;	}
            set	{	m_eyeLocation = value;	}
        }

        public Vector3 LookAtPoint
        {
            get 	{	return m_lookAtPoint;	}
            set	{	m_lookAtPoint = value;	}
        }

        public Matrix ViewMx
        {
            get 	{	return m_viewMx;	}
            set	{	m_viewMx = value;	}
        }

        public Matrix ProjectionMx
        {
            get 	{	return m_projectionMx;	}
            set	{	m_projectionMx = value;	}
        }

        public float FullFieldOfViewY
        {
            get 	{	return m_fullFieldOfViewY;	}
            set	{	m_fullFieldOfViewY = value;	}
        }

        public float AspectRatio
        {
            get 	{	return m_aspectRatio;	}
            set	{	m_aspectRatio = value;	}
        }

		/// <summary>
		/// Returned exactly as last set: nothing here derives it from EyeLocation and LookAtPoint,
		/// and the setter does not normalize the value.
		/// </summary>
		public Vector3 CameraDirNormalized {
			get { return m_cameraDir; }
			set { m_cameraDir = value; }
		}

        /// <summary>
        /// Writes 39 tab-separated fields. The first is the timestamp from
        /// FrameworkTimer.GetAbsoluteTime, followed by eye X Y Z and look-at X Y Z. Then come the
        /// 16 view and 16 projection entries in row order M11, M12 … M44. Field of view, aspect
        /// ratio and direction are not written.
        /// </summary>
        public void LogContent()
        {
            // G12 formats each eye, look-at and view value in general notation with up to 12
            // significant digits. Projection entries skip this format and use the default float
            // conversion, so they can carry fewer digits.
            string numberFormat = "G12";

            // Everything is concatenated before one Trace.WriteLine call, so each record lands as
            // a single line. Numbers follow the current culture, which can change the decimal
            // separator between machines.
            System.Diagnostics.Trace.WriteLine((
                FrameworkTimer.GetAbsoluteTime() +  "\t" +
                m_eyeLocation.X.ToString(numberFormat) + "\t" +
                m_eyeLocation.Y.ToString(numberFormat) + "\t" +
                m_eyeLocation.Z.ToString(numberFormat) + "\t" +
                m_lookAtPoint.X.ToString(numberFormat) + "\t" + 
                m_lookAtPoint.Y.ToString(numberFormat) + "\t" + 
                m_lookAtPoint.Z.ToString(numberFormat) + "\t" +
	            m_viewMx.M11.ToString(numberFormat) + "\t" +
	            m_viewMx.M12.ToString(numberFormat) + "\t" +
	            m_viewMx.M13.ToString(numberFormat) + "\t" +
	            m_viewMx.M14.ToString(numberFormat) + "\t" +
	            m_viewMx.M21.ToString(numberFormat) + "\t" +
	            m_viewMx.M22.ToString(numberFormat) + "\t" +
	            m_viewMx.M23.ToString(numberFormat) + "\t" +
	            m_viewMx.M24.ToString(numberFormat) + "\t" +
	            m_viewMx.M31.ToString(numberFormat) + "\t" +
	            m_viewMx.M32.ToString(numberFormat) + "\t" +
	            m_viewMx.M33.ToString(numberFormat) + "\t" +
	            m_viewMx.M34.ToString(numberFormat) + "\t" +
	            m_viewMx.M41.ToString(numberFormat) + "\t" +
	            m_viewMx.M42.ToString(numberFormat) + "\t" +
	            m_viewMx.M43.ToString(numberFormat) + "\t" +
	            m_viewMx.M44.ToString(numberFormat) + "\t" +
	            m_projectionMx.M11 + "\t" +
	            m_projectionMx.M12 + "\t" +
	            m_projectionMx.M13 + "\t" +                
	            m_projectionMx.M14 + "\t" +
	            m_projectionMx.M21 + "\t" +
	            m_projectionMx.M22 + "\t" +
	            m_projectionMx.M23 + "\t" +                
	            m_projectionMx.M24 + "\t" +
	            m_projectionMx.M31 + "\t" +
	            m_projectionMx.M32 + "\t" +
	            m_projectionMx.M33 + "\t" +                
	            m_projectionMx.M34 + "\t" +
	            m_projectionMx.M41 + "\t" +
	            m_projectionMx.M42 + "\t" +
	            m_projectionMx.M43 + "\t" +                
	            m_projectionMx.M44));
        }
    }
}
