/*
 * Integration tests that create a graphics device on a Windows Forms control. They check the
 * rendering manager and its view, the order in which dialogs render, resizing, and the scene's
 * drawing of meshes and labels. Each test body runs through OnMainThread, calls Init on the
 * manager before anything reads its Device, builds a SceneManager on that device, and ends with
 * manager.Exit. Camera supplies a view from (0, 0, -10) toward the origin at a chosen aspect, and
 * DepthProbe records which dialog rendered when.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaRM;
using XnaSM;
using XnaUtils;
using XNAExtras;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;
using Control = System.Windows.Forms.Control;
using Size = System.Drawing.Size;

namespace Tests
{
    // The scene's effects come from one cache shared by every device, so these tests run one at a time.
    public class SceneRenderingTests
    {
        // The program creates its windows and device on the thread it names "Main Thread", and
        // RenderingViewXna.Resize checks that it is called there.
        static void OnMainThread(Action p_action)
        {
            // Holds an exception thrown on the worker thread so the test thread can rethrow it
            // after Join.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { p_action(); }
                catch (Exception e) { error = e; }
            });
            thread.Name = "Main Thread";
            // Windows Forms controls need a single-threaded apartment, and it must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        static RenderingViewXna NewView(Control p_control, out RenderingManagerXna p_manager)
        {
            // Init creates the device, so Device is read only after it has run. The SceneManager
            // is then built on that device.
            p_manager = new RenderingManagerXna(p_control);
            p_manager.Init();
            var scene = new SceneManager(p_manager.Device);
            scene.Init();
            // The cast relies on AddView returning the view type used for XNA.
            return (RenderingViewXna)p_manager.AddView(p_control, scene);
        }

        static CameraData Camera(float p_aspect)
        {
            var data = new CameraData();
            data.EyeLocation = new Vector3(0, 0, -10);
            data.ViewMx = Matrix.CreateLookAt(data.EyeLocation, Vector3.Zero, Vector3.Up);
            // A 45 degree field of view, with the near plane at 0.1 and the far plane at 100, so
            // the origin, 10 units away, lies inside the view.
            data.ProjectionMx = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45), p_aspect, 0.1f, 100f);
            data.CameraDirNormalized = Vector3.UnitZ;
            return data;
        }

        // Writes down the screen depth of its dialog each time the dialog renders it.
        class DepthProbe : XnaUtils.Control
        {
            /// <summary>
            /// One list is shared by every probe, so the order of its entries is the order in which
            /// the dialogs rendered.
            /// </summary>
            readonly List<int> m_log;
            public DepthProbe(Dialog p_parent, List<int> p_log) : base(p_parent) { m_log = p_log; }
            public override void Render(GraphicsDevice device, float elapsedTime) { m_log.Add(Parent.ScreenDepth); }
        }

        [Fact]
        public void ManagerCreatesItsDeviceOnAWindowsFormsControlAndAddsAView()
        {
            OnMainThread(() =>
            {
                var control = new UserControl { ClientSize = new Size(320, 240) };
                RenderingManagerXna manager;
                RenderingViewXna view = NewView(control, out manager);

                Assert.Equal(320, manager.Device.Viewport.Width);
                Assert.Equal(240, manager.Device.Viewport.Height);
                Assert.NotNull(manager.DefaultFont);
                Assert.NotNull(DialogResourceManager.GetGlobalInstance().Sprite);
                Assert.Equal(1, manager.NumberOfViews);
                Assert.Same(view, manager.GetView(0));
                Assert.Same(manager.Device, view.Device);
                Assert.Same(control, view.DialogFramework.Form);
                Assert.Same(manager.Device, view.DialogFramework.Device);
                Assert.Equal(new Size(320, 240), view.ClientSize);
                manager.Exit();
            });
        }

        [Fact]
        public void FrameRendersDialogsFromHighestScreenDepthToLowestAndAPausedManagerRendersNone()
        {
            OnMainThread(() =>
            {
                var control = new UserControl { ClientSize = new Size(320, 240) };
                RenderingManagerXna manager;
                RenderingViewXna view = NewView(control, out manager);
                var log = new List<int>();
                // The dialogs are added in the order 2, 7, 0, 5. The order 7, 5, 2, 0 asserted
                // below therefore comes from their screen depths, not from when they were added.
                foreach (int depth in new[] { 2, 7, 0, 5 })
                {
                    var dialog = new Dialog(view.DialogFramework);
                    dialog.ScreenDepth = depth;
                    dialog.AddControl(new DepthProbe(dialog, log));
                    view.AddDialog(dialog);
                }

                manager.RenderAllViews();
                Assert.Equal(new[] { 7, 5, 2, 0 }, log);

                // After the manager stops, a frame renders nothing. After StartRendering, one
                // frame logs all four dialogs again.
                manager.StopRenderingAndWaitForStop();
                log.Clear();
                manager.RenderAllViews();
                Assert.Empty(log);

                manager.StartRendering();
                manager.RenderAllViews();
                Assert.Equal(4, log.Count);
                manager.Exit();
            });
        }

        [Fact]
        public void ResizingTheViewResizesTheBackBufferAndTheCameraAspect()
        {
            OnMainThread(() =>
            {
                var control = new UserControl { ClientSize = new Size(320, 240) };
                RenderingManagerXna manager;
                RenderingViewXna view = NewView(control, out manager);

                // The control gets its new size first, and then Resize reads it. 400 by 200 gives
                // an aspect of 400 / 200 = 2.
                control.ClientSize = new Size(400, 200);
                view.Resize();

                Assert.Equal(400, manager.Device.Viewport.Width);
                Assert.Equal(200, manager.Device.Viewport.Height);
                Assert.Equal(new Size(400, 200), view.ClientSize);
                var data = new CameraData();
                // The camera's state is copied into data so its aspect ratio can be checked.
                view.ThreadUnsafeCamera.FillCameraData(data);
                Assert.Equal(2f, data.AspectRatio, 4);
                Assert.True(view.IsRenderAllowed);
                manager.Exit();
            });
        }

        [Fact]
        public void SceneDrawsOpaqueMeshesThenTransparentOnesThenLabelsAndARemovedMeshNoMore()
        {
            OnMainThread(() =>
            {
                var control = new UserControl { ClientSize = new Size(320, 240) };
                RenderingManagerXna manager = new RenderingManagerXna(control);
                manager.Init();
                GraphicsDevice device = manager.Device;
                var scene = new SceneManager(device);
                scene.Init();
                // GetEffectParam gives each mesh its own colour and opacity for this effect.
                var normalMap = (NormalMapEffect)scene.GetWWEffect(typeof(NormalMapEffect));
                // The effect the scene draws with, as the resource cache hands it out.
                Effect effect = ResourceCache.GetGlobalInstance().CreateEffectFromFile(device, Base.FindMediaFile("NormalMapAndReflection.fx"));

                // One page geometry is shared by both meshes, which differ only in world matrix
                // and effect parameters.
                GeometryMesh page = GeometryMesh.CreatePage(device, 0.75f, 1f);
                Matrix transparentWorld = Matrix.CreateTranslation(-1, 0, 0);
                Matrix opaqueWorld = Matrix.CreateTranslation(1, 0, 0);
                // added first, yet drawn after the opaque one
                var transparent = new EffectMesh(page, transparentWorld, "transparent", normalMap.GetEffectParam(Color.Red, 0.5f));
                scene.AddMesh(transparent);
                scene.AddMesh(new EffectMesh(page, opaqueWorld, "opaque", normalMap.GetEffectParam(Color.Blue, 1f)));
                BitmapFont font = ResourceCache.GetGlobalInstance().CreateFont(device, "Segoe_ui_8.xml");
                // The label is placed at the origin, between the two meshes.
                scene.AddLabel("folder", "folder", Vector3.Zero, font, System.Drawing.Color.White, Label3DAlignment.CenteredXY);

                // The labels are drawn in the scene's one sprite batch: a sprite drawn outside Begin
                // and End, or a batch left open, would throw here or on the next frame.
                scene.Render(Camera(4f / 3));
                Assert.Equal(2, scene.MeshCount);
                Assert.Equal(1, scene.LabelCount);
                // The effect is shared, so after a frame it holds the parameters of the last mesh
                // drawn. The transparent mesh's world and an opacity of 0.5 show that it was drawn
                // after the opaque one.
                Assert.Equal(transparentWorld, effect.Parameters["World"].GetValueMatrix());
                Assert.Equal(0.5f, effect.Parameters["Opacity"].GetValueSingle());

                // Once the transparent mesh is removed, the opaque one is the last drawn, so the
                // effect is left with its world and an opacity of 1.
                scene.RemoveMesh(transparent);
                scene.Render(Camera(4f / 3));
                Assert.Equal(1, scene.MeshCount);
                Assert.Equal(opaqueWorld, effect.Parameters["World"].GetValueMatrix());
                Assert.Equal(1f, effect.Parameters["Opacity"].GetValueSingle());
                manager.Exit();
            });
        }
    }
}
