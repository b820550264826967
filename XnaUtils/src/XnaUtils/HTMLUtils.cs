/*
 * Downloads web pages and bookmark data over HTTP, pulls links out of HTML, parses cached XML
 * replies from the bookmark service, and mirrors bookmarks as .url shortcut files. Network calls
 * either block on HttpWebRequest or, when UseAsynchronous is set, go through
 * AsynchronousHttpWebRequest with read callbacks. In that mode the caller claims a static busy
 * flag, starts the request and sleeps in 200 ms steps until a callback clears the flag. The static
 * fields m_asyncResultString and m_asynchronousResult carry reply text, a target file path or a
 * success bit between caller and callback, so one asynchronous request runs at a time.
 * DeliciousLinksUpdater writes per-user XML files into the temp folder, and DeliciousLinkLoader
 * later parses them; the #define keeps the Trace calls compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;
using mshtml;
using System.Xml;
using System.Media;
using System.Threading;
using System.Security.Cryptography;

namespace XnaUtils
{
    public class HTMLUtils
    {
        /// <summary>
        /// Chooses between the blocking path and the callback path in DownloadUrlAsString,
        /// DeleteDeliciousLink, AddDeliciousLink and SaveAuthXml.
        /// </summary>
        private static bool m_useAsynchronous = false;
        /// <summary>
        /// Shared by callers and read callbacks. It holds the reply text for DownloadUrlAsString
        /// and the link calls. For SaveAuthXml it holds the output file path until the callback has
        /// written the file, and is then reset to "".
        /// </summary>
        private static string m_asyncResultString;
        // where the del.icio.us API v1 and its badge feed are: the program's .config may name other hosts
        private static string m_deliciousApiUrl = System.Configuration.ConfigurationManager.AppSettings["DeliciousApiUrl"] ?? "https://api.del.icio.us/v1/";
        /// <summary>
        /// PopularTagsForUrl appends a lowercase MD5 hex string directly to this value, so it must
        /// end where the hash parameter's value begins.
        /// </summary>
        private static string m_deliciousBadgeUrl = System.Configuration.ConfigurationManager.AppSettings["DeliciousBadgeUrl"] ?? "http://badges.del.icio.us/feeds/json/url/blogbadge?hash=";

        public static bool UseAsynchronous
        {
            get { return m_useAsynchronous; }
            set { m_useAsynchronous = value; }
        }

        /// <summary>
        /// Regex.Split keeps captured groups in its output, so every odd index of the result is an
        /// href value. Example: `&lt;a href="x.htm"&gt;` splits into "&lt;a ", "x.htm", "&gt;".
        /// </summary>
        static Regex regexHref = new Regex("href=\\\"([^\\\"]*)\\\"");
        /// <summary>
        /// The greedy .* backtracks to the last src=" on the line, so when a line holds several
        /// frames, only the last source is captured.
        /// </summary>
        static Regex regexFrame = new Regex("frame.*src=\\\"([^\\\"]*)\\\"");
        static Regex regexLinkSplit = new Regex("/");
        static char[] linkEnd = new char[] { '/' };

        public static string LinkCleaner(string p_url)
        {

            // Identify individual elements of the path.
            string[] parts = regexLinkSplit.Split(p_url);
            int numparts = parts.Length;
            if (numparts < 1)
                return p_url;

            // The last element is checked for a suffix indicating that 
            // it is a document, if not then a directory designation is 
            // assumed.

            string lastelement = parts[numparts - 1];
            // Contains matches anywhere in the segment, so "page.html", "x.aspx" and "y.php?id=1"
            // are all treated as documents.
            if ((lastelement.Contains(".htm") == false) &&
                (lastelement.Contains(".asp") == false) && (lastelement.Contains(".php") == false))
            {
                // Trailing slashes are dropped so that callers can append "/" plus a relative link
                // without doubling the slash.
                return p_url.TrimEnd(linkEnd);
            }

            // Marshal the adjusted path back into a single string.

            StringBuilder cleaned = new StringBuilder(parts[0]);
            // The loop stops before the last segment, which drops the document name.
            for (int i = 1; i < (numparts - 1); i++)
            {
                cleaned.Append("/");
                cleaned.Append(parts[i]);
            }

            return cleaned.ToString();
        }

        /// <summary>
        /// Reads the page line by line and adds every href value to p_linkList, keeping duplicates
        /// and order. Values starting with http: or https: are added as-is; anything else is joined
        /// to the page's directory. With p_bCheckFrame set, frame sources are gathered and each is
        /// fetched with checking turned off, so recursion goes one level deep. If the URL can't be
        /// opened, the method returns and leaves the list unchanged.
        /// </summary>
        public static void DownloadLink(string p_url, bool p_bCheckFrame, List<string> p_linkList)
        {
            WebClient wc = new WebClient();
            Stream s;
            try 
            { 
                s = wc.OpenRead(p_url); 
            }
            catch (Exception) { return; }
            StreamReader sr = new StreamReader(s);
            List<string> frameList = new List<string>();
            string baseUrl = LinkCleaner(p_url);
            do
            {
                string line = sr.ReadLine();
                if (line == null) break;

                // Matching is done per line, so an href whose quoted value is broken across two
                // lines is not found.
                string[] LinkIndex = regexHref.Split(line);
                if (LinkIndex != null)
                {
                    for (int i = 1; i < LinkIndex.Length; i += 2)
                    {
                        string link = LinkIndex[i];
                        // Every other value, including root-relative paths and mailto: links, is
                        // appended to baseUrl after a "/".
                        if (link.StartsWith("http:") || link.StartsWith("https:"))
                            p_linkList.Add(link);
                        else
                            p_linkList.Add(baseUrl + "/" + link);
                    }
                }

                // Inside a do-while, continue jumps to the while(true) test, so the next line is
                // read.
                if (!p_bCheckFrame)
                    continue;

                string[] FrameIndex = regexFrame.Split(line);

                // A split that found a match has at least three parts: the text before, the
                // capture and the text after.
                if ((FrameIndex != null) && (FrameIndex.Length > 2))
                {
                    string flink = FrameIndex[1];
                    if (flink.StartsWith("http:") || flink.StartsWith("https:"))
                        frameList.Add(flink);
                    else
                        frameList.Add(baseUrl + "/" + flink);
                }
            } while (true);
            // The page stream is closed before the frames are fetched, so the recursion doesn't
            // keep this connection open.
            s.Close();

            //- recursively downloads all frames
            foreach (string frame in frameList)
            {
                DownloadLink(frame, false, p_linkList);
            }
        }

        /// <summary>
        /// Loads the page into an MSHTML document, waits for it to finish loading, and then
        /// collects the href of each A element in its links collection. The method returns null if
        /// the stop flag is set while waiting, or if loading ends in a state other than complete or
        /// uninitialized. Because p_bShouldStop is passed by ref, a change to the caller's variable
        /// is seen on the next loop test.
        /// </summary>
        public static List<string> GetHTMLLinks(string pageURL, ref bool p_bShouldStop)
        {
            List<string> l_list = new List<string>();

            HTMLDocument objDocument = new HTMLDocumentClass();
            //- to be sure
            Thread.Sleep(10);

            //- to be sure
            Thread.Sleep(10);

            IHTMLDocument2 objDocumentToBeLoaded;

            // To initialize an HTML Document, just declare 
            // an IPersistStreamInit instance and call InitNew
            IPersistStreamInit objPersistStreamInit = (IPersistStreamInit)objDocument;
            Thread.Sleep(10);

            //- is necessary!!
            objPersistStreamInit.InitNew();
            Thread.Sleep(500); //- VERY IMPORTANT!!!! 

            // createDocumentFromUrl hands back a new document that loads in the background, which
            // is why readyState has to be polled below.
            objDocumentToBeLoaded = (objDocument as DispHTMLDocument).createDocumentFromUrl(pageURL, "");
            Thread.Sleep(10);

            int loopcount = 0;
            // The wait has no time limit. It ends only when the document reports complete or when
            // the caller sets the stop flag.
            while (objDocumentToBeLoaded.readyState != "complete" && !p_bShouldStop)
            //- DANGEROUS possibility of deadlock
            {
                //- to be sure
                Thread.Sleep(10);
                // Pumps this thread's message queue so that queued work runs between checks,
                // including any UI handler that sets the stop flag.
                Application.DoEvents();
                // Traces the state on iterations 0, 100, 200 and so on. With 10 ms sleeps, that is
                // about once per second plus the time spent in DoEvents.
                if (loopcount++ % 100 == 0)
                {
                    Trace.WriteLine("objDocument.readyState in: " + objDocumentToBeLoaded.readyState);
                    Trace.Flush();
                }
            }
            Trace.WriteLine("objDocument.readyState out: " + objDocumentToBeLoaded.readyState);
            Trace.Flush();

            if (p_bShouldStop)
                return null;

            if ((objDocumentToBeLoaded.readyState != "complete") &&
                (objDocumentToBeLoaded.readyState != "uninitialized"))
                return null;

            Trace.WriteLine("GetHTMLLinks 6.1");
            Trace.Flush();

            IHTMLElementCollection objIHTMLElementCollection = objDocumentToBeLoaded.links;

            //- this statement must precede the next after a while - don't know why
            Trace.WriteLine("GetHTMLLinks 6.2");
            Trace.Flush();

            IHTMLElementCollection objLinkCollection = objDocumentToBeLoaded.links;

            Trace.WriteLine("GetHTMLLinks 6.3");
            Trace.Flush();
            System.Collections.IEnumerator enum_links = objLinkCollection.GetEnumerator();

            Trace.WriteLine("GetHTMLLinks 7");
            Trace.Flush();
            // The stop flag is checked again for each element, so a long link list can be cut
            // short and the partial list is returned.
            while ((enum_links != null) && (enum_links.MoveNext()) && (!p_bShouldStop))
            {
                Trace.WriteLine("GetHTMLLinks 8");
                Trace.Flush();
                IHTMLElement ihtml_link = (IHTMLElement)enum_links.Current;

                if (null == ihtml_link)
                    continue;

                // MSHTML reports tag names in upper case. The links collection can also hold AREA
                // elements, and this test leaves them out.
                if (ihtml_link.tagName.Equals("A"))
                {
                    l_list.Add(ihtml_link.getAttribute("href", 0).ToString());
                }
            }
            Trace.WriteLine("GetHTMLLinks 9");
            Trace.Flush();

            return l_list;
        }

        /// <summary>
        /// Adds the value of each attribute named "tag", on any element of the file, to p_tags.
        /// Values equal to system:unfiled are skipped, and duplicates are kept. If the file is
        /// missing or malformed, the method returns false, and tags read before the failure stay in
        /// the list.
        /// </summary>
        public static bool GetDeliciousTags(string p_path, List<string> p_tags)
        {
            //------------------------------
            //- Reader setup

            const string nounfiled = "system:unfiled";
            XmlTextReader tagsDocument = null;
            try
            {
                FileStream fileReader = new FileStream(p_path, System.IO.FileMode.Open);
                tagsDocument = new XmlTextReader(fileReader);
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                tagsDocument.XmlResolver = null;

                while (tagsDocument.Read())
                {
                    XmlNodeType nType = tagsDocument.NodeType;
                    if (nType != XmlNodeType.Element)
                        continue;

                    // MoveToNextAttribute walks the current element's attributes and returns false
                    // after the last one. The next Read then continues from that element.
                    while (tagsDocument.MoveToNextAttribute())
                        if (tagsDocument.Name == "tag")
                            if(tagsDocument.Value != nounfiled)
                                p_tags.Add(tagsDocument.Value);
                }
            }
            catch (Exception)
            {
                tagsDocument = null;
                return false;
            }
            finally
            {
                if (tagsDocument != null)
                    tagsDocument.Close();
            }
            return true;

        }

        /// <summary>
        /// Sleeps in 200 ms steps while another asynchronous request holds the flag, then claims
        /// the flag. The read and error callbacks clear it, which releases both the waiting caller
        /// and the next claimant.
        /// </summary>
        private static void StartingNewAsynchronousDeliciousProject()
        {
            while (m_asynchronousProject)
                Thread.Sleep(200);

            m_asynchronousProject = true;
        }

        // read and write delegates
        private static void ReadDelegateForDownloadUrlAsString(IAsyncResult p_asyncResult)
        {
            // Read callback for DownloadUrlAsString. It runs once per completed BeginRead on the
            // RequestState passed as AsyncState and chains the next read until the stream reports
            // end of data.
            try
            {
                int buffersize = 1024;
                RequestState myRequestState = (RequestState)p_asyncResult.AsyncState;

                Stream myResponseStream = myRequestState.m_streamResponse;

                // EndRead gives the byte count for this chunk, and 0 means the stream has ended.
                int read = myResponseStream.EndRead(p_asyncResult);

                // check if all data was read
                if (read > 0)
                {
                    // concat data read now to prior data
                    myRequestState.m_requestData.Append(
                        Encoding.ASCII.GetString(myRequestState.m_bufferRead, 0, read));

                    // read next chunck from stream.
                    IAsyncResult asynch_result = myResponseStream.BeginRead(
                        myRequestState.m_bufferRead, 0, buffersize,
                        new AsyncCallback(HTMLUtils.ReadDelegateForDownloadUrlAsString),
                            myRequestState);

                    // Returns without clearing the busy flag, so the caller keeps waiting until
                    // the final callback runs.
                    return;
                }

                // Replies of 0 or 1 characters leave m_asyncResultString at the "" that the caller
                // set before starting.
                if (myRequestState.m_requestData.Length > 1)
                {
                    m_asyncResultString = myRequestState.m_requestData.ToString();
                }

                // close response 
                myResponseStream.Close();

                m_asynchronousProject = false;
            }
            catch
            {
                // Any exception clears the flag so the polling caller doesn't wait forever, and
                // the text gathered so far is not published.
                m_asynchronousProject = false;
            }
        }

        /// <summary>
        /// Error callback for DownloadUrlAsString. It releases the waiting caller, plays three
        /// system sounds and traces the message, leaving m_asyncResultString at "".
        /// </summary>
        private static void ErrorDelegateForDownloadUrlAsString(bool p_bTimeOut, string p_text)
        {
            m_asynchronousProject = false;

            SystemSounds.Beep.Play();
            SystemSounds.Asterisk.Play();
            SystemSounds.Beep.Play();

            Trace.WriteLine(p_text);
            Trace.Flush();
        }

        // read element at url as a string
        private static string DownloadUrlAsString(string p_url)
        {
            // Returns the whole response body decoded as ASCII. In asynchronous mode it passes a
            // 5000 timeout and empty credentials, and returns whatever the callback stored. In
            // blocking mode an exception is swallowed and the text read so far is returned, which
            // is "" if the request itself failed.
            StringBuilder readerString = new StringBuilder();
            try
            {
                if (m_useAsynchronous)
                {
                    m_asyncResultString = "";

                    StartingNewAsynchronousDeliciousProject();

                    // read all of the string at once
                    AsynchronousHttpWebRequest request = new AsynchronousHttpWebRequest(
                        new AsynchronousHttpWebRequest.ReadCallBackDelegate(ReadDelegateForDownloadUrlAsString),
                        null,
                        new AsynchronousHttpWebRequest.ErrorCallBackDelegate(ErrorDelegateForDownloadUrlAsString));
                    // The request starts only after the busy flag is claimed, so the callback that
                    // clears it belongs to this request.
                    request.WebBeginGetResponse(p_url, 5000, "", "");

                    while (m_asynchronousProject)
                        Thread.Sleep(200);

                    return m_asyncResultString;
                }
                else
                {
                    // read bytes buffer at a time:
                    byte[] buf = new byte[8192];

                    // get to the envelope
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(p_url);

                    // get the response for the request
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    // get the response stream
                    Stream st = response.GetResponseStream();

                    string temp = null;
                    int count = 0;

                    do
                    {
                        // fill the buffer with data
                        count = st.Read(buf, 0, buf.Length);

                        // make sure we read some data
                        if (count != 0)
                        {
                            // translate from bytes to ASCII text
                            temp = Encoding.ASCII.GetString(buf, 0, count);

                            // continue building the string
                            readerString.Append(temp);
                        }
                    }
                    while (count > 0); // any more data to read?

                    response.Close();
                }
            }
            catch
            {
            }

            return readerString.ToString();
        }

        /// <summary>
        /// Stores the value of the first attribute named "time" found in document order and returns
        /// true. It returns false, with p_time left as "", when no such attribute exists or the
        /// file can't be read.
        /// </summary>
        public static bool GetDeliciousUpdatedTime(string p_path, out string p_time)
        {
            //------------------------------
            //- Reader setup

            XmlTextReader tagsDocument = null;
            p_time = "";
            try
            {
                FileStream fileReader = new FileStream(p_path, System.IO.FileMode.Open);
                tagsDocument = new XmlTextReader(fileReader);
                tagsDocument.XmlResolver = null;

                while (tagsDocument.Read())
                {
                    XmlNodeType nType = tagsDocument.NodeType;
                    if (nType != XmlNodeType.Element)
                        continue;

                    while (tagsDocument.MoveToNextAttribute())
                        if (tagsDocument.Name == "time")
                        {
                            p_time = tagsDocument.Value;
                            // Returning from inside try still runs the finally block, so the
                            // reader is closed.
                            return true;
                        }
                }
            }
            catch (Exception)
            {
                tagsDocument = null;
                return false;
            }
            finally
            {
                if (tagsDocument != null)
                    tagsDocument.Close();
            }
            return false;

        }


        // read final delicious call - details did not work or did
        // read and write delegates
        private static bool m_asynchronousResult = false;
        /// <summary>
        /// Busy flag shared by all asynchronous requests. It is set by
        /// StartingNewAsynchronousDeliciousProject, cleared by whichever callback finishes the
        /// request, and polled by the caller.
        /// </summary>
        private static bool m_asynchronousProject = false;
        /// <summary>
        /// Read callback for DeleteDeliciousLink and AddDeliciousLink. It gathers the reply the
        /// same way as ReadDelegateForDownloadUrlAsString, then records whether the reply equals
        /// the service's success document.
        /// </summary>
        private static void ReadDelegateDeliciousLink(IAsyncResult p_asyncResult)
        {
            try
            {
                int buffersize = 1024;

                RequestState myRequestState = (RequestState)p_asyncResult.AsyncState;
                Stream myResponseStream = myRequestState.m_streamResponse;

                int read = myResponseStream.EndRead(p_asyncResult);

                // check if all data was read
                if (read > 0)
                {
                    // concat data read now to prior data
                    myRequestState.m_requestData.Append(
                        Encoding.ASCII.GetString(myRequestState.m_bufferRead, 0, read));

                    // read next chunck from stream.
                    IAsyncResult asynch_result = myResponseStream.BeginRead(
                        myRequestState.m_bufferRead, 0, buffersize,
                        new AsyncCallback(HTMLUtils.ReadDelegateDeliciousLink),
                            myRequestState);

                    return;
                }

                if (myRequestState.m_requestData.Length > 1)
                    m_asyncResultString = myRequestState.m_requestData.ToString();
                else
                    m_asyncResultString = "";

                // close response 
                myResponseStream.Close();

                // The comparison is exact. Any difference in quotes, whitespace, line endings or
                // extra content counts as failure.
                m_asynchronousResult = 0 == m_asyncResultString.CompareTo("<?xml version='1.0' standalone='yes'?>\n<result code=\"done\" />\n");
               
                m_asynchronousProject = false;
            }
            catch
            {
                m_asynchronousProject = false;
            }
        }
        /// <summary>
        /// Releases the waiting caller. m_asynchronousResult stays false because the caller reset
        /// it before starting.
        /// </summary>
        private static void ErrorDelegateDeliciousLink(bool p_bTimeOut, string p_text)
        {
            m_asynchronousProject = false;

            SystemSounds.Beep.Play();
            SystemSounds.Asterisk.Play();
            SystemSounds.Beep.Play();

            Trace.WriteLine(p_text);
            Trace.Flush();
        }


        /// <summary>
        /// p_url is the path of a .url shortcut file, and the bookmark to delete is the URL stored
        /// under its InternetShortcut section. The method sends posts/delete with basic credentials
        /// and returns true only when the reply matches the success document; any exception gives
        /// false.
        /// </summary>
        public static bool DeleteDeliciousLink(string p_userName, string p_password, string p_url, int p_timeout)
        {
            IniFile iniFile = new IniFile(p_url);
            string actualURL = iniFile.IniReadValue("InternetShortcut", "URL");

            string address = m_deliciousApiUrl + "posts/delete?";

            address += "&url=" + Uri.EscapeDataString(actualURL ?? "");

            HttpWebRequest httpWReq = null;
            try
            {
                if (m_useAsynchronous)
                {
                    StartingNewAsynchronousDeliciousProject();

                    AsynchronousHttpWebRequest request = new AsynchronousHttpWebRequest(
                        new AsynchronousHttpWebRequest.ReadCallBackDelegate(ReadDelegateDeliciousLink),
                        null,
                        new AsynchronousHttpWebRequest.ErrorCallBackDelegate(ErrorDelegateDeliciousLink));
                    // Reset after the flag is claimed, so a result left by an earlier request
                    // can't be returned for this one.
                    m_asynchronousResult = false;
                    request.WebBeginGetResponse(address, p_timeout, p_userName, p_password);

                    while (m_asynchronousProject)
                        Thread.Sleep(200);

                    return m_asynchronousResult;
                }
                else
                {
                    httpWReq = WebRequest.Create(address) as HttpWebRequest;
                    httpWReq.Credentials = new NetworkCredential(p_userName, p_password);

                    // A timeout of 0 or less keeps HttpWebRequest's default of 100 seconds.
                    if (p_timeout > 0)
                        httpWReq.Timeout = p_timeout;

                    HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse();

                    Stream netStream = httpWResp.GetResponseStream();

                    // read up to 4 K of the reply
                    byte[] readIn = new byte[4096];

                    // A single Read is made, so the comparison below sees only what the first read
                    // returns, at most 4096 bytes.
                    int bytesRead = netStream.Read(readIn, 0, 4096);

                    StringBuilder readStr = new StringBuilder();
                    // Each byte maps to the char with the same code (0–255), so non-ASCII bytes
                    // are kept as Latin-1 characters.
                    for (int i = 0; i < bytesRead; i++)
                        readStr.Append(Convert.ToChar(readIn[i]));

                    netStream.Close();
                    httpWResp.Close();

                    if (0 != readStr.ToString().CompareTo("<?xml version='1.0' standalone='yes'?>\n<result code=\"done\" />\n"))
                        return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        //
        // add the link of an internet shortcut file to delicious
        public static bool AddDeliciousLink(string p_userName, string p_password, 
            string p_url, string p_description, string p_tags, int p_timeout)
        {
            // Posts the URL stored in the shortcut file at p_url to posts/add. The description,
            // optional tags and replace=yes are added as query parameters, and the method returns
            // true only when the reply matches the success document. An empty description is
            // replaced by the URL itself.
            IniFile iniFile = new IniFile(p_url);
            string actualURL = iniFile.IniReadValue("InternetShortcut", "URL");

            string address = m_deliciousApiUrl + "posts/add?";

            address += "&url=" + Uri.EscapeDataString(actualURL ?? "");
            if (p_description.Length < 1)
                p_description = actualURL ?? "";

            address += "&description=" + Uri.EscapeDataString(p_description);

            // The tags string is escaped as a whole, so the spaces between tags become %20.
            if (p_tags.Length > 0)
                address += "&tags=" + Uri.EscapeDataString(p_tags);

            address += "&replace=yes";

            HttpWebRequest httpWReq = null;
            try
            {
                if (m_useAsynchronous)
                {
                    StartingNewAsynchronousDeliciousProject();

                    AsynchronousHttpWebRequest request = new AsynchronousHttpWebRequest(
                        new AsynchronousHttpWebRequest.ReadCallBackDelegate(ReadDelegateDeliciousLink),
                        null,
                        new AsynchronousHttpWebRequest.ErrorCallBackDelegate(ErrorDelegateDeliciousLink));
                    m_asynchronousResult = false;
                    request.WebBeginGetResponse(address, p_timeout, p_userName, p_password);

                    while (m_asynchronousProject)
                        Thread.Sleep(200);

                    return m_asynchronousResult;
                }
                else
                {
                    // The wait cursor is shown only on the blocking path. It is set back to the
                    // arrow on both the success path and the exception path.
                    WWCursor.g_wwCursor.SetCursor(Cursors.WaitCursor);

                    httpWReq = WebRequest.Create(address) as HttpWebRequest;
                    httpWReq.Credentials = new NetworkCredential(p_userName, p_password);

                    if (p_timeout > 0)
                        httpWReq.Timeout = p_timeout;

                    HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse();

                    Stream netStream = httpWResp.GetResponseStream();

                    // read up to 4 K of the reply
                    byte[] readIn = new byte[4096];

                    int bytesRead = netStream.Read(readIn, 0, 4096);

                    StringBuilder readStr = new StringBuilder();
                    for (int i = 0; i < bytesRead; i++)
                        readStr.Append(Convert.ToChar(readIn[i]));

                    netStream.Close();
                    httpWResp.Close();

                    WWCursor.g_wwCursor.SetCursor(Cursors.Arrow);

                    if (0 != readStr.ToString().CompareTo("<?xml version='1.0' standalone='yes'?>\n<result code=\"done\" />\n"))
                        return false;
                }
            }
            catch
            {
                // Restores the cursor when any step above throws, including when GetResponse
                // reports a failed HTTP status.
                WWCursor.g_wwCursor.SetCursor(Cursors.Arrow);
                return false;
            }
            return true;
        }

        // read and write delegates
        private static void ReadDelegateForSaveAuthXml(IAsyncResult p_asyncResult)
        {
            // Read callback for SaveAuthXml. It gathers the whole reply as one char per byte, and
            // at end of stream writes those bytes unchanged into the file whose path the caller
            // left in m_asyncResultString. m_asynchronousResult is set to true only after the file
            // is written.
            FileStream readerFile = null;

            try
            {
                int buffersize = 1024;

                RequestState myRequestState = (RequestState)p_asyncResult.AsyncState;
                Stream myResponseStream = myRequestState.m_streamResponse;

                int read = myResponseStream.EndRead(p_asyncResult);

                // check if all data was read
                if (read > 0)
                {
                    // concat data read now to prior data
                    // one char a byte (Latin-1), written back as the same bytes
                    myRequestState.m_requestData.Append(
                        Encoding.GetEncoding(28591).GetString(myRequestState.m_bufferRead, 0, read));

                    // read next chunck from stream.
                    IAsyncResult asynch_result = myResponseStream.BeginRead(
                        myRequestState.m_bufferRead, 0, buffersize,
                        new AsyncCallback(HTMLUtils.ReadDelegateForSaveAuthXml),
                            myRequestState);

                    return;
                } 
                
                // Replies of 0 or 1 characters create no file and leave m_asynchronousResult
                // false.
                if (myRequestState.m_requestData.Length > 1)
                {
                    readerFile = new FileStream(m_asyncResultString,
                        System.IO.FileMode.Create, System.IO.FileAccess.Write);

                    char[] myChars = myRequestState.m_requestData.ToString().ToCharArray();

                    int charsize = myChars.Length;
                    byte[] readIn = new byte[charsize];
                    for (int i = 0; i < charsize; i++)
                        readIn[i] = Convert.ToByte(myChars[i]);

                    readerFile.Write(readIn, 0, charsize);
                    readerFile.Close();

                    // Clears the path once the file is written, so the error branch has no file to
                    // delete after this point.
                    m_asyncResultString = "";
                    m_asynchronousResult = true;
                }

                // close response 
                myResponseStream.Close();

                m_asynchronousProject = false;
            }
            catch
            {
                m_asynchronousProject = false;
                if (readerFile != null)
                    readerFile.Close();

                //  delete empty file on error
                try
                {
                    // Deletes whatever file m_asyncResultString still names, which is the target
                    // path when the failure came before the write finished. Errors from the delete
                    // are ignored.
                    FileInfo fi = new FileInfo(m_asyncResultString);
                    fi.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Releases the waiting caller without writing a file, so SaveAuthXml returns false.
        /// </summary>
        private static void ErrorDelegateForSaveAuthXml(bool p_bTimeOut, string p_text)
        {
            m_asynchronousProject = false;

            SystemSounds.Beep.Play();
            SystemSounds.Asterisk.Play();
            SystemSounds.Beep.Play();

            Trace.WriteLine(p_text);
            Trace.Flush();
        }

        /// <summary>
        /// Downloads p_url with basic credentials into p_outpath. FileMode.Create truncates any
        /// existing file there. The blocking path copies the raw bytes and returns true once the
        /// stream ends. The asynchronous path returns true only if the callback wrote a non-trivial
        /// reply. Any exception gives false and can leave a partly written file behind.
        /// </summary>
        public static bool SaveAuthXml(string p_userName, string p_password, 
            string p_outpath, string p_url, int p_timeout)
        {
            HttpWebRequest httpWReq = null;
            try
            {
                if (m_useAsynchronous)
                {
                    // The read callback takes its target path from this field, so it has to be set
                    // before the request starts.
                    m_asyncResultString = p_outpath;
                    StartingNewAsynchronousDeliciousProject();

                    AsynchronousHttpWebRequest request = new AsynchronousHttpWebRequest(
                        new AsynchronousHttpWebRequest.ReadCallBackDelegate(ReadDelegateForSaveAuthXml),
                        null,
                        new AsynchronousHttpWebRequest.ErrorCallBackDelegate(ErrorDelegateForSaveAuthXml));
                    m_asynchronousResult = false;
                    request.WebBeginGetResponse(p_url, p_timeout, p_userName, p_password);

                    while (m_asynchronousProject)
                        Thread.Sleep(200);

                    return m_asynchronousResult;
                }
                else
                {
                    httpWReq = WebRequest.Create(p_url) as HttpWebRequest;
                    httpWReq.Credentials = new NetworkCredential(p_userName, p_password);

                    if (p_timeout > 0)
                        httpWReq.Timeout = p_timeout;

                    HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse();

                    Stream netStream = httpWResp.GetResponseStream();

                    FileStream cacheFile =
                        new FileStream(p_outpath, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                    // copy the reply 4 K at a time
                    byte[] readIn = new byte[4096];
                    int bytesRead = netStream.Read(readIn, 0, 4096);
                    // Copies until Read returns 0, so a reply of any length is saved in full.
                    while (bytesRead > 0)
                    {
                        cacheFile.Write(readIn, 0, bytesRead);
                        bytesRead = netStream.Read(readIn, 0, 4096);
                    }

                    // close and flush files
                    netStream.Close();
                    cacheFile.Close();
                    httpWResp.Close();
                }
            }
            catch 
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one DeliciousLink for each element that has an href attribute and fills it from
        /// the attributes that follow. Example: `&lt;post href="u" description="d" time="t" tag="a
        /// b"/&gt;` gives a link with href u, description d, time t and tag "a b". Returns false on
        /// a read or parse error, keeping the links already added.
        /// </summary>
        public static bool GetDeliciousLinks(string p_path, List<DeliciousLink> p_links)
        {
            //------------------------------
            //- Reader setup

            XmlTextReader linksDocument = null;

            const string nounfiled = "system:unfiled";
            try
            {
                FileStream fileReader = new FileStream(p_path, System.IO.FileMode.Open);
                linksDocument = new XmlTextReader(fileReader);
                linksDocument.XmlResolver = null;

                while (linksDocument.Read())
                {
                    XmlNodeType nType = linksDocument.NodeType;
                    if (nType != XmlNodeType.Element)
                        continue;

                    // create link from xml attributes
                    DeliciousLink link = null;
                    while (linksDocument.MoveToNextAttribute())
                    {
                        // Attributes that come before href on the same element are skipped,
                        // because link is still null when they are read.
                        if (linksDocument.Name == "href")
                            link = new DeliciousLink(linksDocument.Value);

                        if (link == null)
                            continue;
               
                        switch(linksDocument.Name)
                        {
                            case "description":
                                link.m_desc = linksDocument.Value;
                                // continue here applies to the enclosing attribute loop, so the
                                // next attribute is read.
                                continue;

                            case "time":
                                link.m_time = linksDocument.Value;
                                continue;
                            
                            case "tag":
                                if(linksDocument.Value != nounfiled)
                                {
                                    link.m_tag = linksDocument.Value;
                                    continue;
                                }
                                else
                                    link.m_tag = "";
                                break;
                        }
                    }
                    // Elements without an href, such as the root element, add nothing.
                    if (link != null)
                        p_links.Add(link);
                }
            }
            catch (Exception)
            {
                linksDocument = null;
                return false;
            }
            finally
            {
                if (linksDocument != null)
                    linksDocument.Close();
            }
            return true;
        }


        /// <summary>
        /// Parses the per-user files written by DeliciousLinksUpdater. Tags are read first, and if
        /// that fails the links file is not read at all.
        /// </summary>
        public static bool DeliciousLinkLoader(string p_id, 
            List<DeliciousLink> p_links, List<string> p_tags)
        {
            // Both names must match the ones DeliciousLinksUpdater writes. p_id keeps the files of
            // different users apart.
            string linksPath = Path.Combine(Path.GetTempPath(),
                "delicious_links_" + p_id + ".xml");
            string tagsPath = Path.Combine(Path.GetTempPath(),
                "delicious_tags_" + p_id + ".xml");

            // get delicious tags
            if (!GetDeliciousTags(tagsPath, p_tags))
                return false;

            // get delicious links
            if (!GetDeliciousLinks(linksPath, p_links))
                return false;

            return true;
        }

        /// <summary>
        /// Decides whether to fetch posts/all and tags/get again. If any cached file is missing, it
        /// saves posts/update and always refetches. Otherwise it fetches a fresh update file and
        /// refetches only when its time differs from the saved one or p_force is set, copying the
        /// fresh file over the saved one. If either time can't be read, it still refetches but
        /// leaves the saved file unchanged. A failed connection sets p_message.
        /// </summary>
        public static void DeliciousLinksUpdater(string p_id, string p_pw, int p_timeout, bool p_force, out string p_message)
        {
            string outputPath = Path.Combine(Path.GetTempPath(),
                "delicious_current_update_" + p_id + ".xml");
            string updatePath = Path.Combine(Path.GetTempPath(),
                "delicious_saved_update_" + p_id + ".xml");
            string outputLinksPath = Path.Combine(Path.GetTempPath(),
                "delicious_links_" + p_id + ".xml");
            string outputTagsPath = Path.Combine(Path.GetTempPath(),
                "delicious_tags_" + p_id + ".xml");

            // check if update has occured
            string oldTime;
            string newTime;
            bool updateNeeded = true;
            p_message = "";
            // A missing saved update file, links file or tags file sends the code down the full
            // refresh path.
            if (!File.Exists(updatePath) || !File.Exists(outputLinksPath) || !File.Exists(outputTagsPath))
            {
                if (!HTMLUtils.SaveAuthXml(
                             p_id, p_pw, updatePath,
                             m_deliciousApiUrl + "posts/update",
                             p_timeout))
                {
                    // updateNeeded stays true here, so the two downloads below are still attempted
                    // after this failure.
                    p_message = "Couldn't connect to del.icio.us";
                }
            } 
            else
            {
                if (HTMLUtils.SaveAuthXml(p_id, p_pw, outputPath,
                        m_deliciousApiUrl + "posts/update",
                         p_timeout))
                {
                    // check if update has occured
                    if (HTMLUtils.GetDeliciousUpdatedTime(outputPath, out newTime))
                    {
                        if (HTMLUtils.GetDeliciousUpdatedTime(updatePath, out oldTime))
                        {
                            // Equal time strings mean the bookmarks haven't changed since the last
                            // save, so the two large downloads are skipped.
                            if (newTime == oldTime && !p_force)
                                updateNeeded = false;
                            else
                                File.Copy(outputPath, updatePath, true);
                        }
                    }
                }
                else
                {
                    p_message = "Couldn't connect to del.icio.us";
                    updateNeeded = false;
                }
            }
            if (updateNeeded)
            {
                // The results of these two downloads are ignored, and p_message reports only the
                // outcome of the update check.
                HTMLUtils.SaveAuthXml(p_id, p_pw, outputLinksPath,
                                m_deliciousApiUrl + "posts/all?",
                                p_timeout);
                HTMLUtils.SaveAuthXml(p_id, p_pw, outputTagsPath,
                                m_deliciousApiUrl + "tags/get",
                                p_timeout);
            }
        }

        /// <summary>
        /// Writes a minimal Internet Shortcut file: the InternetShortcut section header and a URL
        /// key. This is the same key that AddDeliciousLink and DeleteDeliciousLink read back
        /// through IniFile. StreamWriter uses UTF-8 by default, and I/O errors are swallowed.
        /// </summary>
        public static void CreateURLFile(string p_path, string p_url)
        {
            try
            {
                StreamWriter sw = new StreamWriter(p_path);
                sw.WriteLine("[InternetShortcut]");
                sw.WriteLine("URL=" + p_url);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tests whether p_name can be used as a file in p_path. A name counts as usable if the
        /// file already exists or can be created and deleted. After each failure it drops the last
        /// character of the base name and tries again, returning false with the accepted name in
        /// p_good. Example: "abc.url" fails, then "ab.url" is tried.
        /// </summary>
        private static bool IsGoodPath(string p_path, string p_name, out string p_good)
        {
            bool bGoodPath = true;
            bool bContinue = true;
            p_good = "";

            string filename = Path.GetFileNameWithoutExtension(p_name);
            string localfilename;
            string ext = Path.GetExtension(p_name);
            while (bContinue)
            {
                localfilename = Path.Combine(p_path, filename + ext);
                try
                {
                    FileInfo fi = new FileInfo(localfilename);
                    if (fi.Exists)
                        bContinue = false;
                    else
                    {
                        // The probe file is created and deleted at once, so a successful check
                        // leaves nothing behind.
                        FileStream fs = fi.Create();
                        fs.Close();
                        fi.Delete();
                        bContinue = false;
                    }
                }
                catch
                {
                    bGoodPath = false;
                    if (filename.Length > 1)
                        filename = filename.Substring(0, filename.Length - 1);
                    else
                    {
                        // When only one character is left, a random name is taken without testing
                        // it, and the loop ends.
                        filename = Path.GetRandomFileName();
                        bContinue = false;
                    }
                    p_good = filename + ext;
                }
            }
            return bGoodPath;
        }

        /// <summary>
        /// Writes one .url file per link into p_path, named from the cleaned description. Each
        /// chosen name is stored in the link's m_name so the file can be traced back to its
        /// bookmark. A name already used in this batch is replaced by a random one, while a file
        /// left from an earlier run is overwritten.
        /// </summary>
        public static void SaveDeliciousLinks(string p_path, List<DeliciousLink> p_links)
        {
            List<string> filenames = new List<string>();
            foreach (DeliciousLink link in p_links)
            {
                string fname = URLSpecialCharReplace(link.m_desc) + ".url";
                string retname;
                if (!IsGoodPath(p_path, fname, out retname))
                    fname = retname;

                if (filenames.Contains(fname))
                    fname = Path.GetRandomFileName() + ".url";

                link.m_name = fname;
                filenames.Add(fname);
                string localpath = Path.Combine(p_path, fname);
                CreateURLFile(localpath, link.href);
            }
        }

        /// <summary>
        /// Replaces each listed character with '_'. Example: "a/b:c?" becomes "a_b_c_". Characters
        /// not in the list, such as '*', pass through unchanged, and IsGoodPath then shortens the
        /// resulting name if the file can't be created.
        /// </summary>
        public static string URLSpecialCharReplace(string p_url)
        {
            // windoze doesn't like ':'
            string retString = p_url.Replace(':', '_');
            retString = retString.Replace('\\', '_');
            retString = retString.Replace('/', '_');
            retString = retString.Replace('&', '_');
            retString = retString.Replace('?', '_');
            retString = retString.Replace('=', '_');
            retString = retString.Replace(';', '_');
            retString = retString.Replace('|', '_');
            retString = retString.Replace('%', '_');
            retString = retString.Replace('"', '_');
            retString = retString.Replace('<', '_');
            retString = retString.Replace('>', '_');
            retString = retString.Replace('\'', '_');

            return retString;
        }

        /// <summary>
        /// Hashes the ASCII bytes of input, so every non-ASCII character is hashed as '?'. The
        /// result is 32 uppercase hex characters, two per hash byte.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static bool PopularTagsForUrl(string p_url, List<string> p_tags, List<int> p_numbers)
        {
            string header = m_deliciousBadgeUrl;
            string hash = CalculateMD5Hash(p_url).ToLower();
            string jsonString = DownloadUrlAsString(header + hash);

            if (string.IsNullOrEmpty(jsonString))
                return false;

            return ExtractPopularTags(jsonString, p_tags, p_numbers);
        }

        /// <summary>
        /// Hand-parses the top_tags object into parallel lists. Example: for
        /// {"top_tags":{"c#":5,"xna":2}} the tail after the header is trimmed of '{' and '"',
        /// giving `c#":5,...`. "c#" is read up to the quote, '":' is trimmed, "5" is read up to the
        /// comma, and ',"' is trimmed. Then "xna" and "2" are read, and the loop stops at "}}". The
        /// method returns true even when no pair is found.
        /// </summary>
        public static bool ExtractPopularTags(string p_json, List<string> p_tags, List<int> p_numbers)
        {
            const string popularHeader = "\"top_tags\":";
            int gettagsIndex = p_json.IndexOf(popularHeader);
            if (gettagsIndex < 0)
                return false;

            string tagsOnly = p_json.Substring(gettagsIndex + popularHeader.Length);
            char[] removeFront = { '{', '"' };
            char[] removeTag = { '"', ':' };
            char[] removeMany = { '"', ',' };
            tagsOnly = tagsOnly.TrimStart(removeFront);
            while (tagsOnly.Length > 0 && !tagsOnly.StartsWith("}"))
            {
                int nEndTokenIndex = tagsOnly.IndexOf("\"");
                string tag = tagsOnly.Substring(0, nEndTokenIndex);
                tagsOnly = tagsOnly.Substring(nEndTokenIndex);
                tagsOnly = tagsOnly.TrimStart(removeTag);
                int commaIndex = tagsOnly.IndexOf(',');
                // A missing comma or brace is replaced by Length+1, so Math.Min picks the
                // delimiter that does exist.
                commaIndex = commaIndex < 0 ? tagsOnly.Length + 1 : commaIndex;
                int braceIndex = tagsOnly.IndexOf('}');
                braceIndex = braceIndex < 0 ? tagsOnly.Length + 1 : braceIndex;
                string numberOnly = tagsOnly.Substring(0, Math.Min(commaIndex, braceIndex));
                tagsOnly = tagsOnly.Substring(Math.Min(commaIndex, braceIndex));
                tagsOnly = tagsOnly.TrimStart(removeMany);

                int num;
                // A pair whose count doesn't parse is skipped entirely, which keeps p_tags and
                // p_numbers the same length.
                if (Int32.TryParse(numberOnly, out num))
                {
                    p_tags.Add(tag);
                    p_numbers.Add(num);
                }
            }


            return true;
        }

        /// <summary>
        /// Deletes this user's cached files in three steps. First the temp .xml files whose names
        /// contain "delicious_" and the login name, case-insensitive. Then the
        /// delicious_&lt;login&gt; folder recursively. Then the .png files in p_subPath whose names
        /// contain that folder name. Any exception ends all remaining steps silently, so if the
        /// folder is missing the .png files are left in place.
        /// </summary>
        public static void DeleteTempDeliciousFiles(string p_loginName, string p_subPath)
        {
            //- Remove .xml files in temp
            string tempPath = Path.GetTempPath();

            try
            {
                DirectoryInfo di = new DirectoryInfo(tempPath);
                FileSystemInfo[] filesFound = di.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
                foreach (FileSystemInfo fsysInfo in filesFound)
                {
                    if (!fsysInfo.Name.ToLower().Contains("delicious_"))
                        continue;

                    // This is a substring test, so the login "bob" also matches files that contain
                    // "bobby".
                    if (!fsysInfo.Name.ToLower().Contains(p_loginName.ToLower()))
                        continue;

                    fsysInfo.Delete();
                }

                //- Remove contents of .url files in current directory
                string subDir = "delicious_" + p_loginName.ToLower();
                string fullDir = Path.Combine(tempPath, subDir);
                di = new DirectoryInfo(fullDir);
                di.Delete(true);

                fullDir = Path.Combine(tempPath, p_subPath);
                di = new DirectoryInfo(fullDir);
                filesFound = di.GetFiles("*.png", SearchOption.TopDirectoryOnly);
                foreach (FileSystemInfo fsysInfo in filesFound)
                {
                    if (!fsysInfo.Name.ToLower().Contains(subDir))
                        continue;

                    fsysInfo.Delete();
                }
            }
            catch (Exception)
            {
            }
        }

    }

    /// <summary>
    /// Per-request state passed as AsyncState through the chained read callbacks. It holds a
    /// 1024-byte read buffer that is reused for every chunk and a StringBuilder that gathers the
    /// decoded text across chunks.
    /// </summary>
    internal class RequestState
    {
        /// <summary>
        /// Must be at least the buffersize the read callbacks pass to BeginRead.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        public StringBuilder m_requestData;
        public byte[] m_bufferRead;
        public HttpWebRequest m_request;
        public HttpWebResponse m_response;
        public Stream m_streamResponse;

        public RequestState()
        {
            m_bufferRead = new byte[BUFFER_SIZE];
            m_requestData = new StringBuilder("");
            m_request = null;
            m_streamResponse = null;
        }
    }
}
