/*
 * Time in seconds for the frame loop and the animations, read from one Stopwatch started with the
 * process. GetElapsedTime gives the time since its own previous call (the render loop's frame
 * time); the "My" pair is a second clock of the same kind whose elapsed time is kept apart, so
 * other callers can measure without taking the frame time away from the loop.
 */
using System.Diagnostics;

namespace XnaUtils
{
    public static class FrameworkTimer
    {
        static Stopwatch m_stopwatch = Stopwatch.StartNew();
        static double m_lastElapsedTime = 0.0;
        static double m_myLastElapsedTime = 0.0;

        public static double GetAbsoluteTime()
        {
            return m_stopwatch.Elapsed.TotalSeconds;
        }

        public static double GetElapsedTime()
        {
            double now = GetAbsoluteTime();
            double elapsed = now - m_lastElapsedTime;
            m_lastElapsedTime = now;
            return elapsed;
        }

        public static double GetMyAbsoluteTime()
        {
            return m_stopwatch.Elapsed.TotalSeconds;
        }

        public static double GetMyElapsedTime()
        {
            double now = GetMyAbsoluteTime();
            double elapsed = now - m_myLastElapsedTime;
            m_myLastElapsedTime = now;
            return elapsed;
        }
    }
}
