/*
 * Projects a validated catalog of remote files into a local NTFS folder as Cloud Files
 * placeholders, and later serves, guards and detaches them. Create registers the folder as a sync
 * root, creates directories and one in-sync placeholder per file, stamps each with an internet
 * zone marker and makes it read-only. Connection then registers native callbacks: reads are
 * streamed from a verified source file in 64 KiB chunks, and deletes and renames are refused.
 * Detach checks every placeholder is still unchanged before unregistering the root and putting the
 * read-only bits back. Every step first re-reads root and file identities from Windows and
 * compares them with the catalog.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;

// ===== src/GalriLor.cs (Explorer) =====
/// <summary>Service Windows Cloud Files API untuk placeholder On-Demand lingkup eksklusif.</summary>
public static class ExplorerNative82 {
    /// <summary>
    /// Provider GUID sent with every sync root registration made by Create.
    /// </summary>
    public static readonly Guid ProviderId = new Guid("3f7d82ef-6d96-4ed7-b7d5-034f9bc7d582");

    /// <summary>
    /// Every native import is restricted to the System32 search path, so the DLL cannot be loaded
    /// from the application or current directory.
    /// </summary>
    [DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfRegisterSyncRoot(string path, ref Registration registration, ref Policies policies, uint flags);
    [DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfConnectSyncRoot(string path, [In] CallbackRegistration[] callbacks, IntPtr context, uint flags, out long key);
    [DllImport("CldApi.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfDisconnectSyncRoot(long key);
    [DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfUnregisterSyncRoot(string path);
    [DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfCreatePlaceholders(string root, [In, Out] Placeholder[] entries, uint count, uint flags, out uint processed);
    [DllImport("CldApi.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfExecute(ref Operation operation, ref TransferParams parameters);
    [DllImport("CldApi.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfGetPlatformInfo(out Platform info);
    [DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfGetSyncRootInfoByPath(string root, int kind, IntPtr buffer, uint length, out uint returned);
    [DllImport("CldApi.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfGetPlaceholderInfo(Microsoft.Win32.SafeHandles.SafeFileHandle file, int kind, IntPtr buffer, uint length, out uint returned);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    /// <summary>
    /// Native callback signature: both arguments are raw pointers that are only valid during the
    /// call, so handlers copy what they need before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate void Callback(IntPtr info, IntPtr parameters);
    /// <summary>
    /// Only Size, Offset and Length are read by Fetch, directly at offsets 0, 16 and 24 of the
    /// parameters pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)] public struct FetchParams { [FieldOffset(0)] public uint Size; [FieldOffset(8)] public uint Flags; [FieldOffset(16)] public long Offset; [FieldOffset(24)] public long Length; }
    /// <summary>
    /// Size is set to 40 for data transfers and to 16 for acknowledgements, so Windows reads only
    /// the fields that apply to that operation.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)] public struct TransferParams { [FieldOffset(0)] public uint Size; [FieldOffset(8)] public uint Flags; [FieldOffset(12)] public int Status; [FieldOffset(16)] public IntPtr Buffer; [FieldOffset(24)] public long Offset; [FieldOffset(32)] public long Length; }
    [StructLayout(LayoutKind.Sequential)] public struct Basic { public long Created; public long Accessed; public long Written; public long Changed; public uint Attributes; }
    [StructLayout(LayoutKind.Sequential)] public struct Metadata { public Basic Basic; public long Size; }
    /// <summary>
    /// Identity points at a caller-pinned buffer; Result carries the per-entry HRESULT that Create
    /// checks separately from the call's own return value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct Placeholder { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public Metadata Metadata; public IntPtr Identity; public uint IdentityLength; public uint Flags; public int Result; public long Usn; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct Registration { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Name; [MarshalAs(UnmanagedType.LPWStr)] public string Version; public IntPtr RootIdentity; public uint RootLength; public IntPtr FileIdentity; public uint FileLength; public Guid Provider; }
    [StructLayout(LayoutKind.Sequential)] public struct Policy { public ushort Primary; public ushort Modifier; }
    [StructLayout(LayoutKind.Sequential)] public struct Policies { public uint Size; public Policy Hydration; public Policy Population; public uint InSync; public uint HardLink; public uint Management; }
    [StructLayout(LayoutKind.Sequential)] public struct CallbackRegistration { public uint Type; public IntPtr Function; }
    [StructLayout(LayoutKind.Sequential)] public struct Operation { public uint Size; public uint Type; public long Connection; public long Transfer; public IntPtr Correlation; public IntPtr SyncStatus; public long Request; }
    /// <summary>
    /// Read from the callback pointer by ReadInfo, which first requires the native Size field to be
    /// at least 152 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct CallbackInfo { public uint Size; public long Connection; public IntPtr Context; public IntPtr VolumeGuid; public IntPtr VolumeDos; public uint Serial; public long RootFileId; public IntPtr RootIdentity; public uint RootLength; public long FileId; public long FileSize; public IntPtr FileIdentity; public uint FileLength; public IntPtr Path; public long Transfer; public byte Priority; public IntPtr Correlation; public IntPtr Process; public long Request; }
    [StructLayout(LayoutKind.Sequential)] public struct Platform { public uint Build; public uint Revision; public uint Integration; }
    /// <summary>
    /// Negative values are failure HRESULTs and become IOException with the code in hex, for
    /// example -1 gives "0xFFFFFFFF"; zero and positive results pass.
    /// </summary>
    static void Hr(int value, string action) { if (value < 0) throw new IOException(action + " (Windows 0x" + ((uint)value).ToString("X8") + ")."); }
    /// <summary>
    /// Called before any registration or connection, so an unsupported system fails with a readable
    /// message before native memory is touched.
    /// </summary>
    public static void RequirePlatform(string root) {
        // Requires a 64-bit process because every struct size and offset verified in CheckAbi
        // assumes 8-byte pointers.
        ExplorerCatalog82.Need(Environment.OSVersion.Platform == PlatformID.Win32NT && IntPtr.Size == 8, "Explorer memerlukan Windows 10/11 64-bit dengan Cloud Files API.");
        // A failing CfGetPlatformInfo means the Cloud Files API is not available on this Windows
        // build.
        CheckAbi(); Platform platform; Hr(CfGetPlatformInfo(out platform), "Cloud Files API belum tersedia");
        // The root's drive must be NTFS, because placeholders and the Zone.Identifier alternate
        // stream depend on it.
        ExplorerCatalog82.Need(new DriveInfo(Path.GetPathRoot(root)).DriveFormat == "NTFS", "Folder Explorer memerlukan volume NTFS lokal.");
    }
    /// <summary>
    /// Confirms that the managed layouts match the x64 native layouts before any struct is
    /// marshalled, so a drifted field throws here rather than corrupting a native call.
    /// </summary>
    public static void CheckAbi() {
        ExplorerCatalog82.Need(IntPtr.Size == 8
            && Marshal.SizeOf(typeof(Registration)) == 72
            && Marshal.SizeOf(typeof(Policies)) == 24
            && Marshal.SizeOf(typeof(Basic)) == 40
            && Marshal.SizeOf(typeof(Metadata)) == 48
            && Marshal.SizeOf(typeof(Placeholder)) == 88
            && Marshal.SizeOf(typeof(CallbackInfo)) == 152
            && Marshal.SizeOf(typeof(Operation)) == 48
            && Marshal.SizeOf(typeof(TransferParams)) == 40
            && Marshal.SizeOf(typeof(CallbackRegistration)) == 16,
            "ABI Cloud Files tidak cocok dengan Windows x64.");
        // These three offsets are the CallbackInfo fields that Fetch and Execute depend on: file
        // identity, transfer key and request key.
        ExplorerCatalog82.Need(Marshal.OffsetOf(typeof(CallbackInfo), "FileIdentity").ToInt32() == 88
            && Marshal.OffsetOf(typeof(CallbackInfo), "Transfer").ToInt32() == 112
            && Marshal.OffsetOf(typeof(CallbackInfo), "Request").ToInt32() == 144,
            "Offset callback Cloud Files tidak cocok.");
    }
    /// <summary>
    /// Copies an identity blob of 1 to 256 bytes out of native memory and decodes it with a strict
    /// UTF-8 decoder, which throws on invalid bytes instead of substituting characters.
    /// </summary>
    static string Blob(IntPtr value, uint size) {
        ExplorerCatalog82.Need(value != IntPtr.Zero && size > 0 && size <= 256, "Identitas Cloud Files tidak valid.");
        byte[] data = new byte[size]; Marshal.Copy(value, data, 0, data.Length);
        return new UTF8Encoding(false, true).GetString(data);
    }
    /// <summary>
    /// Confirms the folder is registered with this catalog's root identity and returns the root
    /// file id that every placeholder must report as its RootFileId.
    /// </summary>
    public static long OwnedRoot(string root, string identity) {
        // The parent path must contain no links, so the root cannot be redirected before its
        // registration is queried.
        SyncEngine171.NoLinks(Path.GetDirectoryName(root));
        IntPtr buffer = Marshal.AllocHGlobal(1400); try {
            // Queries sync root information of kind 1 into a fixed 1400-byte buffer.
            uint returned; Hr(CfGetSyncRootInfoByPath(root, 1, buffer, 1400, out returned), "Registrasi Explorer tidak tersedia");
            // The identity blob starts at byte 1056, so anything shorter than that has no
            // identity.
            ExplorerCatalog82.Need(returned >= 1056 && returned <= 1400, "Informasi root Cloud Files tidak lengkap.");
            // The 32-bit value at byte 1052 is the length of the identity blob that follows.
            uint length = (uint)Marshal.ReadInt32(buffer, 1052);
            // The length must fit inside the returned bytes; for example, 1080 returned bytes
            // allow at most 24 identity bytes. A length of zero makes Blob throw.
            ExplorerCatalog82.Need(length <= returned - 1056 && Blob(IntPtr.Add(buffer, 1056), length) == identity, "Folder Explorer terdaftar untuk identitas lain.");
            // The first 64-bit value in the buffer is returned as the root file id.
            return Marshal.ReadInt64(buffer);
        } finally { Marshal.FreeHGlobal(buffer); }
    }
    /// <summary>
    /// Snapshot of one placeholder read by State: file ids, on-disk size, a modified value and
    /// in-sync flag, and the decoded identity.
    /// </summary>
    public sealed class FileState { public long FileId, RootFileId, OnDisk, Modified; public int InSync; public string Identity; }
    /// <summary>
    /// Opens the path itself rather than following it, and reads placeholder info of kind 1, which
    /// carries ids, sync state and the file identity.
    /// </summary>
    public static FileState State(string path) {
        using (Microsoft.Win32.SafeHandles.SafeFileHandle file = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
            if (file.IsInvalid) throw new IOException("Metadata placeholder belum terbaca: " + Marshal.GetLastWin32Error());
            // The info block is 60 bytes followed by the identity, so returned must be at least 60
            // and no more than the 512-byte buffer.
            IntPtr buffer = Marshal.AllocHGlobal(512); try {
                uint returned; Hr(CfGetPlaceholderInfo(file, 1, buffer, 512, out returned), "Metadata placeholder belum tersedia");
                ExplorerCatalog82.Need(returned >= 60 && returned <= 512, "Metadata placeholder tidak lengkap.");
                // Identity length at byte 56 must fit in the bytes after the header; for example,
                // 100 returned bytes allow at most 40.
                uint identity = (uint)Marshal.ReadInt32(buffer, 56);
                ExplorerCatalog82.Need(identity <= returned - 60, "Identitas placeholder tidak lengkap.");
                // Callers treat Modified == 0 and InSync == 1 as an untouched placeholder and
                // compare FileId and RootFileId with the values captured earlier.
                return new FileState { OnDisk = Marshal.ReadInt64(buffer), Modified = Marshal.ReadInt64(buffer, 16), InSync = Marshal.ReadInt32(buffer, 36),
                    FileId = Marshal.ReadInt64(buffer, 40), RootFileId = Marshal.ReadInt64(buffer, 48), Identity = Blob(IntPtr.Add(buffer, 60), identity) };
            } finally { Marshal.FreeHGlobal(buffer); }
        }
    }
    /// <summary>
    /// Walks from the path's parent up to root and requires every level to exist as a real
    /// directory that is not a reparse point.
    /// </summary>
    static void SafeParents(string root, string path) {
        // A path outside root eventually yields a null parent, which never equals root and fails
        // the null check, so the loop always ends.
        for (string parent = Path.GetDirectoryName(path); !string.Equals(parent, root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
            ExplorerCatalog82.Need(!string.IsNullOrEmpty(parent) && Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) == 0, "Induk placeholder berubah atau berupa tautan.");
    }
    /// <summary>
    /// Writes a Zone.Identifier alternate stream with ZoneId=3, the internet zone, so Windows
    /// treats the file as downloaded content.
    /// </summary>
    static void MarkInternet(string path) {
        using (Microsoft.Win32.SafeHandles.SafeFileHandle stream = CreateFileW(path + ":Zone.Identifier", 0x40000000, 0, IntPtr.Zero, 2, 0x80, IntPtr.Zero)) {
            if (stream.IsInvalid) throw new IOException("Penanda asal internet placeholder gagal: " + Marshal.GetLastWin32Error());
            using (FileStream writer = new FileStream(stream, FileAccess.Write)) {
                // Flush(true) pushes the marker to disk before it is read back for verification.
                byte[] data = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n"); writer.Write(data, 0, data.Length); writer.Flush(true);
            }
        }
        // Reads the stream back through CloudOrigin78.ReadZone and fails unless the internet zone
        // value is actually present.
        ExplorerCatalog82.Need(CloudOrigin78.ReadZone(path).Contains("ZoneId=3"), "Penanda asal internet placeholder belum terverifikasi.");
    }
    /// <summary>
    /// Steps run in a fixed order: checks, root registration, optional onRegistered callback,
    /// directories, then one file at a time, each placeholder verified, marked and locked before
    /// the next.
    /// </summary>
    public static void Create(string root, ExplorerCatalog82 catalog, Action onRegistered = null) {
        RequirePlatform(root); catalog.Validate(root); SyncEngine171.NoLinks(root);
        // Only an existing, empty folder is accepted, so no user data ends up under the sync root.
        ExplorerCatalog82.Need(Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0, "Folder baru Explorer harus kosong.");
        byte[] identity = Encoding.UTF8.GetBytes(catalog.RootIdentity);
        // The identity bytes stay pinned for the duration of the registration call only and are
        // released in the finally block.
        GCHandle pinned = GCHandle.Alloc(identity, GCHandleType.Pinned);
        try {
        Registration registration = new Registration { Size = (uint)Marshal.SizeOf(typeof(Registration)), Name = "GalriLor", Version = "182.3.66", RootIdentity = pinned.AddrOfPinnedObject(), RootLength = (uint)identity.Length, Provider = ProviderId };
        // Hydration FULL means a file is always downloaded whole, and population ALWAYS_FULL means
        // the namespace is complete and is never requested from this provider.
        Policies policies = new Policies { Size = 24, Hydration = new Policy { Primary = 2 }, Population = new Policy { Primary = 3 } }; // FULL, ALWAYS_FULL
            Hr(CfRegisterSyncRoot(root, ref registration, ref policies, 0x2 | 0x4), "Pendaftaran folder Explorer gagal");
        } finally { pinned.Free(); }
        // Runs after registration succeeds, so the caller can act before any placeholder exists,
        // for example to remember that the folder must be detached on failure.
        if (onRegistered != null) onRegistered();
        // Reading the registration back confirms it took this identity and gives the root id for
        // the placeholder checks below.
        long owned = OwnedRoot(root, catalog.RootIdentity);
        foreach (string directory in catalog.Directories) {
            string path = ExplorerCatalog82.LocalPath(root, directory); SafeParents(root, path);
            // Each catalog directory must not exist yet, so a duplicate or colliding entry fails
            // instead of merging.
            ExplorerCatalog82.Need(!Directory.Exists(path) && !File.Exists(path), "Folder Explorer sudah berisi data.");
            Directory.CreateDirectory(path);
        }
        foreach (ExplorerEntry82 entry in catalog.Files) {
            string path = ExplorerCatalog82.LocalPath(root, entry.RelativePath); SafeParents(root, path);
            ExplorerCatalog82.Need(!File.Exists(path) && !Directory.Exists(path), "File Explorer sudah ada; tidak ditimpa.");
            // The per-file identity string is pinned in the same way as the root identity and
            // freed after the create call.
            byte[] metadata = Encoding.UTF8.GetBytes(ExplorerCatalog82.FileIdentity(entry)); GCHandle pinnedMetadata = GCHandle.Alloc(metadata, GCHandleType.Pinned);
            try {
                long time = DateTime.UtcNow.ToFileTimeUtc();
                // Size comes from the catalog, so Explorer shows the real length before any
                // content exists; the flag creates the placeholder already marked in sync.
                Placeholder[] placeholders = new[] { new Placeholder { Name = Path.GetFileName(path), Metadata = new Metadata { Basic = new Basic { Created = time, Accessed = time, Written = time, Changed = time, Attributes = 0x80 }, Size = entry.File.Size }, Identity = pinnedMetadata.AddrOfPinnedObject(), IdentityLength = (uint)metadata.Length, Flags = 0x2 /*MARK_IN_SYNC*/ } };
                // One placeholder is created in its parent directory; both the call's HRESULT and
                // the entry's own Result must succeed, and processed must be exactly 1.
                uint processed; Hr(CfCreatePlaceholders(Path.GetDirectoryName(path), placeholders, 1, 1, out processed), "Pembuatan placeholder gagal");
                Hr(placeholders[0].Result, "Pembuatan placeholder gagal"); ExplorerCatalog82.Need(processed == 1, "Placeholder belum dibuat.");
            } finally { pinnedMetadata.Free(); }
            // Re-reads the new file from disk and requires it to belong to this root with exactly
            // the identity that was just sent.
            FileState state = State(path); ExplorerCatalog82.Need(state.RootFileId == owned && state.Identity == ExplorerCatalog82.FileIdentity(entry), "Identitas placeholder berbeda.");
            MarkInternet(path);
            // Read-only is added last; Connection later refuses any placeholder without it.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
    }
    /// <summary>
    /// Unregisters the sync root only if every placeholder is still recognised and unchanged, and
    /// keeps the folder for inspection otherwise.
    /// </summary>
    public static void Detach(string root, ExplorerCatalog82 catalog, bool fixtureAlias = false) {
        catalog.Validate(root);
        long rootId = OwnedRoot(root, catalog.RootIdentity);
        // Maps each catalog file's local path to its entry, case-insensitively as the file system
        // does; two catalog paths that differ only by case would throw here.
        Dictionary<string, ExplorerEntry82> owned = catalog.Files.ToDictionary(e => ExplorerCatalog82.LocalPath(root, e.RelativePath), StringComparer.OrdinalIgnoreCase);
        // The alias is only allowed for a synthetic fixture: fixture folder, fixture account and
        // workspace, and exactly the fixture file names.
        if (fixtureAlias) {
            ExplorerFixture82.Folder(Path.GetDirectoryName(root)); ExplorerCatalog82.Need(catalog.Account == "fixture@example.invalid" && catalog.Workspace == "native-fixture" && catalog.Files.Select(e => e.RelativePath).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(ExplorerFixture82.Names), "Alias hanya berlaku pada fixture sintetis.");
            // Lets the renamed probe file be accepted under its new name as the rename-probe
            // entry.
            owned.Add(Path.Combine(root, "renamed-probe.txt"), catalog.Files.Single(e => e.File.Id == "rename-probe"));
        }
        // Remembers the original attributes of each placeholder so the read-only bit can be
        // restored whatever the unregister does.
        Dictionary<string, FileAttributes> locks = new Dictionary<string, FileAttributes>(StringComparer.OrdinalIgnoreCase);
        // Depth-first walk over the whole tree with an explicit stack.
        Stack<string> pending = new Stack<string>(); pending.Push(root); int entries = 0;
        while (pending.Count > 0) foreach (string item in Directory.GetFileSystemEntries(pending.Pop())) {
            // Stops after 8000 entries, so an unexpectedly large tree is left for manual review.
            ExplorerCatalog82.Need(++entries <= 8000, "Isi folder Explorer perlu diperiksa sebelum dilepas.");
            FileAttributes attributes = File.GetAttributes(item);
            // Linked directories are refused; any other directory is pushed so it is scanned too.
            if ((attributes & FileAttributes.Directory) != 0) { ExplorerCatalog82.Need((attributes & FileAttributes.ReparsePoint) == 0, "Folder tautan tidak dilepas otomatis."); pending.Push(item); }
            else if ((attributes & FileAttributes.ReparsePoint) != 0) {
                // Any placeholder not listed in the catalog stops the detach.
                ExplorerCatalog82.Need(owned.TryGetValue(item, out ExplorerEntry82 entry), "Placeholder tambahan tidak dilepas otomatis.");
                entry = owned[item]; FileState state = State(item);
                // A placeholder that was modified, is out of sync, or has another root or identity
                // stops the detach so local edits are not lost.
                ExplorerCatalog82.Need(state.RootFileId == rootId && state.Identity == ExplorerCatalog82.FileIdentity(entry) && state.Modified == 0 && state.InSync == 1, "Placeholder berubah. Simpan perubahan di luar folder sebelum melepasnya.");
                locks.Add(item, attributes);
            }
        }
        // Read-only is cleared on every placeholder before unregistering, re-checking parent links
        // just before each attribute change.
        try { foreach (var lockedItem in locks) { SafeParents(root, lockedItem.Key); File.SetAttributes(lockedItem.Key, lockedItem.Value & ~FileAttributes.ReadOnly); } Hr(CfUnregisterSyncRoot(root), "Pelepasan folder Explorer gagal"); }
        finally { foreach (var lockedItem in locks) if (File.Exists(lockedItem.Key)) { SafeParents(root, lockedItem.Key); FileAttributes current = File.GetAttributes(lockedItem.Key); if ((current & FileAttributes.ReparsePoint) != 0) { FileState state = State(lockedItem.Key); ExplorerCatalog82.Need(state.RootFileId == rootId && state.Identity == ExplorerCatalog82.FileIdentity(owned[lockedItem.Key]), "Identitas placeholder berubah saat dilepas."); } File.SetAttributes(lockedItem.Key, current | (lockedItem.Value & FileAttributes.ReadOnly)); } }
        // Once unregistered, a file that is still a reparse point means Windows did not convert
        // it, so Detach throws and the folder stays.
        foreach (string lockedItem in locks.Keys) if (File.Exists(lockedItem)) ExplorerCatalog82.Need((File.GetAttributes(lockedItem) & FileAttributes.ReparsePoint) == 0, "Windows belum melepas seluruh placeholder. Folder dipertahankan untuk diperiksa.");
    }
    /// <summary>
    /// Roots whose connection is paused while the list is rebuilt; Fetch answers them as busy.
    /// </summary>
    static readonly HashSet<string> suspended = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static readonly List<Connection> live = new List<Connection>();
    static bool Suspended(string root) { lock (suspended) return suspended.Contains(Path.GetFullPath(root)); }
    /// <summary>
    /// Pauses serving the root; with cancel, fetches already running on it are cancelled too.
    /// </summary>
    public static void Suspend(string directory, bool cancel) {
        lock (suspended) suspended.Add(Path.GetFullPath(directory));
        if (cancel) { Connection[] open; lock (live) open = live.Where(c => string.Equals(Path.GetFullPath(c.Directory), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase)).ToArray(); foreach (Connection c in open) c.CancelPending(); }
    }
    public static void Resume(string directory) { lock (suspended) suspended.Remove(Path.GetFullPath(directory)); }
    public static void Diagnostic(string text) { Trace.WriteLine("explorer82 " + DateTime.UtcNow.ToString("o") + " " + text); }
    /// <summary>
    /// Swaps the root over to a new catalog of the same account and workspace: the current connection
    /// is closed and detached, the old list's own copies (verified against the old catalog) and its
    /// emptied folders are removed, the new placeholders are created and a new connection serves
    /// them. work keeps standing for the root, so its members follow the new connection.
    /// </summary>
    public static void Replace(Connection work, ExplorerCatalog82 catalog, Func<CloudFile78, CancellationToken, Task<string>> supply, Action<string> note) {
        Connection current = work.Current; string root = work.Directory;
        RequirePlatform(root); catalog.Validate(root);
        ExplorerCatalog82.Need(catalog.Account == current.Catalog.Account && catalog.Workspace == current.Catalog.Workspace, "Daftar Explorer baru bukan untuk akun ini.");
        current.Dispose(); Detach(root, current.Catalog);
        foreach (ExplorerEntry82 entry in current.Catalog.Files) {
            string path = ExplorerCatalog82.LocalPath(root, entry.RelativePath); SafeParents(root, path);
            if (!File.Exists(path)) continue;
            using (ExplorerCatalog82.VerifiedSource(path, entry.File, CancellationToken.None)) { }
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly); File.Delete(path);
        }
        foreach (string folder in current.Catalog.Directories.OrderByDescending(d => d.Count(c => c == '/'))) {
            string path = ExplorerCatalog82.LocalPath(root, folder);
            if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path);
        }
        Create(root, catalog);
        work.Adopt(new Connection(root, catalog, supply, note, false));
    }
    /// <summary>
    /// A live callback connection for one verified sync root; it must be disposed to disconnect.
    /// </summary>
    public sealed class Connection : IDisposable {
        /// <summary>
        /// One in-flight fetch, matched to cancel requests by its transfer key.
        /// </summary>
        sealed class Pending { public long Transfer; public CancellationTokenSource Stop = new CancellationTokenSource(); }
        readonly string root; readonly ExplorerCatalog82 catalog; readonly Func<CloudFile78, CancellationToken, Task<string>> source; readonly Action<string> note;
        /// <summary>
        /// Catalog entries keyed by file identity string, filled once in the constructor and only
        /// read by callbacks.
        /// </summary>
        readonly Dictionary<string, ExplorerEntry82> entries = new Dictionary<string, ExplorerEntry82>(StringComparer.Ordinal);
        /// <summary>
        /// The file id seen at connect time for each identity; a fetch must report the same id.
        /// </summary>
        readonly Dictionary<string, long> fileIds = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Delegate fields keep the callbacks reachable while native code holds their function
        /// pointers; gate guards stopped, key and the pending list.
        /// </summary>
        readonly Callback fetch; readonly Callback cancel; readonly Callback denyDelete; readonly Callback denyRename; long key, rootId; bool stopped; readonly object gate = new object(); readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Holds connections whose disconnect failed, so their delegates stay reachable while the
        /// native side may still call them.
        /// </summary>
        static readonly List<Connection> failedDisconnects = new List<Connection>();
        /// <summary>
        /// Counters updated only through Interlocked from callback threads.
        /// </summary>
        public int FetchCount, FailureCount, CompletedCount, DeleteDenials, RenameDenials;
        /// <summary>
        /// Set by Replace: the connection on the new catalog that this one now stands for.
        /// </summary>
        Connection next;
        /// <summary>
        /// Names of files whose deletion Explorer asked for (and was refused).
        /// </summary>
        readonly HashSet<string> deleting = new HashSet<string>(StringComparer.Ordinal);
        internal Connection Current { get { Connection c = this; while (c.next != null) c = c.next; return c; } }
        internal ExplorerCatalog82 Catalog { get { return catalog; } }
        internal void Adopt(Connection fresh) { lock (gate) next = fresh; }
        internal void CancelPending() { lock (gate) foreach (Pending item in pending) item.Stop.Cancel(); }
        public string Directory { get { return root; } }
        public List<ExplorerEntry82> Files { get { return Current.catalog.Files; } }
        public bool Closed { get { Connection c = Current; lock (c.gate) return c.stopped; } }
        public bool IsDeleting(string name) { Connection c = Current; lock (c.gate) return c.deleting.Contains(name); }
        /// <summary>
        /// The store entry for the one catalog file with this name: its verified copy lives under
        /// &lt;explorer folder&gt;\store82 as the cache key plus the extension.
        /// </summary>
        public ExplorerCatalog82.CacheEntry Cache(string name) {
            Connection c = Current; ExplorerEntry82[] matches = c.catalog.Files.Where(e => e.File.Name == name).ToArray();
            ExplorerCatalog82.Need(matches.Length == 1, "File tidak tunggal pada daftar Explorer: " + name);
            string kind = Path.GetExtension(name).ToLowerInvariant();
            return new ExplorerCatalog82.CacheEntry { Temporary = Path.Combine(Path.GetDirectoryName(root), "store82", CloudCache78.Key(matches[0].File) + kind), Final = ExplorerCatalog82.LocalPath(root, matches[0].RelativePath), Key = matches[0].File.Sha256, Kind = kind, Size = matches[0].File.Size };
        }
        public Connection(string directory, ExplorerCatalog82 plan, Func<CloudFile78, CancellationToken, Task<string>> supply, Action<string> message, bool fixture = false) {
            // Checks the platform and catalog, then the root identity, before any callback is
            // registered.
            root = directory; catalog = plan; source = supply; note = message; RequirePlatform(root); catalog.Validate(root); rootId = OwnedRoot(root, catalog.RootIdentity);
            foreach (ExplorerEntry82 entry in catalog.Files) {
                string path = ExplorerCatalog82.LocalPath(root, entry.RelativePath); SafeParents(root, path); FileState state = State(path);
                string identity = ExplorerCatalog82.FileIdentity(entry);
                // Every catalog file must be an unmodified, in-sync, read-only placeholder of this
                // root before the connection is made.
                ExplorerCatalog82.Need(state.RootFileId == rootId && state.Identity == identity && state.Modified == 0 && state.InSync == 1 && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0, "Placeholder berubah; tampilan tetap dipertahankan.");
                // Add throws if two catalog files share an identity, so callbacks can never match
                // an ambiguous entry.
                entries.Add(identity, entry); fileIds.Add(identity, state.FileId);
            }
            // Delete and rename handlers pass operation types 6 and 7 to Execute, which use the
            // short acknowledgement parameters.
            fetch = Fetch; cancel = Cancel; denyDelete = (i, p) => Deny(i, 6); denyRename = (i, p) => Deny(i, 7);
            // The array ends with a type of uint.MaxValue, the terminator that ends the native
            // callback list.
            CallbackRegistration[] callbacks = new[] {
                new CallbackRegistration { Type = 0 /*FETCH_DATA*/, Function = Marshal.GetFunctionPointerForDelegate(fetch) },
                new CallbackRegistration { Type = 2 /*CANCEL_FETCH_DATA*/, Function = Marshal.GetFunctionPointerForDelegate(cancel) },
                new CallbackRegistration { Type = 9 /*NOTIFY_DELETE*/, Function = Marshal.GetFunctionPointerForDelegate(denyDelete) },
                new CallbackRegistration { Type = 11 /*NOTIFY_RENAME*/, Function = Marshal.GetFunctionPointerForDelegate(denyRename) }, new CallbackRegistration { Type = uint.MaxValue } };
            // The fixture flag leaves out one connect flag that normal connections set.
            Hr(CfConnectSyncRoot(root, callbacks, IntPtr.Zero, 0x4 | (uint)(fixture ? 0 : 8), out key), "Koneksi Explorer gagal");
            lock (live) live.Add(this);
        }
        /// <summary>
        /// Rejects callback info whose native Size is below the 152 bytes this layout expects,
        /// before copying it.
        /// </summary>
        static CallbackInfo ReadInfo(IntPtr pointer) { ExplorerCatalog82.Need(pointer != IntPtr.Zero && (uint)Marshal.ReadInt32(pointer) >= 152, "Versi callback Cloud Files belum didukung."); return (CallbackInfo)Marshal.PtrToStructure(pointer, typeof(CallbackInfo)); }
        /// <summary>
        /// Every CfExecute goes through this method under gate, so no data is transferred after
        /// Dispose has set stopped.
        /// </summary>
        void Execute(CallbackInfo info, long offset, long length, IntPtr buffer, int status, uint type = 0) {
            // After stop, success transfers are refused but failure statuses still go through, so
            // Windows is not left waiting on a request.
            bool locked = false; try { Monitor.Enter(gate, ref locked); if (stopped && status == 0) throw new OperationCanceledException("Koneksi Explorer dihentikan.");
                Operation operation = new Operation { Size = 48, Type = type /*TRANSFER_DATA or ACK_DELETE/RENAME*/, Connection = info.Connection, Transfer = info.Transfer, Request = info.Request };
                TransferParams parameters = new TransferParams { Size = (uint)(type == 0 ? 40 : 16), Status = status, Buffer = buffer, Offset = offset, Length = length }; Hr(CfExecute(ref operation, ref parameters), "Pengiriman isi Explorer gagal");
            } finally { if (locked) Monitor.Exit(gate); }
        }
        /// <summary>
        /// Answers delete and rename notifications with the failure status, so Explorer reports the
        /// operation as refused; a failed answer is only logged.
        /// </summary>
        void Deny(IntPtr value, uint kind) { try { CallbackInfo info = ReadInfo(value); Execute(info, 0, 0, IntPtr.Zero, unchecked((int)0xC0000001), kind); if (kind == 6) { Interlocked.Increment(ref DeleteDenials); if (entries.TryGetValue(Blob(info.FileIdentity, info.FileLength), out ExplorerEntry82 denied)) lock (gate) deleting.Add(denied.File.Name); } else if (kind == 7) Interlocked.Increment(ref RenameDenials); } catch (Exception error) { Log(error); } }
        /// <summary>
        /// Cancels every pending fetch with the same transfer key under gate; removal and disposal
        /// of a fetch also hold gate, so a disposed token source is never cancelled here.
        /// </summary>
        void Cancel(IntPtr value, IntPtr parameters) { try { CallbackInfo info = ReadInfo(value); bool locked = false; try { Monitor.Enter(gate, ref locked); foreach (Pending item in pending.Where(x => x.Transfer == info.Transfer)) item.Stop.Cancel(); } finally { if (locked) Monitor.Exit(gate); } } catch (Exception error) { Log(error); } }
        /// <summary>
        /// Logging errors are swallowed, because an exception must not escape a native callback.
        /// </summary>
        void Log(Exception error) { try { if (note != null) note("Explorer belum selesai: " + error.Message); } catch { } }
        /// <summary>
        /// Validates the request synchronously, then streams content on a background task; any
        /// failure before the task starts is counted, releases the pending slot and sends the
        /// failure status, with offset clamped to zero and length to at least one when the range
        /// was not yet read.
        /// </summary>
        void Fetch(IntPtr value, IntPtr parameters) { CallbackInfo info = new CallbackInfo(); FetchParams request = new FetchParams(); Pending item = null; try {
                // The fetch parameters need at least 32 bytes to hold Offset and Length.
                info = ReadInfo(value); ExplorerCatalog82.Need(parameters != IntPtr.Zero && (uint)Marshal.ReadInt32(parameters) >= 32, "Rentang callback tidak lengkap.");
                request.Size = (uint)Marshal.ReadInt32(parameters); request.Offset = Marshal.ReadInt64(parameters, 16); request.Length = Marshal.ReadInt64(parameters, 24);
                string identity = Blob(info.FileIdentity, info.FileLength);
                // Root id, root identity, file identity and file id must all match the values
                // captured at connect time, so a request for any other file fails.
                ExplorerCatalog82.Need(info.RootFileId == rootId && Blob(info.RootIdentity, info.RootLength) == catalog.RootIdentity && entries.TryGetValue(identity, out ExplorerEntry82 entry) && fileIds[identity] == info.FileId, "Identitas permintaan Explorer berbeda."); entry = entries[identity];
                // Size must equal the catalog size, so bytes are never served into a placeholder
                // of another length.
                ExplorerCatalog82.Need(info.FileSize == entry.File.Size, "Ukuran placeholder berubah.");
                // AlignedRange returns start and length in range[0] and range[1]; the whole range
                // is served or failed together.
                long[] range = ExplorerCatalog82.AlignedRange(info.FileSize, request.Offset, request.Length);
                // At most 8 fetches run at once; a ninth request fails with a busy message instead
                // of queueing.
                bool locked = false; try { Monitor.Enter(gate, ref locked); ExplorerCatalog82.Need(!stopped && !Suspended(root) && pending.Count < 8, "Explorer sibuk. Coba buka file kembali."); item = new Pending { Transfer = info.Transfer }; pending.Add(item); } finally { if (locked) Monitor.Exit(gate); }
                // The loop variables are copied so the background task uses this request's values.
                Interlocked.Increment(ref FetchCount); var current = item; var copiedInfo = info;
                Task.Run(async () => { try {
                    // The supplier returns a path to the downloaded content, which VerifiedSource
                    // opens only after checking it against the catalog file.
                    string client = await source(entry.File, current.Stop.Token).ConfigureAwait(false);
                    current.Stop.Token.ThrowIfCancellationRequested();
                    using (FileStream file = ExplorerCatalog82.VerifiedSource(client, entry.File, current.Stop.Token)) {
                        string local = ExplorerCatalog82.LocalPath(root, entry.RelativePath);
                        // Reading starts at the range start, and remaining counts down from the
                        // range length.
                        file.Position = range[0]; long offset = range[0]; long remaining = range[1];
                        // The 64 KiB buffer is pinned once for the whole transfer so its address
                        // can be passed to CfExecute for each chunk.
                        byte[] bytes = new byte[64 * 1024]; GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        // Each chunk fills n bytes completely before it is sent; for example, a
                        // 150000-byte range goes out as 65536, 65536 and 18928 bytes. A premature
                        // end of stream throws.
                        try { while (remaining > 0) { current.Stop.Token.ThrowIfCancellationRequested(); int n = (int)Math.Min(bytes.Length, remaining); int got = 0; while (got < n) { int read = file.Read(bytes, got, n - got); if (read == 0) throw new IOException("Isi Explorer terputus."); got += read; }
                            SafeParents(root, local); FileState afterState = State(local);
                            // Before every chunk, the local placeholder must still be the same
                            // unmodified, in-sync file; otherwise the transfer stops.
                            ExplorerCatalog82.Need(afterState.RootFileId == rootId && afterState.FileId == copiedInfo.FileId && afterState.Identity == ExplorerCatalog82.FileIdentity(entry) && afterState.Modified == 0 && afterState.InSync == 1, "Placeholder berubah selama pengunduhan; isi lokal dipertahankan.");
                            // On any exception the task counts a failure and sends the failure
                            // status for the whole range, then always removes and disposes its
                            // pending entry under gate.
                            Execute(copiedInfo, offset, got, pin.AddrOfPinnedObject(), 0); offset += got; remaining -= got; }
                        } finally { pin.Free(); }
                    } Interlocked.Increment(ref CompletedCount);
                } catch (Exception inner) { Interlocked.Increment(ref FailureCount); try { Execute(copiedInfo, range[0], range[1], IntPtr.Zero, unchecked((int)0xC0000001)); } catch { } Log(inner); }
                finally { bool exitLock = false; try { Monitor.Enter(gate, ref exitLock); pending.Remove(current); current.Stop.Dispose(); } finally { if (exitLock) Monitor.Exit(gate); } } });
            } catch (Exception error) { Interlocked.Increment(ref FailureCount); if (item != null) { bool locked = false; try { Monitor.Enter(gate, ref locked); pending.Remove(item); item.Stop.Dispose(); } finally { if (locked) Monitor.Exit(gate); } } try { if (info.Size >= 152) Execute(info, Math.Max(0, request.Offset), Math.Max(1, request.Length), IntPtr.Zero, unchecked((int)0xC0000001)); } catch { } Log(error); }
        }
        /// <summary>
        /// The first call sets stopped, cancels all pending fetches and takes the key under gate;
        /// later calls return immediately.
        /// </summary>
        public void Dispose() { Connection forward = next; if (forward != null) forward.Dispose(); lock (live) live.Remove(this); long closing; bool locked = false; try { Monitor.Enter(gate, ref locked); if (stopped) return; stopped = true; foreach (Pending item in pending) item.Stop.Cancel(); closing = key; key = 0; } finally { if (locked) Monitor.Exit(gate); }
            // A failed disconnect keeps this object in the static list before throwing, so native
            // code never calls into collected delegates.
            if (closing != 0) { int result = CfDisconnectSyncRoot(closing); if (result < 0) { bool retain = false; try { Monitor.Enter(failedDisconnects, ref retain); failedDisconnects.Add(this); } finally { if (retain) Monitor.Exit(failedDisconnects); } Hr(result, "Putus koneksi Explorer gagal"); } }
            // Keeps the callback delegates alive at least until the disconnect above has returned.
            GC.KeepAlive(fetch); GC.KeepAlive(cancel); GC.KeepAlive(denyDelete); GC.KeepAlive(denyRename);
        }
    }
}
