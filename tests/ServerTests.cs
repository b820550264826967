/*
 * Tests the server on a free loopback port by talking to it directly with WebClient. They check
 * the files it serves and the password check of its del.icio.us API. Start is also used by
 * ServerDeliciousTests, and each test here stops its server in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using StubServer;
using Xunit;

namespace Tests
{
    // The stand-in server of stubs/server on a free loopback port: the update and banner hosts'
    // plain files, and one round trip of the del.icio.us API (the rest goes through HTMLUtils in
    // ServerDeliciousTests.cs).
    public class ServerTests
    {
        internal static string Files = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files");

        internal static Server Start(Dictionary<string, string> p_accounts, out string p_base, string p_folder = null)
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the Server can
            // bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // When no folder is given, the files folder beside the tests is served.
            Server server = new Server(port, p_folder ?? Files, p_accounts);
            server.Start();
            // The base URL ends in a slash, and every request path is appended to it.
            p_base = "http://127.0.0.1:" + port + "/";
            return server;
        }

        [Fact]
        public void UpdateAndBannerHostsServeTheirFilesNamingThisServer()
        {
            string host;
            Server server = Start(new Dictionary<string, string>(), out host);
            try
            {
                WebClient web = new WebClient();
                // versions.dat: "name" "version" "installer" "changelog" "about", as AutoUpdate reads it
                string[] fields = web.DownloadString(host + "versions.dat").Split('"');
                Assert.Equal("SphereBrowser", fields[1]);
                // The version must have four dot-separated parts.
                Assert.Equal(4, fields[3].Split('.').Length);
                Assert.StartsWith(host, fields[5]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Files, "SphereBrowserSetup.exe")), web.DownloadData(fields[5]));
                Assert.Contains("<html>", web.DownloadString(fields[9]));

                XmlDocument ads = new XmlDocument();
                ads.LoadXml(web.DownloadString(host + "Advertisement/advertisers.xml"));
                foreach (XmlElement ad in ads.SelectNodes("//Advertiser"))
                {
                    string image = ad.GetAttribute("BannerImage");
                    // Frame 0 is the image name itself. Frame i replaces "_000" with i padded to
                    // three digits, so frame 3 uses "_003".
                    for (int i = 0; i < int.Parse(ad.GetAttribute("FrameCount")); i++)
                    {
                        string frame = i == 0 ? image : image.Replace("_000", string.Format("_{0:000}", i));
                        // 0x89 is the first byte of a PNG file's signature.
                        Assert.Equal(0x89, web.DownloadData(host + "Advertisement/" + frame)[0]);
                    }
                    Assert.StartsWith(host, ad.GetAttribute("Link"));
                }
                // WebClient throws on an error status, and the response inside the exception
                // carries the 404.
                WebException missing = Assert.Throws<WebException>(() => web.DownloadString(host + "users.txt"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void DeliciousApiWantsTheAccountsPasswordAndKeepsWhatIsAdded()
        {
            string host;
            Server server = Start(new Dictionary<string, string> { { "ann", "secret" } }, out host);
            try
            {
                WebClient web = new WebClient();
                web.Credentials = new NetworkCredential("ann", "wrong");
                // The wrong password is refused with 401 Unauthorized.
                WebException refused = Assert.Throws<WebException>(() => web.DownloadString(host + "v1/posts/all?"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);

                web.Credentials = new NetworkCredential("ann", "secret");
                // The query is URL-encoded, so "x%20y" sends the tags "x y". The post then appears
                // in the list of all posts.
                Assert.Contains("code=\"done\"", web.DownloadString(host + "v1/posts/add?&url=http%3A%2F%2Fa.example%2F&description=A&tags=x%20y&replace=yes"));
                Assert.Contains("<post href=\"http://a.example/\" description=\"A\"", web.DownloadString(host + "v1/posts/all?"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
