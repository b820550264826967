#region File Description
//-----------------------------------------------------------------------------
// EntityTaskManager.cs
// 
// Managing entity specific tasks
//-----------------------------------------------------------------------------
#endregion

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser
{
    /// <summary>
    /// this class is responsible for running entitytasks in a manner which does not
    /// affect the performance of the 3d navigation. The priority regards the
    /// distance of the entity from the center of the sphere
    /// </summary>
    class EntityTaskManager : SharedResource
    {
        /// <summary>
        /// Another manager whose hold window pauses this one: the worker loop sleeps in 100 ms
        /// steps while that manager's IsOnHold is true.
        /// </summary>
        EntityTaskManager m_PriorityTaskMan;
        bool m_bBackGround;

        /// <summary>
        /// Pending tasks keyed by entity plus description, so at most one task per entity and
        /// description waits at a time.
        /// </summary>
        Dictionary<TaskID, EntityTask> m_tasklist = new Dictionary<TaskID,EntityTask>();
        Thread m_thread = null;
        EntityTask m_currentTask = null;
        bool m_isThreadRunning = true;
        /// <summary>
        /// End of the hold window in DateTime ticks of 100 ns; a task with Hold 1000000 keeps the
        /// manager on hold for 0.1 s after it starts.
        /// </summary>
        long m_holdTill = 0;
        EntityTaskExecuter m_taskExecuter = null;
        EntityFactory m_EntityFactory;
        int m_AnimSleep;
        /// <summary>
        /// Delay at the start of each worker iteration; it is overwritten after every task with the
        /// quality setting for that task's speed category.
        /// </summary>
        int m_Sleep;

        public EntityTaskManager(EntityFactory p_EntityFactory, int p_AnimSleep, int p_Sleep,
                                 EntityTaskManager p_PriorityTaskMan, bool p_bBackGround)
        {
            m_EntityFactory = p_EntityFactory;
            m_AnimSleep = p_AnimSleep;
            m_Sleep = p_Sleep;
            m_PriorityTaskMan = p_PriorityTaskMan;
            m_bBackGround = p_bBackGround;
        }

        public void AddTaskTS(EntityTask p_entityTask)
        {
            AddTaskTS(p_entityTask, false);
        }
        /// entityes are transient, we cannot maintain references on them, so we will use their
        /// entity-description ID to refer to them
        public void AddTaskTS(EntityTask p_entityTask, bool p_finishCurrent)
        {
            TaskID taskid = new TaskID(p_entityTask.Entity, p_entityTask.Description);
            bool iscurrent, inthelist;
            using (WriterLock)
            {
                iscurrent = (m_currentTask != null) &&
                            (m_currentTask.Entity == p_entityTask.Entity && 
                            m_currentTask.Description == p_entityTask.Description);
                inthelist = m_tasklist.ContainsKey(taskid);

                if (!iscurrent && !inthelist)
                {
                    m_tasklist[taskid] = p_entityTask;
                }
                else if (p_finishCurrent)
                {
                    if (iscurrent)
                        m_currentTask.Finish = true;
                    m_tasklist[taskid] = p_entityTask;
                }
            }
        }

        /// <summary>
        /// Flags the running task to finish only if its description matches. When p_bWaitForFinish
        /// is set, it polls every 1 ms until the manager has moved off that task object, so a new
        /// task already running also ends the wait. With no match it returns at once.
        /// </summary>
        public void FinishTaskTS(string p_description, bool p_bWaitForFinish)
        {
            bool bStarted = false;
            EntityTask end = null;
            using( WriterLock )
            {
                end = m_currentTask;
                if (m_currentTask != null && m_currentTask.Description == p_description)
                {
                    m_currentTask.Finish = true;
                    bStarted = true;
                }
            }
            while (bStarted && p_bWaitForFinish)
            {
                if ( bStarted &&
                     (m_currentTask == null || (m_currentTask != end)) )
                {
                    return;
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// True while the current time is before m_holdTill, the window set when a task with a Hold
        /// value started.
        /// </summary>
        public bool IsOnHold
        {
            get
            {
                bool bOnHold;
                long d;
                using( ReaderLock )
                {
                    d = m_holdTill - DateTime.Now.Ticks;
                    bOnHold = DateTime.Now.Ticks < m_holdTill;
                }
                return bOnHold;
            }
        }

        /// <summary>
        /// Call once; the thread is registered with the thread manager so it can call StopThread at
        /// shutdown.
        /// </summary>
        public void StartThread()
        {
            m_thread = new Thread(new ThreadStart(this.ThreadFunction));
            m_thread.Name = "SphereBrowser.EntityTaskManager";
            if( m_bBackGround ) m_thread.IsBackground = m_bBackGround;
            m_thread.Start();
            Main.Controller.g_threadManager.RegisterThread(m_thread, StopThread);
        }

        /// <summary>
        /// Only clears the loop flag. The worker exits at its next loop check, after any sleep,
        /// wait or task execution in progress.
        /// </summary>
        public void StopThread()
        {
            m_isThreadRunning = false;
            Trace.Flush();    
        }

        public bool IsBackground
        {
            get { return m_bBackGround; }
        }

        
        /// <summary>
        /// Each pass sleeps, waits out the priority manager's hold and any active animation, and
        /// reads the camera eye. It then takes the lowest-priority pending task, runs it and clears
        /// m_currentTask. Exceptions thrown by a task are logged and shown, and the loop goes on.
        /// Any other exception ends the thread.
        /// </summary>
        private void ThreadFunction()
        {
            try
            {
                while (m_isThreadRunning)
                {
                    float prior = 0;
                    KeyValuePair<TaskID, EntityTask> mintask = new KeyValuePair<TaskID, EntityTask>();
                    bool bFoundOne = false;
                    Camera camera = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
                    Vector3 campos;
                    Thread.Sleep(m_Sleep);

                    if( m_PriorityTaskMan != null )
                    {
                        while (m_PriorityTaskMan.IsOnHold)
                        {
                            Thread.Sleep(100);
                        }
                    }

                    while(Animations.IsActive())
                    {
                        Thread.Sleep(200);
                    }

                    // Only the eye position is read under the camera's lock; the copy is then used
                    // for every Priority call in this pass.
                    using (camera.ReaderLock)
                    {
                        campos = camera.EyeLocation;
                    }
                    using (ReaderLock)
                    {
                        // find the min priority task
                        prior = FindMinTask(ref campos, ref prior, ref mintask, ref bFoundOne);
                    }

                    // Nothing is run when the list is empty; the loop just sleeps and checks
                    // again.
                    if (bFoundOne)
                    {
                        using (WriterLock)
                        {
                            // The task becomes current and leaves the list in one write lock, so
                            // AddTaskTS treats it as running rather than queued.
                            m_currentTask = mintask.Value;
                            m_Sleep = m_currentTask.Entity.EntityManager.DisplayQualitySettings.Current.TaskSleep(m_currentTask.SpeedCategory);
                            m_tasklist.Remove(mintask.Key);

                            // if there is more priority - hold, adjust the time to hold
                            long tilltime = DateTime.Now.Ticks + mintask.Value.Hold;
                            // The hold is only ever extended. A short hold never cuts an earlier,
                            // longer one.
                            if (tilltime > m_holdTill)
                                m_holdTill = tilltime;

                            System.Diagnostics.Debug.Assert(!m_tasklist.ContainsKey(mintask.Key));
                        }
                        // execute the task
                        try
                        {
                            if (mintask.Value.RunSeparately)
                            {
                                ExecuteSeparately(mintask.Value);
                            }
                            else
                            {
                                mintask.Value.Execute();
                                // TaskFinished is raised here only for inline tasks; a task run
                                // separately is just handed to the executer.
                                if (mintask.Value.TaskFinished != null)
                                    mintask.Value.TaskFinished(mintask.Value);
                            }
                        }
                        catch (Exception fex)
                        {
                            Trace.WriteLine("EntityTask.Execute raised an exception: " + mintask.Value.Description);
                            Trace.WriteLine(fex.StackTrace);
                            Trace.Flush();
                            Main.MessageBoxDialog.Show(mintask.Value.Description, "Task execute crashed!", Main.MessageBoxDialog.IconType.Exclamation);
                        }
                        using (WriterLock)
                        {
                            // Cleared even after a failed task, so FinishTaskTS waiters and
                            // IsTaskInQueue see that the manager has moved on.
                            m_currentTask = null;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                Trace.WriteLine("EntityTaskManager raised an exception");
                if (m_currentTask != null)
                    Trace.WriteLine(m_currentTask.Description + " " + m_currentTask.SpeedCategory);
                Trace.WriteLine(ex1.StackTrace);
                Trace.Flush();
            }
        }

        /// <summary>
        /// Picks the entry with the smallest Priority value for the given camera position. Ties
        /// keep the first one enumerated. bFoundOne stays false on an empty list.
        /// </summary>
        private float FindMinTask(ref Vector3 campos, ref float MinPrior, ref KeyValuePair<TaskID, EntityTask> minTask, ref bool bFoundOne)
        {
            float prior = 0;
            Dictionary<TaskID, EntityTask>.Enumerator e = m_tasklist.GetEnumerator();
            while (e.MoveNext())
            {
                KeyValuePair<TaskID, EntityTask> taskpair = e.Current;
                prior = taskpair.Value.Priority(ref campos);
                if (!bFoundOne)
                {
                    MinPrior = prior;
                    minTask = taskpair;
                    bFoundOne = true;
                }
                else
                {
                    if (prior < MinPrior)
                    {
                        MinPrior = prior;
                        minTask = taskpair;
                    }
                }
            }
            return prior;
        }

        /// <summary>
        /// The executer is created on first use. This waits up to 100 × 100 ms = 10 s for it to go
        /// idle. If it is still busy with a different task, it is logged as stuck, told to stop and
        /// replaced by a new executer that receives this task. If it is busy with a task of the
        /// same entity and description, this task is not handed over.
        /// </summary>
        public void ExecuteSeparately(EntityTask p_SeparateTask)
        {
            if (m_taskExecuter == null)
                m_taskExecuter = new EntityTaskExecuter();
            for (int i = 0; i < 100 && m_taskExecuter.CurrentTask != null; i++ )
                Thread.Sleep( 100 );
            EntityTask current = m_taskExecuter.CurrentTask;
            if (current != null)
            {
                if (current.Entity != p_SeparateTask.Entity || current.Description != p_SeparateTask.Description)
                {
                    Trace.WriteLine( "Stuck: " + current.Entity.URL );
                    m_taskExecuter.NotifyToStop();
                    m_taskExecuter = new EntityTaskExecuter();
                    m_taskExecuter.CurrentTask = p_SeparateTask;
                }
            }
            else
            {
                m_taskExecuter.CurrentTask = p_SeparateTask;
            }
        }

        /// <summary>
        /// An empty name matches any task, so it reports whether anything is running or queued at
        /// all. Null entries in the list are skipped.
        /// </summary>
        public bool IsTaskInQueue(string p_taskName)
        {
            using (ReaderLock)
            {
                if (m_currentTask != null && (m_currentTask.Description == p_taskName || p_taskName.Length < 1)) return true;

                Dictionary<TaskID, EntityTask>.Enumerator e = m_tasklist.GetEnumerator();
                while (e.MoveNext())
                {
                    KeyValuePair<TaskID, EntityTask> taskpair = e.Current;
                    if (taskpair.Value != null && (taskpair.Value.Description == p_taskName || p_taskName.Length < 1)) 
                        return true;
                }
            }
            return false;
        }
    }
}
