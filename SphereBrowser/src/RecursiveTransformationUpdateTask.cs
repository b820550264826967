/*
 * Recomputes translation transforms for a visible entity and its visible descendants, updating
 * mesh and scene matrices at each node. Each node's children are all updated before the walk
 * descends into the visible ones. When built interruptable, the walk stops once the finish flag is
 * set; otherwise it runs to the end regardless. Any exception during Execute is caught and only
 * traced, so a failed refresh leaves whatever transforms were already written.
 */
using System;
using Microsoft.Xna.Framework;
using PhysicsManagement;
using System.Diagnostics;

namespace SphereBrowser
{
    internal class RecursiveTransformationUpdateTask : EntityTask
    {
        /// <summary>
        /// When false the finish flag is ignored and the whole subtree is refreshed; Animations
        /// creates this task with true.
        /// </summary>
        bool m_interruptable;

        public RecursiveTransformationUpdateTask(Entity p_entity,bool p_interruptable) : base(p_entity) 
        {
            this.m_interruptable = p_interruptable;
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Instant; }
        }

        public override string Description
        {
            get { return "RecursiveTransformationUpdateTask"; }
        }
        
        public override float Priority(ref Vector3 p_pos)
        {
            float rpDist = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            if (m_entity is DirEntity)
                return rpDist * 0.2f;

            return rpDist;
        }

        void RefreshChildrenWidthSearch(Entity p_entity, TransformationRequestType p_request, int p_depth)
        {
            Entity[] childrenCopy = p_entity.ChildrenCopyTS;  
                       
            foreach (Entity child in childrenCopy)
            {
                if (m_interruptable && m_finish)
                    return;
                // Children outside the entity manager get no new transform.
                if (child.IsInEntityManager == false)
                    continue;

                if (child.IsInEntityManager)
                {
                    child.Tr = child.PhysicsVolume.getTr(p_request);
                    child.UpdateMeshMatrix();
                    child.UpdateSceneTransformation();
                }
            }

            foreach (Entity child in childrenCopy)
            {
                if (m_interruptable && m_finish)
                    return;
                if (child.IsVisible())
                    RefreshChildrenWidthSearch(child, p_request, p_depth + 1);
            }
        }

        public override void Execute()
        {
            // Catches every exception so none propagates out of Execute; the only trace is a fixed
            // message.
            try
            {
                if (m_entity.IsVisible())
                {
                    m_entity.Tr = m_entity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.Translation);
                    m_entity.UpdateMeshMatrix();
                    m_entity.UpdateSceneTransformation();
                    RefreshChildrenWidthSearch(m_entity, PhysicsManagement.TransformationRequestType.Translation, 0);
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("RecursiveTransformationUpdateTask failed.");
            }
        }
    }
}
