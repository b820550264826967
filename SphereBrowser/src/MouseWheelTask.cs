/*
 * Applies a new power to a hyperbolic parameter and then recomputes scale transforms for an entity
 * and the visible tree below it. Execute sets the power first, so the getTr calls that follow see
 * the new value, and only a visible target is refreshed at all. The walk updates all children of a
 * node before descending into any of them, and stops as soon as the task's finish flag is set.
 */
using Microsoft.Xna.Framework;
using PhysicsManagement;

namespace SphereBrowser
{
    internal class MouseWheelTask : EntityTask
    {
        PhysicsManagement.HyperbolicParam m_hypParam;
        float m_newValue;
        Entity m_folder;

        public MouseWheelTask(Entity p_entity, Entity p_folder,PhysicsManagement.HyperbolicParam p_hypparam,float p_newValue)
            : base(p_entity)
        {
            m_hypParam = p_hypparam;
            m_newValue = p_newValue;
            m_folder = p_folder;
            
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Instant; }
        }

        public override string Description
        {
            get { return "MouseWheelTask"; }
        }
        /// <summary>
        /// Distance from p_pos in units of the entity's estimated size, with folders getting a
        /// fifth of it: distance 10 and size 2 give 5, or 1 for a folder.
        /// </summary>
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
                if (m_finish)
                    return;
                if (child.IsInEntityManager)
                { 
                    child.Tr = child.PhysicsVolume.getTr(p_request);
                    child.UpdateMeshMatrix(); 
                    child.UpdateSceneTransformation();
                }
            }

            foreach (Entity child in childrenCopy)
            {
                if (m_finish)
                    return;
                // Only visible children are descended into, so hidden subtrees keep their old
                // transforms.
                if (child.IsVisible())
                    RefreshChildrenWidthSearch(child, p_request, p_depth + 1);
            }
        }

        public override void Execute()
        {
            m_hypParam.Power = m_newValue;
            if (m_entity.IsVisible())
            {
                m_entity.Tr = m_entity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.Scale);
                m_entity.UpdateMeshMatrix();
                m_entity.UpdateSceneTransformation();
                RefreshChildrenWidthSearch(m_entity, PhysicsManagement.TransformationRequestType.Scale, 0);
            }

         }
    }
}
