using System;
using System.Runtime.InteropServices;

/// see http://msdn.microsoft.com/en-us/library/aa380366(v=VS.85).aspx

namespace SphereBrowser.EntityTasks.StructuredStorageWrapper
{
    /// <summary>
    /// 	
    /// Do not write directly into any property sets. Windows Vista supports only a simple form of the property set structure.
    /// All properties are stored directly in the main property set stream and use the main code page. VT_VECTOR and VT_ARRAY are unsupported.
    /// Do not create a persistent connection to  systems that do not support Structured Storage, such as FAT and NTFS.
    /// Structured Storage files are not an appropriate data transfer mechanism for systems that do not support Structured Storage.
    /// All streams must have an dwOwner of 0.
    /// 
    /// It is not allowed to have a directory and a stream with the same name.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380366(VS.85).aspx
    /// </summary>
    [ComImport]
    [ComVisible(true), Guid("0000013A-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertySetStorage
    {
        /// <summary>
        /// 
        /// This method creates a new property set in a property set storage object. 
        /// 
        /// see http://msdn.microsoft.com/en-us/library/aa380021(VS.85).aspx
        /// </summary>
        /// <param name="rfmtid"> 
        /// 
        /// Type: REFFMTID
        /// 
        /// A reference to the GUID of the new property set.        
        /// </param>
        /// <param name="pclsid">
        /// 
        /// Type: const CLSID FAR*
        /// 
        /// A pointer to the CLSID to be stored with the property set's storage.
        /// </param>
        /// <param name="grfFlags">
        /// 
        /// Type: DWORD
        /// 
        /// Any of the values of the PROPSETFLAG enumeration. 
        /// Note that CCF_FIRSTCREATION must not be set when creating a property set because it indicates whether or not the associated compound file was created the first time the delete-on-release flag was set.
        /// 
        /// Type: CREATE_PROPSET
        /// 
        /// </param>
        /// <param name="grfMode">
        /// 
        /// Type: DWORD
        /// 
        /// Any of the values of the STGM enumeration. 
        /// If the property set is being created in a file object, the values STGM_TRANSACTED or  STGM_DIRECT_SWMR must be used  to guard for spawned write operations.
        /// Setting the access mode to STGM_TRANSACTED enables you to commit or revert the property set. 
        /// All streams must have an dwOwner of 0.
        /// 
        /// The value of STGM_DIRECT_SWMR has been reserved for use in exceptional situations, such as:
        /// 
        /// when using highly customizable applications, like Microsoft Office, to open subset files (for example, a DOCX file from the hard drive).
        /// in a no-impersonation scenario.
        /// Data stored using STGM_DIRECT_SWMR should strictly be small, known-size per-instance data
        /// (up to 1 KB per property). It should never be event logs or other huge chunks of data. 
        /// Proper use of this value as part of the system's contract with the application is critical
        /// to the stability and security of the system.
        /// 
        /// </param>
        /// <param name="propertyStorage">
        /// 
        /// Type: IPropertyStorage FAR* FAR*
        /// 
        /// A pointer to the IPropertyStorage interface exposing the property storage.
        /// </param>
        /// <returns>
        /// 
        /// Type: HRESULT
        /// 
        /// If this method succeeds, it returns S_OK. Otherwise, it returns an HRESULT error code. 
        /// Note that HRESULT values that represent read-write conflicts can be caused by STGM_DIRECT_SWMR (for example: STG_E_SHAREVIOLATION, STG_E_LOCKVIOLATION, STG_E_ACCESSDENIED, and HRESULT STG_E_INVALIDFLAG).
        /// </returns>
        [PreserveSig]
        uint Create([In, MarshalAs(UnmanagedType.Struct)]ref System.Guid rfmtid, [In]IntPtr pclsid, [In]uint grfFlags, [In]uint grfMode, ref IPropertyStorage propertyStorage);

        /// <summary>
        /// 
        /// This method opens an existing property set in a property set storage object. 
        /// 
        /// see http://msdn.microsoft.com/en-us/library/aa380011(VS.85).aspx
        /// </summary>
        /// <param name="rfmtid">
        /// 
        /// Type: REFFMTID
        /// 
        /// A reference to the GUID of the property set to be opened.
        /// It is invalid to request a read-write (that is, non-STGM_READ) open when a read-write instance of the
        /// property set already exists as a simple property set store. 
        /// </param>
        /// <param name="grfMode">
        /// 
        /// Type: DWORD
        /// 
        /// Any of the values of the STGM enumeration to be used to open the property set object.
        /// To support property sets larger than a simple property set, callers of this method
        /// that open for STGM_READWRITE must use STGM_SHARE_EXCLUSIVE. 
        /// 
        /// The value of STGM_DIRECT_SWMR has been reserved for use in exceptional situations, such as:
        /// 
        /// when using highly customizable applications, like Microsoft Office, to open subset files (for example, a DOCX file from the hard drive).
        /// in a no-impersonation scenario.
        /// Data stored using STGM_DIRECT_SWMR should strictly be small, known-size per-instance data (up to 1 KB per property).
        /// It should never be event logs or other huge chunks of data. 
        /// Proper use of this value as part of the system's contract with the application is critical to the stability and security of the system.
        /// 
        /// </param>
        /// <param name="propertyStorage">
        /// 
        /// Type: IPropertyStorage FAR* FAR*
        /// 
        /// A pointer to the IPropertyStorage interface exposing the property storage.
        /// </param>
        /// <returns>
        /// 
        /// Type: HRESULT
        /// 
        /// If this method succeeds, it returns S_OK. Otherwise, it returns an HRESULT error code. Note that HRESULT  values that represent read-write conflicts can be caused by STGM_SHARE_EXCLUSIVE or STGM_DIRECT_SWMR (for example: STG_E_SHAREVIOLATION, STG_E_LOCKVIOLATION, STG_E_ACCESSDENIED, and HRESULT STG_E_INVALIDFLAG).
        /// </returns>
        [PreserveSig]
        int Open([In, MarshalAs(UnmanagedType.Struct)]ref System.Guid rfmtid, [In]uint grfMode, out IPropertyStorage propertyStorage);
    }


    /// <summary>
    /// 
    /// Determines if the system will use the Unicode or Ansi versions of APIs exposed by a property set format.
    /// 
    /// Constant	           Description
    /// PROPSETFLAG_DEFAULT	   If set, the property will use the version information from PID_CODEPAGE to determine whether to use Unicode or Ansi APIs.
    /// PROPSETFLAG_NONSIMPLE  If set, the property set format is implemented by the Structured Storage system specified in this document. Otherwise, it is a simple format property set.
    /// PROPSETFLAG_ANSI	   If set (along with PROPSETFLAG_NONSIMPLE), the property set format uses Ansi APIs. Otherwise, Unicode versions are used.
    /// PROPSETFLAG_UNBUFFERED If set (along with PROPSETFLAG_NONSIMPLE), the system will cache properties written to disk on the Commit method (used in the lazy-write mode).
    ///  If not set, the system will not cache newly added properties and a disk write is performed at the time of the IPropertyStorage::WriteMultiple operation.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380051(v=VS.85).aspx
    /// </summary>
    public enum PROPSETFLAG
    {
        DEFAULT = 0x0,
        NONSIMPLE = 0x1,
        ANSI = 0x2,
        UNBUFFERED = 0x4,
        CASE_SENSITIVE = 0x8,
    }

    /// <summary>
    /// 
    /// Flags designating the intended use of the IStorage object being created.
    /// 
    /// 
    /// Constant	                               Description
    /// STGFMT_DOCFILE                             Document Header 1
    /// STGFMT_DOCUMENT -- STGFMT_DOCFILE 5        Document Header 1
    /// STGFMT_ANY    --  STGFMT_STORAGE 4         Document Header 1
    /// STGFMT_DIRECTORY                           Same as STGFMT_STORAGE except directory path NULL ( OFS_E_NOTFORDIRECTORY )
    /// STGFMT_FILE 3                              Create as file object Ships and fails even if PROPSETFLAG_NONSIMPLE is specified.
    /// STGFMT_STORAGE 4                           All streams must have an dwOwner of 0
    /// PROPSETFLAG_NONSIMPLE                      It is not allowed to have a directory and a stream with the same name.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380025(v=VS.85).aspx
    /// </summary>
    public enum STGFMT
    {
        STORAGE = 0,
        FILE    = 3,
        ANY     = 4,
        DOCFILE = 5,
    }

    /// <summary>
    /// 
    /// Flags specifying the behavior of the IStorage::Commit method.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380015(v=VS.85).aspx
    /// </summary>
    public enum STGC
    {
        /// <summary>
        /// Do nothing. In this situation, the STGC_OVERWRITE and STGC_ONLYIFCURRENT flags have no effect.
        /// If the storage object is in direct mode, the IStorage::Commit method does nothing except return a value that indicates success qualified as a warning.
        /// If the storage object is in transacted mode, the set of changes is committed.
        /// </summary>
        DEFAULT = 0,
        /// <summary>
        /// Enables an IStorage::Commit operation to overwrite committed data in a parent transacted storage object
        /// if there have been no modifications since the last commit of that data.
        /// If the revertable portion was never committed independently of the nonrevertable portion
        /// or if the revertable portion was committed by this mechanism, this conditional overwrite succeeds.
        /// If data in the parent that is not part of this subbranch has been modified,
        /// the IStorage::Commit operation returns the STG_E_NOTCURRENT error code.
        /// If there have been no intervening modifications, the new data overwrites the prior data.
        /// This is particularly useful for updates that back up recent changes.
        /// Any changes that were committed with intervening commit operations are discarded.
        /// If the storage object is not transacted, this bit is ignored.
        /// </summary>
        OVERWRITE = 1,
        /// <summary>
        /// Fail with STG_E_NOTCURRENT if any changes have been committed in the parent transacted storage object
        /// since the last IStorage::Commit operation without discarding those changes.
        /// If the changes in the parent consist only of commits of data in the subbranch
        /// or if this is the first revertable portion committed to the parent Storage object,
        /// the conditional commit succeeds. The failure prevents inadvertent discarding of committed changes.
        /// Neither direct commits (lazy flush operations) nor transactional commits are prevented by this behavior.
        /// If the storage object is not transacted, this bit is ignored.
        /// </summary>
        ONLYIFCURRENT = 2,
        /// <summary>
        /// Request that the underlying file system use cache flushing and disk hardening mechanisms to guarantee
        /// that the Commit operation succeeds without leaving the file system in an inconsistent recovery mode.
        /// Note that because STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE bypasses recovery commit mechanisms,
        /// the application is responsible for avoiding file system inconsistencies.
        /// Failure to do so could corrupt the file system and render it unusable.
        /// Use this flag only under the most extreme circumstances. No error will be returned
        /// if these mechanisms cannot be made to work, such as in a network scenario.
        /// If the storage object is opened with STGM_TRANSACTED, this flag is ignored.
        /// </summary>
        DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,//too dangerous
        /// <summary>
        /// Consolidate the data in the object, eliminating the free space in the underlying file.
        /// If the object is in transacted mode, this functions as if STGC_OVERWRITE were specified.
        /// </summary>
        CONSOLIDATE = 8
    }
    /// <summary>
    /// 
    /// Value that specifies the type of a PROPSPEC.
    /// 
    /// Constant           Value
    /// PRSPEC_LPWSTR	  0	    Unicode string referred to by the lpwstr member identifies the property.
    /// PRSPEC_PROPID	  1	    ID number member identifies the property.
    /// PRSPEC_UNSPECIFIED	2	The type of the member is unknown. ReadMultiple returns this value when the PID is not found in the property set.
    /// 
    /// see http://msdn.microsoft.com/en-us/library/aa380058(VS.85).aspx for ulKind
    /// </summary>
    /// 
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] // the union is pointer-aligned: at 4 in 32-bit, at 8 in 64-bit processes
    public struct PropSpec    
    {
        public uint ulKind;      //ulKind value is one of the PRSPEC address Structure
        public System.IntPtr Name_Or_ID; //name or ID of property
    }
    
    /// <summary>
    /// 
    /// Unsigned 32-bit value used as a return value from a function, indicating success or failure.
    /// Specifies the outcome of the method defined on a property set (IPropertySetStorage ...)
    /// 
    /// https://msdn.microsoft.com/en-us/library/aa378137(v=VS.85)
    /// </summary>
    public enum HResults : uint
    {
        S_OK = 0x00000000,
        STG_E_FILEALREADYEXISTS = 0x80030050,
    }

}
