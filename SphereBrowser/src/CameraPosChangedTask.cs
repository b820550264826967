/*
 * Copies the camera into a shared CameraForceFieldData object. The constructor runs Execute
 * immediately, so the data is current as soon as the task exists, and every later run refreshes
 * it. Priority uses the distance-over-size measure, weighted for directories.
 */
using PhysicsManagement;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser
{
    class CameraPosChangedTask : EntityTask
    {
        PhysicsManager m_PhysMan;
        Camera m_camera;
        CameraForceFieldData m_camdata;
        public CameraPosChangedTask(Entity p_entity, PhysicsManager p_PhysMan, Camera p_camera, CameraForceFieldData p_camdata)
            : base(p_entity)
        {
            m_PhysMan = p_PhysMan;
            m_camera = p_camera;
            m_camdata = p_camdata;
            // Runs once now, so the shared data is filled in before the task is ever scheduled.
            Execute();
        }

        public override string Description
        {
            get { return "CameraPosChangedTask"; }
        }

        override public TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Instant; }
        }

        // Copies the camera's current view into the force-field data the links read
        override public void Execute()
        {
            Matrix virtualC2W = m_camera.ViewMatrix;
            // Zeroing M41–M43 clears the translation row of the XNA view matrix, so the stored
            // inverse undoes only the view's rotation.
            virtualC2W.M43 = virtualC2W.M42 = virtualC2W.M41 = 0.0f;

            m_camdata.m_CameraViewNoShiftInverse = Matrix.Invert(virtualC2W);
            m_camdata.m_CamWorld = m_camera.ViewMatrix;
            m_camdata.m_EyePos = m_camera.EyeLocation;
            m_camdata.m_TargetPos = m_camera.LookAtPoint;
        }

        override public float Priority(ref Microsoft.Xna.Framework.Vector3 p_pos)
        {
            if (m_entity == null)
                return -1.0f;
            float val = (m_entity.Pos - p_pos).Length() / m_entity.EstimatedSize;
            // Directories get 0.4 of the distance-over-size value; with no entity, the fixed value
            // -1 is returned.
            return (m_entity is DirEntity) ? val * 0.4f : val;
        }

    }
}
