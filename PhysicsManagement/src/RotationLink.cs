/*
 * Chain links that put a shared rotation, its inverse, or a shared uniform scale in front of the
 * matrix from the next link. Holders are read on every query, so changing them affects the next
 * getTr.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	public class RotationLink: TransformationLink
	{
		public RotationLink(ITransformationLink p_nextLink, TransformationHolder p_TrHolder) : base(p_nextLink)
		{
			m_rotation = p_TrHolder;
		}

		public override Matrix getTr(TransformationRequestType p_request)
		{
			// With XNA's row vectors the rotation applies to the object before the rest of the
			// chain.
			return m_rotation.Tr * m_nextLink.getTr(p_request);
		}

		private TransformationHolder m_rotation;
	}

	public class InverseRotationLink: TransformationLink
	{
		public InverseRotationLink(ITransformationLink p_nextLink, TransformationHolder p_TrHolder) : base(p_nextLink)
		{
			m_rotation = p_TrHolder;
		}

		public override Matrix getTr(TransformationRequestType p_request)
		{
			return m_rotation.InverseTr * m_nextLink.getTr(p_request);
		}

		private TransformationHolder m_rotation;
	}

	public class ScaleContainer
	{
		public float Scale
		{
			get {return m_scale;}
			set {m_scale = value;}
		}

		private float m_scale = 1;
	}

	public class ScaleLink: TransformationLink
	{
		public ScaleLink(ITransformationLink p_nextlink, ScaleContainer p_scalecont) : base(p_nextlink)
		{
			m_scalecont = p_scalecont;
		}

		public override Matrix getTr(TransformationRequestType p_request)
		{
			// A ScaleLink may end the chain; it then yields the scale alone.
			if(m_nextLink == null)
				return Matrix.CreateScale(m_scalecont.Scale);

			return Matrix.CreateScale(m_scalecont.Scale) * m_nextLink.getTr(p_request);
		}

		private ScaleContainer m_scalecont;
	}
}
