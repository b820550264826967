/*
 * Pickable rectangle of given width and height, lying in the local XZ plane centred on the origin
 * and placed in the world by its matrix.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	public class RectVolume: PhysicsVolume
	{
		/// <summary>
		/// The given matrix becomes m_tr, and the corners run p1 to p4 in order around the
		/// rectangle, as IsRectIntersecting's edge checks expect.
		/// </summary>
		public RectVolume(IPhysicsEventReceiver p_EventReceiver, ITransformationLink p_nextlink, Matrix p_tr, float p_width, float p_height)
			: base(p_EventReceiver, p_nextlink)
		{
			m_width = p_width;
			m_height = p_height;
			m_tr = p_tr;
			m_p1 = new Vector3(-p_width/2, 0, -p_height/2);
			m_p2 = new Vector3(p_width/2, 0, -p_height/2);
			m_p3 = new Vector3(p_width/2, 0, p_height/2);
			m_p4 = new Vector3(-p_width/2, 0, p_height/2);
		}

        public override bool IsIntersecting(Vector3 p_rayStart, Vector3 p_rayDir, out Vector3 p_pos)
        {
            //Transform the points, that form the rectangle
			Vector3 p1, p2, p3, p4;
			// Corners use Tr, the stored matrix, not getTr, so picking does not query the chain.
			using (ReaderLock)
			{
				p1 = Vector3.Transform(m_p1, Tr);
				p2 = Vector3.Transform(m_p2, Tr);
				p3 = Vector3.Transform(m_p3, Tr);
				p4 = Vector3.Transform(m_p4, Tr);
            }
			return PhysicsVolume.IsRectIntersecting(ref p1, ref p2, ref p3, ref p4, ref p_rayStart, ref p_rayDir, out p_pos);
		}

		public override void ShiftAndScale(ref Matrix p_Tr)
		{
			m_tr *= p_Tr;
		}

		private float m_width;
		private float m_height;
		private Vector3 m_p1;
		private Vector3 m_p2;
		private Vector3 m_p3;
		private Vector3 m_p4;
	}
}
