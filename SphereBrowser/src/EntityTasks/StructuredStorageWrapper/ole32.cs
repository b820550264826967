using System;
using System.Runtime.InteropServices;

namespace SphereBrowser.EntityTasks.StructuredStorageWrapper
{
    /// <summary>
    /// The ole32 function that opens the property-set storage of a file.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380342(VS.85).aspx
    /// </summary>
    public static class ole32
    {
        [DllImport("ole32.dll")]
        public static extern uint StgOpenStorageEx([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint stgfmt, uint grfAttrs,
            IntPtr pStgOptions, IntPtr reserved2, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] ref IPropertySetStorage ppObjectOpen);
    }

    /// <summary>
    /// Access and sharing modes of a storage (STGM constants).
    /// </summary>
    [Flags]
    public enum STGM : uint
    {
        STGM_READ = 0x00000000,
        STGM_FAILIFTHERE = 0x00000000,
        STGM_READWRITE = 0x00000002,
        STGM_SHARE_EXCLUSIVE = 0x00000010,
        STGM_SHARE_DENY_WRITE = 0x00000020,
        STGM_CREATE = 0x00001000,
    }

    /// <summary>
    /// Kind of a PROPSPEC: the property is named by its id.
    /// </summary>
    public enum PRSPEC
    {
        PRSPEC_PROPID = 1,
    }

    /// <summary>
    /// Property ids of the summary information property set.
    /// </summary>
    public enum PID_SUMMARY_INFORMATION
    {
        PIDSI_KEYWORDS = 5,
    }

    /// <summary>
    /// The first property id that can be named by a string.
    /// </summary>
    public enum PID_FIRST
    {
        PID_FIRST_USABLE = 2,
    }
}
