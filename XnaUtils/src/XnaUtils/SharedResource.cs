/*
 * Base class that guards derived resources with the reader/writer lock held in the shared m_wwLock
 * field. Callers either use the IDisposable ReaderLock and WriterLock handles or pair each Acquire
 * method with its matching Release.
 */
using System;
using System.Threading;
using System.Security.Permissions;

namespace XnaUtils
{
    public abstract class SharedResource
    {
        #region Attributes

        public WWLock m_wwLock = new WWLock();

        #endregion //Attributes

        public IDisposable ReaderLock
        {
            get
            {
                return m_wwLock.ReaderLock;
            }
        }

        public IDisposable WriterLock
        {
            get
            {
                return m_wwLock.WriterLock;
            }
        }

        #region Methods

        public void AcquireReaderLock()
        {
            // Passes -1 as the timeout.
            m_wwLock.RwLock.AcquireReaderLock(-1);
        }

        public void AcquireWriterLock()
        {
            m_wwLock.RwLock.AcquireWriterLock(-1);
        }

        public void ReleaseReaderLock()
        {
            m_wwLock.RwLock.ReleaseReaderLock();
        }

        public void ReleaseWriterLock()
        {
            // The full fence keeps writes made under the writer lock from being reordered past its
            // release.
            Thread.MemoryBarrier();
            m_wwLock.RwLock.ReleaseWriterLock();
        }


        public bool IsWriterLockHeld()
        {
            return m_wwLock.RwLock.IsWriterLockHeld;
        }

        public bool IsReaderLockHeld()
        {
            return m_wwLock.RwLock.IsReaderLockHeld;
        }

        #endregion //Methods
    }
}
