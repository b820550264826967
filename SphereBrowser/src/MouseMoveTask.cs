#region File Description
//-----------------------------------------------------------------------------
// MouseMoveTask.cs
// 
// Extends the EntityTask - to do ray pickings continously for each entities
// which has to do with MouseMove events. 
//-----------------------------------------------------------------------------
#endregion

using System.IO;
using Microsoft.Xna.Framework;
using PhysicsManagement;

namespace SphereBrowser
{
    class MouseMoveTask : EntityTask
    {
        Vector3 m_start;
        Vector3 m_dir;
        Vector3 m_pickPoint;
        Vector3 m_leftDir;
        Vector3 m_upDir;
        PickData m_pickdata;

        public MouseMoveTask(Entity p_entity, Vector3 p_start, Vector3 p_dir, Vector3 p_pickPoint, Vector3 p_leftDir, Vector3 p_upDir, PickData p_pickdata)
            : base(p_entity)
        {
            m_start = p_start;
            m_dir = p_dir;
            m_pickPoint = p_pickPoint;
            m_leftDir = p_leftDir;
            m_upDir = p_upDir;
            m_pickdata = p_pickdata;
            // The pick data is filled from the ray; its target is the start point plus the
            // direction, so it lies one direction length along the ray.
            m_pickdata.pickPos = p_pickPoint;
            m_pickdata.pStart = p_start;
            m_pickdata.pTarget = p_start + p_dir;
            m_pickdata.vDir = p_dir;
        }

        #region EntityTask methods

        public override TaskSpeedCategory SpeedCategory
        {
            get
            {
                return TaskSpeedCategory.Instant;
            }
        }

        public override string Description
        {
            get 
            {
                return "MouseMoveTask";
            }
        }

        /// <summary>
        /// Distance from the camera divided by the entity's estimated size; lower runs first.
        /// Directory entities are scaled by 0.2 to move ahead. For example, distance 10 and size 2
        /// give 5, or 1 for a directory.
        /// </summary>
        public override float Priority(ref Vector3 p_pos)
        {
            float priority = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            if (m_entity is DirEntity)
                return priority * 0.2f;
            else
                return priority;
        }

        /// <summary>
        /// 1000000 ticks is 0.1 s of hold for managers that wait on this one.
        /// </summary>
        public override long Hold
        {
            get { return 1000000; }
        }

        /// <summary>
        /// First updates the transforms of all children of one entity that are in the entity
        /// manager. Only then does it descend into the visible ones. It works on a copy of the
        /// child list and stops as soon as the task is flagged to finish.
        /// </summary>
        void RefreshChildrenWidthSearch(Entity p_entity, TransformationRequestType p_request, int p_depth)
        {
            Entity[] children = p_entity.ChildrenCopyTS;
            foreach (Entity el in children)
            {
                if (m_finish) return;
                if (el.IsInEntityManager)
                {
                    el.Tr = el.PhysicsVolume.getTr(p_request);
                    el.UpdateMeshMatrix();
                    el.UpdateSceneTransformation();
                }
            }

            foreach (Entity el in children)
            {
                if (m_finish) return;
                if (el.IsVisible())
                {
                    RefreshChildrenWidthSearch(el, p_request, p_depth + 1);
                }
            }
        }

        /// <summary>
        /// Invisible entities are skipped along with their whole subtree. Otherwise the entity and
        /// its visible descendants get picking-only transforms.
        /// </summary>
        public override void Execute()
        {
            if (m_entity.IsVisible())
            {
                m_entity.Tr = m_entity.PhysicsVolume.getTr(TransformationRequestType.PickingOnly);
                m_entity.UpdateMeshMatrix();
                m_entity.UpdateSceneTransformation();

                RefreshChildrenWidthSearch(m_entity, TransformationRequestType.PickingOnly, 0);
            }
        }

        #endregion
    }
}
