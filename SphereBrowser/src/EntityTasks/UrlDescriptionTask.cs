/*
 * Loads a file entity's description and tags once, in a task category for work that may block, and
 * stores whatever the entity manager returns.
 */
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser.EntityTasks
{
    class UrlDescriptionTask : EntityTask
    {
        public UrlDescriptionTask(FileEntity p_entity):base(p_entity)
        {
        }

        public override string Description
        {
            get { return "UrlDescriptionTask"; }
        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.SlowAndCanHang; }
        }

        public override float Priority(ref Vector3 p_pos)
        {
            // The distance is divided by the entity's estimated size and then doubled: 20 units
            // away at size 5 gives 8.
            float dist = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            return dist * 2;
        }

        public override void Execute()
        {
            FileEntity entity = m_entity as FileEntity;
            string uri = m_entity.URL;

            if (entity != null && !entity.UrlReady)
            {
                string desc = "";
                string keyW = "";

                m_entity.EntityManager.GetDescriptionAndTags(uri, out desc, out keyW);
                // UrlReady is set before the values, so a later task skips the lookup even if both
                // came back null; a null result keeps the previous text.
                entity.UrlReady = true;
                if (desc != null) entity.UrlDescription = desc;
                if (keyW != null) entity.UrlKeywords = keyW;
            }
        }
    }
}
