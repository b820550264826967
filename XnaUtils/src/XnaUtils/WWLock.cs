/*
 * Wraps a ReaderWriterLock so it can be taken in a using block. Reading ReaderLock or WriterLock
 * acquires the lock and returns a holder, and disposing that holder releases the same kind of
 * lock.
 */
using System;
using System.Threading; // Thread.ReaderWriterLock
using System.Diagnostics; // Debug

// This is an extension to Thread.ReaderWriterLock (C# framework 2.0)
// Implements reader/writer lock in a C# using clause
// Writer and reader locks are exclusive mutually.
// Unlimited numbers of readers can enter while no writer holds the lock
// This class has to be subclassed for each instance that has to lock access
// to a data structure.
namespace XnaUtils
{
    public class WWLock
    {
        private enum LockType
        {
            Reader = 0,
            Writer,
        }

        private class LockHolder : IDisposable
        {
            public readonly WWLock Parent;
            /// <summary>
            /// Records which kind was taken so that Dispose releases the matching kind.
            /// </summary>
            private LockType m_type;

            public LockHolder(WWLock p_parent, LockType p_type)
            {
                Parent = p_parent;
                m_type = p_type;

                switch (m_type)
                {
                    case LockType.Reader:
                        // You can only get a read lock when there is no write lock
                        Debug.Assert(!Parent.m_rwLock.IsWriterLockHeld);
                        // A timeout of -1 waits without limit, so this blocks until no writer
                        // holds the lock.
                        Parent.m_rwLock.AcquireReaderLock(-1);
                        break;
                    case LockType.Writer:
                        // You only get the write lock if there is no read lock
                        Debug.Assert(!Parent.m_rwLock.IsReaderLockHeld);
                        // Blocks until no other thread holds a reader or writer lock.
                        Parent.m_rwLock.AcquireWriterLock(-1);
                        break;
                }
            }

            public void Dispose()
            {
                switch (m_type)
                {
                    case LockType.Reader:
                        Parent.m_rwLock.ReleaseReaderLock();
                        break;
                    case LockType.Writer:
                        Thread.MemoryBarrier(); // Complete all memory transactions
                        // before releasing the lock
                        Parent.m_rwLock.ReleaseWriterLock();
                        break;
                }
            }
        }

        private ReaderWriterLock m_rwLock;

        public WWLock()
        {
            m_rwLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Gives callers the same lock object the holders use, so locks taken directly on it
        /// interact with theirs.
        /// </summary>
        public ReaderWriterLock RwLock
        {
            get
            {
                return m_rwLock;
            }
        }

        public IDisposable ReaderLock
        {
            get
            {
                // Each read of this property acquires the lock again, so every result must be
                // disposed exactly once, as a using block does.
                return new LockHolder(this, LockType.Reader);
            }
        }

        public IDisposable WriterLock
        {
            get
            {
                return new LockHolder(this, LockType.Writer);
            }
        }
    }
}
