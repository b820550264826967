/*
 * Wraps one file entity's preview refresh as a task. Execute passes the entity's URL and reference
 * flag to the shared PreviewManager's BunchUpdate. The task reports itself as slow and able to
 * hang.
 */
using System;
using PhysicsManagement;
using Microsoft.Xna.Framework;

namespace SphereBrowser
{
    class BunchUpdateTask : EntityTask
    {
        private PreviewManager m_PreviewMan;
        public BunchUpdateTask(FileEntity p_entity, PreviewManager p_PreviewMan)
            : base(p_entity)
        {
            m_PreviewMan = p_PreviewMan;
        }

        public override string Description
        {
            get { return "BunchUpdateTask"; }
        }

        override public TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.SlowAndCanHang; }
        }

        override public bool RunSeparately
        {
            // True when the URL's last three characters are "url", for example a .url shortcut;
            // the comparison is case-sensitive.
            get { return m_entity.URL.EndsWith("url"); }
        }

        override public void Execute()
        {
            m_PreviewMan.BunchUpdate(m_entity.URL, m_entity.IsReferenceEntity);
        }

        override public float Priority(ref Microsoft.Xna.Framework.Vector3 p_pos)
        {
            float val = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            // The value is the distance to p_pos divided by the entity's size, doubled; for
            // example, distance 10 and size 5 give 4.
            return val * 2.0f;
        }

    }
}
