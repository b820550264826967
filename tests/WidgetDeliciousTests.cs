/*
 * Runs the widget's del.icio.us sphere against a server started for the test class. The fixture
 * starts that server with three accounts and writes a temporary copy of server.config pointing at
 * its host. It publishes the host and the logins in the SB_DELICIOUS environment variable, so the
 * Del helpers, which run in the program's domain, can read them back. Del drives the widget
 * through its preferences, sphere, menus and tag lists, and also calls the server directly over
 * HTTP to add posts or read them back. ByName makes the three tests share one login state in a
 * fixed order: ALogins…, then AWrongPassword…, then Refresh….
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Main;
using SphereBrowser;
using StubServer;
using XnaUtils;
using Xunit;

namespace Tests
{
    // The widget's program whose .config points the del.icio.us hosts at a stand-in server on a free
    // loopback port (as the start command's Main.exe.config does), with accounts of their own.
    public class DeliciousProgram : SphereBrowserProgram, IDisposable
    {
        /// <summary>
        /// Serve runs as the argument of the base constructor, before any instance field exists, so
        /// it leaves its results in these statics and the constructor body copies them into the
        /// instance fields.
        /// </summary>
        static Server s_server;
        static string s_config;
        Server m_server;
        string m_config;

        public DeliciousProgram() : base(Serve())
        {
            m_server = s_server;
            m_config = s_config;
        }

        static string Serve()
        {
            // Eight hex characters of a new Guid make the logins unique to this run, e.g.
            // "ann3f2a9c1b". The temporary files and folders named after a login then cannot clash
            // with another run's.
            string host, tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string[] logins = { "ann" + tag, "bob" + tag, "cy" + tag };
            // Each login is paired with its password, which the tests repeat when they post or log
            // in. The host comes back as a URL prefix that Del appends API paths to, such as
            // "v1/posts/add".
            s_server = ServerTests.Start(new Dictionary<string, string> { { logins[0], "secret" }, { logins[1], "right" }, { logins[2], "pw" } }, out host);
            s_config = Path.GetTempFileName();
            File.WriteAllText(s_config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.config")).Replace("http://127.0.0.1:8765/", host));
            // The value is space separated with the host first, then Ann, Bob and Cy. Del.Env
            // reads the words back by position, and Dispose skips the first word to get the
            // logins.
            Environment.SetEnvironmentVariable("SB_DELICIOUS", host + " " + string.Join(" ", logins));
            // The base program is started with the temporary config's path.
            return s_config;
        }

        /// <summary>
        /// The class itself lists IDisposable, so the interface maps to this method rather than the
        /// base one. The base's disposal is still called inside it.
        /// </summary>
        public new void Dispose()
        {
            Thread.Sleep(1000); // the fade of a sphere's colour (5 ticks of 80 ms) ends before the scene goes
            // The finally block stops the server and removes the files even if the base disposal
            // throws.
            try { base.Dispose(); }
            finally
            {
                m_server.Stop();
                File.Delete(m_config);
                // For each login, this removes the temp files matching "delicious_*<login>.xml"
                // and the folder "delicious_<login>", the folder Del.Folder names.
                foreach (string login in Environment.GetEnvironmentVariable("SB_DELICIOUS").Split(' ').Skip(1))
                {
                    foreach (string file in Directory.GetFiles(Path.GetTempPath(), "delicious_*" + login + ".xml"))
                        File.Delete(file);
                    if (Directory.Exists(Path.Combine(Path.GetTempPath(), "delicious_" + login)))
                        Directory.Delete(Path.Combine(Path.GetTempPath(), "delicious_" + login), true);
                }
            }
        }
    }

    // Helpers that run in the program's domain.
    static class Del
    {
        /// <summary>
        /// The variable is split again on every access, so the helpers see whatever the fixture
        /// set, in any domain of the same process.
        /// </summary>
        static string[] Env { get { return Environment.GetEnvironmentVariable("SB_DELICIOUS").Split(' '); } }
        public static string Host { get { return Env[0]; } }
        public static string Ann { get { return Env[1]; } }
        public static string Bob { get { return Env[2]; } }
        public static string Cy { get { return Env[3]; } }

        public static DeliciousEntity Sphere { get { return SB.Widget.MyComputerEntity.DeliciousEntity; } }

        public static string Folder(string p_login)
        {
            return Path.Combine(Path.GetTempPath(), "delicious_" + p_login);
        }

        // the links shown in the sphere, by their file names without .url
        public static string Links()
        {
            // The names are sorted and joined by spaces, e.g. "Page A Page B Page C". Callers
            // compare the whole string, so the order and the spaces are part of the expected
            // value.
            return string.Join(" ", Sphere.ChildrenCopyTS.Select(c => Path.GetFileNameWithoutExtension(c.URL)).OrderBy(n => n));
        }

        public static void WaitLinks(string p_links, string p_what)
        {
            // The message on timeout ends with the links shown at that moment, so a failure
            // reports what the sphere held.
            SB.Wait(() => Links() == p_links, 20, p_what + ": " + Links());
        }

        // a post added on the server itself, as another client would add it
        public static void Post(string p_login, string p_password, string p_url, string p_description, string p_tags)
        {
            // replace=yes lets the same URL be posted again, and the reply must contain "done".
            // Every value is escaped, so spaces in a description or tags reach the server intact.
            WebClient web = new WebClient();
            web.Credentials = new NetworkCredential(p_login, p_password);
            Assert.Contains("done", web.DownloadString(Host + "v1/posts/add?url=" + Uri.EscapeDataString(p_url) + "&description="
                + Uri.EscapeDataString(p_description) + "&tags=" + Uri.EscapeDataString(p_tags) + "&replace=yes"));
        }

        public static string[] Posts(string p_login, string p_password)
        {
            WebClient web = new WebClient();
            web.Credentials = new NetworkCredential(p_login, p_password);
            System.Xml.XmlDocument posts = new System.Xml.XmlDocument();
            posts.LoadXml(web.DownloadString(Host + "v1/posts/all?"));
            return posts.SelectNodes("//post").Cast<System.Xml.XmlElement>().Select(p => p.GetAttribute("href") + "|" + p.GetAttribute("tag")).OrderBy(p => p).ToArray();
        }

        // the login and the password typed into the preferences' edit boxes, then OK
        public static void Login(string p_login, string p_password)
        {
            // The toggle opens the dialog; the OK click at the end closes it. Its edit boxes are
            // found by id in the private m_controls dictionary.
            CommandManager.TogglePreferences();
            PrefsDlg prefs = Controller.g_controller.PreferencesDlg;
            var controls = (Dictionary<uint, XnaUtils.Control>)SB.Field(prefs, "m_controls");
            foreach (var field in new[] { Tuple.Create(PrefsDlg.ControlIds.DELICIOUS_LOGIN, p_login), Tuple.Create(PrefsDlg.ControlIds.DELICIOUS_PASSWORD, p_password) })
            {
                EditBox box = (EditBox)controls[(uint)field.Item1];
                // Focus is requested on the UI thread before typing, so the keystrokes go into
                // this box and not the one before.
                SB.Ui(delegate { box.SetText(box.Text, true); Dialog.RequestFocus(box); });
                SB.Type(field.Item2);
            }
            SB.ClickButton((XnaUtils.Button)controls[(uint)PrefsDlg.ControlIds.OK_BUTTON]);
        }

        // into the sphere, as the path box's Enter goes there
        public static void Enter()
        {
            // Returning early when the sphere is already active keeps a second call from
            // navigating again.
            if (SB.Active == Sphere.URL)
                return;
            SB.Ui(delegate { SB.Widget.ChangeFolder(Sphere.URL, true); });
            // Both conditions are needed, because the active folder changes before the fly into it
            // has finished.
            SB.Wait(() => SB.Active == Sphere.URL && !SB.Ui(() => Animations.IsActive()), 30, "into the sphere");
        }

        // the menu of a right click on the sphere, from My Computer
        public static Menu RightClickMenu()
        {
            // Home first puts the sphere in the My Computer view, where it can be right-clicked.
            SB.Home();
            System.Drawing.Point at = System.Drawing.Point.Empty;
            SB.Wait(delegate
            {
                // The point is sampled every 200 ms. The loop ends only when two samples agree, no
                // animation runs and picking at that point returns the sphere, so the right click
                // cannot land on something still moving.
                System.Drawing.Point was = at;
                at = SB.PointOn(Sphere);
                Thread.Sleep(200);
                return at == was && !SB.Ui(() => Animations.IsActive()) && SB.Ui(() => SB.Widget.GetPickedEntity(at.X, at.Y)) == Sphere;
            }, 20, "the sphere at rest");
            return SB.ContextMenu(at);
        }

        // the link once the sphere's tasks are done and its description is loaded
        public static FileEntity Link(string p_name)
        {
            // The queue is checked by task name for all three tasks. The 500 ms pause that follows
            // gives the children time to appear after the last task leaves the queue.
            SB.Wait(() => !new[] { "DeliciousLoadTask", "DeliciousRefreshTask", "DirParseTask" }.Any(t => SB.Widget.MyEntityManager.TaskManagerPool.IsTaskInQueue(t)), 20, "tasks");
            Thread.Sleep(500);
            // Single throws if no link has the name, or if more than one does.
            FileEntity link = (FileEntity)Sphere.ChildrenCopyTS.Single(c => Path.GetFileNameWithoutExtension(c.URL) == p_name);
            SB.Wait(() => link.UrlReady, 10, "description"); // the preview and Delete show it: they want it loaded
            return link;
        }

        // the text of the in-scene message box, or null while it is hidden
        public static string Message()
        {
            // The text is read through reflection on the UI thread: the message box dialog, then
            // its private controlList. Only non-empty StaticText texts are kept, joined by
            // newlines.
            return SB.Ui(delegate
            {
                Dialog dialog = (Dialog)SB.Field(MessageBoxDialog.g_messageBox, "m_messBoxDlg");
                return dialog.IsMinimized ? null : string.Join("\n", ((List<XnaUtils.Control>)typeof(Dialog).GetField("controlList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Where(c => c.GetType() == typeof(StaticText))
                    .Select(c => ((StaticText)c).GetTextCopy()).Where(t => t.Length > 0));
            });
        }

        public static string[] Items(TagList p_list)
        {
            return SB.Ui(() => ((XnaUtils.ListBox)SB.Field(p_list, "m_listbox")).ItemTextsToList().ToArray());
        }

        // a click on the tag in the list (the list box raises Selection as for a click)
        public static void Push(TagList p_list, string p_tag)
        {
            // The list box is fetched once; its items are looked up by text inside the wait.
            XnaUtils.ListBox box = (XnaUtils.ListBox)SB.Field(p_list, "m_listbox");
            // the end of an animation rebuilds the lists: the push comes after it, as a user's would
            SB.Wait(() => !SB.Ui(() => Animations.IsActive()) && SB.Ui(() => box.TextToIndex(p_tag)) >= 0, 10, p_tag);
            // The wait above ensures the index is not taken before the lists are rebuilt;
            // SelectItem with true stands for the click.
            SB.Ui(delegate { box.SelectItem(box.TextToIndex(p_tag), true); });
        }

        public static bool Pushed(TagList p_list, string p_tag)
        {
            XnaUtils.ListBox box = (XnaUtils.ListBox)SB.Field(p_list, "m_listbox");
            // Pushed reports the pushed state of the item that currently has this text.
            return SB.Ui(() => box.IsItemPushed(box.TextToIndex(p_tag)));
        }
    }

    // the tests of a class in the order of their names
    public class ByName : Xunit.Sdk.ITestCaseOrderer
    {
        /// <summary>
        /// The order uses each test method's name. Here the names beginning with "A" run before
        /// Refresh…, and ALogins… before AWrongPassword….
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> p_cases) where T : Xunit.Abstractions.ITestCase
        {
            return p_cases.OrderBy(c => c.TestMethod.Method.Name);
        }
    }

    // The first test enters the sphere first: that entry alone asks the badge feed.
    [Collection("X input")]
    [TestCaseOrderer("Tests.ByName", "Tests")]
    public class WidgetDeliciousTests : IClassFixture<DeliciousProgram>
    {
        DeliciousProgram m_program;

        public WidgetDeliciousTests(DeliciousProgram p_program)
        {
            m_program = p_program;
        }

        [Fact]
        public void ALoginsLinksFillTheSphereItsTagListsFilterThemWithAndOrTheCommonTagsComeFromTheBadgeFeed()
        {
            // Ann gets three links with tags "news tech", "tech" and "fun". Cy posts a.example
            // too, with "news daily", which only the common list can show.
            m_program.Program.Run(delegate
            {
                Del.Post(Del.Ann, "secret", "http://a.example/", "Page A", "news tech");
                Del.Post(Del.Ann, "secret", "http://b.example/", "Page B", "tech");
                Del.Post(Del.Ann, "secret", "http://c.example/", "Page C", "fun");
                Del.Post(Del.Cy, "pw", "http://a.example/", "A", "news daily");
                Del.Login(Del.Ann, "secret");
                Del.WaitLinks("Page A Page B Page C", "loaded");
                // After login the sphere's URL is Ann's temp folder, the one Dispose deletes.
                Assert.Equal(Del.Folder(Del.Ann), Del.Sphere.URL);

                Del.Enter();
                TagList mine = SB.Widget.TagListMyDelicious, common = SB.Widget.TagListCommonDelicious;
                Assert.True(SB.Ui(() => mine.IsVisible()));
                // My tags are the distinct tags of Ann's posts, sorted.
                Assert.Equal(new[] { "fun", "news", "tech" }, Del.Items(mine));

                // Or: either tag; And: both tags
                Action<PrefsDlg.ControlIds> logic = id => SB.Ui(() => CommandManager.Execute((CommandManager.UserCommand)id, 1, ""));
                // As the rest of the test traces, TAILLOGICRET2 gives Or: news then fun shows A
                // and C.
                logic(PrefsDlg.ControlIds.TAILLOGICRET2);
                Del.Push(mine, "news");
                Del.WaitLinks("Page A", "news");
                Del.Push(mine, "fun");
                Del.WaitLinks("Page A Page C", "news or fun");
                // A second push on a pushed tag releases it, so news and tech remain pushed under
                // Or, and A and B show.
                Del.Push(mine, "fun");
                Del.Push(mine, "tech");
                Del.WaitLinks("Page A Page B", "news or tech");
                // TAILLOGICRET1 switches to And: of A and B, only A has both news and tech.
                logic(PrefsDlg.ControlIds.TAILLOGICRET1);
                Del.WaitLinks("Page A", "news and tech");
                // Releasing news leaves tech alone, which A and B carry.
                Del.Push(mine, "news");
                Del.WaitLinks("Page A Page B", "tech");

                // the first entry asked the badge feed for each link's popular tags: the next one lists them
                SB.Wait(() => !SB.Widget.MyEntityManager.TaskManagerPool.IsTaskInQueue("CommonTagExtractTask"), 20, "badges");
                // Leaving the sphere and entering it again is what makes the extracted tags show,
                // as the comment above says.
                SB.Home();
                Del.Enter();
                Assert.True(SB.Ui(() => common.IsVisible()));
                // "daily" can only come from Cy's post of a.example, so its presence shows that
                // other users' tags were gathered.
                Assert.Equal(new[] { "daily", "fun", "news", "tech" }, Del.Items(common));
                Del.Push(mine, "tech");
                Del.WaitLinks("Page A Page B", "tech");
                // A push in the common list filters on its own tag. Only A carries "news" among
                // the tags tested here.
                Del.Push(common, "news");
                Del.WaitLinks("Page A", "common news");
                // The push in the common list released the push made in my list.
                Assert.False(Del.Pushed(mine, "tech"));
                // Releasing the common tag leaves no tag pushed, so all three links show again.
                Del.Push(common, "news");
                Del.WaitLinks("Page A Page B Page C", "no tag");
            });
        }

        [Fact]
        public void AWrongPasswordIsRefusedTheMessageIsShownAndNoLinks()
        {
            m_program.Program.Run(delegate
            {
                // Bob's post is made with his real password, so his account has a link the failed
                // login must not show.
                Del.Post(Del.Bob, "right", "http://b.example/", "Bob's", "x");
                Del.Login(Del.Bob, "wrong");
                // Login runs under the wrong password, so the server refuses it and the in-scene
                // message box appears.
                SB.Wait(() => Del.Message() != null, 20, "message");
                Assert.Equal("Couldn't connect to del.icio.us", Del.Message());
                SB.ClickButton((XnaUtils.Button)SB.Field(MessageBoxDialog.g_messageBox, "m_okButton"));
                // After OK the sphere still moves to Bob's folder, but it stays empty.
                SB.Wait(() => Del.Sphere.URL == Del.Folder(Del.Bob), 20, "emptied");
                Assert.Equal("", Del.Links());
            });
        }

        [Fact]
        public void RefreshBringsLinksAddedOnTheServerPasteAddsOneEditTagsChangesItsTagsDeleteRemovesIt()
        {
            m_program.Program.Run(delegate
            {
                // Ann already has posts from the first test. Page E is posted after this login, so
                // only the refresh can bring it in.
                Del.Login(Del.Ann, "secret");
                Del.Post(Del.Ann, "secret", "http://e.example/", "Page E", "old");
                Del.RightClickMenu().Choose("Refresh Del.icio.us");
                SB.Wait(() => Del.Links().Contains("Page E"), 20, "refreshed");

                // a shortcut copied in My Documents, pasted onto the sphere
                string name = "x" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".url";
                if (SB.Active != SB.Base)
                    SB.Open(SB.Base);
                HTMLUtils.CreateURLFile(Path.Combine(SB.Base, name), "http://f.example/");
                SB.Select(SB.Entity(SB.Make(name)[0]));
                SB.Key(Keys.Control | Keys.C);
                Del.RightClickMenu().Choose("Paste");
                // A link pasted without tags reaches the server with the tag "system:unfiled".
                SB.Wait(() => Del.Posts(Del.Ann, "secret").Contains("http://f.example/|system:unfiled"), 10, "pasted");
                SB.Wait(() => Del.Links().Contains(name), 20, "shown"); // named after the shortcut's path
                SB.Clean();

                // Edit tags of the preview: Add, then Delete
                Del.Enter();
                // Link waits for the tasks and for the description, which the preview needs.
                FileEntity link = Del.Link("Page E");
                SB.Select(link);
                object preview = SB.Field(SB.Field(SB.Widget, "m_previewDialogsManager"), "m_previewDialog");
                XnaUtils.Button edit = (XnaUtils.Button)SB.Field(preview, "m_listButton");
                // The pointer is moved onto the link again every 200 ms until the small preview
                // shows this link with its edit button visible.
                SB.Wait(delegate
                {
                    System.Drawing.Point p = SB.PointOn(link);
                    SB.Send(SB.WM_MOUSEMOVE, 0, p.X, p.Y);
                    Thread.Sleep(200);
                    return SB.Field(preview, "m_lastEntity") == link && edit.IsVisible;
                }, 10, "preview");
                SB.ClickButton(edit);
                object tags = SB.Field(preview, "m_tagsDialog");
                EditBox box = (EditBox)SB.Field(tags, "m_tagsEditbox");
                SB.Ui(() => Dialog.RequestFocus(box));
                // Typing "new" and pressing Add adds the tag to the existing ones, so the server
                // then holds "new old".
                SB.Type("new");
                SB.ClickButton((XnaUtils.Button)SB.Field(tags, "m_addButton"));
                Assert.Contains("http://e.example/|new old", Del.Posts(Del.Ann, "secret"));
                // The box is set to "old" before Delete, so Delete removes only that tag.
                SB.Ui(() => box.SetText("old", true));
                SB.ClickButton((XnaUtils.Button)SB.Field(tags, "m_deleteButton"));
                Assert.Contains("http://e.example/|new", Del.Posts(Del.Ann, "secret"));
                SB.ClickButton((XnaUtils.Button)SB.Field(tags, "m_closeButton"));
                // After Close, the link's own keywords match the server's.
                Assert.Equal("new", link.UrlKeywords);

                // Delete, once confirmed, of the link reloaded under its title
                Del.RightClickMenu().Choose("Refresh Del.icio.us");
                Del.Enter();
                link = Del.Link("Page E");
                SB.Select(link);
                SB.Key(Keys.Delete);
                // OK confirms the deletion. The server is checked first, then the sphere, which
                // loses the link once it reloads.
                SB.ClickButton((XnaUtils.Button)SB.Field(MessageBoxDialog.g_messageBox, "m_okButton"));
                SB.Wait(() => !Del.Posts(Del.Ann, "secret").Any(p => p.StartsWith("http://e.example/")), 10, "deleted on the server");
                SB.Wait(() => !Del.Links().Contains("Page E"), 20, "deleted");
            });
        }
    }
}
