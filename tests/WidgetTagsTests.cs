/*
 * Tests the widget's tag lists, file-name list, preview tags and saved tag database through the
 * pointer and the window's messages. Tags reads private fields by walking base types. It finds
 * window points by scanning every second pixel against a control's own hit test, moves the X
 * pointer with xdotool, and types tags into the preview panel. The tests type tags and check the
 * folder filter they give. They page, hover and launch through the file-name list, and follow tags
 * across a rename and a delete. The last test starts the program in a process of its own to check
 * the tag database it loads and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Main;
using SphereBrowser;
using XnaUtils;
using Xunit;

namespace Tests
{
    // Helpers for the widget's tag and file-name lists and its preview panel (run in the program's domain).
    static class Tags
    {
        /// <summary>
        /// GetField with these flags does not return private fields declared by a base class, so
        /// each type up the chain is tried in turn. The result is null when no type has the field.
        /// </summary>
        public static object Get(object p_object, string p_name)
        {
            for (Type t = p_object.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(p_name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(p_object);
            }
            return null;
        }

        /// <summary>
        /// The list box is read from the TagList's private m_listbox field.
        /// </summary>
        public static XnaUtils.ListBox List(TagList p_list) { return (XnaUtils.ListBox)Get(p_list, "m_listbox"); }

        public static string[] Items(TagList p_list)
        {
            return SB.Ui(() => List(p_list).ItemTextsToList().ToArray());
        }

        // A point of the window where the dialog hands its control a point that p_hit accepts.
        public static System.Drawing.Point PointIn(Dialog p_dialog, Func<System.Drawing.Point, bool> p_hit)
        {
            return SB.Ui(delegate
            {
                // A window point (130,90) with the dialog at (100,50) and a caption of 20 becomes
                // (30,20) in the dialog. Rows are scanned top to bottom, every second pixel, and
                // the first accepted point is returned.
                int caption = (int)typeof(Dialog).GetProperty("CaptionOffset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p_dialog);
                System.Drawing.Size size = Controller.g_mainForm.ClientSize;
                for (int y = 0; y < size.Height; y += 2)
                    for (int x = 0; x < size.Width; x += 2)
                        if (p_hit(new System.Drawing.Point(x - p_dialog.Location.X, y - p_dialog.Location.Y - caption)))
                            return new System.Drawing.Point(x, y);
                // No accepted point anywhere in the client area ends the test with this exception.
                throw new Exception("no point");
            });
        }

        // Where the list box draws the item.
        public static System.Drawing.Point PointOnItem(Dialog p_dialog, XnaUtils.ListBox p_box, string p_text)
        {
            // The point must lie in the list box, and the list's private IndexFromPoint must map
            // it to the item's index.
            MethodInfo index = typeof(XnaUtils.ListBox).GetMethod("IndexFromPoint", BindingFlags.NonPublic | BindingFlags.Instance);
            int wanted = SB.Ui(() => p_box.TextToIndex(p_text));
            return PointIn(p_dialog, p => p_box.ContainsPoint(p) && (int)index.Invoke(p_box, new object[] { p }) == wanted);
        }

        public static System.Drawing.Point PointOnItem(TagList p_list, string p_text)
        {
            return PointOnItem((Dialog)Get(p_list, "m_tagListDialog"), List(p_list), p_text);
        }

        // The pointer of the display moved to this point of the window.
        public static System.Drawing.Point Pointer(System.Drawing.Point p_point)
        {
            // The window point is turned into a screen point for xdotool's absolute move. The wait
            // ends once the cursor is reported there.
            System.Drawing.Point screen = SB.Ui(() => Controller.g_controller.MainControl.PointToScreen(p_point));
            Display.Xdotool("mousemove " + screen.X + " " + screen.Y);
            SB.Wait(() => System.Windows.Forms.Cursor.Position == screen, 5, "pointer");
            // The window point is returned unchanged, so a caller can send messages at it.
            return p_point;
        }

        // A right click over the item, with the pointer there (as the lists find it); the items of the host's menu.
        public static string[] RightClick(TagList p_list, string p_text)
        {
            System.Drawing.Point p = Pointer(PointOnItem(p_list, p_text));
            // The message is sent at the point where the pointer now stands.
            SB.Send(0x205, 0, p.X, p.Y);
            // The items are read from the controller's private context menu, the one the right
            // click opened.
            return SB.Ui(() => ((XnaUtils.ListBox)Get(Get(Controller.g_controller, "m_contextMenu"), "m_listbox")).ItemTextsToList().ToArray());
        }

        // An item of the host's context menu clicked.
        public static void Choose(string p_text)
        {
            object menu = Get(Controller.g_controller, "m_contextMenu");
            // The row is found in the menu's own dialog. A button down alone is sent there.
            System.Drawing.Point p = PointOnItem((Dialog)Get(menu, "m_menuDlg"), (XnaUtils.ListBox)Get(menu, "m_listbox"), p_text);
            SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
        }

        public static void ClickItem(TagList p_list, string p_text)
        {
            System.Drawing.Point p = PointOnItem(p_list, p_text);
            // The move comes first, so the list sees the pointer over the row before the press.
            SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
            SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
            SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
        }

        // The window on the screen whole, so that the pointer can be over its lists (its resize zooms,
        // and may fly to a sphere: Home waits until that has ended).
        public static void FitTheScreen()
        {
            // The minimum size keeps the whole window inside the display.
            SB.Ui(delegate { Controller.g_mainForm.Location = new System.Drawing.Point(0, 0); Controller.g_mainForm.Size = Controller.g_mainForm.MinimumSize; });
            Thread.Sleep(1000);
            SB.Wait(() => !SB.Ui(() => Animations.IsActive()), 20, "the resize's flight");
            SB.Home();
        }

        /// <summary>
        /// The panel is looked up again on each access, through the preview dialogs manager.
        /// </summary>
        public static object Preview { get { return Get(Get(SB.Widget, "m_previewDialogsManager"), "m_previewDialog"); } }

        // Tags typed into the preview panel's "Tags" box after a click into it, ended by Enter.
        public static void TypeTags(FileEntity p_file, string p_tags)
        {
            // the preview loads the thumbnail: once it is written (a half-written one fails to load)
            SB.Wait(() => File.Exists(SB.Widget.MyEntityManager.PreviewManager.GenerateThumbPath(p_file.URL, 64, false)), 20, "thumbnails");
            // Existence alone is not enough, as the comment above says, so a fixed pause follows
            // it.
            Thread.Sleep(500);
            SB.Select(p_file);
            System.Drawing.Point at = SB.PointOn(p_file);
            SB.Send(SB.WM_MOUSEMOVE, 0, at.X, at.Y);
            // The preview is only known to show this file once its last entity is the file.
            SB.Wait(() => Get(Preview, "m_lastEntity") == p_file, 10, "preview");

            EditBox box = (EditBox)Get(Preview, "m_tagsEditbox");
            SB.Wait(() => SB.Ui(() => box.IsVisible), 10, "tags box");
            // The click lands inside the tags box. The text is then cleared, so the typed tags
            // replace any earlier ones.
            System.Drawing.Point p = PointIn((Dialog)Get(Preview, "m_previewDlg"), pt => box.ContainsPoint(pt));
            SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
            SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
            SB.Ui(() => box.Text = "");
            // The carriage return is the Enter that ends the input.
            SB.Type(p_tags + "\r");
        }

        public static string[] Children(string p_folder)
        {
            // The names are sorted so that a whole sequence can be compared, e.g. ta.txt, tb.txt.
            return SB.Entity(p_folder).ChildrenCopyTS.Select(c => Path.GetFileName(c.CleanURL)).OrderBy(n => n).ToArray();
        }

        public static string TagsOf(string p_path)
        {
            string desc, tags;
            // Only the tags are returned. They are null for a path with no entry, as the rename
            // test checks.
            SB.Widget.MyEntityManager.GetDescriptionAndTags(p_path, out desc, out tags);
            return tags;
        }
    }

    [Collection("X input")]
    public class WidgetTagsTests : IClassFixture<SphereBrowserProgram>
    {
        SphereBrowserProgram m_program;

        public WidgetTagsTests(SphereBrowserProgram p_program)
        {
            m_program = p_program;
        }

        [Fact]
        public void TagsTypedInThePreviewFilterTheFolderThroughMyTags()
        {
            m_program.Program.Run(delegate
            {
                Tags.FitTheScreen();
                string[] made = SB.Make("ta.txt", "tb.txt", "tc.txt");
                string a = made[0], b = made[1], folder = SB.Base;
                string[] all = Tags.Children(folder);
                // Each tuple holds the file, what is typed and the tags expected. "zeta,
                // alpha;zeta" is stored as "alpha zeta": split on commas, semicolons and spaces,
                // the duplicate dropped, sorted.
                foreach (var tagged in new[] { Tuple.Create(a, "zeta, alpha;zeta", "alpha zeta"), Tuple.Create(b, "beta", "beta") })
                {
                    FileEntity file = (FileEntity)SB.Entity(tagged.Item1);
                    Tags.TypeTags(file, tagged.Item2);
                    // The same result must appear in the box, on the entity and in the manager's
                    // store.
                    Assert.Equal(tagged.Item3, SB.Ui(() => ((EditBox)Tags.Get(Tags.Preview, "m_tagsEditbox")).Text));
                    Assert.Equal(tagged.Item3, file.UrlKeywords);
                    Assert.Equal(tagged.Item3, Tags.TagsOf(tagged.Item1));
                }

                SB.Home();
                SB.Open(folder);
                TagList myTags = SB.Widget.TagListMyFiles;
                // Subset allows tags left by other files of the base folder.
                Assert.Subset(new HashSet<string>(Tags.Items(myTags)), new HashSet<string> { "alpha", "beta", "zeta" });

                Tags.ClickItem(myTags, "alpha");
                // One pushed tag keeps only its file.
                SB.Wait(() => Tags.Children(folder).SequenceEqual(new[] { "ta.txt" }), 10, "alpha");
                Tags.ClickItem(myTags, "beta");
                // Two pushed tags show files with either tag.
                SB.Wait(() => Tags.Children(folder).SequenceEqual(new[] { "ta.txt", "tb.txt" }), 10, "alpha or beta");
                Tags.ClickItem(myTags, "alpha");
                Tags.ClickItem(myTags, "beta");
                // Releasing both shows every child again, compared with the list taken before any
                // tag was typed.
                SB.Wait(() => Tags.Children(folder).SequenceEqual(all), 10, "none pushed");

                // the list's menu: Select All pushes every tag, Deselect All none; the folder filter
                // stays "any pushed tag" whatever the And/Or preference (the code passes it on only
                // to the del.icio.us filter)
                Assert.Equal(new[] { "Page Up", "Page Down", "Select All", "Deselect All" }, Tags.RightClick(myTags, "alpha"));
                Tags.Choose("Select All");
                SB.Wait(() => Tags.Children(folder).SequenceEqual(new[] { "ta.txt", "tb.txt" }), 10, "select all");
                // The preference is sent here as a WM_WWUSER_COMMAND to the widget's message
                // handler, with argument 1.
                Action<PrefsDlg.ControlIds> command = id => SB.Ui(() => SB.Widget.UserMessageHandler(Controller.WM_WWUSER_COMMAND, (uint)id, 1, ""));
                // TAILLOGICRET1 is the And setting, yet the folder still shows both files.
                command(PrefsDlg.ControlIds.TAILLOGICRET1);
                SB.Wait(() => Tags.Children(folder).SequenceEqual(new[] { "ta.txt", "tb.txt" }), 10, "and");
                // The preference goes back to TAILLOGICRET2 before the menu is opened again.
                command(PrefsDlg.ControlIds.TAILLOGICRET2);
                Tags.RightClick(myTags, "alpha");
                Tags.Choose("Deselect All");
                SB.Wait(() => Tags.Children(folder).SequenceEqual(all), 10, "deselect all");
                SB.Clean();
            });
        }

        [Fact]
        public void TheFileNameListHighlightsGoesToAndLaunchesItsMenuPages()
        {
            m_program.Program.Run(delegate
            {
                Tags.FitTheScreen();
                if (SB.Active != SB.Base)
                    SB.Open(SB.Base);
                string folder = Path.Combine(SB.Base, "pg");
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                // 60 files, f00.txt to f59.txt, and one folder make the 61 names waited for below.
                for (int i = 0; i < 60; i++)
                    File.WriteAllText(Path.Combine(folder, "f" + i.ToString("00") + ".txt"), "f");
                SB.Make("pg/");
                SB.Open(folder);
                TagList names = SB.Widget.FileNameList;
                SB.Wait(() => Tags.Items(names).Length == 61, 10, "names");
                Assert.Equal("\u01FFsub", Tags.Items(names)[0]);
                XnaUtils.ListBox box = Tags.List(names);

                // The file-name list's menu holds only the two paging items.
                Assert.Equal(new[] { "Page Up", "Page Down" }, Tags.RightClick(names, "f01.txt"));
                // Page Down moves the list off its first page, so Page Up becomes enabled.
                Tags.Choose("Page Down");
                Assert.True(SB.Ui(() => box.IsPageUpEnable()));
                // The right click is made on the row at the scrollbar's track position, which is
                // the row the list now shows at that position.
                Tags.RightClick(names, Tags.Items(names)[SB.Ui(() => ((ScrollBar)Tags.Get(box, "scrollbarControl")).TrackPosition)]);
                Tags.Choose("Page Up");
                Assert.False(SB.Ui(() => box.IsPageUpEnable()));

                string f02 = Path.Combine(folder, "f02.txt");
                System.Drawing.Point p = Tags.Pointer(Tags.PointOnItem(names, "f02.txt"));
                SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                Thread.Sleep(300);
                // Hovering a file's row makes that file the widget's halo entity.
                Assert.True(SB.Entity(f02) == Tags.Get(SB.Widget, "m_haloEntity"), "halo");
                // a folder's row highlights its label too
                p = Tags.Pointer(Tags.PointOnItem(names, "\u01FFsub"));
                SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                SB.Wait(() => SB.Entity(Path.Combine(folder, "sub")) == Tags.Get(SB.Widget, "m_highLightLabelEntity"), 10, "label highlight");
                // The pointer is moved back to the file's row, which is clicked once before the
                // double click.
                p = Tags.Pointer(Tags.PointOnItem(names, "f02.txt"));
                SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONDOWN, 1, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
                p = Tags.PointOnItem(names, "f02.txt");
                SB.Send(SB.WM_LBUTTONDBLCLK, 1, p.X, p.Y);
                SB.Send(SB.WM_LBUTTONUP, 0, p.X, p.Y);
                // The double click opens the file, so its path appears among the opened ones.
                SB.Wait(() => SB.Opened().Contains(f02), 10, "opened");

                SB.Wait(() => !SB.Ui(() => Animations.IsActive()), 20);
                // A click on the folder's row flies into the folder, once any earlier animation
                // has ended.
                Tags.ClickItem(names, "\u01FFsub");
                SB.Wait(() => SB.Active == Path.Combine(folder, "sub") && !SB.Ui(() => Animations.IsActive()), 20, "to sub");
                // Backspace goes up one level each time, from sub to pg, then to the base folder.
                foreach (string up in new[] { folder, SB.Base })
                {
                    SB.Key(System.Windows.Forms.Keys.Back);
                    SB.Wait(() => SB.Active == up && !SB.Ui(() => Animations.IsActive()), 20, "up");
                }
                SB.Clean();
            });
        }

        [Fact]
        public void TagsFollowARenameAndADeleteAndTheLastOneCanBeRemoved()
        {
            m_program.Program.Run(delegate
            {
                string[] made = SB.Make("wr.txt", "wd.txt");
                Tags.TypeTags((FileEntity)SB.Entity(made[0]), "moved");
                Tags.TypeTags((FileEntity)SB.Entity(made[1]), "gone");
                string renamed = Path.Combine(SB.Base, "wr2.txt");
                // a rename as the desktop makes it (Mono's File.Move links and unlinks: a create and a delete)
                System.Diagnostics.Process.Start("mv", made[0] + " " + renamed).WaitForExit();
                File.Delete(made[1]);
                SB.Made.Add(renamed);
                SB.Wait(() => SB.Entity(renamed) != null, 10, "renamed");
                // The tags follow the new path. The old path and the deleted file's path have no
                // entry left.
                Assert.Equal("moved", Tags.TagsOf(renamed));
                Assert.Null(Tags.TagsOf(made[0]));
                Assert.Null(Tags.TagsOf(made[1]));

                FileEntity file = (FileEntity)SB.Show(SB.Entity(renamed));
                // Typing nothing clears the tags: the entry becomes "", not null.
                Tags.TypeTags(file, "");
                Assert.Equal("", Tags.TagsOf(renamed));
                Assert.Equal("", file.UrlKeywords);
                SB.Clean();
            });
        }

        // The program in a process of its own, with a temporary folder (the tag DB's) and a home of
        // its own, for a user who writes numbers with a decimal comma, ended by Shift+Esc: the DB it
        // loads at start is what it saves on exit, less the tags of files that are gone.
        [Fact]
        public void TheTagDbIsLoadedAtStartAndSavedOnExit()
        {
            // A folder unique to this run holds the database and the home directory, and is
            // deleted at the end.
            string dir = Path.Combine(Path.GetTempPath(), "tags-db-" + Guid.NewGuid().ToString("N")), home = Path.Combine(dir, "home");
            Directory.CreateDirectory(home);
            string kept = Path.Combine(home, "Kept.txt"), db = Path.Combine(dir, "SphereBrowser_MyFileTagsDB.xml");
            File.WriteAllText(kept, "k");
            // The URLs are written upper-case, so the kept file can only be matched through the
            // case-insensitive paths MONO_IOMAP=all gives.
            File.WriteAllText(db, "<SphereBrowser_Tag_Lists Version=\"1.1\"><MyFileTags>" +
                "<Pair><URL>" + kept.ToUpper() + "</URL><TAGS>red green</TAGS></Pair>" +
                "<Pair><URL>" + Path.Combine(home, "GONE.TXT").ToUpper() + "</URL><TAGS>blue</TAGS></Pair>" +
                "</MyFileTags><CommonDeliciousTags /></SphereBrowser_Tag_Lists>");
            var info = new System.Diagnostics.ProcessStartInfo("mono", "Main.exe") { UseShellExecute = false, WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program") };
            info.EnvironmentVariables["TMPDIR"] = dir;
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The German locale writes numbers with a decimal comma, and the saved file must still
            // keep Version="1.1".
            info.EnvironmentVariables["LANG"] = info.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";
            string[] before = Display.Windows();
            using (System.Diagnostics.Process program = System.Diagnostics.Process.Start(info))
            {
                try
                {
                    string window = null;
                    // The program's window is the first one not listed before the start, looked
                    // for every 100 ms for up to 600 tries.
                    for (int i = 0; i < 600 && window == null; i++)
                    {
                        Thread.Sleep(100);
                        window = Display.Windows().Except(before).FirstOrDefault();
                    }
                    Thread.Sleep(5000);
                    // Shift+Escape is sent to that window, which ends the program. The exit is
                    // allowed 30 seconds.
                    Display.Xdotool("windowfocus --sync " + window + " key shift+Escape");
                    Assert.True(program.WaitForExit(30000), "exit");
                    string saved = File.ReadAllText(db);
                    Assert.Contains("Version=\"1.1\"", saved);
                    Assert.Contains("<URL>" + kept.ToUpper() + "</URL>", saved);
                    Assert.Contains("<TAGS>red green</TAGS>", saved);
                    // Only the pair of the missing file is dropped from the saved database. The
                    // kept file's URL and tags stay as loaded.
                    Assert.DoesNotContain("GONE", saved);
                }
                finally
                {
                    // A program still running is killed before its folder is deleted.
                    if (!program.HasExited)
                        program.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
