/*
 * Runs end-to-end tests of the sphere browser widget against the real program, loaded from the
 * Program folder into an application domain of its own. SphereBrowserProgram prepares the
 * environment: a private settings folder, and an xdg-open script first on PATH that records what
 * it is asked to open. It then copies the test assemblies beside the program, creates the domain
 * and, through the Inside proxy, starts MainForm on an STA thread. Each test hands its body to
 * Inside.Run, so the body executes in the program's domain. There SB drives the window: it reaches
 * the window thread through Control.Invoke, feeds input straight to WndProc or OnKeyDown, and
 * reads private state by reflection. Tests make entries in My Documents with SB.Make and remove
 * them with SB.Clean, and all tests of WidgetTests share one running program.
 */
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
        /// <summary>
        /// Deriving from MarshalByRefObject makes the test domain hold a proxy, so these methods
        /// run in the program's domain and use that domain's copy of SB's static fields. Start
        /// comes first, Run any number of times after it, and Exit last.
        /// </summary>
        public class Inside : MarshalByRefObject
        {
            Thread m_ui;
            /// <summary>
            /// Set by the window thread if Application.Run throws, and read by the wait in Start.
            /// </summary>
            Exception m_error;

            public void Start()
            {
                // The settings object is reached by reflection by its type name in Main. Music and
                // auto-update are switched off before MainForm is created.
                var settings = (System.Configuration.SettingsBase)typeof(Controller).Assembly.GetType("Main.Properties.Settings").GetProperty("Default").GetValue(null);
                settings["IsBackgroundMusicOn"] = false;
                settings["IsAutoUpdate"] = false;
                // The catch keeps an exception from ending the process, as one left unhandled on a
                // thread would. A crash instead leaves Start's wait unmet, so Start ends with a
                // TimeoutException after 60 seconds.
                m_ui = new Thread(delegate () { try { Application.Run(new MainForm()); } catch (Exception e) { m_error = e; } });
                // The apartment must be set before the thread starts; WinForms and SB's clipboard
                // reads depend on it.
                m_ui.SetApartmentState(ApartmentState.STA);
                m_ui.Start();
                // Start returns only once the widget exists and My Computer has a child sphere, so
                // every test begins with something drawn. Each clause guards the next one against
                // null.
                SB.Wait(() => m_error == null && SB.Widget != null && SB.Widget.MyComputerEntity != null && SB.Widget.MyComputerEntity.ChildrenCountTS > 0, 60, "the widget's My Computer");
            }

            public void Run(Action p_body)
            {
                // What crosses back to the test domain is a plain Exception whose message is the
                // full text of the caught one: its type, message and stack trace.
                try { p_body(); }
                catch (Exception e) { throw new Exception(e.ToString()); }
            }

            public void Exit()
            {
                // BeginInvoke queues the close without waiting, so a busy window thread cannot
                // block this call. Join then gives Application.Run up to 20 seconds to return, and
                // Exit goes on either way.
                Controller.g_mainForm.BeginInvoke((Action)delegate { Controller.g_mainForm.Close(); });
                m_ui.Join(20000);
                // Entries a failed test did not Clean away are deleted here, folders recursively.
                foreach (string path in SB.Made)
                    if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
        }

        AppDomain m_domain;
        public Inside Program;
        /// <summary>
        /// A new folder for each fixture, named with a GUID, so nothing from an earlier run is
        /// found there.
        /// </summary>
        readonly string m_settingsDir = Path.Combine(Path.GetTempPath(), "widget-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The old values are kept so that Dispose can restore them.
        /// </summary>
        readonly string m_oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string m_oldPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Full paths of the assemblies copied into Program/; Dispose deletes them.
        /// </summary>
        readonly List<string> m_copied = new List<string>();

        public SphereBrowserProgram() : this(null) { }
        protected SphereBrowserProgram(string p_config) // p_config: the program's .config, if any
        {
            // the settings in a folder of their own; the desktop's opener a script that records its argument
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_settingsDir);
            string opener = Path.Combine(m_settingsDir, "opener");
            Directory.CreateDirectory(opener);
            // The script appends its arguments to opener/opened, one line per call, and SB.Opened
            // reads them back. Anything the program hands to xdg-open is recorded instead of
            // opened.
            File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$@\" >> \"" + Path.Combine(opener, "opened") + "\"\n");
            // Files written by File.WriteAllText are not executable. chmod is run to completion
            // before the script can be reached.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(opener, "xdg-open")).WaitForExit();
            // Environment variables belong to the process, so the program's domain sees SB_OPENER
            // and PATH too.
            Environment.SetEnvironmentVariable("SB_OPENER", opener);
            // Prepending puts this xdg-open ahead of any other on the Unix PATH.
            Environment.SetEnvironmentVariable("PATH", opener + ":" + m_oldPath);
            // The tests' assembly beside the program, so that it binds to the program's Main.exe and to
            // the widget that WidgetManager loads from Widgets/.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program");
            // Only Tests.dll and xunit.* are copied. Overwriting is allowed, so a copy left by an
            // earlier run is replaced.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                if (Path.GetFileName(file) == "Tests.dll" || Path.GetFileName(file).StartsWith("xunit."))
                {
                    m_copied.Add(Path.Combine(program, Path.GetFileName(file)));
                    File.Copy(file, m_copied[m_copied.Count - 1], true);
                }
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = program;
            setup.PrivateBinPath = "Widgets";
            setup.ConfigurationFile = p_config;
            m_domain = AppDomain.CreateDomain("SphereBrowser widget", null, setup);
            // The new domain resolves this assembly's full name to the copy in Program/. The
            // result is a proxy, so Start runs in the program's domain on this thread.
            Program = (Inside)m_domain.CreateInstanceAndUnwrap(typeof(Inside).Assembly.FullName, typeof(Inside).FullName);
            Program.Start();
        }

        public void Dispose()
        {
            // Exit can throw, for example on a failed delete. The finally still unloads the
            // domain, restores the variables and removes the copies and the settings folder.
            try { Program.Exit(); }
            finally
            {
                // Unloading comes after Exit, so the window thread has had its chance to end
                // first.
                AppDomain.Unload(m_domain);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_oldDataHome);
                Environment.SetEnvironmentVariable("PATH", m_oldPath);
                foreach (string file in m_copied)
                    File.Delete(file);
                if (Directory.Exists(m_settingsDir))
                    Directory.Delete(m_settingsDir, true);
            }
        }
    }

    // The widget's menu items as the host's menus get them.
    class Menu : IWidgetMenu
    {
        /// <summary>
        /// These are keyed by item text, so an item appended twice keeps only its last command and
        /// mark function.
        /// </summary>
        public Dictionary<string, EmptyDelegate> Commands = new Dictionary<string, EmptyDelegate>();
        public Dictionary<string, BoolDelegate> Marks = new Dictionary<string, BoolDelegate>();

        /// <summary>
        /// Only the command and the mark function are recorded; Choose and Marked need nothing
        /// else.
        /// </summary>
        public void Append(string p_text, int p_column, EmptyDelegate p_commandFunc, BoolDelegate p_isEnabledFunc, BoolDelegate p_isMarkedFunc)
        {
            Commands[p_text] = p_commandFunc;
            Marks[p_text] = p_isMarkedFunc;
        }

        /// <summary>
        /// The command runs on the window thread and this call waits for it. A text that was never
        /// appended makes the dictionary throw KeyNotFoundException.
        /// </summary>
        public void Choose(string p_text)
        {
            SB.Ui(delegate { Commands[p_text](); });
        }

        public bool Marked(string p_text)
        {
            return SB.Ui(() => Marks[p_text]());
        }
    }

    // Helpers that run in the program's domain.
    static class SB
    {
        /// <summary>
        /// Windows message numbers that Send passes unchanged to MainForm.WndProc.
        /// </summary>
        public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203, WM_MOUSEWHEEL = 0x20A, WM_KEYDOWN = 0x100;

        /// <summary>
        /// Null until MainForm has created the widget, which is why Start waits on it.
        /// </summary>
        public static global::SphereBrowser.SphereBrowser Widget { get { return global::SphereBrowser.SphereBrowser.g_sphereBrowserWidget; } }

        /// <summary>
        /// Invoke blocks until the action has run on the window thread, so the widget's UI state is
        /// touched only there.
        /// </summary>
        public static void Ui(Action p_action)
        {
            Controller.g_mainForm.Invoke(p_action);
        }

        /// <summary>
        /// Invoke waits for the delegate, so result holds p_func's value by the time it is
        /// returned.
        /// </summary>
        public static T Ui<T>(Func<T> p_func)
        {
            T result = default(T);
            Ui(delegate { result = p_func(); });
            return result;
        }

        /// <summary>
        /// Polls every 100 ms on the calling thread, not on the window thread. Once p_seconds have
        /// passed and p_done is still false, it throws TimeoutException with p_what as its message.
        /// With 10 seconds, that is about 100 checks.
        /// </summary>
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
        /// <summary>
        /// Holds the top-level paths from Make in the program's domain. Clean and Inside.Exit
        /// delete them.
        /// </summary>
        public static List<string> Made = new List<string>();

        // The entries ("name/" is a folder, "a/b" is inside a), shown as spheres; the paths of the top ones.
        public static string[] Make(params string[] p_entries)
        {
            // Entries are made while My Documents is the folder shown, since only then do their
            // spheres arrive through the watcher.
            if (Active != Base)
                Open(Base);
            List<string> top = new List<string>();
            foreach (string entry in p_entries)
            {
                // A file gets its own entry text as its content: "f/a.txt" writes that text into
                // Base/f/a.txt, and an existing file is left alone. A file needs its folder
                // earlier in the list, while CreateDirectory also creates missing parents.
                string path = Path.Combine(Base, entry.TrimEnd('/'));
                if (entry.EndsWith("/"))
                    Directory.CreateDirectory(path);
                else if (!File.Exists(path))
                    File.WriteAllText(path, entry);
                // "f/" and "one.txt" are top level; "f/sub/" is not. Only top-level paths are
                // returned and recorded, since deleting one removes its contents.
                if (entry.TrimEnd('/').IndexOf('/') < 0)
                    top.Add(path);
            }
            Made.AddRange(top);
            foreach (string path in top)
            {
                // Each sphere must appear within 10 seconds. Show then magnifies until it is
                // drawn, so callers can click it at once.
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
            // The list is cleared only after every sphere has left the model, each within 10
            // seconds.
            foreach (string path in Made)
                Wait(() => Entity(path) == null, 10);
            Made.Clear();
            Home();
        }

        // Home, once the tasks that it would not wait for are done.
        public static void Home()
        {
            Read();
            // Home is pressed only after reads and transformation updates have left the queue.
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
            // Each name is the last part of a child's clean URL, sorted with the default string
            // comparison. An unknown URL gives an empty array, so SequenceEqual polls work even
            // before the folder exists.
            return entity == null ? new string[0] : entity.ChildrenCopyTS.Select(c => Path.GetFileName(c.CleanURL)).OrderBy(n => n).ToArray();
        }

        public static string Active { get { return Widget.ActiveDirEntity.URL; } }

        // The wheel magnifies the spheres of the folder shown until this one is drawn.
        public static Entity Show(Entity p_entity)
        {
            // two steps more than needed, away from the size where it would be left out again
            for (int i = 0, more = 2; i < 20 && more > 0; i++)
            {
                // The wheel delta sits in wParam's high word: 120 << 16 is 7,864,320, one notch
                // forward, sent at window point (500, 380).
                Send(WM_MOUSEWHEEL, 120 << 16, 500, 380);
                Thread.Sleep(300);
                // Visible turns count whether or not they are consecutive. If the sphere is first
                // drawn on the third turn, the loop stops after the fourth, after about 1.2
                // seconds of sleeps. If it is never drawn, 20 turns pass and the assert fails.
                if (p_entity.IsVisible())
                    more--;
            }
            Assert.True(p_entity.IsVisible(), p_entity.URL + " is not drawn");
            return p_entity;
        }

        // The URL editor's Enter on a folder whose sphere is shown: the folder becomes the one shown
        // once the fly-in has ended and it has been read.
        public static void Open(string p_folder)
        {
            Read();
            Wait(() => Entity(p_folder) != null && Entity(p_folder).IsVisible(), 10, p_folder + " drawn");
            Ui(delegate { Widget.ChangeFolder(p_folder, true); });
            // Active changes as soon as the switch starts. Waiting for the animations to stop as
            // well keeps the next step from acting mid-flight.
            Wait(() => Active == p_folder && !Ui(() => Animations.IsActive()), 30, "fly to " + p_folder);
            // The cast needs p_folder to be a folder.
            Wait(() => ((DirEntity)Entity(p_folder)).ParsingFinished, 10, "parse " + p_folder);
            Read();
        }

        // A folder that the file watcher did not follow, the one shown or the one shown before, is
        // read again a second after it is entered: until it has been, its spheres are replaced.
        public static void Read()
        {
            object watch = Field(Widget, "m_fileSystemWatch");
            // The field names are private to the widget's watch object, and a missing one makes
            // Field throw. The folder counts as read when no watcher timer is pending and no
            // DirParseTask is queued.
            Wait(() => ((System.Collections.ICollection)Field(watch, "m_timerStates")).Count == 0 && !Widget.MyEntityManager.TaskManagerPool.IsTaskInQueue("DirParseTask"), 10, "read");
        }

        // Where the entity's centre is drawn in the window.
        public static System.Drawing.Point ScreenPos(Entity p_entity)
        {
            Vector3 pos;
            // This reads the camera the widget draws with, which is why PointOn calls it on the
            // window thread.
            GeometryUtil.SpaceToScreen(p_entity.Pos, Widget.GetFilledCameraData(), Widget.Device, out pos);
            return new System.Drawing.Point((int)pos.X, (int)pos.Y);
        }

        // A message as the window gets it, through MainForm.WndProc.
        public static void Send(int p_msg, int p_wParam, int p_x, int p_y)
        {
            Ui(delegate
            {
                // lParam packs y in the high word and x in the low one: for (500, 380) it is (380
                // << 16) | 500 = 24,904,180.
                Message m = Message.Create(Controller.g_mainForm.Handle, p_msg, (IntPtr)p_wParam, (IntPtr)((p_y << 16) | (p_x & 0xffff)));
                // WndProc is protected, so it is invoked by reflection. The message goes straight
                // to the form's handler, not through the queue, and is handled before Send
                // returns.
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Controller.g_mainForm, new object[] { m });
            });
        }

        // A point of the window where a click picks the entity: its centre, or near it where a
        // neighbour is in front.
        public static System.Drawing.Point PointOn(Entity p_entity)
        {
            return Ui(delegate
            {
                System.Drawing.Point c = ScreenPos(p_entity);
                // Tries squares of radius 0, 2, … 10 on a 2-pixel grid, so points up to 10 pixels
                // off are tried, the centre first. The first point that picks the entity wins. If
                // none does, the centre is returned.
                for (int r = 0; r < 12; r += 2)
                    for (int dx = -r; dx <= r; dx += 2)
                        for (int dy = -r; dy <= r; dy += 2)
                            if (Widget.GetPickedEntity(c.X + dx, c.Y + dy) == p_entity)
                                return new System.Drawing.Point(c.X + dx, c.Y + dy);
                return c;
            });
        }

        public static void Click(Entity p_entity)
        {
            System.Drawing.Point p = PointOn(p_entity);
            // A press and a release at one point make a single click; wParam is 1 while the button
            // is down and 0 after.
            Send(WM_LBUTTONDOWN, 1, p.X, p.Y);
            Send(WM_LBUTTONUP, 0, p.X, p.Y);
        }

        public static Menu MainMenu()
        {
            Menu menu = new Menu();
            // The widget appends its main menu items to this recorder, on the window thread.
            Ui(delegate { Widget.AppendMainMenu(menu); });
            return menu;
        }

        // The menu of a right click at this point (the host's context menu).
        public static Menu ContextMenu(System.Drawing.Point p_point)
        {
            Menu menu = new Menu();
            Ui(delegate { Widget.AppendContextMenu(p_point.X, p_point.Y, 0, menu); });
            return menu;
        }

        // What the desktop's opener was asked to open (SphereBrowserProgram puts it first on PATH).
        public static string[] Opened()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("SB_OPENER"), "opened");
            // Each line is the argument text of one call to the script. Before the first call
            // there is no file, and the result is empty.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        // A key held down on the X display while p_action runs, as GetAsyncKeyState sees it.
        public static void Holding(string p_key, Action p_action)
        {
            // The finally releases the key even when p_action throws, so later tests do not start
            // with the key held.
            Display.Xdotool("keydown " + p_key);
            try { p_action(); }
            finally { Display.Xdotool("keyup " + p_key); }
        }

        // A click, unless it is selected already (a second click would fly to it); one that lands
        // while the spheres still settle may miss, and is given again until it selects.
        public static void Select(Entity p_entity)
        {
            // A poll clicks only while the entity is unselected, so a selected entity is never
            // clicked again. Polls are 100 ms apart, for at most 10 seconds.
            Wait(delegate
            {
                if (!p_entity.IsSelected)
                    Click(p_entity);
                return p_entity.IsSelected;
            }, 10, "selection");
        }

        // A button of an in-scene dialog clicked (its Click raised as a click of the user raises it).
        public static void ClickButton(XnaUtils.Button p_button)
        {
            // RaiseClickEvent is not public; it is given the button as sender and true, and runs
            // on the window thread.
            Ui(delegate { typeof(XnaUtils.Button).GetMethod("RaiseClickEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p_button, new object[] { p_button, true }); });
        }

        public static void Type(string p_text)
        {
            // Each character is sent as message 0x102 with its code in wParam, one Send per
            // character: "\b" sends code 8.
            foreach (char c in p_text)
                Send(0x102, c, 0, 0);
        }

        public static object Field(object p_object, string p_name)
        {
            // Finds a non-public instance field on the object's runtime type; private fields of a
            // base type are not found. A field that is not found makes this line throw.
            return p_object.GetType().GetField(p_name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p_object);
        }

        // The files and the drop effect on the system clipboard.
        public static string[] ClipboardFiles(out int p_effect)
        {
            int effect = -1;
            // The clipboard is read on the window thread, which runs in the STA apartment set in
            // Start.
            string[] files = Ui(delegate
            {
                IDataObject data = Clipboard.GetDataObject();
                // With no data or no file list, the result is an empty array and the effect stays
                // -1.
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
                    return new string[0];
                MemoryStream stream = data.GetData("Preferred DropEffect") as MemoryStream;
                // Only the first byte of the stream is taken. If the entry is missing or is not a
                // MemoryStream, the effect stays -1.
                if (stream != null)
                    effect = stream.ToArray()[0];
                return (string[])data.GetData(DataFormats.FileDrop);
            });
            p_effect = effect;
            return files;
        }

        // A key as the form's KeyDown gets it.
        public static void Key(Keys p_key)
        {
            Ui(delegate
            {
                // OnKeyDown is protected, so it is invoked by reflection. Modifiers travel inside
                // p_key, as in Keys.Control | Keys.C.
                typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Controller.g_mainForm, new object[] { new KeyEventArgs(p_key) });
            });
        }
    }

    /// <summary>
    /// xUnit does not run classes of one collection in parallel. These tests share the X display,
    /// My Documents and the clipboard.
    /// </summary>
    [Collection("X input")]
    public class WidgetTests : IClassFixture<SphereBrowserProgram>
    {
        /// <summary>
        /// xUnit builds one program for the class and disposes it after the last test. Each test
        /// therefore starts from the state the previous one left.
        /// </summary>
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
                // Only fixed drives are required among My Computer's children.
                string[] drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName).ToArray();
                Entity[] children = SB.Widget.MyComputerEntity.ChildrenCopyTS;
                Assert.All(drives, d => Assert.Contains(children, c => c.URL == d));

                // Make returns only f, the top entry; its four children are created inside it.
                string folder = SB.Make("f/", "f/a.txt", "f/b.jpg", "f/sub/", "f/sub2/")[0];
                SB.Open(folder);
                Assert.Equal(new[] { "a.txt", "b.jpg", "sub", "sub2" }, SB.ChildNames(folder));

                // the file watcher reads the folder shown again when it changes
                File.WriteAllText(Path.Combine(folder, "c.txt"), "c");
                File.Delete(Path.Combine(folder, "a.txt"));
                // The change happens on disk only, so the new list can come only through the
                // watcher.
                SB.Wait(() => SB.ChildNames(folder).SequenceEqual(new[] { "b.jpg", "c.txt", "sub", "sub2" }), 10, "watcher");
                // and each of two folders in it that change at once, whose names begin alike
                File.WriteAllText(Path.Combine(folder, "sub", "in1.txt"), "1");
                File.WriteAllText(Path.Combine(folder, "sub2", "in2.txt"), "2");
                SB.Wait(() => SB.ChildNames(Path.Combine(folder, "sub")).SequenceEqual(new[] { "in1.txt" }) &&
                              SB.ChildNames(Path.Combine(folder, "sub2")).SequenceEqual(new[] { "in2.txt" }), 10, "watcher in sub and sub2");

                // and a folder that becomes the one shown again, whatever changed in it meanwhile
                SB.Home();
                // These changes are made while My Computer is shown, so entering My Documents must
                // pick them up.
                File.WriteAllText(Path.Combine(folder, "d.txt"), "d");
                File.Delete(Path.Combine(folder, "b.jpg"));
                SB.Open(SB.Base);
                SB.Wait(() => SB.ChildNames(folder).SequenceEqual(new[] { "c.txt", "d.txt", "sub", "sub2" }), 10, "entered again");
                SB.Clean();
            });
        }

        [Fact]
        public void AClickSelectsASecondFliesInBackspaceAndZoomingOutGoUpHomeResets()
        {
            m_program.Program.Run(delegate
            {
                // made[0] is g and made[1] is the long-named file, in argument order.
                string[] made = SB.Make("g/", "g/x.txt", "the volume of the volumes.txt");
                string folder = made[0];
                Entity entity = SB.Entity(folder);
                // a long name's label abbreviates its dictionary words, not where they stand inside longer ones
                SB.Wait(() => SB.Entity(made[1]).LabelText == "the vol of the volumes.txt", 10, "label");

                SB.Click(entity);
                Assert.True(entity.IsSelected);
                // A second click on a selected sphere flies into it.
                SB.Click(entity);
                SB.Wait(() => SB.Active == folder && !SB.Ui(() => Animations.IsActive()), 20);
                Assert.Equal(Cursors.Arrow, SB.Ui(() => Controller.g_controller.MainControl.Cursor));   // the wait cursor of the flight is gone

                // Back goes up one level, from g to My Documents.
                SB.Key(Keys.Back);
                SB.Wait(() => SB.Active == SB.Base && !SB.Ui(() => Animations.IsActive()), 20);

                SB.Open(folder);
                // Zooms out one notch at a time (delta -120 << 16), with no pause between notches,
                // until the folder shown changes; at most 40 notches.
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
                // These values are read before the drag, and the wait compares against them.
                Matrix rotation = entity.RotationMatrix.Tr;
                float shift = ((DynamicSpiralLayout)entity.LayoutStrategy).SpiralShift;

                System.Drawing.Point p = SB.PointOn(entity);
                SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
                // The move is 30 pixels right and 20 down with wParam 1, between the press and the
                // release.
                SB.Send(SB.WM_MOUSEMOVE, 1, p.X + 30, p.Y + 20);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X + 30, p.Y + 20);
                SB.Wait(() => entity.RotationMatrix.Tr != rotation && ((DynamicSpiralLayout)entity.LayoutStrategy).SpiralShift != shift, 10, "drag");

                HyperbolicParam shown = SB.Widget.ActiveDirEntity.PhysicsVolume.HypParam;
                float power = shown.Power;
                // One notch forward is expected to raise Power, which the wait reads again at each
                // poll.
                SB.Send(SB.WM_MOUSEWHEEL, 120 << 16, 500, 380);
                SB.Wait(() => shown.Power > power, 10, "wheel");
                power = shown.Power;
                // Up arrow (38) raises Power; Down arrow (40) is checked at once, without a wait.
                SB.Send(SB.WM_KEYDOWN, 38, 0, 0);
                SB.Wait(() => shown.Power > power, 10, "up arrow");
                power = shown.Power;
                SB.Send(SB.WM_KEYDOWN, 40, 0, 0);
                Assert.True(shown.Power < power);
                SB.Clean();
            });
        }

        [Fact]
        public void ShiftClickSelectsSeveralDeselectAllClearsADoubleClickOpensAFile()
        {
            m_program.Program.Run(delegate
            {
                string[] made = SB.Make("one.txt", "two.txt");
                Entity one = SB.Entity(made[0]), two = SB.Entity(made[1]);
                SB.Click(one);
                // With Shift held, the second click adds to the selection instead of replacing it.
                SB.Holding("shift", () => SB.Click(two));
                Assert.True(one.IsSelected && two.IsSelected);
                Assert.Same(two, SB.Widget.MyEntityManager.GetLastSelectedFileEntity());
                // A Shift-click on a selected sphere removes only that sphere.
                SB.Holding("shift", () => SB.Click(one));
                Assert.False(one.IsSelected);
                Assert.True(two.IsSelected);

                SB.ContextMenu(SB.PointOn(two)).Choose("Deselect All");
                Assert.Empty(SB.Widget.MyEntityManager.GetSelectedEntities());

                System.Drawing.Point p = SB.PointOn(one);
                // Press, release, double-click message and release at one point make a double
                // click. The xdg-open script then records the file's path.
                SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONDBLCLK, 1, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
                SB.Wait(() => SB.Opened().Contains(made[0]), 10);
                SB.Clean();
            });
        }

        [Fact]
        public void TheEightSortsOrderTheFolderShown()
        {
            m_program.Program.Run(delegate
            {
                if (SB.Active != SB.Base)
                    SB.Open(SB.Base);
                string s = Path.Combine(SB.Base, "s");
                Directory.CreateDirectory(Path.Combine(s, "d"));
                string[] names = { "a.txt", "b.jpg", "c.pdf" };
                int[] sizes = { 300, 100, 200 };
                int[] years = { 2001, 2003, 2002 };
                for (int i = 0; i < 3; i++)
                {
                    File.WriteAllText(Path.Combine(s, names[i]), new string('x', sizes[i]));
                    File.SetLastWriteTime(Path.Combine(s, names[i]), new DateTime(years[i], 1, 1));
                }
                // The folder s already exists. Make records it for Clean and waits for its sphere.
                SB.Make("s/");
                SB.Open(s);
                DirEntity folder = (DirEntity)SB.Entity(s);
                Menu menu = SB.MainMenu();
                // Ascending puts the folder d first and descending puts it last. Sizes give b 100,
                // c 200, a 300; dates give a 2001, c 2002, b 2003; types follow jpg, pdf, txt.
                var expected = new Dictionary<string, string>
                {
                    { "Name \u01FD", "d a.txt b.jpg c.pdf" }, { "Name \u01FE", "c.pdf b.jpg a.txt d" },
                    { "Size \u01FD", "d b.jpg c.pdf a.txt" }, { "Size \u01FE", "a.txt c.pdf b.jpg d" },
                    { "Type \u01FD", "d b.jpg c.pdf a.txt" }, { "Type \u01FE", "a.txt c.pdf b.jpg d" },
                    { "Date \u01FD", "d a.txt c.pdf b.jpg" }, { "Date \u01FE", "b.jpg c.pdf a.txt d" },
                };
                foreach (var sort in expected)
                {
                    string item = "Sort by file " + sort.Key;
                    menu.Choose(item);
                    // The order is read fresh at each poll from the children sorted by
                    // SortingRank. The item must be marked and applied within 10 seconds.
                    Func<string> order = () => string.Join(" ", folder.ChildrenCopyTS.OrderBy(c => c.SortingRank).Select(c => Path.GetFileName(c.URL)));
                    SB.Wait(() => menu.Marked(item) && order() == sort.Value, 10, item);
                }
                SB.Clean();
            });
        }

        [Fact]
        public void CutCopyAndPasteGoThroughTheSystemClipboardAndTheClipboardSphere()
        {
            m_program.Program.Run(delegate
            {
                string[] made = SB.Make("c1.txt", "dst/");
                Entity file = SB.Entity(made[0]), dst = SB.Entity(made[1]);
                string pasted = Path.Combine(made[1], "c1.txt");
                int effect;

                // Select waits until the file is selected, so the key acts on it.
                SB.Select(file);
                SB.Key(Keys.Control | Keys.C);
                Assert.Equal(new[] { made[0] }, SB.ClipboardFiles(out effect));
                Assert.Equal(5, effect);
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCopyTS.Any(c => c.CleanURL == made[0]), 10, "clipboard sphere");
                SB.Select(dst);
                SB.Key(Keys.Control | Keys.V);
                SB.Wait(() => File.Exists(pasted), 10, "paste of the copy");
                Assert.True(File.Exists(made[0]));

                File.Delete(pasted);
                SB.Select(file);
                SB.Key(Keys.Control | Keys.X);
                SB.ClipboardFiles(out effect);
                Assert.Equal(2, effect);
                SB.Select(dst);
                SB.Key(Keys.Control | Keys.V);
                SB.Wait(() => File.Exists(pasted) && !File.Exists(made[0]), 10, "paste of the cut");
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCountTS == 0, 10, "emptied after the cut");

                // dst is still selected from the paste, so this copies the folder dst.
                SB.Key(Keys.Control | Keys.C);
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCountTS > 0, 10, "copy of the folder");

                // a folder named as the one it lies in is pasted with its file inside it
                string twin = Path.GetFileName(SB.Base);
                // Make returns only the twin folder, with t.txt inside it.
                Entity twinFolder = SB.Entity(SB.Make(twin + "/", twin + "/t.txt")[0]);
                SB.Select(twinFolder);
                SB.Key(Keys.Control | Keys.C);
                SB.Select(SB.Entity(made[1]));   // the folder shown was read again: a sphere of its own
                SB.Key(Keys.Control | Keys.V);
                SB.Wait(() => File.Exists(Path.Combine(made[1], twin, "t.txt")), 10, "paste of " + twin);

                // the files of a read-only folder that another program copied show in the clipboard sphere
                string locked = SB.Make("ro/", "ro/r.txt")[0];
                // Write permission is removed for everyone, so the folder is read-only while it is
                // read.
                System.Diagnostics.Process.Start("chmod", "a-w " + locked).WaitForExit();
                try
                {
                    SB.Ui(delegate
                    {
                        // A file list and a drop effect stream go on the clipboard, and the widget
                        // is told that the clipboard changed outside it.
                        DataObject data = new DataObject(DataFormats.FileDrop, new[] { locked });
                        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 5, 0, 0, 0 }));
                        Clipboard.SetDataObject(data);
                        SB.Widget.UserMessageHandler(Controller.WM_WWUSER_CLIPBOARDCHANGEDOUTSIDE, 0, 0, "");
                    });
                    SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCopyTS.Any(c => c.CleanURL == Path.Combine(locked, "r.txt")), 10, "read-only folder on the clipboard");
                }
                finally
                {
                    // Write permission is given back to the owner, so Clean can delete the folder.
                    System.Diagnostics.Process.Start("chmod", "u+w " + locked).WaitForExit();
                }
                // Clearing through the sphere's menu must also empty the system clipboard's file
                // list, as the last assert checks.
                SB.ContextMenu(SB.PointOn(SB.Widget.ClipboardEntity)).Choose("Clear clipboard");
                SB.Wait(() => SB.Widget.ClipboardEntity.ChildrenCountTS == 0, 10, "cleared");
                Assert.Empty(SB.ClipboardFiles(out effect));
                SB.Clean();
            });
        }

        [Fact]
        public void NewFolderMakesTheTypedOneAndRefusesAnEmptyNameDeleteAsksFirst()
        {
            m_program.Program.Run(delegate
            {
                // made[0] is nf and made[1] is del.txt.
                string[] made = SB.Make("nf/", "del.txt");
                Entity folder = SB.Entity(made[0]);
                // The name dialog is reached through private fields of the widget's menu, and its
                // button through the dialog's controlList.
                object dialog = SB.Field(SB.Field(SB.Widget, "m_sbMenu"), "m_getStringDialog");
                XnaUtils.Dialog getString = (XnaUtils.Dialog)SB.Field(dialog, "m_getStringDlg");

                SB.Select(folder);
                SB.ContextMenu(SB.PointOn(folder)).Choose("New Folder");
                // The name arrives as character messages; the button with ID 3 is clicked after
                // it.
                SB.Type("made by hand");
                SB.ClickButton(SB.Ui(() => (XnaUtils.Button)((List<XnaUtils.Control>)SB.Field(getString, "controlList")).Single(c => c.ID == 3)));
                SB.Wait(() => Directory.Exists(Path.Combine(made[0], "made by hand")), 10);

                SB.ContextMenu(SB.PointOn(folder)).Choose("New Folder");
                SB.ClickButton(SB.Ui(() => (XnaUtils.Button)((List<XnaUtils.Control>)SB.Field(getString, "controlList")).Single(c => c.ID == 3)));
                // With no name typed, no folder may be made. After half a second nf must still
                // hold only the first folder.
                Thread.Sleep(500);
                Assert.Single(Directory.GetDirectories(made[0]));

                SB.Select(SB.Entity(made[1]));
                SB.Key(Keys.Delete);
                // Delete only opens the message box; the file stays until OK is clicked.
                Assert.True(File.Exists(made[1]));
                SB.ClickButton((XnaUtils.Button)SB.Field(MessageBoxDialog.g_messageBox, "m_okButton"));
                SB.Wait(() => !File.Exists(made[1]), 10);
                SB.Select(folder);
                SB.Key(Keys.Delete);
                SB.ClickButton((XnaUtils.Button)SB.Field(MessageBoxDialog.g_messageBox, "m_okButton"));
                SB.Wait(() => !Directory.Exists(made[0]), 10);
                SB.Clean();
            });
        }

        [Fact]
        public void ThePathBoxAndItsUpButtonNavigateTheSearchBoxSearchesLive()
        {
            m_program.Program.Run(delegate
            {
                string folder = SB.Make("q/", "q/needle1.txt", "q/other.txt", "q/sub/", "q/sub/needle2.txt")[0];
                object urlEditor = SB.Field(SB.Widget, "m_urlEditor");
                EditBox path = (EditBox)SB.Field(urlEditor, "m_editbox"), search = (EditBox)SB.Field(urlEditor, "m_SearchEditbox");
                MethodInfo enter = urlEditor.GetType().GetMethod("OnEnterHit", BindingFlags.NonPublic | BindingFlags.Instance);

                // The text is set and the Enter handler invoked on the window thread.
                SB.Ui(delegate { path.Text = folder; enter.Invoke(urlEditor, new object[] { path, EventArgs.Empty }); });
                SB.Wait(() => SB.Active == folder && !SB.Ui(() => Animations.IsActive()), 20, "Enter");
                // q's children are needle1.txt, other.txt and sub.
                SB.Wait(() => SB.ChildNames(folder).Length == 3, 10, "parsed");

                SB.Ui(delegate { search.Text = ""; Dialog.RequestFocus(search); });
                // needle2.txt lies in q/sub, yet it is listed among q's children while the search
                // runs.
                SB.Type("needle");
                SB.Wait(() => SB.ChildNames(folder).SequenceEqual(new[] { "needle1.txt", "needle2.txt" }), 10, "search");
                // Backspace pressed as the keyboard gives it, its key and then its character, edits the box only
                for (int i = 0; i < 6; i++)
                {
                    // Six passes, one for each letter of "needle".
                    SB.Send(SB.WM_KEYDOWN, (int)Keys.Back, 0, 0);
                    SB.Type("\b");
                }
                SB.Wait(() => SB.ChildNames(folder).SequenceEqual(new[] { "needle1.txt", "other.txt", "sub" }), 10, "search ended");
                SB.Wait(() => !SB.Ui(() => Animations.IsActive()), 20, "still");
                Assert.Equal(folder, SB.Active);
                Assert.Equal("", SB.Ui(() => search.Text));

                // The up button goes from q to My Documents, and the path box follows.
                SB.ClickButton((XnaUtils.Button)SB.Field(urlEditor, "m_upButton"));
                SB.Wait(() => SB.Active == SB.Base && !SB.Ui(() => Animations.IsActive()), 20, "up");
                Assert.Equal(SB.Base, SB.Ui(() => path.Text));
                SB.Clean();
            });
        }

        [Fact]
        public void HelpAboutGraphicsQualityAndTheWidgetsPreferences()
        {
            m_program.Program.Run(delegate
            {
                Menu menu = SB.MainMenu();
                menu.Choose("Help Contents");
                menu.Choose("About Spherebrowser");
                // The record may hold earlier lines, so only the endings of the lines are checked.
                SB.Wait(() => SB.Opened().Length >= 2 && SB.Opened().Any(o => o.EndsWith("HELPindex.html")) && SB.Opened().Any(o => o.EndsWith("SBAbout.htm")), 10);

                DisplayQualitySettings quality = SB.Widget.MyEntityManager.DisplayQualitySettings;
                SB.Ui(() => SB.Widget.SetGraphicsQuality("Low"));
                // "Low" sets a maximum preview resolution of 64, and "High" sets 1024.
                Assert.Equal(64, quality.Current.MaxPreviewResolution);
                SB.Ui(() => SB.Widget.SetGraphicsQuality("High"));
                Assert.Equal(1024, quality.Current.MaxPreviewResolution);

                var settings = XnaSphereBrowser.Properties.Settings.Default;
                // Each command passes a control id and a value to the widget's message handler on
                // the window thread. settings is the program domain's object.
                Action<PrefsDlg.ControlIds, int> command = (id, on) => SB.Ui(() => SB.Widget.UserMessageHandler(Controller.WM_WWUSER_COMMAND, (uint)id, on, ""));
                command(PrefsDlg.ControlIds.TAILLOGICRET1, 1);
                Assert.True(settings.TagsLogicalAnd);
                command(PrefsDlg.ControlIds.TAILLOGICRET2, 1);
                Assert.False(settings.TagsLogicalAnd);
                command(PrefsDlg.ControlIds.SOUNDEFFECTS, 0);
                Assert.False(settings.SoundEffect);
                command(PrefsDlg.ControlIds.SOUNDEFFECTS, 1);
                Assert.True(settings.SoundEffect);

                // A file named after the stored login is created in the temp folder, so the
                // command has one to delete.
                string temp = Path.Combine(Path.GetTempPath(), "delicious_links_" + settings.DeliciousLogin + ".xml");
                File.WriteAllText(temp, "<posts />");
                command(PrefsDlg.ControlIds.DELICIOUS_DELTMP, 1);
                Assert.False(File.Exists(temp));
            });
        }

        [Fact]
        public void APictureGetsThumbnailsOfItsShape()
        {
            m_program.Program.Run(delegate
            {
                if (SB.Active != SB.Base)
                    SB.Open(SB.Base);
                // Six random hex digits make the name new on each run, so no old thumbnail can
                // already be at the awaited path.
                string name = "pic" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png", picture = Path.Combine(SB.Base, name);
                // The bitmap is 200 by 100, so its width over height is 2.
                using (var bitmap = new System.Drawing.Bitmap(200, 100))
                    bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
                SB.Make(name);

                PreviewManager previews = SB.Widget.MyEntityManager.PreviewManager;
                string thumb = previews.GenerateThumbPath(picture, 64, false);
                SB.Wait(() => File.Exists(thumb), 20, "thumbnail");
                Thread.Sleep(500);
                using (var image = System.Drawing.Image.FromFile(thumb))
                    Assert.Equal(2.0, (double)image.Width / image.Height, 1);
                SB.Clean();
                // The size-0 path with "_0.png" turned into "_*" gives a pattern for this
                // picture's thumbnails of every size, and each one is deleted.
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(thumb), Path.GetFileName(previews.GenerateThumbPath(picture, 0, false)).Replace("_0.png", "_*")))
                    File.Delete(file);
            });
        }
    }
}
