/*
 * Unit tests of the physics volumes. They cover ray picking over the volumes held by a
 * PhysicsManager, a rectangle's ray hit, the chain of transformation links that builds a volume's
 * world matrix, and the fish-eye and hyperbolic-shift links. Each test builds its own manager,
 * volumes and links, so no state passes from one test to the next.
 */
using Microsoft.Xna.Framework;
using PhysicsManagement;
using Xunit;

namespace Tests
{
    public class PhysicsTests
    {
        /// <summary>
        /// An event receiver whose handlers do nothing. HasForceField returns the public ForceField
        /// field, so a test can mark one volume as having a force field and leave the others
        /// without one.
        /// </summary>
        class Receiver : IPhysicsEventReceiver
        {
            public bool ForceField;
            public void OnInCenter() { }
            public void OnOutOfCenter() { }
            public void RotateInPlace(short x, short y, Matrix startRot, int sumx, int sumy) { }
            public string Description { get { return "test"; } }
            public bool HasForceField() { return ForceField; }
        }

        static SphereVolume Sphere(IPhysicsEventReceiver receiver, float x, float z, float radius)
        {
            // The scale comes before the translation, so the unit sphere is grown to the radius
            // and then moved to (x, 0, z). The first test's distances show that this matrix alone
            // places the sphere when no link is given.
            return new SphereVolume(receiver, null, Matrix.CreateScale(radius) * Matrix.CreateTranslation(x, 0, z), 1);
        }

        [Fact]
        public void PicksTheNearestVolumeTheRayHitsAndNoneWhenItMisses()
        {
            var manager = new PhysicsManager();
            var near = new Receiver();
            var far = new Receiver { ForceField = true };
            var farVolume = Sphere(far, 0, -20, 2);
            var nearVolume = Sphere(near, 0, -10, 1);
            manager.AddPhysicsVolumeTS(farVolume);
            manager.AddPhysicsVolumeTS(nearVolume);
            manager.AddPhysicsVolumeTS(Sphere(new Receiver(), 50, -10, 1));

            float dist, ffDist;
            PhysicsVolume withFF;
            Vector3 ffPoint;
            // The ray goes from the origin along -Z. The near sphere, centred at z = -10 with
            // radius 1, is first met at z = -9, so dist is 9. The far sphere, centred at -20 with
            // radius 2, is met at -18, so ffDist is 18. The sphere at x = 50 is off the ray. Only
            // the far receiver has a force field, so withFF is the far volume even though the near
            // one is picked.
            var picked = manager.PickedVolume(Vector3.Zero, new Vector3(0, 0, -1), out dist, out withFF, out ffPoint, out ffDist);
            Assert.Same(nearVolume, picked);
            Assert.Equal(9f, dist, 3);
            Assert.Same(near, manager.LastPicked);
            Assert.Same(farVolume, withFF);
            Assert.Equal(18f, ffDist, 3);
            Assert.Equal(-18f, ffPoint.Z, 3);

            // A ray along +Y misses all three spheres, so no volume is picked and none with a
            // force field is reported.
            Assert.Null(manager.PickedVolume(Vector3.Zero, new Vector3(0, 1, 0), out dist, out withFF, out ffPoint, out ffDist));
            Assert.Null(withFF);

            // With the near sphere removed, the far one becomes the nearest volume on the -Z ray.
            manager.RemovePhysicsVolumeTS(nearVolume);
            Assert.Same(farVolume, manager.PickedVolume(Vector3.Zero, new Vector3(0, 0, -1), out dist, out withFF, out ffPoint, out ffDist));
        }

        [Fact]
        public void RectangleIsHitFromItsFrontInsideItsBoundsOnly()
        {
            // A 4 by 2 rectangle moved to y = 5. The ray from x = 3 lies beyond half of either
            // side, and the ray from y = 10 going down meets the rectangle from its back.
            var rect = new RectVolume(null, null, Matrix.CreateTranslation(0, 5, 0), 4, 2);
            Vector3 pos;
            Assert.True(rect.IsIntersecting(Vector3.Zero, new Vector3(0, 1, 0), out pos));
            Assert.Equal(new Vector3(0, 5, 0), pos);
            Assert.False(rect.IsIntersecting(new Vector3(3, 0, 0), new Vector3(0, 1, 0), out pos));
            Assert.False(rect.IsIntersecting(new Vector3(0, 10, 0), new Vector3(0, -1, 0), out pos));
        }

        [Fact]
        public void TransformationChainGivesTheWorldMatrixAndCachesOnDontInvoke()
        {
            var rotation = new SharedTransformation(Matrix.CreateRotationY(MathHelper.PiOver2));
            var root = new ScaleLink(null, new ScaleContainer { Scale = 2 });
            var volume = new SphereVolume(null, new RotationLink(root, rotation), Matrix.Identity, 1);

            // Root scale 2 under a quarter turn about Y. The turn takes (1, 0, 0) to (0, 0, -1),
            // and the scale takes that to (0, 0, -2).
            Matrix world = volume.getTr(TransformationRequestType.Undefined);
            Vector3 p = Vector3.Transform(new Vector3(1, 0, 0), world);
            Assert.Equal(0f, p.X, 4);
            Assert.Equal(-2f, p.Z, 4);

            // The rotation is changed after the first request. DontInvoke still returns the matrix
            // from before the change, while a Rotation request gives only the root's scale of 2.
            rotation.Tr = Matrix.Identity;
            Assert.Equal(world, volume.getTr(TransformationRequestType.DontInvoke));
            Assert.Equal(Matrix.CreateScale(2), volume.getTr(TransformationRequestType.Rotation));

            var inverse = new InverseRotationLink(root, new SharedTransformation(Matrix.CreateTranslation(1, 2, 3)));
            // This link uses the inverse of its translation, so (1, 2, 3) is taken back to the
            // origin.
            Assert.Equal(new Vector3(0, 0, 0), Vector3.Transform(new Vector3(1, 2, 3), inverse.getTr(TransformationRequestType.Undefined)));
        }

        [Fact]
        public void FishEyeDoesNotShiftTheObjectOnThePickLineAndZoomsIt()
        {
            var pick = new PickData { pStart = new Vector3(0, 0, 10), vDir = new Vector3(0, 0, -1) };
            var link = new FishEyeLink(new ScaleLink(null, new ScaleContainer { Scale = 1 }), 8, false, pick);
            // The pick ray runs from (0, 0, 10) down the Z axis through the object at the origin.
            // The result is therefore a pure scale with no translation.
            Assert.Equal(Matrix.CreateScale(3), link.getTr(TransformationRequestType.Undefined));
        }

        // The camera looks from (0, 0, -3000) at (-200, 0, 0), as the widget sets it: a mesh is shifted
        // away from that view axis, so one on the axis stays and one just beside it moves sideways only.
        [Fact]
        public void HyperbolicShiftMovesAMeshAwayFromTheViewAxisOfACameraThatLooksBesideTheOrigin()
        {
            var camera = new CameraForceFieldData { m_EyePos = new Vector3(0, 0, -3000), m_TargetPos = new Vector3(-200, 0, 0) };
            var folder = Sphere(null, 0, 0, 1000);
            // A point 90 percent of the way from the eye to the target, so it lies on the view
            // axis.
            Vector3 onAxis = camera.m_EyePos + 0.9f * (camera.m_TargetPos - camera.m_EyePos);
            foreach (float beside in new[] { 0f, 1f })
            {
                Vector3 position = onAxis + new Vector3(0, beside, 0);
                var mesh = new SphereVolume(null, null, Matrix.CreateScale(10) * Matrix.CreateTranslation(position), 1);
                var link = new HyperbolicShiftedLink(mesh, camera, folder, folder, 1, new HyperbolicParam(), new ActiveFolderContainer(folder), 60);
                // The shift is the link's world translation minus the place where the mesh was
                // put.
                Vector3 shift = link.getTr(TransformationRequestType.Undefined).Translation - position;
                Assert.Equal(0f, shift.X, 3);
                Assert.Equal(0f, shift.Z, 3);
                if (beside == 0)
                    Assert.Equal(0f, shift.Y, 3);
                else
                    Assert.InRange(shift.Y, 0.01f, 1f);
            }
        }
    }
}
