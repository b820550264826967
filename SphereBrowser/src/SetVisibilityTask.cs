/*
 * Shows or dims a subtree: file entities below the target get ShouldBeVisible set, and folders get
 * opacity 1.0 when visible or 0.4 when not. The target's own opacity changes only when the
 * update-target flag is set. One excepted child and its whole subtree are left untouched, and the
 * walk stops when the finish flag is set.
 */
using System.Windows.Forms;

using XnaUtils;

using Microsoft.Xna.Framework;

using PhysicsManagement;
using Microsoft.Xna.Framework.Graphics;

namespace SphereBrowser
{
    class SetVisibilityTask : EntityTask
    {
        /// <summary>
        /// Child skipped along with everything below it.
        /// </summary>
        Entity m_exceptionEntity;
        bool m_bVisible;
        bool m_bUpdateTarget;

        public SetVisibilityTask(Entity p_entity, Entity p_exceptionEntity, bool p_bVisible, bool p_bUpdateTarget) : base(p_entity) 
        {
            m_exceptionEntity = p_exceptionEntity;
            m_bVisible = p_bVisible;
            m_bUpdateTarget = p_bUpdateTarget;
        }

        public override string Description
        {
            get { return "SetVisibilityTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Slow; }
        }

        void RefreshChildren(Entity p_entity, int p_depth)
        {
            Entity[] childrenCopy = p_entity.ChildrenCopyTS;

            foreach (Entity child in childrenCopy)
            {
                if (m_finish)
                    return;
                
                if (child == m_exceptionEntity)
                    continue;
                if (child is FileEntity)
                    child.ShouldBeVisible = m_bVisible;
                else
                {
                    // Recursion comes before the opacity change, so the deepest folders update
                    // first and each folder's effect is refreshed after its contents.
                    RefreshChildren(child, p_depth + 1);

                    DirEntity dirEntity = child as DirEntity;
                    if (dirEntity != null)
                    {
                        dirEntity.Opacity = m_bVisible ? 1.0f : 0.4f;
                        dirEntity.UpdateEffectParamsTS();
                    }
                }
            }
        }

        public override void Execute()
        {
            DirEntity dirEntity = m_entity as DirEntity;
            if (dirEntity != null && m_bUpdateTarget)
            {
                dirEntity.Opacity = m_bVisible ? 1.0f : 0.4f;
                dirEntity.UpdateEffectParamsTS();
            }

            RefreshChildren(m_entity, 0);
        }
    }   
}
