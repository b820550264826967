using System;
using System.Runtime.InteropServices;

namespace SphereBrowser.EntityTasks.StructuredStorageWrapper
{
    /// <summary>
    /// 
    /// This interface reads and writes the properties of one property set.
    /// The methods that are not used here only keep the order of the COM vtable.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa379968(VS.85).aspx
    /// </summary>
    [ComImport]
    [ComVisible(true), Guid("00000138-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyStorage
    {
        [PreserveSig]
        int ReadMultiple(uint cpspec, ref PropSpec rgpspec, out PropVariant rgpropvar);

        [PreserveSig]
        int WriteMultiple(uint cpspec, ref PropSpec rgpspec, ref PropVariant rgpropvar, uint propidNameFirst);

        void DeleteMultiple();
        void ReadPropertyNames();
        void WritePropertyNames();
        void DeletePropertyNames();

        [PreserveSig]
        uint Commit(uint grfCommitFlags);
    }
}
