/*
 * Keeps one shared cursor that any thread may request, but it is applied only on the thread whose
 * name was given at creation. SetCursor records a change under the base class's writer lock and
 * tries to apply it at once. If the caller is another thread, the change stays pending until the
 * named thread calls RefreshCursor.
 */
using System.Windows.Forms;
using System.Threading; // Thread

namespace XnaUtils
{
    // This class handles the user cursor thread-safely. The cursor needs to
    // be set by the simulation thread but the cursor memeber change needs to 
    // use a lock so check Refresh Cursor
    // All the cursor handling resides here
    public class WWCursor : SharedResource
    {
        public static WWCursor g_wwCursor = null;

        Cursor m_wwCursor;
        bool m_refresh;
        string m_threadName;
        public WWCursor(string p_thread)
        {
            m_wwCursor = Cursors.Arrow;
            // Starts as pending so that the first RefreshCursor on the named thread applies the
            // arrow.
            m_refresh = true;
            m_threadName = p_thread;
        }

        static public void Initialize(string p_thread)
        {
            // Only the first call creates the instance, and later thread names are ignored.
            if (g_wwCursor == null)
            {
                g_wwCursor = new WWCursor(p_thread);
            }
        }

        public void SetCursor(Cursor p_cursor)
        {
            using (WriterLock)
            {
                if (m_wwCursor != p_cursor)
                {
                    m_wwCursor = p_cursor;
                    m_refresh = true;

                    // The call to Cursor.Current = X must be made in the thread that executes
                    // Application.Run(). This is the main thread of the game/app
                    RefreshCursor();
                }
            }
        }

        // This has to be called in thread context
        public void RefreshCursor()
        {
            // On any other thread, or when nothing changed, this does nothing and m_refresh keeps
            // its value. The lock keeps a change made meanwhile from being marked applied.
            using (WriterLock)
            {
                if (m_refresh && Thread.CurrentThread.Name == m_threadName)
                {
                    Cursor.Current = m_wwCursor;
                    m_refresh = false;
                }
            }
        }
    }
}
