/*
 * Abstract base for pickable volumes, each pairing a ray test with a cached transformation drawn
 * from an ITransformationLink chain and with the event receiver the manager reports when the
 * volume is picked. The cached matrix m_tr is pulled from the chain by getTr, set directly through
 * Tr, or multiplied by ShiftAndScale. IsRectIntersecting is a static ray-rectangle test that
 * RectVolume calls with corners already transformed.
 */
using System;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using XnaUtils;

namespace PhysicsManagement
{
	public abstract class PhysicsVolume: SharedResource, ITransformationLink
	{
		public PhysicsVolume(
		IPhysicsEventReceiver p_eventreceiver
		,ITransformationLink p_nextlink)
		{
			m_nextlink = p_nextlink;
			m_eventreceiver = p_eventreceiver;
		}
		
		public abstract bool IsIntersecting(Vector3 p_rayStart, Vector3 p_rayDir, out Vector3 p_pos);

		//Called by the PhysicsManager if the camera has been moved
		public virtual void OnCameraMoved(ref Matrix p_CamWorld, ref Vector3 p_EyePos, ref Matrix p_CameraViewNoShiftInverse)
		{
		}

		//The PhysicsEventReceiver corresponding with this volume
		public IPhysicsEventReceiver EventReceiver
		{
			get {return m_eventreceiver;}
		}

		//The transformation that will be applied to all the drawn objects
		public Matrix getTr(TransformationRequestType p_request)
		{
			// Without a chain, getTr returns the matrix as set through Tr, ShiftAndScale or a
			// subclass constructor.
			if(m_nextlink == null) return m_tr;
			// DontInvoke returns the cached matrix without re-running the chain, except on the
			// first call when nothing is cached yet; any other request refreshes the cache and
			// overwrites earlier ShiftAndScale changes.
			if(m_bFirstCall || p_request != TransformationRequestType.DontInvoke)
			{
				m_bFirstCall = false;
				m_tr = m_nextlink.getTr(p_request);
			}
			return m_tr;
		}

		//Calculating overall transofrmations, adding some other transformation defined by p_Tr to m_tr
		public virtual void ShiftAndScale(ref Matrix p_Tr)
		{
			// With row vectors p_Tr applies after the current matrix; with a chain present the
			// next non-DontInvoke getTr replaces this product.
			m_tr *= p_Tr;
		}

		public Matrix Tr
		{
			get {return m_tr;}
			set {m_tr = value;}
		}

		public HyperbolicParam HypParam
		{
			get {return m_HypParam;}
			set {m_HypParam = value;}
		}

		public virtual bool ForceFieldAllowed
		{
			get {return true;}
		}

		public static bool IsRectIntersecting(ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, ref Vector3 p4, ref Vector3 p_rayStart, ref Vector3 p_rayDir, out Vector3 p_pos)
		{
			//Normales and plane in local coordinates
			Vector3 p1p2 = p2 - p1;
			Vector3 p2p3 = p3 - p2;
			// Only rays running against this normal can hit; for RectVolume's untransformed
			// corners it is (0, -w*h, 0), so a ray going down (0, -1, 0) is rejected and one going
			// up is tested.
			Vector3 n1 = Vector3.Cross(p1p2, p2p3);
			p_pos = new Vector3(0);
			float pr = 0;
			try
			{
				pr = Vector3.Dot(n1, p_rayDir);
				if(pr > 0) return false;
			}
			catch
			{
				System.Diagnostics.Debug.Assert(true);
				return false;
			}

			Vector3 rp1 = p_rayStart;
			Vector3 l1 = p_rayDir;
	
			//Calculate intersection
            float A = p1.Y * (p2.Z - p3.Z) + p2.Y * (p3.Z - p1.Z) + p3.Y * (p1.Z - p2.Z);
            float B = p1.Z * (p2.X - p3.X) + p2.Z * (p3.X - p1.X) + p3.Z * (p1.X - p2.X);
            float C = p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y);
            float D = -p1.X * (p2.Y * p3.Z - p3.Y * p2.Z) - p2.X * (p3.Y * p1.Z - p1.Y * p3.Z) - p3.X * (p1.Y * p2.Z - p2.Y * p1.Z);

            // A, B, C and D describe the plane through p1, p2 and p3 as Ax + By + Cz + D = 0; a
            // near-zero denominator means the ray runs parallel to it.
            float denominator = A * l1.X + B * l1.Y + C * l1.Z;
            if (Math.Abs(denominator) < 0.000001)
            {
                return false;
            }
			float t = -(A * rp1.X + B * rp1.Y + C * rp1.Z + D) / denominator;
            if(t < 0) 
				return false;

            // p_pos keeps this plane point even when the rectangle test below fails.
            p_pos = rp1 + l1 * t;

            //Check, whether intersection point lies within the rectangle        
            Vector3 p3p4 = p4 - p3;
            Vector3 p1Ip = p_pos - p1;
            Vector3 p3Ip = p_pos - p3;
            
            p1p2.Normalize();
            p3p4.Normalize();
            p1Ip.Normalize();
            p3Ip.Normalize();
            
            // The point must lie on the inner side of all four edges of the rectangle, checked by
            // dot-product signs from p1 and from p3; the strict comparisons reject points exactly
            // on an edge.
            return (
            Vector3.Dot(p1p2, p1Ip) > 0
            && Vector3.Dot(p3p4, p3Ip) > 0 
            && Vector3.Dot(p1Ip, p2p3) > 0
            && Vector3.Dot(p3Ip, -p2p3) > 0);
		}

		protected ITransformationLink m_nextlink;

		private IPhysicsEventReceiver m_eventreceiver;

		protected Matrix m_tr = Matrix.Identity;
		private bool m_bFirstCall = true;

		private HyperbolicParam m_HypParam = new HyperbolicParam();
	}
}
