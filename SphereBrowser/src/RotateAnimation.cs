/*
 * Rotates a parent directory entity so that a chosen child swings round to face the camera,
 * animating the parent's hyperbolic power and spiral shift along with it. Initialization captures
 * the parent's rotation matrix and computes a rotation axis and angle from the camera and child
 * positions. For downward moves it also probes the highest power at which the child still fits the
 * window. Start arms a one-shot WinForms timer for the animation length plus 10 ms, and in between
 * each NextFrame call maps elapsed time to an eased factor and applies it. The timer tick snaps to
 * the final pose, queues a transformation update and calls the completion delegate.
 */
using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using System.Threading;
using XnaUtils;
using System.Diagnostics;
using PhysicsManagement;

namespace SphereBrowser
{
    internal class RotateAnimation
    {
        /// <summary>
        /// Set by Start and cleared by TerminateAnim or LastFrame; Initialization refuses to run
        /// while it is true.
        /// </summary>
        private bool m_active = false;
        private RotateAnimEndedDelegate m_func;
        /// <summary>
        /// Both times are in seconds: m_animFullTime is the millisecond duration given to Start
        /// divided by 1000.
        /// </summary>
        private double m_animStartTime;
        private double m_animFullTime;
        private DirEntity m_parentEntity;
        private Entity m_childEntity;
        /// <summary>
        /// Every frame composes the partial rotation onto this captured matrix rather than onto the
        /// current one, so repeated or skipped frames do not accumulate error; CalculateMaxPower
        /// also restores it.
        /// </summary>
        private Matrix m_startPlacementMatrix;
        /// <summary>
        /// Replaced in Initialization for downward moves, and lowered again by NextFrameDownward
        /// whenever a frame's power leaves the child too large.
        /// </summary>
        private float m_targetPower = 30;
        private Vector3 m_EyePos;
        /// <summary>
        /// The axis is expressed in the parent's local frame, and the angle from Calculate is in
        /// radians and never positive.
        /// </summary>
        private Vector3 m_axis;
        private float m_angle;
        private int m_time;
        private System.Windows.Forms.Timer m_timer;
        private bool m_setCursor;
        private float m_startHypParam;
        private bool m_bDownward;
        /// <summary>
        /// This is the smaller client-area dimension in pixels, used as the fit limit for
        /// IsEntityTooLarge.
        /// </summary>
        private int m_winSize;
        private DynamicSpiralLayout m_dynSpiLayout;
        /// <summary>
        /// Start and target spiral shifts are only filled in when the parent's layout is a
        /// DynamicSpiralLayout.
        /// </summary>
        private float m_startSpiralShift = 0;
        private float m_targetSpiralShift = 0;

        private AnimWhichPart m_animWhichPart = AnimWhichPart.Separate;

        public bool IsActive
        {
            get { return m_active; }
        }

        internal RotateAnimation()
        {
            m_EyePos = new Vector3(0, 0, 0);
            m_axis = new Vector3(0, 0, 0);
            m_timer = null;
            m_setCursor = false; 
            m_active = false;
            m_bDownward = true;
        }
        /// <summary>
        /// Returns false, and nothing may then be started, when already active, when the parent is
        /// not a DirEntity or has no rotation matrix, or when there is effectively nothing to
        /// animate.
        /// </summary>
        internal bool Initialization(Entity p_entity, bool p_setCursor, bool p_bDownward, bool p_bChangePower)
        {
            if (m_active) return false;
            m_bDownward = p_bDownward;
            m_parentEntity = p_entity.Parent as DirEntity;
            m_childEntity = p_entity;
            if (m_parentEntity == null || m_parentEntity.RotationMatrix == null) return false;
            m_startPlacementMatrix = m_parentEntity.RotationMatrix.Tr;
            m_dynSpiLayout = m_parentEntity.LayoutStrategy as DynamicSpiralLayout;
            if (m_bDownward)
                VisibleChildren();
            m_angle = Calculate();
            m_setCursor = p_setCursor;
            m_active = false;
            m_winSize = Math.Min(Main.Controller.g_controller.MainControl.ClientRectangle.Width,
                                 Main.Controller.g_controller.MainControl.ClientRectangle.Height);

            if (m_parentEntity != null)
            {
                m_startHypParam = m_parentEntity.PhysicsVolume.HypParam.Power;
                if (m_bDownward)
                {
                    bool isVisible;
                    // if the distance to shift is zero, and the entity still does not fit (it is too large),
                    // it makes no sense to change power by 100s of hyperbolic space - abort
                    bool cannotFit = SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(m_childEntity, m_winSize, out isVisible);
                    if (-0.01f < m_angle && m_angle < 0.01f && cannotFit) return false;
                    // The probed maximum is used only if the child can fit and the caller allows a
                    // power change; otherwise the target equals the start power, so the
                    // interpolation keeps the power constant.
                    m_targetPower = !cannotFit && p_bChangePower ? CalculateMaxPower() : m_startHypParam;
                }
                else
                {
                    // Upward frames lower the power toward 5, so a near-zero angle with power
                    // already at or below 6 leaves nothing to animate.
                    if (-0.01f < m_angle && m_angle < 0.01f && m_startHypParam <= 6f)
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Requests coarse LOD for every hidden DirEntity child, then polls the parent's task pool
        /// up to 10 times at 100 ms intervals, so it blocks for at most about one second. It
        /// returns true only when no child needed loading.
        /// </summary>
        private bool VisibleChildren()
        {
            bool hideAllEntities = true;

            Main.Controller.g_controller.SetCursor(Cursors.WaitCursor);
            Entity[] children = m_parentEntity.ChildrenCopyTS;
            foreach (Entity child in children)
                if (child is DirEntity)
                {
                    if (!child.IsVisible())
                    {
                        child.LodChanged(LOD.Coarse, child.EntityManager.SceneManager);
                        hideAllEntities = false;
                    }
                }
            int count = 10;
            while (count > 0)
            {
                if (!m_parentEntity.EntityManager.TaskManagerPool.IsTaskInQueue(""))
                    break;
                Thread.Sleep(100);
                count--;
            }
            Main.Controller.g_controller.SetCursor(Cursors.Arrow);
            return hideAllEntities;
        }

        /// <summary>
        /// Transforming the origin by the entity's matrix gives its position in world space.
        /// </summary>
        private Vector3 CalcEntityPos(Entity p_entity, PhysicsManagement.TransformationRequestType p_request)
        {
            Matrix tr = p_entity.PhysicsVolume.getTr(p_request);
            return Vector3.Transform(new Vector3(0), tr);
        }

        /// <summary>
        /// Cosine ease from 0 to 1; for example, a ratio of 0.25 gives (1 - cos(π/4)) / 2 ≈ 0.146,
        /// and 0.5 gives 0.5.
        /// </summary>
        private float SpeedFunction(float p_ratio)
        {
            return (float)((1 - Math.Cos(p_ratio * Math.PI)) / 2);
        }

        /// <summary>
        /// vectorCurrent runs from the child to the parent and viewDirection from the eye to the
        /// parent. When they coincide the child is the one nearest the camera and the angle is 0; a
        /// child at right angles gives dot 0 and angle -π/2.
        /// </summary>
        private float Calculate()
        {
            Camera cam = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
            using (cam.ReaderLock)
            {
                m_EyePos = cam.EyeLocation;
            }
            Vector3 vectorTarget = m_parentEntity.Pos;
            Vector3 vectorCurrent = vectorTarget - CalcEntityPos(m_childEntity, PhysicsManagement.TransformationRequestType.SRTCmp);

            Vector3 parentPos = vectorTarget;
            Vector3 camPos = m_EyePos;
            Vector3 viewDirection = parentPos - camPos;

            m_axis = Vector3.Cross(viewDirection, vectorCurrent);

            if (m_dynSpiLayout != null)
            {
                // With a spiral layout the rotation is restricted to the vertical axis, with its
                // sign taken from the cross product, and both vectors are flattened so the angle
                // is measured in the horizontal plane.
                m_axis = m_axis.Y > 0 ? new Vector3(0,1,0) : new Vector3(0,-1,0);
                viewDirection.Y = vectorCurrent.Y = 0;
                m_startSpiralShift = m_dynSpiLayout.SpiralShift;
                m_targetSpiralShift = m_dynSpiLayout.GetSpiralshiftForCentering(m_childEntity);

            }


            viewDirection.Normalize();
            vectorCurrent.Normalize();

            float dot = Vector3.Dot(vectorCurrent, viewDirection);
            // The dot product is clamped to [-1, 1] so that rounding cannot push Acos to NaN.
            float angle = -(float)Math.Acos(Math.Min(Math.Max(dot,-1.0), 1.0));

            // Translation is stripped before inverting, so the world-space axis is turned into the
            // parent's local frame to match the multiplication onto m_startPlacementMatrix.
            Matrix inverseRotation = m_parentEntity.Tr;
            inverseRotation.M43 = inverseRotation.M42 = inverseRotation.M41 = 0;
            inverseRotation = Matrix.Invert(inverseRotation);
            m_axis = Vector3.Transform(m_axis, inverseRotation);
            m_axis.Normalize();
            return angle;
        }

        // --- Handling the animation ---------------------------------

        public delegate void RotateAnimEndedDelegate();
        /// <summary>
        /// p_time is in milliseconds, and p_absTime must come from the same clock as
        /// FrameworkTimer.GetAbsoluteTime because NextFrame subtracts it from that clock.
        /// </summary>
        public void Start(int p_time, RotateAnimEndedDelegate p_func, double p_absTime)
        {
            m_time = p_time;
            m_animFullTime = m_time / (double)1000;
            m_func = p_func;

            if (m_setCursor)
            {
                Main.Controller.g_controller.MainControl.Cursor = Cursors.WaitCursor;
                Main.Controller.g_controller.SetCursor(Cursors.WaitCursor);
            }
            m_animStartTime = p_absTime;
            m_active = true;

            StartTimer(m_time + 10);
        }
        /// <summary>
        /// Each call creates a new WinForms timer, whose Tick runs on the UI thread; TimerTick
        /// stops it, making it one-shot.
        /// </summary>
        private void StartTimer(int p_interval)
        {
            m_timer = new System.Windows.Forms.Timer();
            m_timer.Interval = p_interval;
            m_timer.Tick += TimerTick;
            m_timer.Start();
        }
        /// <summary>
        /// Only ticks from the timer created by the latest Start are handled.
        /// </summary>
        private void TimerTick(object sender, EventArgs eArgs)
        {
            if (sender == m_timer)
            {
                m_timer.Stop();
                TerminateAnim(); // before LastFrame ends the animation, so that the cursor is reset
                LastFrame();
                this.m_func();
            }
        }
        /// <summary>
        /// Clears the active flag and restores the cursor, but neither stops the timer nor undoes
        /// the rotation, so a pending tick still runs LastFrame and the callback.
        /// </summary>
        public void TerminateAnim()
        {
            if (m_active)
            {
                m_active = false;
                if (m_setCursor)
                {
                    Main.Controller.g_controller.MainControl.Cursor = Cursors.Arrow;
                    Main.Controller.g_controller.SetCursor(Cursors.Arrow);
                }
            }
        }

        /// <summary>
        /// Applies the power, FOV and a one-level refresh as a side effect, so callers must restore
        /// the power afterwards.
        /// </summary>
        private bool IsGoodPower(float p_power)
        {
            m_parentEntity.PhysicsVolume.HypParam.Power = p_power;
            m_parentEntity.SetCamFOV();
            RefreshChildren(m_parentEntity, 0, 1, true, false);
            bool isVisible;
            return !SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(m_childEntity, m_winSize, out isVisible);
        }

        /// <summary>
        /// Applies the final rotation and spiral shift, then raises power in steps of 16, undoing a
        /// failed step and quartering the step. It stops once the step is 0.1 or less or power
        /// reaches 50. Example: from 10, 26 fits, 42 fails, then 30 fits, 34 fails, 31 fits, 32
        /// fails, 31.25 fits, 31.5 fails, and the step 0.0625 ends with 31.25.
        /// </summary>
        private float CalculateMaxPower()
        {
            float deltaPower = 16.0f;
            float epsPower = 0.1f;
            float targetPower = m_startHypParam;

            Main.Controller.g_renderingManager.StopRenderingAndWaitForStop();
            CalculateTrafo(1.0f);
            if (m_dynSpiLayout != null)
                m_dynSpiLayout.SpiralShift = m_targetSpiralShift;
            while (deltaPower > epsPower && targetPower < 50.0f)
            {
                targetPower += deltaPower;
                if (IsGoodPower(targetPower))
                    continue;
                targetPower -= deltaPower;
                deltaPower /= 4.0f;
            }
            // Rotation, spiral shift and power are put back so the probe leaves no visible change
            // before rendering resumes.
            m_parentEntity.RotationMatrix.Tr = m_startPlacementMatrix;
            if (m_dynSpiLayout != null)
                m_dynSpiLayout.SpiralShift = m_startSpiralShift;
            IsGoodPower(m_startHypParam);
            Main.Controller.g_renderingManager.StartRendering();
            return targetPower;
        }

        private Matrix CalculateTrafo(float p_factor)
        {
            if (m_parentEntity != null)
            {
                const float overRun = 0.4f; // 0 .. no overrunning of the starting point at the
                                            // end of the animation, 1 .. half the animation time would be used solely for that
                float factorOverrun = p_factor * (1 + overRun);

                // With overRun 0.4 the full angle is reached at a factor of 1/1.4 ≈ 0.714 and then
                // held; for example, a factor of 0.5 rotates 0.7 of the angle.
                float angle = m_angle* (factorOverrun > 1 ? 1 : factorOverrun);
                Matrix mat = Matrix.CreateFromAxisAngle(m_axis, angle);
                m_parentEntity.RotationMatrix.Tr = m_startPlacementMatrix * mat;
                return mat;
            }
            else
                return Matrix.Identity;

        }

        private float GetNextPower(float p_factor)
        {
            
            // Linear interpolation; for example, start 10, target 30 and factor 0.25 give 15.
            return p_factor * m_targetPower + (1 - p_factor) * m_startHypParam;
        }
        private float GetNextPower()
        {
            // Used on retries: it is the midpoint between the power restored after a failed
            // attempt and the lowered target.
            return (m_parentEntity.PhysicsVolume.HypParam.Power + m_targetPower) / 2;
        }
        /// <summary>
        /// When the child is too large and power is animated, the failed power becomes the new
        /// target, the power is restored to its value on entry, and the next try uses the midpoint.
        /// This bisects toward the entry power, giving up after six failures. Without a power
        /// change there is a single try, and the lowered target carries over to later frames.
        /// </summary>
        private void NextFrameDownward(float p_factor, bool p_needPower)
        {
            bool repeat = true;
            bool isVisible = true;
            bool premium = false;
            float backupPower = m_parentEntity.PhysicsVolume.HypParam.Power;
            int count = 0;
            while (repeat)
            {
                if (p_needPower)
                {
                    m_parentEntity.PhysicsVolume.HypParam.Power =
                        premium ? GetNextPower() : GetNextPower(p_factor);
                    m_parentEntity.SetCamFOV();
                }
                CalculateTrafo(p_factor);
                RefreshChildren(m_parentEntity, 0, 2, true, false);
                repeat = SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(m_childEntity, m_winSize, out isVisible);
                if (repeat)
                {
                    if (p_needPower)
                    {
                        count++;
                        premium = true;
                        m_targetPower = m_parentEntity.PhysicsVolume.HypParam.Power;
                        m_parentEntity.PhysicsVolume.HypParam.Power = backupPower;
                    }
                    else
                        // Never, infinite loop!!!!!!!!!
                        count = 6;
                    if (count > 5)
                        repeat = false;
                }
            }
        }
        private void NextFrameUpward(float p_factor)
        {
            bool isVisible = true;
            // Power moves linearly from the start toward 5 only while the parent is still too
            // large; once it fits, the power stays where it is.
            if (SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(m_parentEntity, m_winSize, out isVisible))
            {
                m_parentEntity.PhysicsVolume.HypParam.Power = p_factor * 5f + (1 - p_factor) * m_startHypParam;
                m_parentEntity.SetCamFOV();
            }
            CalculateTrafo(p_factor);
            RefreshChildren(m_parentEntity, 0, 2, true, false);
        }
        /// <summary>
        /// Piecewise-linear easing. Separate maps the first 15% of time to 10% of motion, the
        /// middle 70% to 80%, and the last 15% to 10%; for example, a ratio of 0.5 gives 0.1 + 0.35
        /// / 0.7 × 0.8 = 0.5. PartFirst keeps only the slow start, and PartLast only the slow end.
        /// </summary>
        private float CalcFactorFromTime(double p_elapsedTime)
        {
            double xTail = 0.15;
            double xMiddle = 1 - 2 * xTail;
            double yTail = 0.1;
            double yMiddle = 1 - 2 * yTail;

            double xRatio = p_elapsedTime / m_animFullTime;

            double factor;
            switch (m_animWhichPart)
            {
                case AnimWhichPart.PartFirst:
                    if (xRatio < xTail)
                        factor = xRatio / xTail * yTail;
                    else
                        factor = 1 - (1 - xRatio) / (1 - xTail) * (1 - yTail);
                    break;
                case AnimWhichPart.PartLast:
                    if (xRatio < 1 - xTail)
                        factor = xRatio / (1 - xTail) * (1 - yTail);
                    else
                        factor = 1 - (1 - xRatio) / xTail * yTail;
                    break;
                case AnimWhichPart.Separate:
                    if (xRatio < xTail)
                        factor = xRatio / xTail * yTail;
                    else if (xRatio < 1 - xTail)
                        factor = yTail + (xRatio - xTail) / xMiddle * yMiddle;
                    else
                        factor = 1 - (1 - xRatio) / xTail * yTail;
                    break;
                case AnimWhichPart.Simple:
                default:
                    factor = p_elapsedTime / m_animFullTime;
                    break;
            }
            return (float)factor;
        }
        /// <summary>
        /// Does nothing once the duration has passed; the final pose is left to the timer's
        /// LastFrame.
        /// </summary>
        public void NextFrame()
        {
            if (!m_active || m_parentEntity == null) return;

            double curTime = FrameworkTimer.GetAbsoluteTime();
            double elapsedTime = curTime - m_animStartTime;
            if (elapsedTime > m_animFullTime) return;

            float factor = CalcFactorFromTime(elapsedTime);

            // calculate if we need to change the power to fit the entity to be refocused on to the screen
            bool needPower = Math.Abs(m_angle * (1 - factor)) < (float)Math.PI / 4;

            if (m_dynSpiLayout != null)
                m_dynSpiLayout.SpiralShift = (1 - factor) * m_startSpiralShift + factor * m_targetSpiralShift;

            if (m_bDownward)
                NextFrameDownward(factor, needPower);
            else
                NextFrameUpward(factor);
        }
        /// <summary>
        /// Failures while queuing the recursive update or refreshing labels are traced rather than
        /// thrown out of the timer tick.
        /// </summary>
        private void LastFrame()
        {
            if (m_parentEntity == null) return;

            CalculateTrafo(1);
            if (m_dynSpiLayout != null)
                m_dynSpiLayout.SpiralShift = m_targetSpiralShift;

            m_active = false;
            try
            {
                RecursiveTransformationUpdateTask rtut = new RecursiveTransformationUpdateTask(m_parentEntity, true);
                m_parentEntity.EntityManager.TaskManagerPool.AddTask(rtut, true);
                m_parentEntity.EntityManager.UpdateAllEntityLabelsAndLines();
            }
            catch (Exception)
            {
                Trace.WriteLine("RotateAnimation crashed");
            }
        }

        /// <summary>
        /// Pushes physics transforms into mesh and scene, and stops at invisible entities. It
        /// recurses into visible directories while depth is below the maximum, the maximum is
        /// negative, or the focused child has been reached, whose whole visible subtree is then
        /// refreshed. With a maximum of 2, grandchildren update themselves but not their own
        /// subdirectories.
        /// </summary>
        private void RefreshChildren(DirEntity p_dirEntity, int p_depth, int p_maxDepth, bool p_bFiles, bool p_bGoDeep)
        {
            p_dirEntity.Tr = p_dirEntity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.SRT);
            p_dirEntity.UpdateMeshMatrix();
            p_dirEntity.UpdateSceneTransformation();
            if (!p_dirEntity.IsVisible()) return;
            bool goDeep;
            Entity[] children = p_dirEntity.ChildrenCopyTS;
            int count = children.Length;

            goDeep = p_bGoDeep || p_dirEntity == m_childEntity;

            if (p_depth < p_maxDepth || p_maxDepth < 0 || goDeep)
            {
                for (int i = 0; i < count; i++)
                {
                    DirEntity ccur = children[i] as DirEntity;
                    if (ccur != null)
                    {
                        if (ccur.IsVisible())
                            RefreshChildren(ccur, p_depth + 1, p_maxDepth, p_bFiles, goDeep);
                    }
                    else
                        if (p_bFiles && children[i].IsVisible() && children[i].ShouldBeVisible)
                        {
                            if (children[i].IsInEntityManager)
                            {
                                children[i].Tr = children[i].PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.SRT);
                                children[i].UpdateMeshMatrix();
                                children[i].UpdateSceneTransformation();
                            }
                        }
                }
            }
        }
    }
}
