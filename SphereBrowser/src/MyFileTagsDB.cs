/*
 * Keeps one space-separated tag string per upper-cased URL or file path, in dictionaries guarded
 * by the reader and writer locks from SharedResource, and saves the file tags and common Delicious
 * tags to a fixed XML file in the temp folder. The constructor only reads the root element's
 * version. LoadMyFileTags must then be called to fill the dictionaries, and after loading, entries
 * for files no longer on disk are dropped once. User edits go through RefreshMyTags, which
 * normalises the tag string, stores it and posts Delicious bookmarks online. Common Delicious tags
 * are fetched once through pooled tasks, whose results are swapped in when the task queued last
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using Microsoft.Xna.Framework;

using XnaUtils;

namespace SphereBrowser
{
    /// <summary>
    /// Keys are upper-cased both on insert and on lookup, so a URL or path is found whatever its
    /// letter case.
    /// </summary>
    class MyFileTagsDB : SharedResource
    {
        /// <summary>
        /// Set by the constructor from the Version attribute of the existing file; only
        /// DBF_ONEDOTONE leads LoadMyFileTags to read anything.
        /// </summary>
        private enum DbFileVersion { DBF_NONE, DBF_ONEDOTONE }
        /// <summary>
        /// Records which XML section the loader is inside, so a closing Pair element knows which
        /// dictionary receives it; outside any section it is TDT_NONE and the pair is dropped.
        /// </summary>
        private enum TagsDictionaryType { TDT_NONE, TDT_MYFILETAGS, TDT_MYDELICIOUSTAGS, TDT_COMMONDELICIOUSTAGS }

        private EntityManager m_entityManager;

        private double m_version; // Current DB version
        private DbFileVersion m_dbFileVersion; // Version of the existing DB file
        private string m_dbXmlFile; // We store data in this file.

        private bool m_resetWas = false;
            //We delete file keys from the list that do not point to an existing file

        private bool m_GetCommonDeliciousTagsViaInternetWas = false;
            //We query the tags for each deliciousentity only once.

        // These two dictionaries hold the descriptions and tags of my delicious urls.
        private Dictionary<string, string> m_deliciousDescription = new Dictionary<string, string>();
        private Dictionary<string, string> m_myDeliciousTags = new Dictionary<string, string>();

        // This dictionary holds data from the Internet.We access this dictionary only directly from the main thread.
        private Dictionary<string, string> m_commonDeliciousTags = new Dictionary<string, string>();
        // Temp storage while gathering data from the Internet
        private Dictionary<string, string> m_tempCommonDeliciousTags = new Dictionary<string, string>();

        // This dictionary holds my tags.
        private Dictionary<string, string> m_myFileTags = new Dictionary<string, string>();

        /// <summary>
        /// Tag that TagsStringToList never adds to a list it builds.
        /// </summary>
        private string m_noTag = "system:unfiled";

        // CONSTR
        public MyFileTagsDB(EntityManager p_entityManager, out bool p_exist)
        {
            // The out parameter is true when the file exists and could be scanned without error.
            // Any version other than "1.1" maps to DBF_NONE, including an empty one when the file
            // is missing or its root has no Version.
            m_entityManager = p_entityManager;
            m_version = 1.1;
            // The path is fixed, so every instance loads from and overwrites the same file.
            m_dbXmlFile = Path.Combine(Path.GetTempPath(), "SphereBrowser_MyFileTagsDB.xml");
            string dbVersion;
            p_exist = IsExistDbFile(out dbVersion);

            switch (dbVersion)
            {
                case "1.1": m_dbFileVersion = DbFileVersion.DBF_ONEDOTONE;
                    break;
                default: m_dbFileVersion = DbFileVersion.DBF_NONE;
                    break;
            }
        }

        // Data from the Internet
        public void ClearMyDeliciousDb()
        {
            // Both Delicious dictionaries are cleared together so the description and tags stored
            // for a URL stay paired.
            using (WriterLock)
            {
                m_myDeliciousTags.Clear();
                m_deliciousDescription.Clear();
            }
        }

        // Used for the DeliciousEntity urls with MyComputerEntity urls as key. 
        public void AddToMyDeliciousDb(string p_url, string p_description, string p_tags)
        {
            FileEntity delFileEntity = m_entityManager.UrlToEntity(p_url) as FileEntity;

            using (WriterLock)
            {
                // A URL already present makes the first Add throw. The empty catch keeps the
                // earlier description and tags and ignores the new ones; a null URL is swallowed
                // the same way.
                try
                {
                    m_deliciousDescription.Add(p_url.ToUpper(), p_description);
                    m_myDeliciousTags.Add(p_url.ToUpper(), p_tags);
                }
                catch { }
            }
        }

        /// <summary>
        /// The description comes only from the Delicious descriptions. The tags come from the
        /// Delicious tags if the URL is there, otherwise from the file tags. A missing key leaves
        /// the out value null, while a null URL throws inside the try and yields empty strings for
        /// both.
        /// </summary>
        public void GetDescriptionAndTags(string p_url, out string p_description, out string p_tags)
        {
            using (ReaderLock)
            {
                try
                {
                    m_deliciousDescription.TryGetValue(p_url.ToUpper(), out p_description);
                    if (m_myDeliciousTags.ContainsKey(p_url.ToUpper())) m_myDeliciousTags.TryGetValue(p_url.ToUpper(), out p_tags);
                    else m_myFileTags.TryGetValue(p_url.ToUpper(), out p_tags);
                }
                catch
                {
                    p_description = "";
                    p_tags = "";
                }
            }
        }

        // Used with every tags.
        private void TagsStringToList(string p_tags, ref List<string> p_list)
        {
            // Appends to p_list, never clears it, each nonempty piece that Base.StringDivider
            // returns for the space divider, unless it is already listed or equals m_noTag.
            // Calling it for several strings therefore builds one list without duplicates. For
            // example, if the pieces are a, b, a and p_list holds b, only a is added.
            List<string> helpList = Base.StringDivider(p_tags, ' ');

            if (helpList != null)
            {
                foreach (string tag in helpList)
                {
                    if (tag != null && tag.Length > 0 && (!p_list.Contains(tag)) && m_noTag != tag) p_list.Add(tag);
                }
            }
        }

        /// <summary>
        /// Callers hold the reader lock while this walks one of the shared dictionaries, because a
        /// writer changing it mid-walk would make MoveNext throw.
        /// </summary>
        private void GetMyTagsList(Dictionary<string, string>.Enumerator p_enumerator, ref List<string> p_list)
        {
            while (p_enumerator.MoveNext())
            {
                KeyValuePair<string, string> kv = p_enumerator.Current;
                TagsStringToList(kv.Value, ref p_list);
            }
        }

        /// <summary>
        /// Union of the tags attached to local files, merged without duplicates into p_list.
        /// </summary>
        public void GetMyFileTagsList(ref List<string> p_list)
        {
            using (ReaderLock)
            {
                Dictionary<string, string>.Enumerator enumerator = m_myFileTags.GetEnumerator();

                GetMyTagsList(enumerator, ref p_list);
            }
        }

        /// <summary>
        /// Same merge over the tags of the Delicious bookmarks.
        /// </summary>
        public void GetMyDeliciousTagsList(ref List<string> p_list)
        {
            using (ReaderLock)
            {
                Dictionary<string, string>.Enumerator enumerator = m_myDeliciousTags.GetEnumerator();

                GetMyTagsList(enumerator, ref p_list);
            }
        }

        /// <summary>
        /// Lists the common tags known so far, then starts the one-time Internet fetch. Fetched
        /// tags arrive later through ProcessCommonDeliciousTags, so the first call sees only what
        /// was loaded from the file.
        /// </summary>
        public void GetCommonDeliciousTagsList(ref List<string> p_list)
        {
            using (ReaderLock)
            {
                Dictionary<string, string>.Enumerator enumerator = m_commonDeliciousTags.GetEnumerator();

                GetMyTagsList(enumerator, ref p_list);

                GetCommonDeliciousTagsViaInternet();
            }
        }

        // This is costly, we use it for special entities only.
        public void GetCommonDeliciousTagsList(string p_url, ref List<string> p_list)
        {
            // p_url names an Internet shortcut file, and the URL value of its InternetShortcut
            // section is the key looked up. If the lookup throws, for example on a null URL,
            // p_list is cleared entirely, including entries it held before the call.
            IniFile iniFile = new IniFile(p_url);
            string url = iniFile.IniReadValue("InternetShortcut", "URL");

            using (ReaderLock)
            {
                try
                {
                    if (m_commonDeliciousTags.ContainsKey(url.ToUpper()))
                    {
                        string tags;

                        m_commonDeliciousTags.TryGetValue(url.ToUpper(), out tags);
                        TagsStringToList(tags, ref p_list);
                    }
                }
                catch { p_list.Clear(); }
            }
        }

        // Can be solved effectively only in single thread.
        public bool RefreshMyTags(FileEntity p_fileEntity, ref string p_tags)
        {
            // Commas and semicolons count as dividers, and the pieces are sorted so that repeats
            // sit next to each other and a single comparison with prev drops them. For example,
            // "b,a;b" becomes "b a b", sorts to a, b, b and yields "a b". The normalised string is
            // handed back through p_tags.
            string url = p_fileEntity.URL;

            p_tags = p_tags.Replace(',', ' ');
            p_tags = p_tags.Replace(';', ' ');

            List<string> taggyList = Base.StringDivider(p_tags, ' ') ?? new List<string>();
            taggyList.Sort();

            string news = "";
            string prev = "";

            foreach (string taggy in taggyList)
            {
                // A one-character piece whose code is below '0', such as '-' or '.', is dropped;
                // longer pieces are kept whatever they contain.
                if (taggy.Length == 1 && taggy[0] < '0') continue; // We exclude special characters
                // Because prev starts as an empty string, empty pieces are skipped here too.
                if (taggy == prev) continue; // We exclude repetitions.
                if (news.Length > 0) news += " "; // Divider
                news += taggy; // Adding new item
                prev = taggy; // Last entered tag for reference
            }
            p_tags = news; // Our final tags string without repetitions.

            bool onlineSuccess = true;

            if (p_fileEntity != null)
            {
                // The entity's keywords and the dictionary entry are replaced together under the
                // writer lock. Remove then Add replaces an existing key, which Add alone would
                // reject. Bookmarks under a DeliciousEntity go to the Delicious tags, everything
                // else to the file tags.
                using (WriterLock)
                {
                    p_fileEntity.UrlKeywords = p_tags;

                    if (p_fileEntity.Parent is DeliciousEntity)
                    {
                        if (m_myDeliciousTags.ContainsKey(url.ToUpper())) m_myDeliciousTags.Remove(url.ToUpper());
                        m_myDeliciousTags.Add(url.ToUpper(), p_tags);
                    }
                    else
                    {
                        if (m_myFileTags.ContainsKey(url.ToUpper())) m_myFileTags.Remove(url.ToUpper());
                        m_myFileTags.Add(url.ToUpper(), p_tags);
                    }
                }

                // Only bookmarks under a DeliciousEntity are posted, using the saved login and
                // password. The local tags are already updated whatever the post returns. The
                // result reflects only the post and is true for local files.
                if (p_fileEntity.Parent is DeliciousEntity)
                {
                    string account = XnaSphereBrowser.Properties.Settings.Default.DeliciousLogin;
                    string password = XnaSphereBrowser.Properties.Settings.Default.DeliciousPassword;
                    onlineSuccess = HTMLUtils.AddDeliciousLink(account, password, url, p_fileEntity.UrlDescription ?? "", p_tags, 5000); // the post is replaced whole: an empty description would become its URL
                }
            }

            return onlineSuccess;
        }

        /// <summary>
        /// Returns true when the file exists and scanning it raised no exception, even if no root
        /// element was found. p_version then holds the root's Version attribute or stays empty.
        /// </summary>
        private bool IsExistDbFile(out string p_version)
        {
            p_version = "";

            //See if the file exists...
            bool bResult = File.Exists(m_dbXmlFile);

            if (bResult == false) return false;

            //Now open it as an XML file and find the version element
            FileStream fs = null;
            XmlTextReader tr = null;

            try
            {
                //Open the file
                fs = new FileStream(m_dbXmlFile, FileMode.Open, FileAccess.Read);

                //Create an XML reader which uses the file stream
                tr = new XmlTextReader(fs);
                // The reader neither processes a DTD nor resolves external resources, so only the
                // file's own content is read.
                tr.DtdProcessing = DtdProcessing.Ignore;
                tr.XmlResolver = null;

                bool bDone = false;

                //Now read the nodes one by one
                while (!bDone && tr.Read())
                {
                    switch (tr.NodeType)
                    {
                        case XmlNodeType.Element:
                            //See if we've got the element we're looking for
                            switch (tr.Name)
                            {
                                // Scanning stops at the first root element, so the rest of the
                                // file is not read here.
                                case "SphereBrowser_Tag_Lists":
                                    //Yes it is the start of the database.
                                    //Check the version number...
                                    tr.MoveToAttribute("Version");
                                    p_version = tr.Value;
                                    bDone = true;
                                    break;
                            }

                            break;

                    }

                }

            }
            catch
            {
                bResult = false;
            }
            finally
            {
                if (tr != null) tr.Close();
                if (fs != null) fs.Close();
            }

            return bResult;
        }

        /// <summary>
        /// Only a file whose version the constructor recognised is read. Otherwise the dictionaries
        /// stay as they are and false is returned.
        /// </summary>
        public bool LoadMyFileTags()
        {
            switch (m_dbFileVersion)
            {
                case DbFileVersion.DBF_ONEDOTONE: return LoadMyFileTagsOneDotOne();
            }

            return false;
        }

        /// <summary>
        /// Stream-parses the file as a small state machine. Section elements set dictionaryType,
        /// Pair resets url and tags, URL and TAGS read their text, and the closing Pair stores the
        /// pair. Any exception, including a wrong root version or a URL already in the target
        /// dictionary, stops reading and makes the result false, while pairs stored before it are
        /// kept.
        /// </summary>
        public bool LoadMyFileTagsOneDotOne()
        {
            bool bResult = true;

            //Store the version number of the current db file
            string sVersion = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", m_version);

            FileStream    fs = null;
            XmlTextReader tr = null;

            try
            {
                //Open the file
                fs = new FileStream(m_dbXmlFile, FileMode.Open, FileAccess.Read);

                //Create an XML reader which uses the file stream
                tr = new XmlTextReader(fs);
                tr.DtdProcessing = DtdProcessing.Ignore;
                tr.XmlResolver = null;

                string url = "";
                string tags = "";
                TagsDictionaryType dictionaryType = TagsDictionaryType.TDT_NONE;
                char[] cTrim = new[] { '\r', '\n', '\t' };

                //Now read the nodes one by one
                while (tr.Read())
                {
                    switch (tr.NodeType)
                    {
                        case XmlNodeType.Element:
                            //See if we've got the element we're looking for
                            switch (tr.Name)
                            {
                                case "SphereBrowser_Tag_Lists":
                                    tr.MoveToAttribute("Version");
                                    //Check the version number...
                                    if (tr.Value != sVersion) throw new Exception(); //Not the correct version
                                    break;
                                case "MyFileTags":
                                    dictionaryType = TagsDictionaryType.TDT_MYFILETAGS;
                                    break;
                                case "CommonDeliciousTags":
                                    dictionaryType = TagsDictionaryType.TDT_COMMONDELICIOUSTAGS;
                                    break;
                                case "Pair":
                                    url = "";
                                    tags = "";
                                    break;
                                case "URL":
                                    // Read advances from the element to its text node, whose Value
                                    // is the URL.
                                    tr.Read(); url = tr.Value;
                                    break;
                                case "TAGS":
                                    tr.Read(); tags = tr.Value;
                                    break;
                            }

                            break;

                        case XmlNodeType.EndElement:
                            switch (tr.Name)
                            {
                                case "MyFileTags":
                                    dictionaryType = TagsDictionaryType.TDT_NONE;
                                    break;
                                case "CommonDeliciousTags":
                                    dictionaryType = TagsDictionaryType.TDT_NONE;
                                    break;
                                case "Pair":
                                    // Leading and trailing CR, LF and tab are cut. A pair whose
                                    // URL or tags are empty after that is skipped.
                                    tags = tags.Trim(cTrim);
                                    if (url.Length > 0 && tags.Length > 0) //We need both.
                                    {
                                        using (WriterLock)
                                        {
                                            switch (dictionaryType)
                                            {
                                                case TagsDictionaryType.TDT_MYFILETAGS:
                                                    m_myFileTags.Add(url.ToUpper(), tags);
                                                    break;
                                                case TagsDictionaryType.TDT_COMMONDELICIOUSTAGS:
                                                    m_commonDeliciousTags.Add(url.ToUpper(), tags);
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                            }

                            break;

                    }

                }
            }
            catch
            {
                bResult = false;
            }
            finally
            {
                if (tr != null) tr.Close();
                if (fs != null) fs.Close();
            }

            // Runs even when loading failed, removing file-tag keys whose files are gone; it acts
            // only on its first call per instance.
            ResetMyFileTags();

            return bResult;
        }

        /// <summary>
        /// Overwrites the file with two sections, file tags and common Delicious tags, each made of
        /// Pair elements holding URL and TAGS. Delicious bookmark descriptions and tags are not
        /// written. Keys are written already upper-cased, and an I/O exception reaches the caller
        /// instead of turning into false.
        /// </summary>
        public bool SaveMyFileTags()
        {
            //Store the version number of the current db file
            string sVersion = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", m_version);

            //Now write out the data we need in our XML file and close
            FileStream fs = new FileStream(m_dbXmlFile, FileMode.Create, FileAccess.Write);

            XmlTextWriter tw = new XmlTextWriter(fs, Encoding.UTF8);
            // Each nesting level is indented by four tab characters.
            tw.Formatting = Formatting.Indented;
            tw.Indentation = 4;
            tw.IndentChar = '\t';

            tw.WriteStartElement("SphereBrowser_Tag_Lists");
            tw.WriteAttributeString("Version", sVersion);

            // The root element is written before the reader lock is taken; only the dictionary
            // walks run under it.
            using (ReaderLock)
            {
                tw.WriteStartElement("MyFileTags");

                Dictionary<string, string>.Enumerator enumerator = m_myFileTags.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, string> kv = enumerator.Current;
                    tw.WriteStartElement("Pair");
                    tw.WriteElementString("URL", kv.Key);
                    tw.WriteElementString("TAGS", kv.Value);
                    tw.WriteEndElement();
                }

                tw.WriteEndElement();

                tw.WriteStartElement("CommonDeliciousTags");

                enumerator = m_commonDeliciousTags.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, string> kv = enumerator.Current;
                    tw.WriteStartElement("Pair");
                    tw.WriteElementString("URL", kv.Key);
                    tw.WriteElementString("TAGS", kv.Value);
                    tw.WriteEndElement();
                }

                tw.WriteEndElement();
            }

            tw.WriteEndElement();

            tw.Close();
            fs.Close();

            return true;
        }

        /// <summary>
        /// Missing keys are collected under the reader lock and removed afterwards under the writer
        /// lock, because removing entries while enumerating the same dictionary would make MoveNext
        /// throw.
        /// </summary>
        private void ResetMyFileTags()
        {
            if (m_resetWas) return;

            Dictionary<string, string> missingFileTags = new Dictionary<string, string>();

            using (ReaderLock)
            {
                Dictionary<string, string>.Enumerator enumerator = m_myFileTags.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, string> kv = enumerator.Current;
                    //We delete the keys from the list that do not point to an existing file
                    if (!FileExists(kv.Key)) missingFileTags.Add(kv.Key.ToUpper(), kv.Value);
                }
            }

            using (WriterLock)
            {
                Dictionary<string, string>.Enumerator enumerator = missingFileTags.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, string> kv = enumerator.Current;
                    m_myFileTags.Remove(kv.Key.ToUpper());
                }
            }

            m_resetWas = true;
        }

        // The keys are upper case: where the file system tells case apart, each name of the path
        // is looked for in its folder without regard to case.
        private static bool FileExists(string p_key)
        {
            // Example: key C:\DOCS\A.TXT starts at root C:\, matches DOCS among the entries of C:\
            // ignoring case, say C:\Docs, then matches A.TXT inside C:\Docs. An unmatched name
            // makes Array.Find yield null, later steps keep null, and File.Exists(null) is false.
            // A key without a root starts from an empty path, which Directory.Exists rejects. Only
            // access denial is caught.
            string path = Path.GetPathRoot(p_key);
            try
            {
                foreach (string name in p_key.Substring(path.Length).Split(Path.DirectorySeparatorChar))
                    path = Directory.Exists(path) ? Array.Find(Directory.GetFileSystemEntries(path), e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) : null;
            }
            catch (UnauthorizedAccessException) { return false; }
            return File.Exists(path);
        }

        /// <summary>
        /// Moves the tags from the old path's key to the new one under the writer lock. An entry
        /// with empty tags is removed and not re-added.
        /// </summary>
        public void FileRenamed(string p_old, string p_new)
        {
            if (m_myFileTags.ContainsKey(p_old.ToUpper()))
            {
                string tags = "";

                using (WriterLock)
                {
                    m_myFileTags.TryGetValue(p_old.ToUpper(), out tags);
                    m_myFileTags.Remove(p_old.ToUpper());
                    if (tags.Length > 0) m_myFileTags.Add(p_new.ToUpper(), tags);
                }
            }
        }

        /// <summary>
        /// A path with no entry leaves the dictionary unchanged.
        /// </summary>
        public void FileDeleted(string p_file)
        {
            using (WriterLock)
            {
                if (m_myFileTags.ContainsKey(p_file.ToUpper())) m_myFileTags.Remove(p_file.ToUpper());
            }
        }

        // We saves this data in a separate dictionary, after processing we replace them with the old versions.
        private void GetCommonDeliciousTagsViaInternet()
        {
            // Runs once per instance. It snapshots the bookmark children and queues one
            // CommonTagExtractTask for each in the entity manager's pool, flagging the task with
            // the last index so that its completion triggers the swap. With no children no task is
            // queued and the common tags keep their loaded contents, yet the flag is still set.
            if (m_GetCommonDeliciousTagsViaInternetWas) return;

            MyComputerEntity myComputerEntity = m_entityManager.MainEntity as MyComputerEntity;
            if (myComputerEntity == null) return;

            Entity[] entities = myComputerEntity.DeliciousEntity.ChildrenCopyTS;
            // The temporary dictionary is emptied first, so only results from this round are
            // swapped in.
            m_tempCommonDeliciousTags.Clear();

            for (int j = myComputerEntity.DeliciousEntity.ChildrenCountTS, i = 0; i < j; i++)
            {
                CommonTagExtractTask commonTagExtractTask = new CommonTagExtractTask(entities[i], (i == j - 1));
                commonTagExtractTask.TaskFinished += ProcessCommonDeliciousTags;
                m_entityManager.TaskManagerPool.AddTask(commonTagExtractTask);
            }

            m_GetCommonDeliciousTagsViaInternetWas = true;
        }

        /// <summary>
        /// Called as each task finishes. It joins the task's tags with spaces, so a, b, c becomes
        /// "a b c", and records them under the task's upper-cased URL, keeping the first result for
        /// a URL. When the task flagged last finishes, the common tags are replaced under the
        /// writer lock by a copy of the temporary dictionary, which a later save writes out.
        /// </summary>
        private void ProcessCommonDeliciousTags(EntityTask p_task)
        {
            CommonTagExtractTask commonTagExtractTask = p_task as CommonTagExtractTask;
            string tags = "";

            for (int i = 0; i < commonTagExtractTask.Tags.Count; i++)
            {
                if (i < 1) tags = commonTagExtractTask.Tags[0];
                else tags = tags + " " + commonTagExtractTask.Tags[i];
            }

            if (!m_tempCommonDeliciousTags.ContainsKey(commonTagExtractTask.Url.ToUpper()))
                m_tempCommonDeliciousTags.Add(commonTagExtractTask.Url.ToUpper(), tags);

            if (commonTagExtractTask.BLast)
                using (WriterLock)
                {
                    m_commonDeliciousTags.Clear();
                    m_commonDeliciousTags = new Dictionary<string,string>(m_tempCommonDeliciousTags);
                }
        }
    }
}
