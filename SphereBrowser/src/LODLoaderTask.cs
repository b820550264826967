/*
 * Builds one level of detail for an entity using the entity manager's factory, ranked by distance
 * relative to the entity's size.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser
{
    class LODLoaderTask : EntityTask
    {
        LOD m_lod;
        public LODLoaderTask(Entity p_entity, LOD p_lod)
            : base(p_entity)
        {
            m_lod = p_lod;
        }

        public override string Description
        {
            get { return "LODLoaderTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Medium; }
        }

        public override void Execute()
        {
            m_entity.GenerateLOD(m_lod, m_entity.EntityManager.EntityFactory);
        }

        public override float Priority(ref Vector3 p_pos)
        {
            float dist = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            // Folders get half their relative distance and other entities 0.8 of it: a distance of
            // 10 at size 2 gives 2.5 for a folder and 4 for a file.
            if (m_entity is DirEntity) return dist * 0.5f;
            else return dist * 0.8f;
        }
    }
}
