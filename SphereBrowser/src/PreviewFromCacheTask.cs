/*
 * Replaces a file entity's texture with a cached thumbnail at the requested resolution. The
 * preview manager builds the thumbnail path from the entity's URL, the resolution and whether the
 * entity is a reference.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser
{
    class PreviewFromCacheTask : EntityTask
    {
        FileEntity m_fileEntity;
        PreviewManager m_PreviewMan;
        /// <summary>
        /// Thumbnail resolution, passed both to the path lookup and to the texture swap.
        /// </summary>
        int m_iRes;

        public PreviewFromCacheTask(FileEntity p_entity, PreviewManager p_PreviewMan, int p_iRes)
        : base(p_entity)
        {
            m_fileEntity = p_entity;
            m_PreviewMan = p_PreviewMan;
            m_iRes = p_iRes;
        }

        public override string Description
        {
            get { return "PreviewFromCacheTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Medium; }
        }

        public override void Execute()
        {
            string url = m_PreviewMan.GenerateThumbPath(m_entity.URL, m_iRes, m_entity.IsReferenceEntity);
            m_entity.RefreshCamPos();

            m_entity.ReplaceTextureTS(url, m_iRes);
        }

        public override float Priority(ref Vector3 p_pos)
        {
            float dist = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            // The relative distance is multiplied by 1.2, so for the same entity and position this
            // scores above an LOD load and below a description lookup.
            return dist * 1.2f;
        }
    }
}
