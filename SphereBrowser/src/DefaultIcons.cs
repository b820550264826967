/*
 * Maps a path's extension to a thumbnail texture name. The static constructor fills the lookup
 * table once. GetIconName lowercases the extension, strips the dot, and falls back to the "file"
 * entry for anything unlisted. HasPreview reports true for every path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SphereBrowser
{
    static class DefaultIcons
    {
        /// <summary>
        /// Keys are lowercase extensions without the dot. Dictionary.Add throws on a duplicate key,
        /// so listing an extension twice makes the type initializer fail.
        /// </summary>
        static Dictionary<string, string> m_icons = new Dictionary<string, string>();
        static char [] dot = new char[] {'.'};

        static string m_defaultIcon = "Thumb_default.dds";
        static DefaultIcons()
        {
            m_icons.Add("pdf", "Thumb_adobeacrobat.dds");
			m_icons.Add("xls", "Thumb_excel.dds");
			
			m_icons.Add("doc", "Thumb_msdocument.dds");
			m_icons.Add("ppt", "Thumb_powerpoint.dds");
			m_icons.Add("txt", "Thumb_text.dds");

			m_icons.Add("htm", "Thumb_website.dds");
			m_icons.Add("html", "Thumb_website.dds");
			m_icons.Add("url", "Thumb_website.dds");


            m_icons.Add("odb", "Thumb_openoffice.dds");
            m_icons.Add("odf", "Thumb_openoffice.dds");
            m_icons.Add("odg", "Thumb_openoffice.dds");
            m_icons.Add("odm", "Thumb_openoffice.dds");
            m_icons.Add("odp", "Thumb_openoffice.dds");
            m_icons.Add("ods", "Thumb_openoffice.dds");
            m_icons.Add("odt", "Thumb_openoffice.dds");
            m_icons.Add("otg", "Thumb_openoffice.dds");
            m_icons.Add("oth", "Thumb_openoffice.dds");
            m_icons.Add("otp", "Thumb_openoffice.dds");
            m_icons.Add("ots", "Thumb_openoffice.dds");
            m_icons.Add("ott", "Thumb_openoffice.dds");
            m_icons.Add("stc", "Thumb_openoffice.dds");
            m_icons.Add("std", "Thumb_openoffice.dds");
            m_icons.Add("sti", "Thumb_openoffice.dds");
            m_icons.Add("stw", "Thumb_openoffice.dds");
            m_icons.Add("sxc", "Thumb_openoffice.dds");
            m_icons.Add("sxd", "Thumb_openoffice.dds");
            m_icons.Add("sxg", "Thumb_openoffice.dds");
            m_icons.Add("sxi", "Thumb_openoffice.dds");
            m_icons.Add("sxw", "Thumb_openoffice.dds");
            m_icons.Add("pps", "Thumb_openoffice.dds");
            m_icons.Add("sdc", "Thumb_openoffice.dds");

			m_icons.Add("art", "Thumb_images.dds");
			m_icons.Add("bmp", "Thumb_images.dds");
			m_icons.Add("dib", "Thumb_images.dds");
			m_icons.Add("gif", "Thumb_images.dds");
			m_icons.Add("jfif", "Thumb_images.dds");
			m_icons.Add("jpe", "Thumb_images.dds");
			m_icons.Add("jpg", "Thumb_images.dds");
			m_icons.Add("jpeg", "Thumb_images.dds");
			m_icons.Add("png", "Thumb_images.dds");
			m_icons.Add("swf", "Thumb_images.dds");
			m_icons.Add("tif", "Thumb_images.dds");
			m_icons.Add("wdp", "Thumb_images.dds");
			m_icons.Add("wmf", "Thumb_images.dds");

			
			// Video extensions reuse the images thumbnail.
			m_icons.Add("asf", "Thumb_images.dds");
			m_icons.Add("afx", "Thumb_images.dds");
			m_icons.Add("avi", "Thumb_images.dds");
			m_icons.Add("mp4", "Thumb_images.dds");
			m_icons.Add("mpe", "Thumb_images.dds");
			m_icons.Add("mpg", "Thumb_images.dds");
			m_icons.Add("mpeg", "Thumb_images.dds");
			m_icons.Add("wmv", "Thumb_images.dds");

			// The fallback entry that GetIconName reads directly. Removing it would make any
			// unknown extension throw KeyNotFoundException.
			m_icons.Add("file", m_defaultIcon);

        }

       public static string GetIconName(string p_path)
       {
           string ext;
           try
           {
               // Invalid path characters or a null path throw here, through GetExtension or
               // ToLower. Either way the "unknown" key is used, which has no entry and so yields
               // the default icon.
               ext = Path.GetExtension(p_path).ToLower();
           }
           catch(Exception)
           {
               ext = "unknown";
           }

           // ".PDF" becomes "pdf" and maps to Thumb_adobeacrobat.dds. A name without an extension
           // finds no entry and gets the default icon.
           ext = ext.TrimStart(dot);
           if (m_icons.ContainsKey(ext))
               return m_icons[ext];
           else
               return m_icons["file"];
       }

       /// <summary>
       /// The path is ignored, so every input reports true.
       /// </summary>
       public static bool HasPreview(string p_path)
       {
           return true;
       }
    }
}
