/*
 * Icons of files and folders as the desktop shows them, in small (16) or large (32) size. A file's
 * icon is the one associated with it (System.Drawing.Icon.ExtractAssociatedIcon); a path that does
 * not exist has none. Folders have no associated icon in managed code, so the application icon
 * stands for them. An icon holding no image of the size asked for gives its nearest one.
 */
using System.Drawing;
using System.IO;

namespace XnaUtils
{
    public class FileIconReader
    {
        public enum EnumIconSize
        {
            Large = 0,
            Small = 1
        }

        public enum EnumFolderType
        {
            Open = 0,
            Closed = 1
        }

        /// <summary>
        /// p_linkOverlay asks for the shortcut arrow over the icon; it is not drawn.
        /// </summary>
        public static Icon GetFileIcon(string p_name, EnumIconSize p_size, bool p_linkOverlay)
        {
            if (!File.Exists(p_name))
                return null;
            return Sized(Icon.ExtractAssociatedIcon(p_name), p_size);
        }

        public static Icon GetFolderIcon(EnumIconSize p_size, EnumFolderType p_folderType)
        {
            return Sized(SystemIcons.Application, p_size);
        }

        static Icon Sized(Icon p_icon, EnumIconSize p_size)
        {
            int side = p_size == EnumIconSize.Small ? 16 : 32;
            return new Icon(p_icon, side, side);
        }
    }
}
