/*
 * Drives the program's main window from xUnit tests in two ways. ProgramFixture starts one
 * MainForm under Application.Run on an STA thread inside the test process, and MainTests reaches
 * it through On, which runs each key, mouse message and check on that window's thread.
 * MainProcessTests starts Main.exe under mono as a separate process and drives it with xdotool.
 * Both point XDG_DATA_HOME at a new temporary folder and read the saved user.config back as text
 * to check what the program wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Main;
using XnaUtils;
using Xunit;
using Button = XnaUtils.Button;
using CheckBox = XnaUtils.CheckBox;
using Control = XnaUtils.Control;
using ListBox = XnaUtils.ListBox;
using Msg = XnaUtils.NativeMethods.WindowMessage;
using Point = System.Drawing.Point;
using Settings = Main.Properties.Settings;
using Size = System.Drawing.Size;

namespace Tests
{
    /// <summary>
    /// The program as Program.Main runs it: a MainForm under Application.Run on an STA thread of
    /// its own, with Widgets\ beside Main.exe, its settings in a folder of their own and a second
    /// background to step to. The tests share this one window and leave it as they found it.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Set on the window's thread once the form is built; tests read it only after the
        /// constructor has seen Shown, which is what makes it non-null for them.
        /// </summary>
        public MainForm Form;
        readonly Thread m_thread;
        /// <summary>
        /// A new folder for each fixture, so settings saved by earlier runs are never read back;
        /// Dispose deletes it.
        /// </summary>
        readonly string m_settingsDir = Path.Combine(Path.GetTempPath(), "main-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put the variable back; if it was unset this is null, and setting
        /// null removes the variable again.
        /// </summary>
        readonly string m_oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string m_secondBackground;

        public ProgramFixture()
        {
            // Widgets and Media are looked up beside the assembly that holds Controller.
            string exeDir = Path.GetDirectoryName(typeof(Controller).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(exeDir, "Widgets"));
            string backgrounds = Path.Combine(exeDir, "Media", "Backgrounds");
            m_secondBackground = Path.Combine(backgrounds, "second_background.jpg");
            // A copy of the neutral background under another name puts a second image in the
            // backgrounds folder for the Ctrl+1/Ctrl+2 test to step to; overwrite is on, so a copy
            // left by an earlier run does not stop the fixture.
            File.Copy(Path.Combine(backgrounds, "background_neutral_800_600.jpg"), m_secondBackground, true);
            // Set before the thread starts, because the form and its settings are created on that
            // thread and must write their user.config under m_settingsDir, where SavedSettings
            // looks.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_settingsDir);

            // Signalled either when the form is shown or when building or running it throws, so a
            // failure does not have to wait out the full minute below.
            var shown = new ManualResetEvent(false);
            Exception error = null;
            m_thread = new Thread(() =>
            {
                try
                {
                    Form = new MainForm();
                    Form.Shown += delegate { shown.Set(); };
                    Application.Run(Form);
                }
                catch (Exception e) { error = e; shown.Set(); }
            });
            // WinForms needs a single-threaded apartment on the thread that creates the form and
            // runs its message loop.
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            // Up to 60 seconds for the first Shown; a timeout fails construction, so no test runs
            // against a half-started window.
            Assert.True(shown.WaitOne(60000), "the main window did not show");
            // An exception from the window thread is rethrown here with its original stack, so the
            // fixture fails with the real cause instead of a null Form.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>The values of the user settings file, by name.</summary>
        public Dictionary<string, string> SavedSettings()
        {
            // Single throws unless exactly one user.config exists anywhere under the folder, so
            // this works only after the program has saved its settings at least once.
            string file = Directory.GetFiles(m_settingsDir, "user.config", SearchOption.AllDirectories).Single();
            // Each match takes a setting's name attribute and the trimmed text of its value
            // element; [^>]* skips any other attributes. For example, name="GraphicsQuality"
            // serializeAs="String"> then <value>High</value> gives GraphicsQuality → High. A name
            // seen twice would make ToDictionary throw.
            return Regex.Matches(File.ReadAllText(file), "name=\"(\\w+)\"[^>]*>\\s*<value>([^<]*)</value>").Cast<Match>()
                        .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
        }

        /// <summary>Runs p_func on the window's thread, as its messages are.</summary>
        public T On<T>(Func<T> p_func)
        {
            Exception error = null;
            T result = default(T);
            // Invoke blocks the test thread until the delegate has run on the window's thread, so
            // result is set before it is returned.
            Form.Invoke((MethodInvoker)delegate
            {
                // Exceptions are caught inside the delegate and rethrown on the calling thread
                // with their original stack, so a failed Assert inside p_func fails the test with
                // its own message.
                try { result = p_func(); }
                catch (Exception e) { error = e; }
            });
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void On(Action p_action)
        {
            // Wraps the action as a function, so both overloads share one path for marshalling and
            // rethrowing.
            On(() => { p_action(); return 0; });
        }

        public void Dispose()
        {
            // Closing the form on its own thread ends Application.Run, so the thread can finish.
            // Join waits up to 30 seconds and does not fail if that runs out.
            Form.Invoke((MethodInvoker)Form.Close);
            m_thread.Join(30000);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_oldDataHome);
            File.Delete(m_secondBackground);
            // The folder exists only if the program saved settings during the run.
            if (Directory.Exists(m_settingsDir))
                Directory.Delete(m_settingsDir, true);
        }
    }

    // The jobs of the program's own window: keys as MainFormKeyDown gets them, mouse messages
    // through the form's window procedure, effects read from the controller, view and settings.
    [Collection("X input")]
    public class MainTests : IClassFixture<ProgramFixture>
    {
        /// <summary>
        /// xUnit shares one ProgramFixture among all tests in this class, so a change one test
        /// makes is seen by the next unless it is put back. The "X input" collection keeps this
        /// class and MainProcessTests from running at the same time.
        /// </summary>
        readonly ProgramFixture m_program;

        public MainTests(ProgramFixture p_program)
        {
            m_program = p_program;
        }

        T On<T>(Func<T> p_func) { return m_program.On(p_func); }
        void On(Action p_action) { m_program.On(p_action); }

        static XnaRM.RenderingView View
        {
            // View 0 is where every test reads the background, frame rate and dialogs.
            get { return Controller.g_renderingManager.GetView(0); }
        }

        static Dialog Named(string p_debugName)
        {
            // Single throws if no dialog, or more than one, has that debug name; null slots in the
            // copied list are skipped.
            return View.DialogsCopyTS.Single(d => d != null && d.DebugName == p_debugName);
        }

        void Key(Keys p_keys)
        {
            // The key goes straight to the controller's handler on the window's thread rather than
            // through the message queue, so the handler has run by the time Key returns.
            On(() => Controller.g_controller.MainFormKeyDown(m_program.Form, new KeyEventArgs(p_keys)));
        }

        // A mouse message at a window-client point, as the window procedure gets it.
        void Mouse(Msg p_msg, Point p_at)
        {
            // The client point is packed into the message's lParam as two 16-bit halves, the way
            // mouse messages carry client coordinates, so both X and Y must fit in a short.
            On(() => Win32.SendMessage(m_program.Form.Handle, (uint)p_msg, 0, (int)NativeMethods.MakeUInt32((short)p_at.X, (short)p_at.Y)));
        }

        void Click(Point p_at)
        {
            // Both halves go to the same point, a press and a release with no movement between
            // them.
            Mouse(Msg.LeftButtonDown, p_at);
            Mouse(Msg.LeftButtonUp, p_at);
        }

        void RightClick(Point p_at)
        {
            Mouse(Msg.RightButtonDown, p_at);
            Mouse(Msg.RightButtonUp, p_at);
        }

        // The control with that id, found where the dialog hit-tests its points.
        static Control Find(Dialog p_dialog, int p_id)
        {
            // Probes the dialog on a grid of every second pixel, row by row from the top left, in
            // dialog coordinates. The first probed point whose control has the id wins. Null comes
            // back if no probed point hits such a control.
            for (int y = 0; y < p_dialog.Height; y += 2)
                for (int x = 0; x < p_dialog.Width; x += 2)
                {
                    Control control = p_dialog.GetControlAtPoint(new Point(x, y), true);
                    if (control != null && control.ID == p_id)
                        return control;
                }
            return null;
        }

        // The window point in the middle of the control; a caption moves the controls down.
        static Point Center(Dialog p_dialog, Control p_control, bool p_captioned)
        {
            // Example: a dialog at (100, 50) with caption height 20, holding a control at (10, 30)
            // sized 80 by 20, gives (100 + 10 + 40, 50 + 20 + 30 + 10) = (150, 110).
            Point at = p_control.GetLocation();
            return new Point(p_dialog.Location.X + at.X + p_control.Width / 2,
                             p_dialog.Location.Y + (p_captioned ? p_dialog.CaptionHeight : 0) + at.Y + p_control.Height / 2);
        }

        Point PrefsControl(int p_id)
        {
            // The preferences ids as the tests below use them: box 6 is the one F4 ticks, 7
            // switches music, 8 auto update, 10 asks for the About box, and 11 to 13 are the
            // quality radios.
            return On(() => Center(Named("PreferencesDlg"), Find(Named("PreferencesDlg"), p_id), true));
        }

        Point MenuHeader(int p_column)
        {
            // The column number is used as the header's control id: 0 opens the File items and 2
            // the View items in the tests below. No caption height is added for the menu bar.
            return On(() => Center(Named("MainMenu"), Find(Named("MainMenu"), p_column), false));
        }

        static ListBox MenuList()
        {
            // Point (2, 2) of the context menu is taken to be on its list; the cast throws if
            // something else is there.
            return (ListBox)Named("ContextMenu").GetControlAtPoint(new Point(2, 2), true);
        }

        static string[] MenuTexts()
        {
            ListBox list = MenuList();
            // Reads each item's text in order, so a whole menu can be compared as one array.
            return Enumerable.Range(0, list.NumberItems).Select(i => list[i].ItemText).ToArray();
        }

        // The row of the item in the open context menu: below the list's border of 6, one line each.
        Point MenuItem(int p_index)
        {
            return On(() =>
            {
                Dialog menu = Named("ContextMenu");
                ListBox list = MenuList();
                // The row height is the line height of the font that the dialog's default ListBox
                // element names by index.
                int line = menu.GetFont(menu.GetDefaultElement(ControlType.ListBox, 0).FontIndex).Font.LineHeight;
                Point at = list.GetLocation();
                // Example: a list at (0, 0) in a menu at (400, 300) with line height 16 puts item
                // 1 at y = 300 + 0 + 6 + 16 + 8 = 330, the middle of its row.
                return new Point(menu.Location.X + at.X + list.Width / 2, menu.Location.Y + at.Y + 6 + p_index * line + line / 2);
            });
        }

        // The texts of the dialog's static texts, buttons left out.
        static string[] Texts(Dialog p_dialog)
        {
            // A set, because every probed point on the same text would add it again.
            var texts = new HashSet<string>();
            for (int y = 0; y < p_dialog.Height; y += 2)
                for (int x = 0; x < p_dialog.Width; x += 2)
                {
                    StaticText text = p_dialog.GetControlAtPoint(new Point(x, y), false) as StaticText;
                    if (text != null && !(text is Button))
                        texts.Add(text.GetTextCopy());
                }
            return texts.ToArray();
        }

        bool MenuVisible()
        {
            // A closed context menu is still a dialog in the view, only minimized, so it counts as
            // visible when it is not minimized.
            return On(() => !Named("ContextMenu").IsMinimized);
        }

        [Fact]
        public void StartShowsTheWindowWithItsBackgroundAndRendersOnItsOwnThread()
        {
            // Frames are recorded for half a second by hooking the view's pre-render event. The
            // handler runs on the rendering thread, so the list is locked on both sides.
            var frames = new List<string>();
            EmptyDelegate frame = () => { lock (frames) frames.Add(Thread.CurrentThread.Name); };
            On(() => View.EvOnBeforeRenderScreen += frame);
            Thread.Sleep(500);
            // Unhooked before reading, so no frame is added while the assertions run.
            On(() => View.EvOnBeforeRenderScreen -= frame);
            lock (frames)
            {
                Assert.NotEmpty(frames);
                Assert.All(frames, name => Assert.Equal("Rendering Thread", name));
            }

            On(() =>
            {
                Assert.Same(m_program.Form, Controller.g_mainForm);
                Assert.True(m_program.Form.Visible);
                // On runs this on the window's thread, so the thread manager's main thread must be
                // that same thread.
                Assert.Same(Thread.CurrentThread, Controller.g_threadManager.MainThread);
                Assert.Equal("Main Thread", Thread.CurrentThread.Name);
                Assert.EndsWith("background_neutral_800_600.jpg", View.BackgroundImageUrl);
                Assert.Equal(Settings.Default.MainFormClientSize, m_program.Form.ClientSize);
                Assert.Equal(Settings.Default.MainFormLocation, m_program.Form.Location);
                // At start the main menu is shown and the preferences dialog is minimized, that
                // is, closed.
                Assert.False(Named("MainMenu").IsMinimized);
                Assert.True(Named("PreferencesDlg").IsMinimized);
            });
        }

        [Fact]
        public void ResizingTheWindowResizesTheViewAndCentresThePreferences()
        {
            // The old client size is restored in finally, so the other tests see the window as
            // before even if an assertion here fails.
            Size before = On(() => m_program.Form.ClientSize);
            try
            {
                On(() =>
                {
                    m_program.Form.ClientSize = new Size(900, 600);
                    var device = ((XnaRM.RenderingManagerXna)Controller.g_renderingManager).Device;
                    // The device's viewport follows the new client size within this same call on
                    // the window's thread.
                    Assert.Equal(new Size(900, 600), new Size(device.Viewport.Width, device.Viewport.Height));
                    Dialog prefs = Named("PreferencesDlg");
                    // The controller's PreferencesDlg reports the form's outer Size, not its
                    // client size. The named dialog is centred in that outer size: for example, a
                    // form 916 wide and a dialog 400 wide put it at x = (916 - 400) / 2 = 258.
                    Assert.Equal(m_program.Form.Size, Controller.g_controller.PreferencesDlg.GetSize());
                    Assert.Equal(new Point((m_program.Form.Width - prefs.Width) / 2, (m_program.Form.Height - prefs.Height) / 2), prefs.Location);
                });
            }
            finally
            {
                On(() => m_program.Form.ClientSize = before);
            }
        }

        [Fact]
        public void AltEnterAndTheViewMenuToggleFullScreenWhereF4IsIgnored()
        {
            Size windowed = On(() => m_program.Form.ClientSize);
            // The event args are kept so Handled can be read after the call, which shows the
            // handler consumed Alt+Enter.
            var altEnter = new KeyEventArgs(Keys.Return | Keys.Alt);
            On(() => Controller.g_controller.MainFormKeyDown(m_program.Form, altEnter));
            Assert.True(altEnter.Handled);
            On(() =>
            {
                var device = ((XnaRM.RenderingManagerXna)Controller.g_renderingManager).Device;
                Assert.True(Controller.g_renderingManager.IsFullScreen);
                // In full screen the device viewport and the preferences size both take the
                // primary screen's bounds.
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, new Size(device.Viewport.Width, device.Viewport.Height));
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, Controller.g_controller.PreferencesDlg.GetSize());
                Assert.True(m_program.Form.TopMost);
                // Full screen also sets TopMost and disables box 6.
                Assert.False(Find(Named("PreferencesDlg"), 6).IsEnabled);
            });
            Key(Keys.F4);
            Assert.True(On(() => m_program.Form.TopMost));

            // Leaving full screen restores the windowed client size and enables box 6 again, still
            // ticked. The window stays on top until the F4 at the end takes it off.
            Key(Keys.Return | Keys.Alt);
            On(() =>
            {
                Assert.False(Controller.g_renderingManager.IsFullScreen);
                Assert.Equal(windowed, m_program.Form.ClientSize);
                Assert.True(Find(Named("PreferencesDlg"), 6).IsEnabled);
                Assert.True(((CheckBox)Find(Named("PreferencesDlg"), 6)).IsChecked);
            });

            // View > Toggle full screen, twice
            for (int i = 0; i < 2; i++)
            {
                // Round 0 enters full screen and round 1 leaves it, so the loop ends windowed;
                // picking the item closes the menu.
                Click(MenuHeader(2));
                Assert.Equal(new[] { "Toggle full screen" }, On(() => MenuTexts()));
                Click(MenuItem(0));
                Assert.False(MenuVisible());
                Assert.Equal(i == 0, On(() => Controller.g_renderingManager.IsFullScreen));
            }
            // Takes off the on-top state left over from full screen, so the shared window ends as
            // it began.
            Key(Keys.F4);
            Assert.False(On(() => m_program.Form.TopMost));
        }

        [Fact]
        public void F4TogglesAlwaysOnTopAndTicksItsPreferencesBox()
        {
            // The first press sets TopMost and ticks box 6; the second clears both, leaving the
            // shared window as it was.
            Key(Keys.F4);
            On(() =>
            {
                Assert.True(m_program.Form.TopMost);
                Assert.True(((CheckBox)Find(Named("PreferencesDlg"), 6)).IsChecked);
            });
            Key(Keys.F4);
            On(() =>
            {
                Assert.False(m_program.Form.TopMost);
                Assert.False(((CheckBox)Find(Named("PreferencesDlg"), 6)).IsChecked);
            });
        }

        [Fact]
        public void F9TheFileMenuAndTheContextMenuOpenThePreferencesWhichLockTheView()
        {
            Key(Keys.F9);
            // The controller and the view must both report the preferences as open.
            Assert.True(On(() => Controller.g_controller.IsPrefsDlgVisible() && View.IsVisiblePreferencesDlg));
            // the camera gets no mouse button while they are open, nor a right click its menu
            Point outside = new Point(5, 600);
            Assert.True(On(() =>
            {
                var message = Message.Create(m_program.Form.Handle, (int)Msg.LeftButtonDown, IntPtr.Zero, (IntPtr)(int)NativeMethods.MakeUInt32(5, 600));
                // A left button down beside the dialogs is passed to the controller's WndProc by
                // hand so its return value can be read; while the preferences are open it must
                // return true.
                return Controller.g_controller.WndProc(ref message);
            }));
            RightClick(outside);
            Assert.False(MenuVisible());
            Key(Keys.F9);
            Assert.False(On(() => Controller.g_controller.IsPrefsDlgVisible() || View.IsVisiblePreferencesDlg));

            // File > Preferences, closed by OK
            Click(MenuHeader(0));
            // The File menu lists Preferences, then Exit, so row 0 opens the preferences, and OK
            // on them closes them again.
            Assert.Equal(new[] { "Preferences", "Exit" }, On(() => MenuTexts()));
            Click(MenuItem(0));
            Assert.True(On(() => Controller.g_controller.IsPrefsDlgVisible()));
            Click(PrefsControl((int)PrefsDlg.ControlIds.OK_BUTTON));
            Assert.False(On(() => Controller.g_controller.IsPrefsDlgVisible()));

            // right click > Preferences, closed by F9
            RightClick(new Point(400, 300));
            Assert.Equal(new[] { "Preferences" }, On(() => MenuTexts()));
            // The context menu opens with its top left at the clicked window point.
            Assert.Equal(new Point(400, 300), On(() => Named("ContextMenu").Location));
            Click(MenuItem(0));
            Assert.True(On(() => Controller.g_controller.IsPrefsDlgVisible()));
            Key(Keys.F9);
            Assert.False(On(() => Controller.g_controller.IsPrefsDlgVisible()));
        }

        [Fact]
        public void PreferencesBoxesSetAlwaysOnTopMusicAndAutoUpdate()
        {
            Key(Keys.F9);
            try
            {
                // Each box is clicked twice, so the shared window and the settings end as they
                // began.
                Click(PrefsControl(6));
                Assert.True(On(() => m_program.Form.TopMost));
                Click(PrefsControl(6));
                Assert.False(On(() => m_program.Form.TopMost));

                // Music is checked in memory only: the box changes Settings.Default with no reload
                // needed.
                bool music = On(() => Settings.Default.IsBackgroundMusicOn);
                Click(PrefsControl(7));
                Assert.Equal(!music, On(() => Settings.Default.IsBackgroundMusicOn));
                Click(PrefsControl(7));
                Assert.Equal(music, On(() => Settings.Default.IsBackgroundMusicOn));

                // The test expects auto update to start ticked and leaves it ticked.
                Assert.True(On(() => ((CheckBox)Find(Named("PreferencesDlg"), 8)).IsChecked));
                Click(PrefsControl(8));
                // Reload rereads the saved file, so these checks show the auto-update box saves
                // its value immediately, not just in memory.
                On(() => Settings.Default.Reload());
                Assert.False(On(() => Settings.Default.IsAutoUpdate));
                Click(PrefsControl(8));
                On(() => Settings.Default.Reload());
                Assert.True(On(() => Settings.Default.IsAutoUpdate));
            }
            finally
            {
                // In finally, F9 closes the preferences opened at the start, even after a failure.
                Key(Keys.F9);
            }
        }

        [Fact]
        public void QualityRadiosCapTheFrameRateAndAutoDetectTicksOneOfThem()
        {
            Key(Keys.F9);
            try
            {
                // Maps each radio id to the quality name it saves and the frame cap View.MaxFPS
                // takes for it; High's cap is -1.
                var caps = new Dictionary<int, Tuple<string, int>>
                {
                    { 11, Tuple.Create("Low", 15) }, { 12, Tuple.Create("Medium", 30) }, { 13, Tuple.Create("High", -1) }
                };
                foreach (var cap in caps)
                {
                    // Each radio click saves its quality (checked after Reload), sets the view's
                    // cap and ticks that radio.
                    Click(PrefsControl(cap.Key));
                    On(() => Settings.Default.Reload());
                    Assert.Equal(cap.Value.Item1, On(() => Settings.Default.GraphicsQuality));
                    Assert.Equal(cap.Value.Item2, On(() => View.MaxFPS));
                    Assert.True(On(() => ((CheckBox)Find(Named("PreferencesDlg"), cap.Key)).IsChecked));
                }

                CommandManager.UserCommand autoDetect = CommandManager.UserCommand.Command_AutoGraphicsQuality;
                // Auto detect saves whichever quality it picks. The test reads that quality back
                // and checks that its radio alone is ticked among 11 to 13.
                On(() => CommandManager.Execute(autoDetect, 0, ""));
                On(() => Settings.Default.Reload());
                string detected = On(() => Settings.Default.GraphicsQuality);
                // Single throws if the detected quality is none of the three names.
                int radio = caps.Single(c => c.Value.Item1 == detected).Key;
                Assert.True(On(() => ((CheckBox)Find(Named("PreferencesDlg"), radio)).IsChecked));
                Assert.Equal(1, On(() => caps.Keys.Count(id => ((CheckBox)Find(Named("PreferencesDlg"), id)).IsChecked)));
            }
            finally
            {
                // High is set again through the command, whatever auto detect chose, before the
                // preferences are closed.
                On(() => CommandManager.Execute(CommandManager.UserCommand.Command_HighGraphicsQuality, 1, ""));
                Key(Keys.F9);
            }
        }

        [Fact]
        public void CtrlMTogglesTheMusicAndSavingKeepsTheOtherSettings()
        {
            bool music = On(() => Settings.Default.IsBackgroundMusicOn);
            string quality = On(() => Settings.Default.GraphicsQuality);
            // Plain M leaves the music setting alone; only Ctrl+M toggles it.
            Key(Keys.M);
            Assert.Equal(music, On(() => Settings.Default.IsBackgroundMusicOn));

            // Ctrl+M also saves the settings file, which SavedSettings reads straight from disk
            // rather than through Settings.Default.
            Key(Keys.M | Keys.Control);
            // Mono wrote the values nobody had set as empty ones
            Dictionary<string, string> saved = m_program.SavedSettings();
            // Exactly six settings must be written, none of them with an empty value.
            Assert.Equal(6, saved.Count);
            Assert.All(saved, setting => Assert.NotEqual("", setting.Value));
            On(() => Settings.Default.Reload());
            On(() =>
            {
                Assert.Equal(!music, Settings.Default.IsBackgroundMusicOn);
                Assert.Equal(quality, Settings.Default.GraphicsQuality);
                // The sound player must still hold the background music file after the toggle.
                Assert.EndsWith("wow-legends_of_azeroth-sut.wav", Controller.g_soundPlayer.FileName);
            });
            // A second Ctrl+M puts the music back as the test found it and saves again.
            Key(Keys.M | Keys.Control);
            Assert.Equal(music, On(() => Settings.Default.IsBackgroundMusicOn));
        }

        [Fact]
        public void CtrlOneAndCtrlTwoStepThroughTheBackgroundsRoundAndRound()
        {
            string first = On(() => View.BackgroundImageUrl);
            // Plain 2 does nothing; the step needs Ctrl.
            Key(Keys.D2);
            Assert.Equal(first, On(() => View.BackgroundImageUrl));

            // Ctrl+2 steps forward to another image in the same folder. The test expects two
            // images to cycle through, the neutral one and the fixture's copy, so a second step
            // wraps back to the first. Ctrl+1 steps back, wrapping from the first image to the
            // second.
            Key(Keys.D2 | Keys.Control);
            string second = On(() => View.BackgroundImageUrl);
            Assert.NotEqual(first, second);
            Assert.Equal(Path.GetDirectoryName(first), Path.GetDirectoryName(second));
            Key(Keys.D2 | Keys.Control);
            Assert.Equal(first, On(() => View.BackgroundImageUrl));
            Key(Keys.D1 | Keys.Control);
            Assert.Equal(second, On(() => View.BackgroundImageUrl));
            Key(Keys.D1 | Keys.Control);
            Assert.Equal(first, On(() => View.BackgroundImageUrl));
        }

        [Fact]
        public void CtrlShiftFTogglesTheFrameStatistics()
        {
            bool shown = On(() => View.IsShowFps);
            // Ctrl+F without Shift must leave the statistics as they are.
            Key(Keys.F | Keys.Control);
            Assert.Equal(shown, On(() => View.IsShowFps));
            Key(Keys.F | Keys.Control | Keys.Shift);
            Assert.Equal(!shown, On(() => View.IsShowFps));
            Key(Keys.F | Keys.Control | Keys.Shift);
            Assert.Equal(shown, On(() => View.IsShowFps));
        }

        [Fact]
        public void RightClickOnAnEditBoxOffersCutCopyAndPaste()
        {
            // an edit box on a dialog of its own, as the widget's address bar has
            Dialog bar = null;
            EditBox edit = null;
            On(() =>
            {
                // The bar is a captionless dialog at (300, 200), 200 by 30, with the edit box
                // filling it, so window point (350, 215) is (50, 15) inside the edit box.
                bar = new Dialog(View.DialogFramework);
                bar.SetLocation(300, 200);
                bar.SetSize(200, 30);
                edit = bar.AddEditBox(1, "", 0, 0, 200, 30, false);
                View.AddDialog(bar);
                // The clipboard is emptied first so that Paste starts disabled.
                Clipboard.Clear();
                edit.SetText("hello", true);
            });
            Point onEdit = new Point(350, 215);
            try
            {
                RightClick(onEdit);
                On(() =>
                {
                    Assert.Equal(new[] { "Cut", "Copy", "Paste" }, MenuTexts());
                    // Items are Cut, Copy and Paste in that order: with text in the box and an
                    // empty clipboard, only Paste is disabled.
                    Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(i => MenuList()[i].IsDisabled));
                });
                // Row 1 is Copy; the menu closes and the clipboard holds the edit's text.
                Click(MenuItem(1));
                Assert.False(MenuVisible());
                Assert.Equal("hello", On(() => Clipboard.GetText()));

                On(() => edit.SetText("", false));
                RightClick(onEdit);
                // With an empty edit and text on the clipboard the states flip: Cut and Copy are
                // disabled and Paste is enabled, so row 2 pastes "hello" back.
                Assert.Equal(new[] { true, true, false }, On(() => Enumerable.Range(0, 3).Select(i => MenuList()[i].IsDisabled).ToArray()));
                Click(MenuItem(2));
                Assert.Equal("hello", On(() => edit.Text));

                On(() => edit.SetText("bye", true));
                RightClick(onEdit);
                // Row 0 is Cut: the edit empties and its text goes to the clipboard.
                Click(MenuItem(0));
                On(() =>
                {
                    Assert.Equal("", edit.Text);
                    Assert.Equal("bye", Clipboard.GetText());
                });

                // beside the edit box the menu has no clipboard items
                RightClick(new Point(600, 500));
                Assert.Equal(new[] { "Preferences" }, On(() => MenuTexts()));
                // Escape closes an open context menu without picking an item.
                Key(Keys.Escape);
                Assert.False(MenuVisible());
            }
            finally
            {
                // The bar is removed from the view even if an assertion failed, so later hit tests
                // never land on its edit box.
                On(() => View.RemoveDialog(bar));
            }
        }

        [Fact]
        public void MessageBoxesShowOneAtATimeHoldTheMouseAndCloseByTheirButtons()
        {
            Button no = null;
            int yesClicks = 0;
            // Show returns the first button and passes the second back through out; the test
            // treats them as Yes and No.
            Button yes = On(() => MessageBoxDialog.Show("SphereBrowser", "Delete it?", MessageBoxDialog.IconType.Question, out no));
            On(() => yes.Click += delegate { yesClicks++; });
            On(() =>
            {
                Assert.True(MessageBoxDialog.IsVisible());
                Assert.True(no.IsVisible);
                Button other;
                // A second Show while a box is up returns the same two buttons, so the same box is
                // reused rather than a second one opened.
                Assert.Same(yes, MessageBoxDialog.Show("SphereBrowser", "Another one", MessageBoxDialog.IconType.Exclamation, out other));
                Assert.Same(no, other);
            });
            // the box is modal: a right click beside it opens no menu
            RightClick(new Point(5, 600));
            Assert.False(MenuVisible());
            // Center adds the caption height because the message box has a caption; one click on
            // Yes raises its Click once and closes the box.
            Click(On(() => Center(Named("MessageBox"), yes, true)));
            Assert.Equal(1, yesClicks);
            Assert.False(On(() => MessageBoxDialog.IsVisible()));

            // a message wider than the box is broken into lines, the last one ending with its line break
            string wide = string.Join(" ", Enumerable.Repeat("word", 30));
            // Thirty repeats of "word" joined by spaces make a 149-character line, followed by a
            // short second line.
            Button ok = On(() => MessageBoxDialog.Show("SphereBrowser", wide + "\nlast line\n", MessageBoxDialog.IconType.Information));
            // Assert.Subset takes the superset first: both expected pieces must be among the box's
            // texts, each with its trailing line break, and other texts may be there too.
            On(() => Assert.Subset(new HashSet<string>(Texts(Named("MessageBox"))), new HashSet<string> { wide + "\n", "last line\n" }));
            // The single-button Show returns its OK button, which closes the box.
            Click(On(() => Center(Named("MessageBox"), ok, true)));

            // About: the update host can't be reached here, so a box says so; OK closes it
            Key(Keys.F9);
            // Box 10 in the preferences asks for the About information; the preferences are closed
            // again before the resulting box is checked.
            Click(PrefsControl(10));
            Key(Keys.F9);
            On(() =>
            {
                Assert.True(MessageBoxDialog.IsVisible());
                Assert.Contains("Information not found!", Texts(Named("MessageBox")));
                // The resulting box has no control with id 12; button 13 is the one that closes
                // it.
                Assert.Null(Find(Named("MessageBox"), 12));
            });
            ok = On(() => (Button)Find(Named("MessageBox"), 13));
            Click(On(() => Center(Named("MessageBox"), ok, true)));
            Assert.False(On(() => MessageBoxDialog.IsVisible()));
        }
    }

    /// <summary>
    /// Main.exe started by mono in a process of its own, with its settings in a folder of their
    /// own, and driven by xdotool on the display: for the jobs that end the program.
    /// </summary>
    [Collection("X input")]
    public class MainProcessTests
    {
        /// <summary>
        /// Owns one Main.exe process and its settings folder; Dispose kills the process if it is
        /// still running and removes the folder.
        /// </summary>
        sealed class Program : IDisposable
        {
            public readonly Process Process;
            public readonly string Window;
            readonly string m_settingsDir = Path.Combine(Path.GetTempPath(), "main-process-" + Guid.NewGuid().ToString("N"));

            public Program(string p_args)
            {
                string exe = typeof(Controller).Assembly.Location;
                Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(exe), "Widgets"));
                // The windows listed before the start let the new process's window be told apart
                // from any window already on the display.
                string[] before = Display.Windows();
                // UseShellExecute must be off for the environment below to reach the child; the
                // working directory is the exe's folder, so the relative Main.exe resolves.
                var info = new ProcessStartInfo("mono", "Main.exe " + p_args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                info.EnvironmentVariables["XDG_DATA_HOME"] = m_settingsDir;
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                Process = Process.Start(info);
                // Polls every 100 ms, up to 600 times (about a minute), for the first window that
                // was not there before; NotNull fails if none appears.
                for (int i = 0; i < 600 && Window == null; i++)
                {
                    Thread.Sleep(100);
                    Window = Display.Windows().Except(before).FirstOrDefault();
                }
                Assert.NotNull(Window);
            }

            public string Setting(string p_name)
            {
                // Waits up to ten seconds for the program to create its settings folder; Single
                // below still throws if no user.config is in it.
                for (int i = 0; i < 100 && !Directory.Exists(m_settingsDir); i++)
                    Thread.Sleep(100);
                string file = Directory.GetFiles(m_settingsDir, "user.config", SearchOption.AllDirectories).Single();
                // The name is put into the pattern as is, so it must hold only characters the
                // regex reads literally, as the setting names do. A missing setting yields an
                // empty string, because a failed match's group value is empty.
                return Regex.Match(File.ReadAllText(file), "name=\"" + p_name + "\"[^>]*>\\s*<value>([^<]*)</value>").Groups[1].Value;
            }

            public void Dispose()
            {
                // A process that has already ended is left alone; one still running is killed and
                // given ten seconds to exit.
                if (!Process.HasExited)
                {
                    Process.Kill();
                    Process.WaitForExit(10000);
                }
                if (Directory.Exists(m_settingsDir))
                    Directory.Delete(m_settingsDir, true);
            }
        }

        [Fact]
        public void ShiftEscAndFileExitEndTheProgramSavingItsWindowSizeAndPlace()
        {
            // Each way gets a new process and settings folder, so the second run never reads what
            // the first saved.
            foreach (string way in new[] { "key shift+Escape", "menu" })
            {
                using (var program = new Program(""))
                {
                    // --sync waits until the size, move or focus has been applied before the next
                    // step.
                    Display.Xdotool("windowsize --sync " + program.Window + " 640 480");
                    Display.Xdotool("windowmove --sync " + program.Window + " 30 40");
                    Display.Xdotool("windowfocus --sync " + program.Window);
                    // Window-relative (10, 10) hits the File header; after half a second for the
                    // menu to open, (20, 50) is its Exit row.
                    if (way == "menu")
                        // the File header, then its second row (Exit) under the menu bar
                        Display.Xdotool("mousemove --window " + program.Window + " 10 10 click 1 sleep 0.5 mousemove --window " + program.Window + " 20 50 click 1");
                    else
                        Display.Xdotool(way);
                    Assert.True(program.Process.WaitForExit(30000), way);
                    // Only the low byte of the exit code is compared, because a process's exit
                    // status keeps only eight bits: -133 & 0xFF = 123.
                    Assert.Equal(-133 & 0xFF, program.Process.ExitCode);
                    // The size and place set with xdotool must have been saved on the way out, in
                    // the "width, height" and "x, y" form the settings file holds.
                    Assert.Equal("640, 480", program.Setting("MainFormClientSize"));
                    Assert.Equal("30, 40", program.Setting("MainFormLocation"));
                }
            }
        }

        [Fact]
        public void AsAWebPagesControlTheProgramKeepsItsKeysButShiftEscDoesNotEndIt()
        {
            using (var program = new Program("-control"))
            {
                Display.Xdotool("windowfocus --sync " + program.Window);
                Thread.Sleep(1000);
                // The music setting is read from the saved file, so Ctrl+M shows only once the
                // program has saved it; the loop polls for up to five seconds.
                string music = program.Setting("IsBackgroundMusicOn");
                Display.Xdotool("key ctrl+m");
                for (int i = 0; i < 50 && program.Setting("IsBackgroundMusicOn") == music; i++)
                    Thread.Sleep(100);
                Assert.NotEqual(music, program.Setting("IsBackgroundMusicOn"));

                Display.Xdotool("key shift+Escape");
                // With -control, the program must still be running two seconds after Shift+Escape;
                // Dispose then kills it.
                Assert.False(program.Process.WaitForExit(2000));
            }
        }
    }
}
