/*
 * Runs the built program end to end against a local HTTP server and observes it from outside.
 * RunningProgram copies the served files to a temp folder, starts the server, puts a recording
 * xdg-open first on PATH, writes Main.exe.config with the server's address and points
 * XDG_DATA_HOME at a fresh folder. It then starts Main.exe in a second application domain through
 * an Inside proxy. Inside runs its reads and commands on the program's UI thread where needed,
 * reaches private fields by reflection, and returns strings, points, arrays or serializable Banner
 * values across the domain boundary. The tests check the server's request log, the opener's
 * record, and the program's forms and message box; Dispose restores PATH and XDG_DATA_HOME and
 * deletes the temp folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Main;
using StubServer;
using XnaUtils;
using Xunit;

namespace Tests
{
    // The program as it is built (Program/ beside the tests: Main.exe with its Media, Widgets and
    // Updater.exe) running in its own application domain, whose .config points the hosts at a
    // stand-in server on a free loopback port, the way the start command's Main.exe.config does.
    // The desktop's opener (xdg-open, which FileUtils.ShellStart runs for a URL or a document) is a
    // script first on PATH that records what it was asked to open.
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// Serializable, so Inside can hand copies of it back across the domain boundary.
        /// </summary>
        [Serializable]
        public class Banner
        {
            public string Image, Link;
            /// <summary>
            /// Instance tells banner bar objects apart, Frame is the bar's current animation frame,
            /// and X, Y are the bar's centre in screen coordinates.
            /// </summary>
            public int Instance, Frame, X, Y;
        }

        // Lives in the program's domain; every call that touches the program runs on its UI thread.
        public class Inside : MarshalByRefObject
        {
            /// <summary>
            /// The thread that runs Main; m_error keeps any exception that escapes Main so that
            /// Wait can report it.
            /// </summary>
            Thread m_ui;
            Exception m_error;

            // a field of the object (or a static one of the type), private ones of its base classes too
            static object Get(object p_object, string p_field)
            {
                // Starts at the Type itself when a Type is passed, for a static field, and
                // otherwise at the object's type, then walks BaseType. GetField with these flags
                // does not return private fields declared by a base class, which is why the walk
                // is needed.
                for (Type type = p_object as Type ?? p_object.GetType(); ; type = type.BaseType)
                {
                    FieldInfo field = type.GetField(p_field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                    if (field != null)
                        return field.GetValue(p_object is Type ? null : p_object);
                }
            }

            static void Set(object p_object, string p_field, object p_value)
            {
                // Unlike Get, this looks only at the object's own type and only at non-public
                // instance fields.
                p_object.GetType().GetField(p_field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(p_object, p_value);
            }

            // Runs Main.exe's Main in this domain on a thread of its own and waits until the window is up.
            public void Start(string p_exe)
            {
                m_ui = new Thread(delegate ()
                {
                    try { AppDomain.CurrentDomain.ExecuteAssembly(p_exe); }
                    catch (Exception e) { m_error = e; }
                });
                // The apartment must be set before Start; Windows Forms expects a single-threaded
                // apartment on its UI thread.
                m_ui.SetApartmentState(ApartmentState.STA);
                m_ui.Start();
                // Up to a minute for the main window to show and for the in-scene message box to
                // be created, which MessageBox and MessageBoxOk rely on.
                Wait(delegate { return Controller.g_mainForm != null && Controller.g_mainForm.Visible && MessageBoxDialog.g_messageBox != null; }, 60);
                // on the screen (the widget's smallest size): the start-up sets the saved place and size last
                Wait(delegate
                {
                    // Each pass waits half a second, then on the UI thread checks whether the
                    // window is already at (0, 0) with client size 1000 by 760 and puts it there.
                    // The loop ends only on a pass that finds it already in place, so the later
                    // screen clicks hit where the tests expect.
                    Thread.Sleep(500);
                    return Ui(delegate
                    {
                        bool placed = Controller.g_mainForm.Location == Point.Empty && Controller.g_mainForm.ClientSize == new Size(1000, 760);
                        Controller.g_mainForm.Location = Point.Empty;
                        Controller.g_mainForm.ClientSize = new Size(1000, 760);
                        return placed;
                    });
                }, 30);
            }

            void Wait(Func<bool> p_done, int p_seconds)
            {
                DateTime end = DateTime.Now.AddSeconds(p_seconds);
                while (!p_done())
                {
                    // The program's failure is checked before the deadline, so a crash is reported
                    // with its cause rather than as a timeout.
                    if (m_error != null)
                        throw new Exception("the program failed", m_error);
                    if (DateTime.Now > end)
                        throw new TimeoutException();
                    Thread.Sleep(100);
                }
            }

            T Ui<T>(Func<T> p_function)
            {
                // Invoke blocks until the delegate has run on the window's thread and returns its
                // result boxed, so this works only once the main form exists.
                return (T)Controller.g_mainForm.Invoke(p_function);
            }

            public void Execute(int p_command, int p_param)
            {
                // The command travels as an int and is cast back to the program's enum here, with
                // an empty string as the third argument.
                Ui(delegate { CommandManager.Execute((CommandManager.UserCommand)p_command, p_param, ""); return true; });
            }

            // AutoUpdate waits for the outcome of a check
            public bool Checking
            {
                // Reads AutoUpdate's static private flag directly, not through the UI thread.
                get { return (bool)Get(typeof(AutoUpdate), "m_timerOn"); }
            }

            public string LastUpDate
            {
                get { return Main.Properties.Settings.Default.LastUpDate; }
            }

            // "type: text" of the program's visible Windows Forms besides the main one, with their
            // labels' text
            public string[] Forms()
            {
                return Ui(delegate
                {
                    List<string> forms = new List<string>();
                    foreach (Form form in Application.OpenForms)
                        if (form != Controller.g_mainForm && form.Visible)
                        {
                            string text = form.GetType().Name + ": " + form.Text;
                            foreach (System.Windows.Forms.Control control in form.Controls)
                                if (control is Label)
                                    text += " | " + control.Text.Replace("\n", " ");
                            forms.Add(text);
                        }
                    return forms.ToArray();
                });
            }

            public void ClickButton(string p_form, string p_button)
            {
                Ui(delegate
                {
                    foreach (Form form in Application.OpenForms)
                        if (form.GetType().Name == p_form)
                            foreach (System.Windows.Forms.Control control in form.Controls)
                                if (control is System.Windows.Forms.Button && control.Text == p_button)
                                {
                                    // BeginInvoke queues the click, so this call returns before
                                    // the click's handler runs, even when that handler opens a
                                    // dialog or ends the program.
                                    form.BeginInvoke((Action)((System.Windows.Forms.Button)control).PerformClick);
                                    return true;
                                }
                    // The exception is thrown on the UI thread and comes back to the caller
                    // through Invoke.
                    throw new InvalidOperationException("no button " + p_button + " on " + p_form);
                });
            }

            // the value the download dialog's bar was last set to, or -1 if it was never made (read
            // once the program has ended)
            public int DownloadProgress()
            {
                DownLoadProcess dialog = (DownLoadProcess)Get(typeof(AutoUpdate), "m_progressDlg");
                // -1 when the download dialog field is null; otherwise the bar's Value, which is
                // 100 after a finished download in the update test.
                return dialog == null ? -1 : ((ProgressBar)Get(dialog, "m_progressBar")).Value;
            }

            // the text lines of the in-scene message box, or null while it is hidden
            public string MessageBox()
            {
                return Ui(delegate
                {
                    Dialog dialog = (Dialog)Get(MessageBoxDialog.g_messageBox, "m_messBoxDlg");
                    // A minimized message box dialog counts as hidden.
                    if (dialog.IsMinimized)
                        return null;
                    List<string> lines = new List<string>();
                    foreach (XnaUtils.Control control in (List<XnaUtils.Control>)Get(dialog, "controlList"))
                        if (control.GetType() == typeof(StaticText))
                            lines.Add(((StaticText)control).GetTextCopy());
                    return string.Join("\n", lines);
                });
            }

            // the screen point at the middle of the in-scene message box's OK button
            public Point MessageBoxOk()
            {
                return Ui(delegate
                {
                    Dialog dialog = (Dialog)Get(MessageBoxDialog.g_messageBox, "m_messBoxDlg");
                    XnaUtils.Button ok = (XnaUtils.Button)Get(MessageBoxDialog.g_messageBox, "m_okButton");
                    Point at = ok.GetLocation();
                    // The dialog's location plus its caption height plus the button's own location
                    // gives the button's top-left in the form's client area; half the button's
                    // size is added and PointToScreen turns the result into screen coordinates.
                    return Controller.g_mainForm.PointToScreen(new Point(dialog.Location.X + at.X + ok.Width / 2,
                        dialog.Location.Y + dialog.CaptionHeight + at.Y + ok.Height / 2));
                });
            }

            // Advertisement's timer ticks every p_milliseconds from now on, where it would wait 3 minutes
            public void BannerTimer(int p_milliseconds)
            {
                Ui(delegate
                {
                    Advertisement ads = Advertisement.g_advertisement;
                    // Both interval fields and the running timer's Interval get the new value.
                    Set(ads, "m_intervalLong", p_milliseconds);
                    Set(ads, "m_interval", p_milliseconds);
                    ((System.Windows.Forms.Timer)Get(ads, "m_timer")).Interval = p_milliseconds;
                    return true;
                });
            }

            public Banner[] Banners()
            {
                return Ui(delegate
                {
                    List<Banner> banners = new List<Banner>();
                    foreach (string field in new[] { "m_banner1", "m_banner2" })
                    {
                        // A bar that is not there is skipped, so fewer than two banners can come
                        // back.
                        BannerBar bar = (BannerBar)Get(Advertisement.g_advertisement, field);
                        if (bar == null)
                            continue;
                        Dialog dialog = (Dialog)Get(bar, "m_dockingDlg");
                        Banner banner = new Banner();
                        banner.Image = (string)Get(bar, "m_iconName");
                        banner.Link = (string)Get(bar, "m_URL");
                        banner.Frame = (int)Get(bar, "m_currentFrame");
                        // The identity hash tells bar objects apart, so the banner test can count
                        // how many different bars have been shown.
                        banner.Instance = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bar);
                        Point centre = Controller.g_mainForm.PointToScreen(new Point(dialog.Location.X + dialog.Width / 2, dialog.Location.Y + dialog.Height / 2));
                        banner.X = centre.X;
                        banner.Y = centre.Y;
                        banners.Add(banner);
                    }
                    return banners.ToArray();
                });
            }

            public bool Exited
            {
                // Join(0) does not wait: true once the program's thread has ended, or when it was
                // never started.
                get { return m_ui == null || m_ui.Join(0); }
            }

            // closes the dialogs that are open, then the window, once the widget's flight has ended
            // (the program does not end while one is under way)
            public void Exit()
            {
                if (!Exited)
                    Wait(delegate { return !(bool)Type.GetType("SphereBrowser.Animations, XnaSphereBrowser").GetMethod("IsActive").Invoke(null, null); }, 20);
                if (!Exited)
                    Controller.g_mainForm.BeginInvoke((Action)delegate
                    {
                        // The open forms are copied first, since closing a form removes it from
                        // Application.OpenForms.
                        foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
                            if (form != Controller.g_mainForm)
                                form.Close();
                        Controller.g_mainForm.Close();
                    });
                // Waits up to 20 seconds for Main to return.
                m_ui.Join(20000);
            }
        }

        /// <summary>
        /// Host is the server's base address and ends with "/", since the tests append page names
        /// such as "about.html" to it.
        /// </summary>
        public Server Server;
        public string Host, Files;
        public Inside Program;
        public StringWriter ServerLog = new StringWriter();
        AppDomain m_domain;
        /// <summary>
        /// m_path and m_xdg keep the values that Dispose puts back.
        /// </summary>
        string m_opener, m_path, m_xdg;

        public static string ProgramFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program"); }
        }

        // The server serves a copy of stubs/server's files, whose versions.dat names p_version, and
        // which p_prepare may change first.
        public RunningProgram(string p_version = "1.0.0.0", bool p_hostDown = false, Action<string> p_prepare = null)
        {
            // A fresh folder name per run, so runs never share served files.
            Files = Path.Combine(Path.GetTempPath(), "hosts_" + Guid.NewGuid().ToString("N"));
            Copy(ServerTests.Files, Files);
            // The version is written before p_prepare runs, so p_prepare sees the new
            // versions.dat.
            Version = p_version;
            if (p_prepare != null)
                p_prepare(Files);
            Server = ServerTests.Start(new Dictionary<string, string>(), out Host, Files);
            // Synchronized, because the server writes the log from its own threads while Requests
            // reads it.
            Server.Log = TextWriter.Synchronized(ServerLog);
            if (p_hostDown)
                Server.Stop();
            m_opener = Path.Combine(Path.GetTempPath(), "opener_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_opener);
            // The script appends its arguments to the file "opened", one line per call.
            File.WriteAllText(Path.Combine(m_opener, "xdg-open"), "#!/bin/sh\necho \"$@\" >> \"" + Path.Combine(m_opener, "opened") + "\"\n");
            Process.Start("chmod", "+x " + Path.Combine(m_opener, "xdg-open")).WaitForExit();
            m_path = Environment.GetEnvironmentVariable("PATH");
            // Prepended with ':' as PATH separator, so this xdg-open is found before any other.
            Environment.SetEnvironmentVariable("PATH", m_opener + ":" + m_path);
            // Main.exe.config beside Main.exe pointing at the server, as the start command writes it
            File.WriteAllText(Path.Combine(ProgramFolder, "Main.exe.config"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.config"))
                .Replace("http://127.0.0.1:8765/", Host));
            // The folder must exist because the new domain probes Widgets for assemblies.
            Directory.CreateDirectory(Path.Combine(ProgramFolder, "Widgets"));
            // the settings of a first start: a user.config of its own
            m_xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The data folder lies under m_opener, so Dispose deletes it with the script.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(m_opener, "data"));

            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = ProgramFolder;
            setup.ConfigurationFile = Path.Combine(ProgramFolder, "Main.exe.config");
            setup.PrivateBinPath = "Widgets";
            // Environment variables belong to the process, so the new domain sees the PATH and
            // XDG_DATA_HOME set above.
            m_domain = AppDomain.CreateDomain("SphereBrowser", null, setup);
            Program = (Inside)m_domain.CreateInstanceAndUnwrap(typeof(Inside).Assembly.FullName, typeof(Inside).FullName);
            Program.Start(Path.Combine(ProgramFolder, "Main.exe"));
        }

        // the version that the server's versions.dat names
        public string Version
        {
            set
            {
                string file = Path.Combine(Files, "versions.dat");
                string[] fields = File.ReadAllText(file).Split('"');
                fields[3] = value;
                File.WriteAllText(file, string.Join("\"", fields));
            }
        }

        static void Copy(string p_from, string p_to)
        {
            Directory.CreateDirectory(p_to);
            foreach (string file in Directory.GetFiles(p_from))
                File.Copy(file, Path.Combine(p_to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(p_from))
                Copy(folder, Path.Combine(p_to, Path.GetFileName(folder)));
        }

        /// <summary>
        /// Unlike Inside.Wait, this one has no program failure to report, only the timeout.
        /// </summary>
        public static void Wait(Func<bool> p_done, int p_seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(p_seconds);
            while (!p_done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Click(Point p_screen)
        {
            // xdotool moves the real pointer to screen coordinates, waits 0.3 seconds and clicks
            // button 1; Start placed the window at (0, 0) so that these points line up.
            Display.Xdotool("mousemove " + p_screen.X + " " + p_screen.Y + " sleep 0.3 click 1");
        }

        // what the shell was asked to open, one line each
        public string[] Opened
        {
            get
            {
                string file = Path.Combine(m_opener, "opened");
                // An empty array until the script has run once.
                return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            }
        }

        // the server's requests so far, "GET /path status" each
        public string[] Requests
        {
            // One entry per line the server wrote, with empty lines dropped.
            get { return ServerLog.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public void Dispose()
        {
            // The finally part runs even when Exit fails, so the domain is unloaded, the variables
            // restored, the folders deleted and the server stopped.
            try { Program.Exit(); }
            finally
            {
                AppDomain.Unload(m_domain);
                Environment.SetEnvironmentVariable("PATH", m_path);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_xdg);
                Directory.Delete(m_opener, true);
                Directory.Delete(Files, true);
                Server.Stop();
            }
        }
    }

    /// <summary>
    /// xUnit does not run the tests of one collection in parallel, so these real mouse clicks
    /// cannot interleave.
    /// </summary>
    [Collection("X input")]
    public class HostsTests
    {
        // The server's advertisers.xml names two advertisers, one animated, with banners of names
        // of their own (downloads go to a shared temp folder), one that is switched off, and one
        // whose banner the host lacks.
        static string TwoAdvertisers(string p_files)
        {
            // A fresh prefix per run, so the downloaded files in the shared Ad folder cannot be
            // mixed up between runs.
            string tag = Guid.NewGuid().ToString("N");
            string ads = Path.Combine(p_files, "Advertisement");
            File.Copy(Path.Combine(ads, "local.png"), Path.Combine(ads, tag + "_still.png"));
            File.Copy(Path.Combine(ads, "blink_000.png"), Path.Combine(ads, tag + "_blink_000.png"));
            File.Copy(Path.Combine(ads, "blink_001.png"), Path.Combine(ads, tag + "_blink_001.png"));
            // The test later expects each {server} link to have become the host's address; Off has
            // priority 0 and Gone's image is never copied to the host.
            File.WriteAllText(Path.Combine(ads, "advertisers.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Advertisers>\n" +
                "<Advertiser Name=\"Still\" Priority=\"1\" BannerImage=\"" + tag + "_still.png\" Link=\"{server}/about.html\" FrameCount=\"1\" TimestepInSeconds=\"1\" />\n" +
                "<Advertiser Name=\"Blink\" Priority=\"1\" BannerImage=\"" + tag + "_blink_000.png\" Link=\"{server}/changelog.html\" FrameCount=\"2\" TimestepInSeconds=\"0.2\" />\n" +
                "<Advertiser Name=\"Off\" Priority=\"0\" BannerImage=\"" + tag + "_off.png\" Link=\"{server}/off.html\" FrameCount=\"1\" TimestepInSeconds=\"1\" />\n" +
                "<Advertiser Name=\"Gone\" Priority=\"1\" BannerImage=\"" + tag + "_gone.png\" Link=\"{server}/gone.html\" FrameCount=\"1\" TimestepInSeconds=\"1\" />\n" +
                "</Advertisers>\n");
            return tag;
        }

        static string AdFolder = Path.Combine(Path.GetTempPath(), "SphereBrowser", "Ad");

        [Fact]
        public void BannersComeFromTheHostRotateAndOpenTheAdvertisersPageWhenClicked()
        {
            string tag = null;
            using (RunningProgram run = new RunningProgram(p_prepare: delegate (string files) { tag = TwoAdvertisers(files); }))
            {
                try
                {
                    // at first the two default banners of Media/Banners
                    RunningProgram.Banner[] banners = run.Program.Banners();
                    Assert.Equal(2, banners.Length);
                    Assert.All(banners, b => Assert.EndsWith("banner.jpg", b.Image));

                    // the list is downloaded at the first tick, the banners at the next
                    run.Program.BannerTimer(1000);
                    // The first tick fetches advertisers.xml and a later one the images; the wait
                    // ends once both bars show images with this run's prefix.
                    RunningProgram.Wait(delegate { return Array.TrueForAll(run.Program.Banners(), b => b.Image.Contains(tag)); }, 30);
                    Assert.Contains("GET /Advertisement/advertisers.xml 200", run.Requests);
                    foreach (string file in new[] { "_still.png", "_blink_000.png", "_blink_001.png" })
                    {
                        Assert.Contains("GET /Advertisement/" + tag + file + " 200", run.Requests);
                        Assert.True(File.Exists(Path.Combine(AdFolder, tag + file)));
                    }
                    // The priority 0 advertiser's image is never asked for, while Gone's is asked
                    // for and answered 404.
                    Assert.DoesNotContain(run.Requests, r => r.Contains("_off.png"));
                    Assert.Contains("GET /Advertisement/" + tag + "_gone.png 404", run.Requests);

                    // every tick two banners picked by priority take the place of the last two
                    HashSet<string> links = new HashSet<string>();
                    HashSet<int> instances = new HashSet<int>(), frames = new HashSet<int>();
                    // Fifty samples 200 ms apart cover about ten seconds, so roughly ten
                    // one-second ticks.
                    for (int i = 0; i < 50; i++)
                    {
                        foreach (RunningProgram.Banner banner in run.Program.Banners())
                        {
                            links.Add(banner.Link);
                            instances.Add(banner.Instance);
                            if (banner.Image.Contains("_blink_"))
                                frames.Add(banner.Frame);
                        }
                        Thread.Sleep(200);
                    }
                    // Only Still's and Blink's links ever appear, so Off and Gone are never shown.
                    Assert.Equal(new HashSet<string> { run.Host + "about.html", run.Host + "changelog.html" }, links);
                    // Each tick brings new bar objects; six or more distinct ones allow for slack
                    // in the timing.
                    Assert.InRange(instances.Count, 6, 100);
                    // Blink's two frames, 0.2 seconds apart, are both seen.
                    Assert.Equal(new HashSet<int> { 0, 1 }, frames);

                    // a click on a banner opens its advertiser's page
                    run.Program.BannerTimer(600000);
                    banners = run.Program.Banners();
                    run.Click(new Point(banners[0].X, banners[0].Y));
                    RunningProgram.Wait(delegate { return run.Opened.Length > 0; }, 10);
                    Assert.Equal(new[] { banners[0].Link }, run.Opened);
                }
                finally
                {
                    // The files share the temp Ad folder, so this run's are removed even when an
                    // assertion fails.
                    foreach (string file in Directory.GetFiles(AdFolder, tag + "*"))
                        File.Delete(file);
                }
            }
        }

        [Fact]
        public void WithTheBannerHostDownTheDefaultBannersStay()
        {
            using (RunningProgram run = new RunningProgram(p_hostDown: true))
            {
                // Ticks every half second for three seconds, about six attempts with no answer.
                run.Program.BannerTimer(500);
                Thread.Sleep(3000);
                RunningProgram.Banner[] banners = run.Program.Banners();
                Assert.Equal(2, banners.Length);
                Assert.All(banners, b => Assert.EndsWith("banner.jpg", b.Image));
                run.Click(new Point(banners[1].X, banners[1].Y));
                RunningProgram.Wait(delegate { return run.Opened.Length > 0; }, 10);
                Assert.Equal(new[] { banners[1].Link }, run.Opened);
                Assert.EndsWith("HELPindex.html", run.Opened[0]);
                // A default banner's link is a local HELPindex.html file, and the opener gets its
                // path.
                Assert.True(File.Exists(run.Opened[0]));
            }
        }

        static string Today
        {
            // The same yyyyMMdd form as LastUpDate, compared with it below.
            get { return DateTime.Now.ToString("yyyyMMdd"); }
        }

        // the dialog that offers the new version, once it is there
        static string UpdateOffer(RunningProgram p_run)
        {
            string offer = null;
            // Polls for up to 15 seconds for the first visible form whose type is DlgUpdate.
            RunningProgram.Wait(delegate { return (offer = p_run.Program.Forms().FirstOrDefault(f => f.StartsWith("DlgUpdate"))) != null; }, 15);
            return offer;
        }

        [Fact]
        public void TheDailyCheckAtTheStartOffersTheNewVersionOnceADay()
        {
            using (RunningProgram run = new RunningProgram("1.0.0.1"))
            {
                Assert.Equal("DlgUpdate: SphereBrowser update | A new version of SphereBrowser is available. Your version: 1.0.0.0 New version: 1.0.0.1",
                    UpdateOffer(run));
                // The check at start-up asked for versions.dat exactly once.
                Assert.Equal(new[] { "GET /versions.dat 200" }, run.Requests.Where(r => r.Contains("versions.dat")));
                Assert.Equal(Today, run.Program.LastUpDate);
                run.Program.ClickButton("DlgUpdate", "Cancel");
                RunningProgram.Wait(delegate { return run.Program.Forms().Length == 0 && !run.Program.Checking; }, 10);

                // switched off and on again the same day: no second check
                run.Program.Execute((int)CommandManager.UserCommand.Command_AutoUpdate, 0);
                run.Program.Execute((int)CommandManager.UserCommand.Command_AutoUpdate, 1);
                RunningProgram.Wait(delegate { return !run.Program.Checking; }, 15);
                Assert.Empty(run.Program.Forms());
                Assert.Null(run.Program.MessageBox());
                Assert.Single(run.Requests.Where(r => r.Contains("versions.dat")));

                // the Update command checks whenever it is given
                run.Program.Execute((int)CommandManager.UserCommand.Command_Update, 0);
                Assert.Contains("New version: 1.0.0.1", UpdateOffer(run));
                Assert.Equal(2, run.Requests.Count(r => r.Contains("versions.dat")));
                run.Program.ClickButton("DlgUpdate", "Cancel");
            }
        }

        [Fact]
        public void TheUpdateCommandDownloadsTheNewVersionAndHandsItToTheUpdater()
        {
            string log = Path.Combine(Path.GetTempPath(), "Updater.log");
            // The log is shared by every run, so only what is written past its present length is
            // read below.
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            using (RunningProgram run = new RunningProgram())
            {
                // the check at the start finds this version
                RunningProgram.Wait(delegate { return run.Requests.Contains("GET /versions.dat 200") && !run.Program.Checking; }, 15);
                Assert.Empty(run.Program.Forms());

                run.Program.Execute((int)CommandManager.UserCommand.Command_Update, 0);
                RunningProgram.Wait(delegate { return run.Program.MessageBox() != null; }, 10);
                Assert.Contains("Your version is up-to-date!", run.Program.MessageBox());
                run.Click(run.Program.MessageBoxOk());
                RunningProgram.Wait(delegate { return run.Program.MessageBox() == null; }, 10);

                // The next check reads the changed versions.dat and so finds a newer version.
                run.Version = "1.0.0.1";
                run.Program.Execute((int)CommandManager.UserCommand.Command_Update, 0);
                Assert.Contains("New version: 1.0.0.1", UpdateOffer(run));
                run.Program.ClickButton("DlgUpdate", "Change log");
                RunningProgram.Wait(delegate { return run.Opened.Length > 0; }, 10);
                Assert.Equal(new[] { run.Host + "changelog.html" }, run.Opened);

                // Update: the installer is downloaded beside the updater, which gets it, and the program ends
                run.Program.ClickButton("DlgUpdate", "Update");
                RunningProgram.Wait(delegate { return run.Program.Exited; }, 20);
                Assert.Contains("GET /SphereBrowserSetup.exe 200", run.Requests);
                Assert.Equal(100, run.Program.DownloadProgress());
                string installer = Path.Combine(Path.GetTempPath(), "SphereBrowserSetup.exe");
                Assert.Equal(File.ReadAllBytes(Path.Combine(run.Files, "SphereBrowserSetup.exe")), File.ReadAllBytes(installer));
                string[] lines = null;
                RunningProgram.Wait(delegate
                {
                    // ReadWrite sharing, since the updater may still have the log open for
                    // writing.
                    using (FileStream file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        file.Seek(logged, SeekOrigin.Begin);
                        lines = new StreamReader(file).ReadToEnd().Split('\n');
                    }
                    return lines.Any(l => l.Contains("installer: "));
                }, 20);
                // The log names the missing Uninstall.bat and the installer with its size in
                // bytes.
                Assert.Contains("  uninstaller: " + Path.Combine(RunningProgram.ProgramFolder, "Uninstall.bat") + " (not found)", lines);
                Assert.Contains("  installer: " + installer + " (" + new FileInfo(installer).Length + " bytes)", lines);
            }
        }

        [Fact]
        public void AboutOpensThePageThatVersionsDatNames()
        {
            using (RunningProgram run = new RunningProgram())
            {
                run.Program.Execute((int)CommandManager.UserCommand.Command_About, 0);
                // Either outcome ends the wait, so a message box would fail the assertion below
                // rather than time out.
                RunningProgram.Wait(delegate { return run.Opened.Length > 0 || run.Program.MessageBox() != null; }, 10);
                Assert.Null(run.Program.MessageBox());
                Assert.Equal(new[] { run.Host + "about.html" }, run.Opened);
            }
        }

        [Fact]
        public void WithTheUpdateHostDownUpdateAndAboutFindNothing()
        {
            using (RunningProgram run = new RunningProgram(p_hostDown: true))
            {
                // The start-up check must end first, so that Checking then reflects only the
                // Update command.
                RunningProgram.Wait(delegate { return !run.Program.Checking; }, 15);
                run.Program.Execute((int)CommandManager.UserCommand.Command_Update, 0);
                RunningProgram.Wait(delegate { return run.Program.MessageBox() != null && !run.Program.Checking; }, 10);
                Assert.Contains("Version information not found!", run.Program.MessageBox());
                run.Click(run.Program.MessageBoxOk());
                RunningProgram.Wait(delegate { return run.Program.MessageBox() == null; }, 10);

                run.Program.Execute((int)CommandManager.UserCommand.Command_About, 0);
                RunningProgram.Wait(delegate { return run.Program.MessageBox() != null; }, 10);
                Assert.Contains("Information not found!", run.Program.MessageBox());
                // With the host down, About opens nothing and shows no form, only the message.
                Assert.Empty(run.Opened);
                Assert.Empty(run.Program.Forms());
            }
        }
    }
}
