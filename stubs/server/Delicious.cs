// Part of the stand-in server (Server.cs): the del.icio.us API v1 and its badge JSON feed,
// answering in the shapes that XnaUtils.HTMLUtils reads, from posts kept in memory per account.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace StubServer
{
    class Delicious
    {
        class Post
        {
            public string m_href, m_description, m_tags, m_time;
        }

        Dictionary<string, string> m_accounts;
        Dictionary<string, List<Post>> m_posts = new Dictionary<string, List<Post>>();
        Dictionary<string, DateTime> m_updated = new Dictionary<string, DateTime>();
        DateTime m_started = DateTime.UtcNow;

        public Delicious(Dictionary<string, string> p_accounts)
        {
            m_accounts = p_accounts;
        }

        // the login of a good "Basic" Authorization header, or null
        public string Authenticate(string p_header)
        {
            if (p_header == null || !p_header.StartsWith("Basic "))
                return null;
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(p_header.Substring(6).Trim()));
            int colon = pair.IndexOf(':');
            string password;
            if (colon < 0 || !m_accounts.TryGetValue(pair.Substring(0, colon), out password))
                return null;
            return password == pair.Substring(colon + 1) ? pair.Substring(0, colon) : null;
        }

        public string Api(string p_user, string p_call, NameValueCollection p_query)
        {
            lock (this)
            {
                List<Post> posts;
                if (!m_posts.TryGetValue(p_user, out posts))
                    m_posts[p_user] = posts = new List<Post>();
                string url = p_query["url"];
                Post post = url == null ? null : posts.Find(delegate (Post p) { return p.m_href == url; });
                StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
                switch (p_call)
                {
                    // posts/add here reads only url, description, tags and replace; the extended,
                    // dt and shared arguments of the del.icio.us API, which keep a note, a given
                    // post time and privacy, are ignored, and the stored time is always the
                    // account's newly advanced update time.
                    case "posts/add":
                        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(p_query["description"]))
                            return Result("something went wrong");
                        if (post != null && p_query["replace"] != "yes")
                            return Result("item already exists");
                        posts.Remove(post);
                        Post added = new Post();
                        added.m_href = url;
                        added.m_description = p_query["description"];
                        added.m_tags = string.Join(" ", (p_query["tags"] ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                        added.m_time = Time(Changed(p_user));
                        posts.Add(added);
                        return Result("done");
                    case "posts/delete":
                        if (post == null)
                            return Result("item not found");
                        posts.Remove(post);
                        Changed(p_user);
                        return Result("done");
                    case "posts/update":
                        return xml.Append("<update time=\"" + Time(Updated(p_user)) + "\" />\n").ToString();
                    // A tag argument is ignored here, so every post of the account is listed,
                    // unlike the del.icio.us API, where posts/all with a tag lists only the posts
                    // carrying it.
                    case "posts/all":
                        xml.Append("<posts user=\"" + SecurityElement.Escape(p_user) + "\" update=\"" + Time(Updated(p_user)) + "\">\n");
                        foreach (Post p in posts)
                            xml.Append("  <post href=\"" + SecurityElement.Escape(p.m_href) + "\" description=\"" + SecurityElement.Escape(p.m_description)
                                + "\" hash=\"" + Md5(p.m_href) + "\" tag=\"" + SecurityElement.Escape(p.m_tags.Length > 0 ? p.m_tags : "system:unfiled")
                                + "\" time=\"" + p.m_time + "\" />\n");
                        return xml.Append("</posts>\n").ToString();
                    case "tags/get":
                        xml.Append("<tags>\n");
                        foreach (KeyValuePair<string, int> tag in CountTags(posts))
                            xml.Append("  <tag count=\"" + tag.Value + "\" tag=\"" + SecurityElement.Escape(tag.Key) + "\" />\n");
                        return xml.Append("</tags>\n").ToString();
                }
                throw new ArgumentException("unknown call " + p_call);
            }
        }

        // the badge feed: the posts of every account for the URL whose MD5 is p_hash, with their top tags
        public string Badge(string p_hash)
        {
            lock (this)
            {
                List<Post> all = new List<Post>();
                foreach (List<Post> posts in m_posts.Values)
                    all.AddRange(posts.FindAll(delegate (Post p) { return Md5(p.m_href) == p_hash; }));
                if (all.Count == 0)
                    return "[]";
                StringBuilder json = new StringBuilder("[{\"hash\":\"" + p_hash + "\",\"title\":" + Json(all[0].m_description)
                    + ",\"url\":" + Json(all[0].m_href) + ",\"total_posts\":" + all.Count + ",\"top_tags\":{");
                List<KeyValuePair<string, int>> tags = CountTags(all);
                tags.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b) { return b.Value != a.Value ? b.Value - a.Value : string.CompareOrdinal(a.Key, b.Key); });
                for (int i = 0; i < tags.Count; i++)
                    json.Append((i > 0 ? "," : "") + Json(tags[i].Key) + ":" + tags[i].Value);
                return json.Append("}}]").ToString();
            }
        }

        static List<KeyValuePair<string, int>> CountTags(List<Post> p_posts)
        {
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (Post p in p_posts)
                foreach (string tag in p.m_tags.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    counts[tag] = counts.ContainsKey(tag) ? counts[tag] + 1 : 1;
            return new List<KeyValuePair<string, int>>(counts);
        }

        // each change moves the account's update time on by at least a second, so clients see it
        DateTime Changed(string p_user)
        {
            DateTime time = DateTime.UtcNow, last = Updated(p_user);
            if (time < last.AddSeconds(1))
                time = last.AddSeconds(1);
            return m_updated[p_user] = time;
        }

        DateTime Updated(string p_user)
        {
            DateTime time;
            return m_updated.TryGetValue(p_user, out time) ? time : m_started;
        }

        static string Time(DateTime p_time)
        {
            return p_time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        static string Result(string p_code)
        {
            return "<?xml version='1.0' standalone='yes'?>\n<result code=\"" + p_code + "\" />\n";
        }

        static string Md5(string p_text)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(p_text));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        static string Json(string p_text)
        {
            return "\"" + p_text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
