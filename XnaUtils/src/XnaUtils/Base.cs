/*
 * Locates media files for the running application and holds small string and constant helpers.
 * FindMediaFile tries a fixed sequence of candidate locations built from the executing assembly's
 * folder and name, the current working directory and a Media subfolder, and returns the first
 * existing file's full path. SearchTypicalFolders tries fixed path patterns, and
 * SearchParentFolders walks up the directory tree one level at a time. MediaFolderFullPath
 * computes its folder lazily and caches it in a static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace XnaUtils
{
    public class WWException : System.ApplicationException
    {
        public WWException(string message)
            : base(message)
        {
        }

        public WWException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class MediaNotFoundException : WWException
    {
        public MediaNotFoundException()
            : base("Could not find required media. Ensure that the DirectX SDK is correctly installed.")
        {
        }

        public MediaNotFoundException(Exception inner)
            : base("Could not find required media. Ensure that the DirectX SDK is correctly installed.", inner)
        {
        }
    }

    public class Base
    {
        /// <summary>
        /// Float tolerances of 1e-4 down to 1e-7 for approximate comparisons.
        /// </summary>
        public const float Eps4 = 0.0001f;
        public const float Eps5 = 0.00001f;
        public const float Eps6 = 0.000001f;
        public const float Eps7 = 0.0000001f;

        private const String CurrentFolder = @".\";
        private const String MediaPath = @"Media\";
        /// <summary>
        /// Format patterns that use only {0}, the exe folder; the exe name passed to String.Format
        /// as a second argument is ignored by every entry.
        /// </summary>
        private static readonly string[] TypicalFolders = new string[]
            {
                @"{0}\",
                @"{0}\Media\",
                @"{0}\..\..\Media\",
                @"{0}\..\..\..\..\Media\"
            };

        /// <summary>
        /// Stays null until a lookup finds a folder, so a failed lookup is retried on the next read
        /// of MediaFolderFullPath.
        /// </summary>
        private static String m_mediaFolderFullPath = null;
        public static String MediaFolderFullPath
        {
            get
            {
                if (m_mediaFolderFullPath == null)
                    FindMediaFolderFullPath();
                return m_mediaFolderFullPath;
            }
        }

        /// <summary>
        /// Counts occurrences of p_char after trailing slashes and backslashes are stripped; for
        /// example, "a/b/" with '/' becomes "a/b" and gives 1.
        /// </summary>
        public static int CharCountInString(string p_text, char p_char)
        {
            string text = p_text.TrimEnd('/', '\\');
            int count = 0;
            while (true)
            {
                int index = text.IndexOf(p_char);
                if (index == -1)
                    return count;
                else
                    count += 1;
                // Dropping everything up to and including the match lets the next IndexOf find the
                // following occurrence.
                text = text.Substring(index + 1);
            }
        }

        /// <summary>
        /// Checks appPath\Media\ and then the Media folder four levels above appPath; on no match
        /// or a path exception the cached field is left null.
        /// </summary>
        private static void FindMediaFolderFullPath()
        {
            // find application-path
            Assembly a = Assembly.GetExecutingAssembly();
            string appPath = Path.GetDirectoryName(a.Location);
            try
            {
                string folderName = String.Format(@"{0}\Media\", appPath);
                DirectoryInfo dInfo = new DirectoryInfo(folderName);
                if (dInfo.Exists)
                {
                    m_mediaFolderFullPath = folderName;
                    return;
                }

                folderName = String.Format(@"{0}\..\..\..\..\Media\", appPath);
                // The first candidate keeps its relative form, but this one is normalised so the
                // cached path has no ".." segments.
                folderName = Path.GetFullPath(folderName);
                dInfo = new DirectoryInfo(folderName);
                if (dInfo.Exists)
                {
                    m_mediaFolderFullPath = folderName;
                    return;
                }

                m_mediaFolderFullPath = null;
            }
            catch (NotSupportedException )
            {
            }
            catch (PathTooLongException )
            {
            }
        }

        public static String FindMediaFileNoException(String p_filename)
        {
            return FindMediaFile(p_filename, false);
        }

        public static String FindMediaFile(String p_filename)
        {
            return FindMediaFile(p_filename, true);
        }

        /// <summary>
        /// Returns the full path of the first match; when nothing is found it shows a message box
        /// and then throws MediaNotFoundException, or returns "" when p_exception is false.
        /// </summary>
        public static String FindMediaFile(String filename, bool p_exception)
        {
            // A name containing ':' is treated as already rooted and is returned unchanged if it
            // exists.
            if (filename.Contains(@":") && File.Exists(filename))
            {
                return filename;
            }
            else
            {
                // find application-path
                Assembly a = Assembly.GetExecutingAssembly();
                string appName = Path.GetFileNameWithoutExtension(a.Location);
                string appPath = Path.GetDirectoryName(a.Location);

                // 1 - prepend exe folder
                string fullPath;
                if(SearchTypicalFolders(filename, appPath, appName, out fullPath))
                    return fullPath;

                // 2 - prepend Media subfolder to filename
                if(SearchTypicalFolders(MediaPath + filename, appPath, appName, out fullPath))
                    return fullPath;

                // 3 - search recursively for filename, starting in directory of exe
                if(SearchParentFolders(filename, CurrentFolder, String.Empty, out fullPath))
                    return fullPath;

                // Repeats the upward search from the exe folder with appName as the leaf, so
                // ancestor\appName\filename is tried at each level.
                if (SearchParentFolders(filename, appPath, appName, out fullPath))
                    return fullPath;

                // 4 - search recursively for filename/Media
                if (SearchParentFolders(filename, CurrentFolder, MediaPath, out fullPath))
                    return fullPath;

                // For an exe named Game this tries ancestor\Game\Media\filename at each level up
                // from the exe folder.
                if (SearchParentFolders(filename, appPath, AppendDirectorySeparator(appName) + MediaPath, out fullPath))
                    return fullPath;

                // 5 - Recursively search parent dirs for appName/Media/filename | appName/filename
                if (appName.ToLower().StartsWith("csw"))
                {
                    // Strips the three-letter prefix matched case-insensitively above, so
                    // "CswViewer" becomes "Viewer" for the leaf-folder searches.
                    string reducedAppName = appName.Substring(3, appName.Length - 3);
                    if (SearchParentFolders(filename, appPath, reducedAppName, out fullPath))
                        return fullPath;
                    if (SearchParentFolders(filename, appPath, AppendDirectorySeparator(reducedAppName) + MediaPath, out fullPath))
                        return fullPath;
                }

                // A last try relative to the current working directory.
                if (File.Exists(filename))
                    return filename;

                System.Windows.Forms.MessageBox.Show("Cannot find: " + filename);

                if (p_exception)
                    throw new MediaNotFoundException();
                return "";
            }
        }

        private static bool SearchTypicalFolders(string filename, string exeFolder, string exeName, out string fullPath)
        {
            for (int i = 0; i < TypicalFolders.Length; ++i)
            {
                try
                {
                    // Builds a candidate path such as exeFolder\..\..\Media\filename;
                    // FileInfo.FullName resolves the ".." parts in the returned path.
                    string path = String.Format(TypicalFolders[i], exeFolder, exeName) + filename;
                    FileInfo f = new FileInfo(path);
                    if (f.Exists)
                    {
                        fullPath = f.FullName;
                        return true;
                    }
                }
                catch (NotSupportedException )
                {
                    // An unsupported or overlong path stops the loop, and the remaining patterns
                    // are not tried.
                    break;
                }
                catch (PathTooLongException )
                {
                    break;
                }
            }

            fullPath = String.Empty;
            return false;
        }

        /// <summary>
        /// Tests rootNode\leafName\filename and recurses into rootNode's parent until the
        /// filesystem root has been checked; a relative rootNode such as ".\" resolves against the
        /// current working directory.
        /// </summary>
        private static bool SearchParentFolders(String filename, string rootNode, string leafName, out string fullPath)
        {
            fullPath = String.Empty;
            FileInfo fileInfo;
            try
            {
                // first check if the direct node-leaf folder contains the file
                fileInfo = new FileInfo(AppendDirectorySeparator(rootNode) + AppendDirectorySeparator(leafName) + filename);
                if (fileInfo.Exists)
                {
                    fullPath = fileInfo.FullName;
                    return true;
                }
            }
            catch (NotSupportedException )
            {
                return false;
            }

            // if not, check parent folders
            DirectoryInfo appDirInfo = new DirectoryInfo(rootNode);
            // At a drive root Parent is null, which ends the recursion.
            if (appDirInfo.Parent != null)
            {
                return SearchParentFolders(filename, appDirInfo.Parent.FullName, leafName, out fullPath);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a trailing backslash only when one is missing, so repeated calls never double it.
        /// </summary>
        public static String AppendDirectorySeparator(String pathName)
        {
            if (!pathName.EndsWith(@"\"))
                return pathName + @"\";
            else
                return pathName;
        }

        /// <summary>
        /// Splits on p_c, trims spaces from each piece and drops empty pieces; null or empty input
        /// returns null rather than an empty list.
        /// </summary>
        public static List<String> StringDivider(String p_string, char p_c)
        {
            if (String.IsNullOrEmpty(p_string))
                return null;
            List<String> l_strings = new List<String>();
            int istr = 0, imatch = 0;
            do
            {
                imatch = p_string.IndexOf(p_c, istr);
                String l_string;
                // The piece between istr and the separator is taken; for example, "a, ,b" split on
                // ',' gives "a", then a blank piece that is skipped, then "b" from the final
                // branch.
                if (imatch > istr)
                {
                    l_string = p_string.Substring(istr, imatch - istr).Trim(' ');
                    if (l_string.Length > 0)
                        l_strings.Add(l_string);
                    istr = imatch + 1;
                }
                else if (imatch < 0)
                {
                    // With no separator left, the rest of the string is the last piece, and the
                    // loop ends because imatch is negative.
                    l_string = p_string.Substring(istr).Trim(' ');
                    if (l_string.Length > 0)
                        l_strings.Add(l_string);
                }
                else
                    istr++;
            } while (imatch >= 0);
            return l_strings;
        }
    }
}
