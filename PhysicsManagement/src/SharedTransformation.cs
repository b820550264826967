/*
 * Thread-shared matrix kept together with its inverse: the setter computes both under the writer
 * lock, so neither getter, holding the reader lock, sees one updated without the other.
 */
using System.Threading;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	public class SharedTransformation: SharedResource, TransformationHolder
	{
		public SharedTransformation(Matrix p_transformation)
		{
			m_transformation = p_transformation;
			// The inverse is computed here and on each set, so reading InverseTr costs no
			// inversion.
			m_inverseTransformation = Matrix.Invert(m_transformation);
		}

		public Matrix Tr
		{
			set
			{
				m_wwLock.RwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					m_transformation = value;
					m_inverseTransformation = Matrix.Invert(m_transformation);
				}
				finally
				{
					System.Threading.Thread.MemoryBarrier();
					m_wwLock.RwLock.ReleaseWriterLock();
				}
			}
			get
			{
				m_wwLock.RwLock.AcquireReaderLock(Timeout.Infinite);
				try
				{
					return m_transformation;
				}
				finally
				{
					m_wwLock.RwLock.ReleaseReaderLock();
				}
			}
		}

		public Matrix InverseTr
		{
			get
			{
				m_wwLock.RwLock.AcquireReaderLock(Timeout.Infinite);
				try
				{
					return m_inverseTransformation;
				}
				finally
				{
					m_wwLock.RwLock.ReleaseReaderLock();
				}
			}
		}

		private Matrix m_transformation;
		private Matrix m_inverseTransformation;
	}
}
