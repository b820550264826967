/*
 * Physics volume for a box: it keeps a size vector and hands its event receiver and next
 * transformation link to the PhysicsVolume base.
 */
using System;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	class BoxVolume: PhysicsVolume
	{
		public BoxVolume(IPhysicsEventReceiver p_EventReceiver, ITransformationLink p_nextlink, Vector3 p_size)
			: base(p_EventReceiver, p_nextlink)
		{
			m_size = p_size;
		}
		
		public override bool IsIntersecting(Vector3 p_rayStart, Vector3 p_rayDir, out Vector3 p_pos)
		{
			throw new Exception("BoxVolume.IsIntersecting: Unimplemented");
		}

		private Vector3 m_size;
	}
}
