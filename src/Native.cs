/*
 * Declares P/Invoke bindings for the Windows Cloud Files API (cldapi.dll) and two kernel32 calls,
 * along with the sequential structs those bindings marshal. The cldapi functions return
 * HRESULT-style ints rather than throwing, so success has to be checked by the caller. The
 * connection key that CfConnectSyncRoot returns is later passed to CfDisconnectSyncRoot and placed
 * in CF_OPERATION_INFO for CfExecute. The CI_ offsets let callback code read fields directly from
 * the raw callback-info pointer. FinalPath is the only method with a body.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

// Raw Cloud Files API + the argument structs CfExecute reads.
internal static class Native
{
    // CF_CALLBACK_TYPE / CF_OPERATION_TYPE constants.
    public const uint   CB_FETCH_DATA = 0;
    public const uint   CB_FETCH_PLACEHOLDERS = 3;
    /// <summary>
    /// An entry of this type ends the callback table given to CfConnectSyncRoot; the API reads
    /// entries until it reaches one.
    /// </summary>
    public const uint   CB_NONE = 0xFFFFFFFF;
    public const int OP_TRANSFER_DATA = 0;
    public const int OP_TRANSFER_PLACEHOLDERS = 4;
    /// <summary>
    /// These NTSTATUS values exceed int.MaxValue, so unchecked casts turn them into the negative
    /// ints the API expects.
    /// </summary>
    public const int STATUS_ACCESS_DENIED  = unchecked((int)0xC0000022);
    public const int STATUS_NOT_IN_SYNC    = unchecked((int)0xC000CF0E);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfRegisterSyncRoot(string path, ref CF_SYNC_REGISTRATION reg, ref CF_SYNC_POLICIES pol, int flags);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfUnregisterSyncRoot(string path);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfConnectSyncRoot(string path, CF_CALLBACK_REGISTRATION[] table, IntPtr ctx, int flags, out long key);

    [DllImport("cldapi.dll")]
    public static extern int CfDisconnectSyncRoot(long key);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfCreatePlaceholders(string baseDir, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] arr, int count, int flags, out int processed);

    [DllImport("cldapi.dll")]
    public static extern int CfExecute(ref CF_OPERATION_INFO info, IntPtr parameters);

    [DllImport("cldapi.dll")]
    public static extern int CfGetPlaceholderInfo(SafeFileHandle h, int infoClass, IntPtr buf, int len, out int ret);

    [DllImport("cldapi.dll")]
    public static extern int CfSetInSyncState(SafeFileHandle h, int state, int flags, IntPtr usn);

    [DllImport("cldapi.dll")]
    public static extern int CfConvertToPlaceholder(SafeFileHandle h, IntPtr id, int idLen, int flags, IntPtr usn, IntPtr ov);

    [DllImport("cldapi.dll")]
    public static extern int CfUpdatePlaceholder(SafeFileHandle h, IntPtr meta, IntPtr id, int idLen,
                                                 IntPtr ranges, int rangeCount, int flags, IntPtr usn, IntPtr ov);

    [DllImport("cldapi.dll")]
    public static extern int CfDehydratePlaceholder(SafeFileHandle h, long off, long len, int flags, IntPtr ov);

    // GetSyncRootInfoByPath reports the policies the registration applied.
    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern int CfGetSyncRootInfoByPath(string path, int infoClass, IntPtr buf, int len, out int ret);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(string p, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, int len, int flags);

    // Final path of a file or directory, without the \\?\ prefix.
    public static string FinalPath(string p)
    {
        // The arguments are FILE_READ_ATTRIBUTES, read/write/delete sharing and OPEN_EXISTING.
        // FILE_FLAG_BACKUP_SEMANTICS is needed so that directories can also be opened.
        using (var h = CreateFileW(p, 0x80, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
        {
            if (h.IsInvalid) return null;
            var sb = new StringBuilder(2048);
            // Flags 0 requests a normalized DOS path. On success the return value counts
            // characters without the terminator.
            int n = GetFinalPathNameByHandleW(h, sb, 2048, 0);
            // A return of 2048 or more means the buffer was too small; it is then the size the
            // path needs, terminator included, so the call is made again with that much room.
            if (n >= 2048) { sb = new StringBuilder(n); n = GetFinalPathNameByHandleW(h, sb, sb.Capacity, 0); }
            // A zero return is a failure, and so is a buffer still too small: the text is not a
            // full path.
            if (n <= 0 || n >= sb.Capacity) return null;
            string r = sb.ToString();
            // A network path such as \\?\UNC\server\share\a becomes \\server\share\a by dropping
            // the first eight characters.
            if (r.StartsWith(@"\\?\UNC\")) return @"\\" + r.Substring(8);
            if (r.StartsWith(@"\\?\")) return r.Substring(4);
            return r;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_REGISTRATION
    {
        public uint Type;
        /// <summary>
        /// This holds an unmanaged function pointer, and the delegate behind it must stay alive for
        /// as long as the connection is open.
        /// </summary>
        public IntPtr Callback;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_SYNC_POLICIES
    {
        /// <summary>
        /// StructSize must be set to the marshalled size of this struct before it is passed to
        /// CfRegisterSyncRoot.
        /// </summary>
        public int StructSize;
        public ushort HydrationPrimary, HydrationModifier;
        public ushort PopulationPrimary, PopulationModifier;
        public int InSync, HardLink, PlaceholderManagement;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        public string RelativeFileName;
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public int FileAttributes;
        /// <summary>
        /// This padding keeps FileSize on the 8-byte boundary that follows the basic-info block.
        /// </summary>
        public int _pad;
        public long FileSize;
        public IntPtr FileIdentity;
        public int FileIdentityLength, Flags, Result;
        public long CreateUsn;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_SYNC_REGISTRATION
    {
        public int StructSize;
        public string ProviderName, ProviderVersion;
        public IntPtr SyncRootIdentity;
        public int SyncRootIdentityLength;
        public IntPtr FileIdentity;
        public int FileIdentityLength;
        public Guid ProviderId;
    }

    /// <summary>
    /// The first argument points to the callback info, which is read through the CI_ offsets; the
    /// second points to the callback-specific parameters.
    /// </summary>
    public delegate void CfCallback(IntPtr info, IntPtr parameters);

    // CfExecute operation-info envelope.
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_OPERATION_INFO
    {
        public int StructSize;
        /// <summary>
        /// Type takes one of the OP_ constants. The three key fields are copied from the callback
        /// info at CI_CONNKEY, CI_TRANSFER and CI_REQUEST.
        /// </summary>
        public int Type;
        public long ConnectionKey;
        public long TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public long RequestKey;
    }

    // CF_CALLBACK_INFO offsets (x64):
    // 8 ConnectionKey, 80 FileSize(Fetch*), 88 FileIdentity(Notify*),
    // 96 FileIdentityLength, 104 NormalizedPath(Notify*), 112 TransferKey,
    // 136 ProcessInfo*, 144 RequestKey.
    public const int CI_CONNKEY = 8;
    public const int CI_FILESIZE = 80;
    public const int CI_FILEID = 88;
    public const int CI_FILEIDLEN = 96;
    /// <summary>
    /// The field at this offset is a pointer to a wide string, not the text itself, so it must be
    /// dereferenced before the path can be read.
    /// </summary>
    public const int CI_PATH = 104;
    public const int CI_TRANSFER = 112;
    public const int CI_PROCINFO = 136;
    public const int CI_REQUEST = 144;
}
