using System;
using System.Collections.Generic;
using System.Threading;
using XnaUtils;

namespace Main
{
    /// <summary>
    /// Knows the main (window) thread and the worker threads started by the program and its
    /// widgets, and stops them all when the program exits.
    /// </summary>
    public class ThreadManager
    {
        private Thread m_mainThread = null;
        private List<Thread> m_threads = new List<Thread>();
        private List<EmptyDelegate> m_stopFuncs = new List<EmptyDelegate>();

        public Thread MainThread
        {
            get { return m_mainThread; }
        }

        // Called on the main thread.
        public void Init()
        {
            m_mainThread = Thread.CurrentThread;
        }

        // p_stopFunc asks the thread to return; Exit waits for it.
        public void RegisterThread(Thread p_thread, EmptyDelegate p_stopFunc)
        {
            lock (m_threads)
            {
                m_threads.Add(p_thread);
                m_stopFuncs.Add(p_stopFunc);
            }
        }

        public void Exit()
        {
            Thread[] threads;
            EmptyDelegate[] stopFuncs;
            lock (m_threads)
            {
                threads = m_threads.ToArray();
                stopFuncs = m_stopFuncs.ToArray();
                m_threads.Clear();
                m_stopFuncs.Clear();
            }

            foreach (EmptyDelegate stopFunc in stopFuncs)
                stopFunc();
            foreach (Thread thread in threads)
                thread.Join();
        }
    }
}
