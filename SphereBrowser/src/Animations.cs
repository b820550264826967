/*
 * Drives a queue of rotation steps that moves the view from the active folder to a chosen entity,
 * one step at a time. A start call clears the queue, builds the steps in playing order and calls
 * AnimateToEntities, which pops the front step and hands it to DirectRotateAnimationMethod. That
 * method takes the animation writer lock and starts a RotateAnimation whose end callback,
 * RotateAnimationEnded, releases the lock and calls AnimateToEntities again, so steps run strictly
 * one after another. When the queue runs dry it schedules a transform refresh and updates the
 * cursor, clipboard and tag list. Initialize must run before any start call, and DoRotateAnimation
 * advances frames while IsActive is true.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using SphereBrowser;
using Main;

namespace SphereBrowser
{
    class Animations
    {
        private static SphereBrowser m_sphereBrowser;
        /// <summary>
        /// Pending steps, front first; AnimateToEntities removes index 0 each time, so list order
        /// is playing order.
        /// </summary>
        private static List<AnimationToWait> m_animations = new List<AnimationToWait>();

        private static RotateAnimation.RotateAnimEndedDelegate m_rotateAnimEndedDelegate = null;
        private static RotateAnimation m_rotateAnimation = null;
        
        /// <summary>
        /// Entity of the step last started; after a downward step with power change ends it becomes
        /// the active folder, and when the queue empties it anchors the final transform refresh.
        /// </summary>
        private static Entity m_lastEntity = null;
        private static ClipboardEntity m_clipboardEntity = null;
        /// <summary>
        /// Copy of the step last started, kept so it can be replayed if its entity was not yet
        /// visible; it starts with a null entity so the first call skips the wait branch.
        /// </summary>
        private static AnimationToWait m_lastAnimation = new AnimationToWait(null, RotAnimType.None, 0, false,true,AnimWhichPart.Simple);

        public static void Initialize(SphereBrowser p_sphereBrowser)
        {
            m_sphereBrowser = p_sphereBrowser;

            // The null checks make repeat calls keep the existing delegate and animation while
            // still replacing the browser reference.
            if (m_rotateAnimEndedDelegate == null)
                m_rotateAnimEndedDelegate = new RotateAnimation.RotateAnimEndedDelegate(RotateAnimationEnded);

            if (m_rotateAnimation == null)
                m_rotateAnimation = new RotateAnimation();
        }

        public static void ClearAnimList()
        {
            m_animations.Clear();
        }

        private static void AddReverseAnimList(List<AnimationToWait> p_animations)
        {
            for (int i = p_animations.Count - 1; i >= 0; i--)
            {
                m_animations.Add(p_animations[i]);
            }
        }

        /// <summary>
        /// p_activeEntity must be non-null, since building the steps calls IsChildOf on it. A null
        /// p_entity still notifies the browser and clears the queue, but starts nothing.
        /// </summary>
        public static void StartAnimationMethod(Entity p_entity, DirEntity p_activeEntity, ClipboardEntity p_clipboardEntity, bool p_bChangePower)
        {
            m_sphereBrowser.OnBeforeFirstAnimationFrame();
            m_clipboardEntity = p_clipboardEntity;
            ClearAnimList();
            if (p_entity == null)
                return;
            DirectRotateAnimationMethodList(p_entity, p_activeEntity, p_bChangePower);
        }

        public static void StartAnimationMethod(Int32 p_x, Int32 p_y, DirEntity p_activeEntity, ClipboardEntity p_clipboardEntity)
        {
            // Picks the entity under the screen point and always lets the steps change the active
            // folder.
            StartAnimationMethod(m_sphereBrowser.GetPickedEntity(p_x, p_y), p_activeEntity, p_clipboardEntity, true);
            m_clipboardEntity = p_clipboardEntity;
        }

       

        public static void AnimateToEntities()
        {
           
           

            // Runs at the start of every call, so the effect of the step that just ended is
            // applied before the next one begins.
            if (m_lastEntity != null && m_lastAnimation.m_bDownWard && m_lastAnimation.m_bChangePower)
                m_sphereBrowser.ChangeActiveFolder(m_lastEntity.PhysicsVolume);
            if (m_lastAnimation.m_animEntity != null && !m_lastAnimation.m_animEntity.IsVisible())
            {
               // Polls every 200 ms with the wait cursor shown; after the tenth sleep counter is
               // 10, so the wait is bounded at about two seconds before the whole chain is
               // dropped.
               int counter = 0;
                Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.WaitCursor);
                while (!m_lastAnimation.m_animEntity.IsVisible())
                {
                    System.Threading.Thread.Sleep(200);
                    counter++;
                    if (counter > 9)
                    {
                        
                     m_animations.Clear();
                     m_lastEntity = null;
                     m_lastAnimation.m_animEntity = null;
                     Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);
                     return;
                    }
                }
                    Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);

                m_lastEntity = m_lastAnimation.m_animEntity;
                // Clearing the entity makes the next call skip this branch, so a step is replayed
                // at most once.
                m_lastAnimation.m_animEntity = null;
                if (m_lastAnimation.m_rotAnimType == RotAnimType.RotAnim)
                    DirectRotateAnimationMethod(m_lastEntity, m_lastAnimation.m_time, m_lastAnimation.m_bDownWard,m_lastAnimation.m_bChangePower);
             }
            else if (m_animations.Count < 1)
            {
                if (m_lastEntity != null)
                {
                    // Refreshes from the parent so siblings of the last entity are included; a
                    // root entity refreshes itself.
                    Entity cnt = m_lastEntity.Parent != null ? m_lastEntity.Parent : m_lastEntity;
                    RecursiveTransformationUpdateTask btc =  new RecursiveTransformationUpdateTask(cnt,true);
                 
                    m_lastEntity.EntityManager.TaskManagerPool.AddTask(btc, true);
                    
                   
                }
                if (XnaUtils.WWCursor.g_wwCursor!=null)
                    XnaUtils.WWCursor.g_wwCursor.RefreshCursor();
                if (m_clipboardEntity != null)
                    m_clipboardEntity.Reposition();
                m_sphereBrowser.CreateTagListBox();
                m_lastEntity = null;
            }
            else
            {
                // Always takes the front step; its fields are copied into a new AnimationToWait
                // before RemoveAt.
                int y = 0;
                m_lastEntity = m_animations[y].m_animEntity;
                RotAnimType rotAnimType = m_animations[y].m_rotAnimType;
                bool bDownWard = m_animations[y].m_bDownWard;
                bool bChangePower = m_animations[y].m_bChangePower;
                int time = m_animations[y].m_time;
                AnimWhichPart animWhichPart = m_animations[y].m_animWhichPart;
                m_animations.RemoveAt(y);

                m_lastAnimation = new AnimationToWait(m_lastEntity, rotAnimType, time,bDownWard,bChangePower,animWhichPart);

                // Steps of any other type are consumed without animation and this method makes no
                // further call, so the chain only resumes if AnimateToEntities is called again.
                if (rotAnimType == RotAnimType.RotAnim)
                    DirectRotateAnimationMethod(m_lastEntity, time, bDownWard,bChangePower);
            }

        }

       
        static void DirectRotateAnimationMethod(Entity p_entity, int p_time, bool p_bDownWard, bool p_bChangePower)
        {
            // The lock stays held for the whole rotation; RotateAnimationEnded releases it, either
            // from the animation's end callback or directly when Initialization returns false.
            Controller.g_controller.AnimationMutex.AcquireWriterLock();// next has to be - RotateAnimationEnded()
            if (m_rotateAnimation.Initialization(p_entity, true, p_bDownWard, p_bChangePower))
                m_rotateAnimation.Start(p_time, m_rotateAnimEndedDelegate, XnaUtils.FrameworkTimer.GetAbsoluteTime());
            else
                RotateAnimationEnded();
        }
        
        /// <summary>
        /// Builds the steps between the active entity and p_entity. If p_entity is above the active
        /// entity, steps climb from the active entity up to, not including, p_entity, all upward.
        /// Otherwise downward steps are collected from p_entity toward the root, stopping at the
        /// active entity or before the root, then reversed so the highest plays first: active A and
        /// target A/B/C collect C, B and play B then C.
        /// </summary>
        static void DirectRotateAnimationMethodList(Entity p_entity, Entity p_ActiveEntity, bool p_bChangePower)
        {
            List<AnimationToWait> tmpReverseUpList = new List<AnimationToWait>();
            AnimationToWait animWait;
            Entity tmp = p_entity;
            int time = 1200;
            bool active = p_ActiveEntity.IsChildOf(p_entity);

            if (active)
            {
                tmp = p_ActiveEntity;
                while (tmp != p_entity)
                {
                    animWait = new AnimationToWait(tmp, RotAnimType.RotAnim, time, false, p_bChangePower,AnimWhichPart.Simple);
                    m_animations.Add(animWait);
                    tmp = tmp.Parent;
                }
            }
            else
            {
                // Choosing the active entity itself yields one downward step for it.
                if (tmp == p_ActiveEntity)
                {
                    animWait = new AnimationToWait(tmp, RotAnimType.RotAnim, time, true, p_bChangePower,AnimWhichPart.Simple);
                    tmpReverseUpList.Add(animWait);
                    tmp = tmp.Parent;
                }
                else
                while (tmp.Parent != null && tmp != p_ActiveEntity)
                {
                    animWait = new AnimationToWait(tmp, RotAnimType.RotAnim, time, true, p_bChangePower,AnimWhichPart.Simple);
                    tmpReverseUpList.Add(animWait);
                    tmp = tmp.Parent;
                }
                AddReverseAnimList(tmpReverseUpList);
            }
            // A single step plays as Separate and half again as long, 1200 + 600 = 1800; longer
            // chains mark the first and last parts and leave middle ones Simple. An empty list
            // skips both, and AnimateToEntities goes straight to the finishing branch.
            if (m_animations.Count == 1)
            {
                m_animations[0].m_animWhichPart = AnimWhichPart.Separate;
                m_animations[0].m_time = time + time / 2;
            }
            else
            {
                for (int i = 0; i < m_animations.Count; i++)
                {
                    if (i == 0)
                        m_animations[i].m_animWhichPart = AnimWhichPart.PartFirst;
                    else if (i == m_animations.Count - 1)
                        m_animations[i].m_animWhichPart = AnimWhichPart.PartLast;
                }
            }
            AnimateToEntities();
        }

        public static void RotateAnimationEnded( )
        {
            // Calls made while the writer lock is not held are ignored, so a stray callback cannot
            // advance the queue.
            if (Controller.g_controller.AnimationMutex.IsWriterLockHeld())
            {
                Controller.g_controller.AnimationMutex.ReleaseWriterLock();
                Controller.g_controller.SetCursor(System.Windows.Forms.Cursors.Arrow);

                AnimateToEntities();
            }
        }

        public static bool IsActive()
        {
            return m_rotateAnimation!=null && m_rotateAnimation.IsActive;
        }

        /// <summary>
        /// Callers must check IsActive first; the assertion only fires in debug builds.
        /// </summary>
        public static void DoRotateAnimation()
        {
            System.Diagnostics.Debug.Assert(m_rotateAnimation.IsActive);

            m_rotateAnimation.NextFrame();
        }
    }
}
