/*
 * Reads and writes two properties of a file, a description and keywords, through the ole32
 * structured-storage COM interfaces. Both methods open the file's property-set storage, open or
 * create the property set named by guidSummary, and exchange values through PropVariant using
 * property ids given by PropSpec. They release the COM objects before returning. Paths containing
 * ".url" are refused with false; a read returns true even when an exception is caught, a write
 * that failed returns false.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace SphereBrowser.EntityTasks.StructuredStorageWrapper
{
    #region Structure
    /// <summary>
    /// Mirrors the native 16-byte variant layout: the type tag sits at offset 0 and the value at
    /// offset 8, where the pointer, byte and long fields share the same storage.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct PropVariant
    {
        [FieldOffset(0)]
        public short variantType;

        [FieldOffset(8)]
        public IntPtr pointerValue;

        [FieldOffset(8)]
        public byte byteValue;

        [FieldOffset(8)]
        public long longValue;

        /// <summary>
        /// Handles only strings: the text is copied into unmanaged memory as UTF-16 and tagged
        /// VT_LPWSTR, while any other type leaves the struct unchanged. A null obj throws.
        /// </summary>
        public void FromObject(object obj)
        {
            if (obj.GetType() == typeof(string))
            {
                variantType = (short)VarEnum.VT_LPWSTR;
                pointerValue = Marshal.StringToHGlobalUni((string)obj);
            }
        }
    }
    #endregion
    public static class FileProperties
    {
        const uint PropIdDescription = 2;

        public static bool GetFileProperties(string p_path, out string p_desc, out string p_tags)
        {
            // Both outputs start empty, so they stay empty when opening fails. A wide string is
            // read as UTF-16, any other as ANSI; both return null for a zero pointer, so a property
            // that was not returned leaves its output null.
            p_desc = "";
            p_tags = "";

            if (p_path.ToLower().Contains(".url"))
            {
                return false;
            }

            IPropertySetStorage propSetStg = null;
            IPropertyStorage propStg = null;

            try
            {
                Guid guid = new Guid("0000013A-0000-0000-C000-000000000046"); // IPropertySetStorage
                // If the open fails, propSetStg stays null and the next call throws; the catch
                // turns that into a true return with empty outputs.
                uint h = ole32.StgOpenStorageEx(p_path, (uint)(STGM.STGM_READ | STGM.STGM_SHARE_DENY_WRITE | STGM.STGM_FAILIFTHERE), (uint)STGFMT.ANY, 0, IntPtr.Zero, IntPtr.Zero, ref guid, ref propSetStg);

                Guid guidSummary = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
                int hr = propSetStg.Open(ref guidSummary, (uint)(STGM.STGM_READ | STGM.STGM_SHARE_EXCLUSIVE), out propStg);
                if (propStg != null)
                {
                    PropSpec rgpspec;
                    rgpspec = new PropSpec();
                    rgpspec.ulKind = (uint)(PRSPEC.PRSPEC_PROPID); rgpspec.Name_Or_ID = new IntPtr(PropIdDescription);
                    PropVariant rgvar; rgvar = new PropVariant();

                    // Each call reads one property: first the PropIdDescription id, then the
                    // keywords id.
                    hr = propStg.ReadMultiple(1, ref rgpspec, out rgvar);

                    p_desc = rgvar.variantType == (short)VarEnum.VT_LPWSTR ? Marshal.PtrToStringUni(rgvar.pointerValue) : Marshal.PtrToStringAnsi(rgvar.pointerValue);

                    rgpspec = new PropSpec();
                    rgpspec.ulKind = (uint)(PRSPEC.PRSPEC_PROPID); rgpspec.Name_Or_ID = new IntPtr((uint)(PID_SUMMARY_INFORMATION.PIDSI_KEYWORDS));

                    hr = propStg.ReadMultiple(1, ref rgpspec, out rgvar);

                    p_tags = rgvar.variantType == (short)VarEnum.VT_LPWSTR ? Marshal.PtrToStringUni(rgvar.pointerValue) : Marshal.PtrToStringAnsi(rgvar.pointerValue);

                    Marshal.ReleaseComObject(propStg);
                    Marshal.ReleaseComObject(propSetStg);
                    // propStg is cleared after release so that the catch does not release it a
                    // second time.
                    propStg = null;
                }
                else if (propSetStg != null)
                    Marshal.ReleaseComObject(propSetStg);

                propSetStg = null;
                return true;
            }
            catch
            {
                if (propStg != null) Marshal.ReleaseComObject(propStg);
                if (propSetStg != null) Marshal.ReleaseComObject(propSetStg);
                return true;
            }
        }

        /// <summary>
        /// Writes the two properties in turn and commits after each write.
        /// </summary>
        public static bool SetFileProperties(string p_path, string p_desc, string p_tags)
        {
            if (p_path.ToLower().Contains(".url"))
            {
                return false;
            }

            IPropertySetStorage propSetStg = null;
            IPropertyStorage propStg = null;

            try
            {
                Guid guid = new Guid("0000013A-0000-0000-C000-000000000046"); // IPropertySetStorage
                uint h = ole32.StgOpenStorageEx(p_path, (uint)(STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE | STGM.STGM_FAILIFTHERE), (uint)STGFMT.ANY, 0, IntPtr.Zero, IntPtr.Zero, ref guid, ref propSetStg);

                Guid guidSummary = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
                // The storage is opened for writing, and the property set is created with
                // STGM_CREATE and read-write access, which replaces any existing set with the same
                // id.
                h = propSetStg.Create(ref guidSummary, IntPtr.Zero, (uint)PROPSETFLAG.DEFAULT, (uint)(STGM.STGM_CREATE | STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE), ref propStg);

                if (propStg != null)
                {
                    PropSpec propName;
                    propName = new PropSpec();
                    propName.ulKind = (uint)PRSPEC.PRSPEC_PROPID;
                    propName.Name_Or_ID = new IntPtr(PropIdDescription);
                    // write description
                    PropVariant val;
                    val = new PropVariant();
                    val.FromObject(p_desc);
                    {
                        // The last argument is the lowest id for properties named by string; both
                        // properties here are given by id.
                        int hr = propStg.WriteMultiple(1, ref propName, ref val, (uint)PID_FIRST.PID_FIRST_USABLE);
                        h = propStg.Commit((uint)STGC.DEFAULT);
                    }
                    // write tags
                    propName.Name_Or_ID = new IntPtr((uint)(PID_SUMMARY_INFORMATION.PIDSI_KEYWORDS));
                    // The same PropSpec and PropVariant are reused for the keywords, with the
                    // keywords id and a new string.
                    val.FromObject(p_tags);
                    {
                        int hr = propStg.WriteMultiple(1, ref propName, ref val, (uint)PID_FIRST.PID_FIRST_USABLE);
                        h = propStg.Commit((uint)STGC.DEFAULT);
                    }

                

                    Marshal.ReleaseComObject(propStg);
                    Marshal.ReleaseComObject(propSetStg);
                    propStg = null;
                }
                else
                {
                    if (propSetStg != null)
                        Marshal.ReleaseComObject(propSetStg);
                    return false; // no property set could be made: nothing was written
                }

                propSetStg = null;
                return true;
            }
            catch
            {
                if (propStg != null) Marshal.ReleaseComObject(propStg);
                if (propSetStg != null) Marshal.ReleaseComObject(propSetStg);
                return false;
            }

        }
    }
}
