using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Main;
using Microsoft.Xna.Framework;
using PhysicsManagement;
using SphereBrowser;
using XnaUtils;
using Xunit;

namespace Tests
{
    // The program as it is built (Program/ beside the tests) in its own application domain, where
    // WidgetManager loads the widget from Widgets/. The bodies of the tests run in that domain (Run),
    // on the test thread, and reach the program's window thread through SB.Ui.
    public class SphereBrowserProgram : IDisposable
    {
        public class Inside : MarshalByRefObject
        {
            Thread m_ui;

            public void Start()
            {
                var settings = (System.Configuration.SettingsBase)typeof(Controller).Assembly.GetType("Main.Properties.Settings").GetProperty("Default").GetValue(null);
                settings["IsBackgroundMusicOn"] = false;
                settings["IsAutoUpdate"] = false;
                m_ui = new Thread(delegate () { Application.Run(new MainForm()); });
                m_ui.SetApartmentState(ApartmentState.STA);
                m_ui.Start();
                SB.Wait(delegate { return SB.Widget != null && SB.Widget.MyComputerEntity != null && SB.Widget.MyComputerEntity.ChildrenCountTS > 0; }, 60);
                SB.Ui(delegate { Controller.g_mainForm.Location = new System.Drawing.Point(0, 0); Controller.g_mainForm.ClientSize = new System.Drawing.Size(1000, 760); });
            }

            public void Run(Action p_body)
            {
                try { p_body(); }
                catch (Exception e) { throw new Exception(e.ToString()); }
            }

            public void Exit()
            {
                Controller.g_mainForm.BeginInvoke((Action)delegate { Controller.g_mainForm.Close(); });
                m_ui.Join(20000);
                foreach (string path in SB.Made)
                    if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
        }

        AppDomain m_domain;
        public Inside Program;

        public SphereBrowserProgram()
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program");
            setup.PrivateBinPath = "Widgets";
            m_domain = AppDomain.CreateDomain("SphereBrowser widget", null, setup);
            Program = (Inside)m_domain.CreateInstanceFromAndUnwrap(typeof(Inside).Assembly.Location, typeof(Inside).FullName);
            Program.Start();
        }

        public void Dispose()
        {
            try { Program.Exit(); }
            finally { AppDomain.Unload(m_domain); }
        }
    }

    // Helpers that run in the program's domain.
    static class SB
    {
        public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203, WM_MOUSEWHEEL = 0x20A, WM_KEYDOWN = 0x100;

        public static global::SphereBrowser.SphereBrowser Widget { get { return global::SphereBrowser.SphereBrowser.g_sphereBrowserWidget; } }

        public static void Ui(Action p_action)
        {
            Controller.g_mainForm.Invoke(p_action);
        }

        public static T Ui<T>(Func<T> p_func)
        {
            T result = default(T);
            Ui(delegate { result = p_func(); });
            return result;
        }

        public static void Wait(Func<bool> p_done, int p_seconds, string p_what = "")
        {
            DateTime end = DateTime.Now.AddSeconds(p_seconds);
            while (!p_done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(p_what);
                Thread.Sleep(100);
            }
        }

        // The tests make their files and folders in My Documents (the home folder, a child of My
        // Computer) while it is shown, so that their spheres come through the file watcher, and remove
        // them there afterwards: deeper spheres, and those of a crowded folder, are too small to be
        // drawn, clicked or flown to.
        public static string Base = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        public static List<string> Made = new List<string>();

        // The entries ("name/" is a folder, "a/b" is inside a), shown as spheres; the paths of the top ones.
        public static string[] Make(params string[] p_entries)
        {
            if (Active != Base)
                Open(Base);
            List<string> top = new List<string>();
            foreach (string entry in p_entries)
            {
                string path = Path.Combine(Base, entry.TrimEnd('/'));
                if (entry.EndsWith("/"))
                    Directory.CreateDirectory(path);
                else
                    File.WriteAllText(path, entry);
                if (entry.TrimEnd('/').IndexOf('/') < 0)
                    top.Add(path);
            }
            Made.AddRange(top);
            foreach (string path in top)
            {
                Wait(() => Entity(path) != null, 10);
                Show(Entity(path));
            }
            return top.ToArray();
        }

        // Removes what the test made, in My Documents shown, and waits until the spheres have gone.
        public static void Clean()
        {
            if (Active != Base)
                Open(Base);
            foreach (string path in Made)
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else
                    File.Delete(path);
            }
            foreach (string path in Made)
                Wait(() => Entity(path) == null, 10);
            Made.Clear();
            Home();
        }

        // Home, once the tasks that it would not wait for are done.
        public static void Home()
        {
            Wait(() => !Widget.MyEntityManager.TaskManagerPool.IsTaskInQueue("RecursiveTransformationUpdateTask"), 10);
            Key(Keys.Home);
        }

        public static Entity Entity(string p_url)
        {
            return Widget.MyEntityManager.UrlToEntity(p_url);
        }

        public static string[] ChildNames(string p_url)
        {
            Entity entity = Entity(p_url);
            return entity == null ? new string[0] : entity.ChildrenCopyTS.Select(c => Path.GetFileName(c.CleanURL)).OrderBy(n => n).ToArray();
        }

        public static string Active { get { return Widget.ActiveDirEntity.URL; } }

        // The wheel magnifies the spheres of the folder shown until this one is drawn.
        public static Entity Show(Entity p_entity)
        {
            for (int i = 0; i < 20 && !p_entity.IsVisible(); i++)
            {
                Send(WM_MOUSEWHEEL, 120 << 16, 500, 380);
                Thread.Sleep(300);
            }
            Assert.True(p_entity.IsVisible(), p_entity.URL + " is not drawn");
            return p_entity;
        }

        // The URL editor's Enter on a folder whose sphere is shown: the folder becomes the one shown
        // once the fly-in has ended.
        public static void Open(string p_folder)
        {
            Wait(() => Entity(p_folder) != null && Entity(p_folder).IsVisible(), 10);
            Ui(delegate { Widget.ChangeFolder(p_folder, true); });
            Wait(() => Active == p_folder && !Ui(() => Animations.IsActive()), 30);
            Wait(() => ((DirEntity)Entity(p_folder)).ParsingFinished, 10);
        }

        // Where the entity's centre is drawn in the window.
        public static System.Drawing.Point ScreenPos(Entity p_entity)
        {
            Vector3 pos;
            GeometryUtil.SpaceToScreen(p_entity.Pos, Widget.GetFilledCameraData(), Widget.Device, out pos);
            return new System.Drawing.Point((int)pos.X, (int)pos.Y);
        }

        // A message as the window gets it, through MainForm.WndProc.
        public static void Send(int p_msg, int p_wParam, int p_x, int p_y)
        {
            Ui(delegate
            {
                Message m = Message.Create(Controller.g_mainForm.Handle, p_msg, (IntPtr)p_wParam, (IntPtr)((p_y << 16) | (p_x & 0xffff)));
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Controller.g_mainForm, new object[] { m });
            });
        }

        public static void Click(Entity p_entity)
        {
            System.Drawing.Point p = Ui(() => ScreenPos(p_entity));
            Send(WM_LBUTTONDOWN, 1, p.X, p.Y);
            Send(WM_LBUTTONUP, 0, p.X, p.Y);
        }

        // A key as the form's KeyDown gets it.
        public static void Key(Keys p_key)
        {
            Ui(delegate
            {
                typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Controller.g_mainForm, new object[] { new KeyEventArgs(p_key) });
            });
        }
    }

    [Collection("X input")]
    public class WidgetTests : IClassFixture<SphereBrowserProgram>
    {
        SphereBrowserProgram m_program;

        public WidgetTests(SphereBrowserProgram p_program)
        {
            m_program = p_program;
        }

        [Fact]
        public void MyComputerShowsTheDrivesAndAFoldersChildrenBecomeSpheres()
        {
            m_program.Program.Run(delegate
            {
                string[] drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName).ToArray();
                Entity[] children = SB.Widget.MyComputerEntity.ChildrenCopyTS;
                Assert.All(drives, d => Assert.Contains(children, c => c.URL == d));

                string folder = SB.Make("f/", "f/a.txt", "f/b.jpg", "f/sub/")[0];
                SB.Open(folder);
                Assert.Equal(new[] { "a.txt", "b.jpg", "sub" }, SB.ChildNames(folder));
                SB.Clean();
            });
        }

        [Fact]
        public void AClickSelectsASecondFliesInBackspaceAndZoomingOutGoUpHomeResets()
        {
            m_program.Program.Run(delegate
            {
                string folder = SB.Make("g/", "g/x.txt")[0];
                Entity entity = SB.Entity(folder);

                SB.Click(entity);
                Assert.True(entity.IsSelected);
                SB.Click(entity);
                SB.Wait(() => SB.Active == folder && !SB.Ui(() => Animations.IsActive()), 20);

                SB.Key(Keys.Back);
                SB.Wait(() => SB.Active == SB.Base && !SB.Ui(() => Animations.IsActive()), 20);

                SB.Open(folder);
                for (int i = 0; i < 40 && SB.Active == folder; i++)
                    SB.Send(SB.WM_MOUSEWHEEL, -120 << 16, 500, 380);
                Assert.Equal(SB.Base, SB.Active);

                SB.Home();
                Assert.Equal("My Computer", SB.Active);
                SB.Clean();
            });
        }

        [Fact]
        public void ALeftDragRotatesTheWheelAndArrowKeysZoom()
        {
            m_program.Program.Run(delegate
            {
                string folder = SB.Make("h/", "h/a.txt", "h/b.txt", "h/c.txt")[0];
                DirEntity entity = (DirEntity)SB.Entity(folder);
                Matrix rotation = entity.RotationMatrix.Tr;
                float shift = ((DynamicSpiralLayout)entity.LayoutStrategy).SpiralShift;

                System.Drawing.Point p = SB.Ui(() => SB.ScreenPos(entity));
                SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
                SB.Send(SB.WM_MOUSEMOVE, 1, p.X + 30, p.Y + 20);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X + 30, p.Y + 20);
                SB.Wait(() => entity.RotationMatrix.Tr != rotation && ((DynamicSpiralLayout)entity.LayoutStrategy).SpiralShift != shift, 10, "drag");

                HyperbolicParam shown = SB.Widget.ActiveDirEntity.PhysicsVolume.HypParam;
                float power = shown.Power;
                SB.Send(SB.WM_MOUSEWHEEL, 120 << 16, 500, 380);
                SB.Wait(() => shown.Power > power, 10, "wheel");
                power = shown.Power;
                SB.Send(SB.WM_KEYDOWN, 38, 0, 0);
                SB.Wait(() => shown.Power > power, 10, "up arrow");
                power = shown.Power;
                SB.Send(SB.WM_KEYDOWN, 40, 0, 0);
                Assert.True(shown.Power < power);
                SB.Clean();
            });
        }
    }
}
