/*
 * Base class for transformation chain links: each holds the next link, and subclasses implement
 * getTr to combine or reshape that link's matrix. The static placement settings are shared by all
 * links.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	class PhysicsAnimator
	{
		public PhysicsAnimator(){}
	}

	public abstract class TransformationLink: ITransformationLink
	{
		public TransformationLink(ITransformationLink p_nextLink)
		{
			m_nextLink = p_nextLink;
		}

		public abstract Matrix getTr(TransformationRequestType p_request);

		//True only for the first query
		protected bool IsFirstCall
		{
			// Reading clears the flag, so only the first read per link returns true.
			get
			{
				if(!m_firstCall) return false;
				m_firstCall = false;
				return true;
			}
		}

		/// <summary>
		/// Defaults to 50; HyperbolicShiftedLink divides it by 50 to scale its shift, so 100
		/// doubles the shift.
		/// </summary>
		public static int PreviewPlacementOffset
		{
			set {s_PreviewPlacementOffset = value;}

			get
			{
				return s_PreviewPlacementOffset;
			}
		}

		public static int PreviewPlacementSize
		{
			set {s_PreviewPlacementSize = value;}

			get
			{
				return s_PreviewPlacementSize;
			}
		}

		public static int OrbitDirOffset
		{
			set {s_OrbitDirOffset = value;}

			get
			{
				return s_OrbitDirOffset;
			}
		}

		public static int OrbitFileOffset
		{
			set {s_OrbitFileOffset = value;}

			get
			{
				return s_OrbitFileOffset;
			}
		}

		protected ITransformationLink m_nextLink;
		private bool m_firstCall = true;

		private static int s_PreviewPlacementOffset = 50;
		private static int s_PreviewPlacementSize = 50;
		private static int s_OrbitDirOffset = 50;
		private static int s_OrbitFileOffset = 50;
	}
}
