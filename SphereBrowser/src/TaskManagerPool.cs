using System;
using System.Diagnostics;

namespace SphereBrowser
{
    class TaskManagerPool
    {
        public TaskManagerPool(int p_NumTaskManagers)
        {
            m_EntityTaskManagers = new EntityTaskManager[p_NumTaskManagers];
        }
        public void SetEntityTaskManager(int p_SpeedCategory, EntityTaskManager p_EntityTaskManager)
        {
            m_EntityTaskManagers[p_SpeedCategory] = p_EntityTaskManager;
        }
        /**************************************************************/
        // AddTask
        // Add a task to the task manager
        // This operation is thread-safe
        // Input
        //  p_EntityTask : the task to add
        /**************************************************************/
        public void AddTask(EntityTask p_EntityTask)
        {
            Debug.Assert((UInt32)(p_EntityTask.SpeedCategory) < (UInt32)m_EntityTaskManagers.Length && m_EntityTaskManagers[(UInt32)p_EntityTask.SpeedCategory] != null);
            m_EntityTaskManagers[(UInt32)p_EntityTask.SpeedCategory].AddTaskTS(p_EntityTask);
        }
        /**************************************************************/
        // AddTask
        // Add a task to the task manager with the possibility to abort
        // the current task
        // This operation is thread-safe
        // Input
        //  p_EntityTask : the task to add
        //  p_bFinishCurrent : abort the current task if true
        /**************************************************************/
        public void AddTask(EntityTask p_EntityTask, Boolean p_bFinishCurrent)
        {
            Debug.Assert((UInt32)(p_EntityTask.SpeedCategory) < (UInt32)m_EntityTaskManagers.Length && m_EntityTaskManagers[(UInt32)p_EntityTask.SpeedCategory] != null);
            m_EntityTaskManagers[(UInt32)p_EntityTask.SpeedCategory].AddTaskTS(p_EntityTask, p_bFinishCurrent);
        }
        public void FinishTask(String p_description, TaskSpeedCategory p_speedcat, bool p_bWait)
        {
            m_EntityTaskManagers[(UInt32)p_speedcat].FinishTaskTS(p_description, p_bWait);
        }
        /**************************************************************/
        // Query
        // return true if a task with a given name is waiting or running
        // This operation is thread-safe
        // Input
        //  p_taskName : task name
        // Return
        //  status (foundor not)
        /**************************************************************/
        public bool IsTaskInQueue(String p_taskName)
        {
            foreach (EntityTaskManager entityTaskManager in m_EntityTaskManagers)
            {
                if (entityTaskManager != null && entityTaskManager.IsTaskInQueue(p_taskName))
                    return true;
            }
            return false;
        }
        // Store one manager for each speed class
        private EntityTaskManager[] m_EntityTaskManagers;
    }
}
