using XnaUtils;
using SphereBrowser.EntityTasks;

namespace SphereBrowser
{
    interface ILabelLayoutStrategy
    {
        void UpdateAllEntityLabels(Entity[] p_entities, DirEntity p_significantSphereEntity,
            CameraData p_cameraData, Entity p_highLightEntity);

        /// <summary>
        /// Remove the reference to p_entity from the layout manager's data structure.
        /// Used in EntityManager.Remove() and EntityManager.DeleteTS()
        /// </summary>
        /// <param name="p_entity"></param>
        void RemoveLabel(Entity p_entity);
    }
}
