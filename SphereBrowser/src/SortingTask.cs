/*
 * Switches a folder to a new sorting strategy and then refreshes the transforms its changed ranks
 * produce. Non-folders, and a folder already using the same strategy instance, are left alone.
 * After ranking, each direct child in the entity manager gets a full transform plus refreshed
 * effect parameters, and then the subtrees below visible children are refreshed one level of
 * children at a time.
 */
using System.Windows.Forms;

using Microsoft.Xna.Framework;

using PhysicsManagement;
using Microsoft.Xna.Framework.Graphics;

namespace SphereBrowser
{
    class SortingTask : EntityTask
    {
        ISortingStrategy m_sortingStrategy;

        public SortingTask(Entity p_entity, ISortingStrategy p_sortingStrategy, bool p_isBackward)
            : base(p_entity)
        {
            m_sortingStrategy = p_sortingStrategy;
        }

        public override string Description
        {
            get { return "Sorting task."; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Instant; }
        }

        public override void Execute()
        {
            DirEntity dirEntity = m_entity as DirEntity;
            if (dirEntity == null)
                return;

            // Reference comparison, so passing the same shared instance twice does nothing the
            // second time.
            if(dirEntity.SortingStrategy == m_sortingStrategy)
                return;
            
            dirEntity.SortingStrategy = m_sortingStrategy;
            dirEntity.SortingStrategy.SetChildrenSortingRanks(dirEntity);

            // Children are fetched after ranking, and this first pass does not check the finish
            // flag, so every direct child in the entity manager is always updated.
            Entity[] childrenCopy = dirEntity.ChildrenCopyTS;
            foreach (Entity child in childrenCopy)
            {
                if (child.IsInEntityManager)
                {
                    child.Tr = child.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.Full);
                    child.UpdateMeshMatrix();
                    child.UpdateSceneTransformation();
                    child.UpdateEffectParamsTS();
                }
            }

            foreach (Entity child in childrenCopy)
            {
                if (child.IsVisible())
                    RefreshChildrenTransforms_BreadthFirst(child, TransformationRequestType.Full);
            }
        }

        void RefreshChildrenTransforms_BreadthFirst(Entity p_entity, TransformationRequestType p_request)
        {
            Entity[] childrenCopy = p_entity.ChildrenCopyTS;

            foreach (Entity child in childrenCopy)
            {
                // Deeper levels stop as soon as the finish flag is set.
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
                if (child.IsVisible())
                    RefreshChildrenTransforms_BreadthFirst(child, p_request);
            }
        }
    }
}
