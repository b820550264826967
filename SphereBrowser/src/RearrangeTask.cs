/*
 * Turns a folder sphere when the user drags it, then snaps it so that the child nearest the view
 * direction faces the camera. The constructor captures the drag totals, the camera direction and
 * the rotation axes once. Execute builds a rotation from those totals and applies it on top of the
 * start rotation. It then picks the child closest to the parent-to-camera direction and, if that
 * child lies within five degrees, turns the sphere to line it up exactly. In the dynamic spiral
 * layout the vertical drag shifts the spiral instead of tilting the sphere, and a child that grows
 * large enough opens as the new folder.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace SphereBrowser
{
    class RearrangeTask : EntityTask
    {
        /// <summary>
        /// Static, so the last snap angle carries over from one task to the next; SnapDynSpiral
        /// compares against it to decide whether the snap moved enough to play a sound.
        /// </summary>
        static float m_formerAngle = 0;
        double m_viewSize;
        int m_dx;
        int m_dy;
        Matrix m_trafo = Matrix.Identity;
        Vector3 m_axis1;
        Vector3 m_axis2;
        Vector3 m_ParentToCam;
        /// <summary>
        /// Rotation at the start of the drag; every snap rebuilds the rotation from it, so each
        /// task sets an absolute rotation rather than adding to the previous task's result.
        /// </summary>
        Matrix m_startRot;
        bool m_bDyn = false;
        /// <summary>
        /// Spiral shift at the start of the drag; the vertical total is added to it at 0.01 per
        /// unit.
        /// </summary>
        float m_startShift;
        /// <summary>
        /// Spiral shift as it was before this task changed it, compared with the centring shift to
        /// decide whether to play a sound.
        /// </summary>
        float m_formerShift;
        bool m_bMild = false;

        public RearrangeTask(DirEntity p_entity, int p_dx, int p_dy, Matrix p_startRot, int p_sumx, int p_sumy, bool p_bDyn):base(p_entity)
        {
            m_startRot = p_startRot;
            // The totals count from the start of the drag. The horizontal one is doubled, so a
            // horizontal drag turns the sphere twice as far per unit as a vertical drag tilts it.
            // It is negated here and again in CalculateTrafo.
            m_dx = -p_sumx * 2;
            m_dy = p_sumy;
            m_bDyn = p_bDyn;
            // A step is mild only when it moved at most one unit along a single axis: (1,0) gives
            // 1 and counts, while (1,1) gives 2 and does not. Snap sounds play only for mild
            // steps.
            if (p_dx * p_dx + p_dy * p_dy < 2) m_bMild = true; else m_bMild = false;
            
            // Must run before Execute, because CalculateTrafo scales by m_viewSize and rotates
            // about the axes set here.
            CalculateViewSize();

            if (m_bDyn)
            {
                DynamicSpiralLayout spiLayout = p_entity.LayoutStrategy as DynamicSpiralLayout;
                if (spiLayout != null)
                {
                    m_startShift = spiLayout.StartSpiral;
                }
            }

        }

        public override TaskSpeedCategory SpeedCategory
        {
            get { return TaskSpeedCategory.Instant; }
        }

        /// <summary>
        /// Measures how far the child sits off the line from the eye through the parent centre.
        /// rotf points from the child's origin to the parent and toTarget from the eye to the
        /// parent, and the result is the negated angle between them, which is 0 when the child lies
        /// between eye and parent. The axis is their cross product, carried into the parent's local
        /// frame so that it can be post-multiplied onto the parent's rotation.
        /// </summary>
        float CalculateAngleAndAxis(DirEntity p_parent, Entity p_child, DynamicSpiralLayout p_dynSpiLayout, Vector3 p_eyePos, out Vector3 p_axis)
        {
            Matrix trafo = p_child.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.TR_STABILIZE_ORIENTATION);
            Vector3 rotf = p_parent.Pos - Vector3.Transform(new Vector3(0), trafo);
            Vector3 toTarget = p_parent.Pos - p_eyePos;
            p_axis = Vector3.Cross(toTarget, rotf); // rotation axis for rotation from toTarget to rotf
            if (p_dynSpiLayout != null)
            {
                // With the dynamic spiral the turn is restricted to the vertical axis: the axis
                // keeps only the sign of its Y part, and both vectors lose their Y component, so
                // only the horizontal angle is measured.
                if (p_axis.Y > 0) p_axis = new Vector3(0, 1, 0); else p_axis = new Vector3(0, -1, 0);
                rotf.Y = toTarget.Y = 0;
            }
            toTarget.Normalize();
            rotf.Normalize();
            float cosin = Vector3.Dot(rotf, toTarget);
            // The cosine is clamped to [-1, 1] because rounding after normalizing can push it just
            // outside that range, where Acos returns NaN.
            float angle = -(float)(Math.Acos(Math.Min(Math.Max((double)cosin, -1), 1)));

            Matrix tr = p_parent.Tr;
           
            // Zeroing the translation row leaves only rotation and scale, so the inverse maps a
            // world direction into the parent's frame without any offset.
            tr.M43 = tr.M42 = tr.M41 = 0;
            tr = Matrix.Invert(tr);

            p_axis = Vector3.Transform(p_axis, tr);
            p_axis.Normalize();

            return angle;
        }

        private void CalculateViewSize()
        {
            // m_viewSize is the entity's on-screen size, used as the drag distance that equals a
            // quarter turn.
            int viewsize = SphereBrowser.g_sphereBrowserWidget.CalcEntitySize(m_entity, null);

            m_viewSize = (double)viewsize;


            Vector3 target;
            using (Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.ReaderLock)
            {
                // m_ParentToCam points from the parent centre toward the eye, or from the entity's
                // own centre if it has no parent; children are later ranked by how closely they
                // point the same way.
                if (m_entity.Parent != null) m_ParentToCam = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.EyeLocation - m_entity.Parent.Pos;
                else m_ParentToCam = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.EyeLocation - m_entity.Pos;
                m_ParentToCam.Normalize();
                target = m_entity.Pos - Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.EyeLocation;
            }

            // tangent direction axis (basically up)
            CalculateAxes(target);
        }

        /// <summary>
        /// m_axis1 is world up and m_axis2 the horizontal direction across the view, both expressed
        /// in the entity's frame by the translation-free inverse. If the view direction is nearly
        /// parallel to up, the cross product is near zero and m_axis2 stays unnormalized, and
        /// CalculateTrafo's length test then skips it.
        /// </summary>
        private void CalculateAxes(Vector3 p_targetdir)
        {
            Matrix tr = m_entity.Tr;
            tr.M43 = tr.M42 = tr.M41 = 0;
            tr = Matrix.Invert(tr);

            Vector3 tangentdir = new Vector3(0, 1, 0);
            m_axis1 = tangentdir;
            m_axis1 = Vector3.Transform(m_axis1, tr);
            m_axis1.Normalize();

            m_axis2 = Vector3.Cross(tangentdir, p_targetdir);
            if (m_axis2.Length() > 0.0001f)
            {
                m_axis2.Normalize();
                m_axis2 = Vector3.Transform(m_axis2, tr);
                m_axis2.Normalize();
            }
        }

        private void CalculateTrafo()
        {
            // An entity drawn smaller than one unit gets no rotation, and m_trafo stays identity.
            if (m_viewSize < 1) return;

            double dX = 0;
            // Maps drag distance linearly to an angle, capped at a quarter turn: with m_viewSize
            // 400, an m_dx of -100 gives -π/8, and anything beyond ±400 gives ±π/2.
            if (m_dx > m_viewSize) dX = Math.PI / 2; else if (m_dx < -m_viewSize) dX = -Math.PI / 2; else if (m_dx != 0) dX = Math.PI / 2 * m_dx / m_viewSize;

            if (m_axis1.Length() > 0.9f) m_trafo = Matrix.CreateFromAxisAngle(m_axis1, -(float)dX);

            // In the dynamic layout the vertical drag moves the spiral instead, so no tilt is
            // added.
            if (!m_bDyn)
            {
                double dY = 0;
                if (m_dy > m_viewSize) dY = Math.PI / 2; else if (m_dy < -m_viewSize) dY = -Math.PI / 2;
                else if (m_dy != 0) dY = Math.PI / 2 * m_dy / m_viewSize;

                if (m_axis2.Length() > 0.9f) m_trafo *= Matrix.CreateFromAxisAngle(m_axis2, -(float)dY);
            }
        }

        /// <summary>
        /// Applies the drag rotation, then finds the child whose direction from the centre lies
        /// closest to m_ParentToCam. dotval starts at -10, below any dot product of unit vectors,
        /// so the first child is always a candidate.
        /// </summary>
        private void SnapSpiral()
        {
            Vector3 centerPos = m_entity.Pos;
            float dotval = -10;
            Entity pickedEntity = null;
            Matrix scaleTr = Matrix.Identity;

            m_entity.RotationMatrix.Tr = m_startRot * m_trafo;

            foreach (Entity entity in m_entity.ChildrenCopyTS)
            {
                // Each child's transform is refreshed from physics first, so its position reflects
                // the rotation just set.
                entity.Tr = entity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.TR_STANDARD);
                Vector3 entityDirVec = entity.Pos - centerPos;
                entityDirVec.Normalize();
                float dot = Vector3.Dot(entityDirVec, m_ParentToCam);
                if (dot > dotval)
                {
                    if (entity.GetEffectMesh(LOD.Coarse) != null) scaleTr = entity.GetEffectMesh(LOD.Coarse).WorldMx;
                    else if (entity.GetEffectMesh(LOD.Fine) != null) scaleTr = entity.GetEffectMesh(LOD.Fine).WorldMx;

                    dotval = dot;
                    pickedEntity = entity;
                }
            }

            if (pickedEntity == null) return;

            float angle = (float)(Math.Acos(Math.Min(Math.Max((double)dotval, -1), 1)));
            // Snapping only happens within π/36, which is five degrees; farther away, the sphere
            // keeps the plain drag rotation.
            if (angle > (float)Math.PI / 36)
            {
                return;
            }

            Vector3 eyePos;
            using (Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.ReaderLock)
            {
                eyePos = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.EyeLocation;
            }

            Vector3 axis;
            // The angle is measured twice, first at the start rotation and then at the current
            // one, with the current rotation restored in between. The axis from the second call is
            // the one used.
            Matrix spiTr = m_entity.RotationMatrix.Tr;
            m_entity.RotationMatrix.Tr = m_startRot;
            float formerAngle = CalculateAngleAndAxis(m_entity as DirEntity, pickedEntity, null, eyePos, out axis);
            m_entity.RotationMatrix.Tr = spiTr;
            float angle2 = CalculateAngleAndAxis(m_entity as DirEntity, pickedEntity, null, eyePos, out axis);

            if (Math.Abs(angle2) > 0)
            {
                Matrix rot2 = Matrix.CreateFromAxisAngle(axis, angle2);
                m_entity.RotationMatrix.Tr = m_entity.RotationMatrix.Tr * rot2;
                // A sound plays when the drag brought the child nearer the centre than it was at
                // the start, and only for mild steps.
                if (Math.Abs(formerAngle) > Math.Abs(angle2)) PlaySnapSound();
            }
        }

        /// <summary>
        /// Uses the same pick and five-degree test as SnapSpiral, but the correcting turn is about
        /// the vertical axis only, and the spiral shift is then set so that the picked child is
        /// centred.
        /// </summary>
        private void SnapDynSpiral()
        {
            Vector3 centerPos = m_entity.Pos;
            float dotval = -10;
            Entity pickedEntity = null;
            Matrix scaleTr = Matrix.Identity;

            m_entity.RotationMatrix.Tr = m_startRot * m_trafo;

            foreach (Entity entity in m_entity.ChildrenCopyTS)
            {
                entity.Tr = entity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.TR_STANDARD);
                Vector3 entityDirVec = entity.Pos - centerPos;
                entityDirVec.Normalize();
                float dot = Vector3.Dot(entityDirVec, m_ParentToCam);
                if (dot > dotval)
                {
                    if (entity.GetEffectMesh(LOD.Coarse) != null) scaleTr = entity.GetEffectMesh(LOD.Coarse).WorldMx;
                    else if (entity.GetEffectMesh(LOD.Fine) != null) scaleTr = entity.GetEffectMesh(LOD.Fine).WorldMx;

                    dotval = dot;
                    pickedEntity = entity;
                }
            }

            if (pickedEntity == null) return;

            Vector3 posPickedEntity = pickedEntity.Pos;
            float angle = (float)(Math.Acos(Math.Min(Math.Max((double)dotval, -1), 1)));
            if (angle > (float)Math.PI / 36)
            {
                return;
            }

            DirEntity dirEntity = m_entity as DirEntity;
            DynamicSpiralLayout dynSpiLayout = dirEntity.LayoutStrategy as DynamicSpiralLayout;

            Vector3 eyePos;
            using (Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.ReaderLock)
            {
                eyePos = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera.EyeLocation;
            }
            Vector3 axis;
            // The start shift and start rotation are set together to measure the angle as it was
            // when the drag began. Then the current rotation and the dragged shift are set for the
            // second measurement; the dragged shift is the start shift plus 0.01 per unit of m_dy,
            // so 30 gives +0.3.
            dynSpiLayout.SpiralShift = m_startShift;
            Matrix spiTr = m_entity.RotationMatrix.Tr;
            m_entity.RotationMatrix.Tr = m_startRot;
            float formerAngle = CalculateAngleAndAxis(m_entity as DirEntity, pickedEntity, dynSpiLayout, eyePos, out axis);
            m_entity.RotationMatrix.Tr = spiTr;
            dynSpiLayout.SpiralShift = m_startShift + (float)m_dy * 0.01f;
            float angle2 = CalculateAngleAndAxis(m_entity as DirEntity, pickedEntity, dynSpiLayout, eyePos, out axis);

            if (Math.Abs(angle2) > 0)
            {
                Matrix rot2 = Matrix.CreateFromAxisAngle(axis, angle2);
                m_entity.RotationMatrix.Tr = m_entity.RotationMatrix.Tr * rot2;
            }

            {
                // The layout supplies the shift that centres the picked child, and that shift
                // replaces the dragged one.
                float nextSpiShift = dynSpiLayout.GetSpiralshiftForCentering(pickedEntity);
                if (dynSpiLayout.SpiralShift != nextSpiShift) dynSpiLayout.SpiralShift = nextSpiShift;

                // A sound plays when the angle shrank by more than 0.01 since the previous task,
                // or when the centring shift differs by more than 0.01 from the shift before this
                // task.
                if (Math.Abs(m_formerAngle) - Math.Abs(angle2) > 0.01 || Math.Abs(nextSpiShift - m_formerShift) > 0.01)
                {
                    PlaySnapSound();

                    if (pickedEntity != SphereBrowser.g_sphereBrowserWidget.GetActiveEntity())
                    {
                        // The size limit is half the smaller client dimension, so a 1280×720
                        // client gives 360. A picked child larger than that, other than the active
                        // one, becomes the current folder.
                        int minDim = Math.Min(Main.Controller.g_controller.MainControl.ClientRectangle.Width,
                            Main.Controller.g_controller.MainControl.ClientRectangle.Height);
                        minDim = (int)((float)minDim * .5f);
                        bool isVisible;
                        if (SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(pickedEntity, minDim, out isVisible))
                        {
                            SphereBrowser.g_sphereBrowserWidget.ChangeFolderFromMainThread(pickedEntity.URL);
                        }
                    }
                }
                // Stored after every snap within five degrees, whether or not a sound played.
                m_formerAngle = angle2;
            }
        }

        public override string Description
        {
            get { return "RearrangeTask"; }
        }

        void PlaySnapSound()
        {
            if (m_bMild) SphereBrowser.g_sphereBrowserWidget.PlaySnapSound();
        }

        /// <summary>
        /// Walks the tree one level at a time under each parent: all children of p_entity get new
        /// transforms first, then the visible children are descended into. Children not in the
        /// entity manager keep their old transform but are still descended into if visible. The
        /// walk stops as soon as m_finish is set.
        /// </summary>
        void RefreshChildrenWidthSearch(Entity p_entity, PhysicsManagement.TransformationRequestType p_request)
        {
            Entity[] children = p_entity.ChildrenCopyTS;

            foreach (Entity entity in children)
            {
                if (m_finish) return;

                if (entity.IsInEntityManager)
                {
                    entity.Tr = entity.PhysicsVolume.getTr(p_request);
                    entity.UpdateMeshMatrix();

                    entity.UpdateSceneTransformation();
                }

            }

            foreach (Entity entity in children)
            {
                if (m_finish) return;

                if (entity.IsVisible())
                {
                    RefreshChildrenWidthSearch(entity, p_request);
                }
            }
        }


        public override void Execute()
        {
            // A zero drag total leaves the sphere untouched.
            if (m_dx * m_dx + m_dy * m_dy == 0) return;
            CalculateTrafo();

            if (m_bDyn)
            {
                DynamicSpiralLayout spiLayout = (m_entity as DirEntity).LayoutStrategy as DynamicSpiralLayout;
                if (spiLayout != null)
                {
                    // The shift before this task is saved for the sound test, then the dragged
                    // shift is applied before snapping.
                    m_formerShift = spiLayout.SpiralShift;
                    spiLayout.SpiralShift = m_startShift + (float)m_dy * 0.01f;
                }
                SnapDynSpiral();
            }
            else
            {
                if (m_entity.RotationMatrix != null)
                {
                    SnapSpiral();
                }
            }

            if (m_entity.IsVisible())
            {
                DirEntity entity = m_entity as DirEntity;
                // While a child is too large, the warp power drops by one on each task and the
                // camera field of view is set again.
                if (entity.GetTooLargeChild(false) != null)
                {
                    m_entity.PhysicsVolume.HypParam.Power -= 1;
                    entity.SetCamFOV();
                }

                // The sphere's transform now includes the warp surface, and its visible subtree is
                // rebuilt with the same request type.
                m_entity.Tr = m_entity.PhysicsVolume.getTr(PhysicsManagement.TransformationRequestType.TR_INCLUDE_WARP_SURFACE);
                m_entity.UpdateMeshMatrix();
                m_entity.UpdateSceneTransformation();
                RefreshChildrenWidthSearch(m_entity, PhysicsManagement.TransformationRequestType.TR_INCLUDE_WARP_SURFACE);
            }
            return;
        }

        public override float Priority(ref Vector3 p_pos)
        {
            float dist = (m_entity.Pos - p_pos).Length();
            // A folder scores a fifth of its distance to p_pos: at 50 units, a folder gives 10 and
            // anything else gives 50.
            if (m_entity is DirEntity) return dist * 0.2f; else return dist;
        }
    }
}
