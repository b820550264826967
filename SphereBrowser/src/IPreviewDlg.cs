/*
 * Declares the abstract contract a preview dialog must fulfil: reacting to Escape and resizing,
 * showing a file entity's icon and a directory entity's information, and reporting its size and
 * gaps.
 */
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using XnaUtils;

namespace SphereBrowser
{
    abstract class IPreviewDlg : SharedResource
    {
        public abstract void EscPressed();
        public abstract void SetIcon(FileEntity p_fileEntity); //We need it for thumb access only...
        public abstract void WriteDirEntityInfo(DirEntity p_dirEntity);
        public abstract void OnSize(Size p_size);
        public abstract Size DialogSize { get; }
        public abstract Size DialogGaps { get; }
    }
}
