/*
 * Stand-in for the MSHTML document object (the Microsoft.mshtml interop types) as far as
 * HTMLUtils.GetHTMLLinks uses it, and for the OLE IPersistStreamInit the document implements.
 * createDocumentFromUrl loads the page (a local path, a file: URL or an http URL) and returns it
 * complete; its links are the <a> and <area> elements that carry an href, in page order, and an
 * element's href reads as the absolute URL, resolved against the page's address as MSHTML does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace mshtml
{
    public interface IPersistStreamInit
    {
        void InitNew();
    }

    public interface IHTMLElement
    {
        string tagName { get; }
        object getAttribute(string strAttributeName, int lFlags);
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    public interface IHTMLDocument2
    {
        string readyState { get; }
        IHTMLElementCollection links { get; }
    }

    public interface DispHTMLDocument : IHTMLDocument2
    {
        IHTMLDocument2 createDocumentFromUrl(string bstrUrl, string bstrOptions);
    }

    public interface HTMLDocument : DispHTMLDocument
    {
    }

    public class HTMLDocumentClass : HTMLDocument, IPersistStreamInit
    {
        static Regex regexLink = new Regex("<(a|area)\\s[^>]*?\\bhref\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
                                           RegexOptions.IgnoreCase | RegexOptions.Singleline);

        string m_readyState = "uninitialized";
        LinkCollection m_links = new LinkCollection();

        public string readyState
        {
            get { return m_readyState; }
        }

        public IHTMLElementCollection links
        {
            get { return m_links; }
        }

        /// <summary>Makes the document an empty, complete one.</summary>
        public void InitNew()
        {
            m_links = new LinkCollection();
            m_readyState = "complete";
        }

        public IHTMLDocument2 createDocumentFromUrl(string bstrUrl, string bstrOptions)
        {
            Uri address = new Uri(bstrUrl, UriKind.RelativeOrAbsolute);
            if (!address.IsAbsoluteUri)
                address = new Uri(System.IO.Path.GetFullPath(bstrUrl));

            string page;
            using (WebClient client = new WebClient())
                page = client.DownloadString(address);

            HTMLDocumentClass document = new HTMLDocumentClass();
            foreach (Match m in regexLink.Matches(page))
            {
                string href = WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
                Uri target;
                if (Uri.TryCreate(address, href.Trim(), out target))
                    href = target.AbsoluteUri;
                document.m_links.Add(new LinkElement(m.Groups[1].Value.ToUpperInvariant(), href));
            }
            document.m_readyState = "complete";
            return document;
        }

        class LinkElement : IHTMLElement
        {
            string m_tagName;
            string m_href;

            public LinkElement(string p_tagName, string p_href)
            {
                m_tagName = p_tagName;
                m_href = p_href;
            }

            public string tagName
            {
                get { return m_tagName; }
            }

            /// <summary>Only href is known; any other attribute reads as null.</summary>
            public object getAttribute(string strAttributeName, int lFlags)
            {
                return String.Compare(strAttributeName, "href", true) == 0 ? m_href : null;
            }
        }

        class LinkCollection : List<IHTMLElement>, IHTMLElementCollection
        {
        }
    }
}
