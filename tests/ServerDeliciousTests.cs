/*
 * Tests the del.icio.us functions of HTMLUtils against a local Server. The constructor starts the
 * server with two accounts, copies server.config with the server's real address, and creates an
 * application domain that uses that copy. Client is built inside that domain and is reached
 * through a proxy, so every HTMLUtils call runs under the copied configuration. xUnit builds a new
 * instance for each test, so each test gets its own server, accounts, domain and client, and
 * Dispose removes them in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StubServer;
using XnaUtils;
using Xunit;

namespace Tests
{
    // HTMLUtils' del.icio.us code against the stand-in server. It runs in an application domain
    // whose .config is stubs/server/Main.exe.config pointed at the server's port, the way the
    // program's Main.exe.config points it there.
    public class ServerDeliciousTests : IDisposable
    {
        /// <summary>
        /// A MarshalByRefObject, so calls from the test domain run here, in the domain with the
        /// copied configuration. Strings, arrays and out values travel back across the boundary.
        /// </summary>
        public class Client : MarshalByRefObject
        {
            /// <summary>
            /// A new temporary folder for each client, which holds the .url files it writes.
            /// </summary>
            string m_folder = Path.Combine(Path.GetTempPath(), "delicious_test_" + Guid.NewGuid().ToString("N"));

            public Client()
            {
                WWCursor.Initialize("Main Thread");
                Directory.CreateDirectory(m_folder);
            }

            // a .url file for p_url, as the program's links are
            public string Shortcut(string p_url)
            {
                // A GUID file name gives every call its own shortcut file.
                string path = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".url");
                HTMLUtils.CreateURLFile(path, p_url);
                return path;
            }

            public bool Add(string p_login, string p_password, string p_url, string p_desc, string p_tags)
            {
                return HTMLUtils.AddDeliciousLink(p_login, p_password, Shortcut(p_url), p_desc, p_tags, 5000);
            }

            public bool Delete(string p_login, string p_password, string p_url)
            {
                return HTMLUtils.DeleteDeliciousLink(p_login, p_password, Shortcut(p_url), 5000);
            }

            // the updater then the loader, as DeliciousLoadTask runs them: "href|description|tag" lines, then "tags:" and the tags
            public string[] Load(string p_login, string p_password, out string p_message)
            {
                // The updater sets the message. The loader then fills links and tags, and a false
                // result from the loader makes Load return null.
                HTMLUtils.DeliciousLinksUpdater(p_login, p_password, 5000, false, out p_message);
                List<DeliciousLink> links = new List<DeliciousLink>();
                List<string> tags = new List<string>();
                if (!HTMLUtils.DeliciousLinkLoader(p_login, links, tags))
                    return null;
                // Each link becomes "href|description|tag". One "tags:" line always follows, so an
                // account with no links yields just "tags: ".
                List<string> lines = links.ConvertAll(l => l.href + "|" + l.m_desc + "|" + l.m_tag);
                lines.Add("tags: " + string.Join(" ", tags));
                return lines.ToArray();
            }

            public string Popular(string p_url)
            {
                List<string> tags = new List<string>();
                List<int> numbers = new List<int>();
                if (!HTMLUtils.PopularTagsForUrl(p_url, tags, numbers))
                    return null;
                string text = "";
                // tags and numbers are parallel lists, giving for example "news=2 tech=1 ". Trim
                // drops the last space. A failed call returns null, not "".
                for (int i = 0; i < tags.Count; i++)
                    text += tags[i] + "=" + numbers[i] + " ";
                return text.Trim();
            }

            // the requests of HTMLUtils' asynchronous mode
            public void Asynchronous()
            {
                // Sets a static flag inside the client's domain, where it stays until Dispose
                // unloads that domain.
                HTMLUtils.UseAsynchronous = true;
            }

            public void Clean(string[] p_logins)
            {
                foreach (string login in p_logins)
                    HTMLUtils.DeleteTempDeliciousFiles(login, "SphereBrowser");
                // Removes the folder of shortcut files and everything in it.
                Directory.Delete(m_folder, true);
            }
        }

        Server m_server;
        AppDomain m_domain;
        Client m_client;
        string m_config;
        /// <summary>
        /// The GUID suffixes give each test instance account names of its own.
        /// </summary>
        string m_ann = "ann" + Guid.NewGuid().ToString("N"), m_bob = "bob" + Guid.NewGuid().ToString("N");

        public ServerDeliciousTests()
        {
            string host;
            // bob's password contains a space, so credentials with a space in them are exercised
            // as well.
            m_server = ServerTests.Start(new Dictionary<string, string> { { m_ann, "secret" }, { m_bob, "pass word" } }, out host);
            m_config = Path.GetTempFileName();
            // The address written in server.config is replaced by this server's base URL before
            // the new domain reads the copy.
            File.WriteAllText(m_config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.config"))
                .Replace("http://127.0.0.1:8765/", host));
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = m_config;
            m_domain = AppDomain.CreateDomain("del.icio.us client", null, setup);
            // This returns a proxy to a Client that lives in the new domain.
            m_client = (Client)m_domain.CreateInstanceAndUnwrap(typeof(Client).Assembly.FullName, typeof(Client).FullName);
        }

        public void Dispose()
        {
            // Clean has to run before the domain is unloaded, because the proxy cannot be called
            // afterwards. The server is stopped last.
            m_client.Clean(new[] { m_ann, m_bob });
            AppDomain.Unload(m_domain);
            File.Delete(m_config);
            m_server.Stop();
        }

        [Fact]
        public void AddedLinksAreListedWithTheirTagsAndADeletedOneIsGone()
        {
            string message;
            // A new account loads no links and an empty tag list.
            Assert.Equal(new[] { "tags: " }, m_client.Load(m_ann, "secret", out message));
            Assert.True(m_client.Add(m_ann, "secret", "http://a.example/page", "Page A", "news tech"));
            Assert.True(m_client.Add(m_ann, "secret", "http://b.example/", "Page B", "tech"));
            Assert.True(m_client.Add(m_ann, "secret", "http://c.example/", "", ""));
            // A link added with an empty description comes back with its URL as the description.
            // The tag line lists each tag once: "news tech".
            Assert.Equal(new[] { "http://a.example/page|Page A|news tech", "http://b.example/|Page B|tech",
                "http://c.example/|http://c.example/|", "tags: news tech" }, m_client.Load(m_ann, "secret", out message));
            Assert.Equal("", message);

            Assert.True(m_client.Delete(m_ann, "secret", "http://a.example/page"));
            // Deleting the same link a second time reports false because it is already gone.
            Assert.False(m_client.Delete(m_ann, "secret", "http://a.example/page"));
            Assert.Equal(new[] { "http://b.example/|Page B|tech", "http://c.example/|http://c.example/|", "tags: tech" },
                m_client.Load(m_ann, "secret", out message));
        }

        [Fact]
        public void AsynchronousRequestsAddALinkAndLoadItsTitleWhole()
        {
            m_client.Asynchronous();
            string message;
            // The non-ASCII description must come back in the asynchronous mode without losing any
            // characters.
            Assert.True(m_client.Add(m_ann, "secret", "http://a.example/", "Caf\u00E9 f\u00FCr Zo\u00EB", "news"));
            Assert.Equal(new[] { "http://a.example/|Caf\u00E9 f\u00FCr Zo\u00EB|news", "tags: news" }, m_client.Load(m_ann, "secret", out message));
        }

        [Fact]
        public void AWrongPasswordChangesNothingAndLoadsNothing()
        {
            string message;
            // With the wrong password the add fails and the load returns null with a message.
            // Loading with the right password then shows that nothing was added.
            Assert.False(m_client.Add(m_bob, "wrong", "http://a.example/", "A", "x"));
            Assert.Null(m_client.Load(m_bob, "wrong", out message));
            Assert.Equal("Couldn't connect to del.icio.us", message);
            Assert.Equal(new[] { "tags: " }, m_client.Load(m_bob, "pass word", out message));
        }

        [Fact]
        public void TheBadgeFeedGivesTheMostUsedTagsOfAUrlFirst()
        {
            Assert.True(m_client.Add(m_ann, "secret", "http://a.example/page", "Page A", "news tech"));
            Assert.True(m_client.Add(m_bob, "pass word", "http://a.example/page", "A", "news"));
            Assert.True(m_client.Add(m_bob, "pass word", "http://b.example/", "B", "other"));
            // "news" is used on this URL by two accounts and "tech" by one, so "news" comes first.
            // A URL nobody added gives null.
            Assert.Equal("news=2 tech=1", m_client.Popular("http://a.example/page"));
            Assert.Null(m_client.Popular("http://nobody.example/"));
        }
    }
}
