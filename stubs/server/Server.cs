// Stand-in for the web hosts the program contacts, which can't be had here:
// - the del.icio.us API v1 (/v1/posts/add, posts/delete, posts/update, posts/all, tags/get,
//   with HTTP Basic authentication) and its badge JSON feed (/feeds/json/url/blogbadge?hash=),
//   working on posts kept in memory (Delicious.cs);
// - the update host (versions.dat, the installer) and the banner host (Advertisement/advertisers.xml,
//   banner images): plain files from a folder. In .dat, .xml and .htm(l) files "{server}" is
//   replaced by http://<host:port> of the request, so they can name each other on any port.
// Usage: Server.exe <port> [folder] [login:password ...]
// It listens on 127.0.0.1:<port>; the folder defaults to "files" beside the exe, the accounts
// to the "login password" lines of users.txt beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StubServer
{
    public class Server
    {
        HttpListener m_listener = new HttpListener();
        string m_folder;
        Delicious m_delicious;
        public TextWriter Log; // where each request is reported, if anywhere

        public Server(int p_port, string p_folder, Dictionary<string, string> p_accounts)
        {
            m_folder = Path.GetFullPath(p_folder);
            m_delicious = new Delicious(p_accounts);
            m_listener.Prefixes.Add("http://127.0.0.1:" + p_port + "/");
        }

        public void Start()
        {
            m_listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        void Serve(HttpListenerContext p_context)
        {
            HttpListenerRequest request = p_context.Request;
            HttpListenerResponse response = p_context.Response;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            try
            {
                if (path.StartsWith("/v1/"))
                {
                    string user = m_delicious.Authenticate(request.Headers["Authorization"]);
                    if (user == null)
                    {
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"del.icio.us API\"");
                        Reply(response, 401, "text/plain", "401 Unauthorized\n");
                    }
                    else
                        Reply(response, 200, "text/xml", m_delicious.Api(user, path.Substring(4), request.QueryString));
                }
                else if (path == "/feeds/json/url/blogbadge")
                    Reply(response, 200, "application/json", m_delicious.Badge(request.QueryString["hash"]));
                else
                    ServeFile(request, response, path);
            }
            catch (Exception e)
            {
                try { Reply(response, 500, "text/plain", e.Message); } catch (Exception) { }
            }
            if (Log != null)
                Log.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + response.StatusCode);
        }

        void ServeFile(HttpListenerRequest p_request, HttpListenerResponse p_response, string p_path)
        {
            string file = Path.GetFullPath(Path.Combine(m_folder, p_path.TrimStart('/')));
            if (!file.StartsWith(m_folder) || !File.Exists(file))
            {
                Reply(p_response, 404, "text/plain", "404 Not Found\n");
                return;
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".dat" || ext == ".xml" || ext == ".htm" || ext == ".html")
            {
                string text = File.ReadAllText(file).Replace("{server}", "http://" + p_request.Url.Authority);
                Reply(p_response, 200, ext == ".xml" ? "text/xml" : ext == ".dat" ? "text/plain" : "text/html", text);
            }
            else
                Reply(p_response, 200, ext == ".png" ? "image/png" : ext == ".jpg" ? "image/jpeg" : "application/octet-stream",
                    File.ReadAllBytes(file));
        }

        static void Reply(HttpListenerResponse p_response, int p_status, string p_type, string p_body)
        {
            Reply(p_response, p_status, p_type + "; charset=utf-8", Encoding.UTF8.GetBytes(p_body));
        }

        static void Reply(HttpListenerResponse p_response, int p_status, string p_type, byte[] p_body)
        {
            p_response.StatusCode = p_status;
            p_response.ContentType = p_type;
            p_response.ContentLength64 = p_body.Length;
            p_response.OutputStream.Write(p_body, 0, p_body.Length);
            p_response.Close();
        }

        static void Main(string[] args)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string folder = args.Length > 1 ? args[1] : Path.Combine(here, "files");
            Dictionary<string, string> accounts = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                int colon = args[i].IndexOf(':');
                accounts[args[i].Substring(0, colon)] = args[i].Substring(colon + 1);
            }
            if (args.Length < 3)
                foreach (string line in File.ReadAllLines(Path.Combine(here, "users.txt")))
                {
                    string[] parts = line.Split(new char[] { ' ' }, 2);
                    if (parts.Length == 2)
                        accounts[parts[0]] = parts[1];
                }

            Server server = new Server(int.Parse(args[0]), folder, accounts);
            server.Log = Console.Out;
            server.Start();
            Console.WriteLine("Serving http://127.0.0.1:" + args[0] + "/ from " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
