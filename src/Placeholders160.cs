/*
 * Windows file-system facts the sync engine relies on. IPlaceholders160 is the placeholder provider a
 * streaming pair uses (NativePlaceholders160 over the Cloud Files API, or a test fake). CloudPaths121
 * refuses a reparse point (junction, symbolic link, mount point) unless its tag is a Cloud Files
 * placeholder tag; the tag comes from FindFirstFileW, which does not open, and so never hydrates, the
 * file. LocalIdentity182 reads the volume serial and 128-bit NTFS file id through a handle opened
 * for attributes only, so the value follows a file across renames, differs for a copy, and does not
 * hydrate a placeholder; off Windows there is no such id and it returns null (unknown).
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

public interface IPlaceholders160 {
    bool Active { get; }
    string Online(string path);
    void Create(string path, SyncItem171 item);
    bool Dehydrate(string path, SyncEntry171 entry);
    void Remove(string path, string hash);
}

public static class CloudPaths121 {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct FindData { public uint Attributes; public long Created, Accessed, Written; public uint SizeHigh, SizeLow, Reserved0, Reserved1; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string Alternate; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern IntPtr FindFirstFileW(string path, out FindData data);
    [DllImport("kernel32.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern bool FindClose(IntPtr find);
    /// <summary>
    /// Returns for a path without the reparse attribute and for a Cloud Files placeholder
    /// (IO_REPARSE_TAG_CLOUD_n, 0x9000x01A); any other reparse point throws IOException.
    /// </summary>
    public static void Check(string path, FileAttributes attrs) {
        if ((attrs & FileAttributes.ReparsePoint) == 0) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            FindData data; IntPtr find = FindFirstFileW(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), out data);
            if (find == new IntPtr(-1)) throw new IOException("Jenis tautan belum terbaca: " + path, new Win32Exception(Marshal.GetLastWin32Error()));
            FindClose(find);
            if ((data.Attributes & 0x400) != 0 && (data.Reserved0 & 0xFFFF0FFF) == 0x9000001A) return;
        }
        throw new IOException("Jalur berupa tautan atau junction dan tidak disinkronkan: " + path);
    }
}

public static class LocalIdentity182 {
    [StructLayout(LayoutKind.Sequential)] struct FileIdInfo { public ulong Volume; public ulong Low, High; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out FileIdInfo info, uint size);
    /// <summary>
    /// "volume-serial:file-id" in hex, read with FILE_READ_ATTRIBUTES, backup semantics and
    /// open-reparse-point (FileIdInfo); null off Windows.
    /// </summary>
    public static string Read(string path) {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
        using (SafeFileHandle h = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero)) {
            if (h.IsInvalid) throw new IOException("Identitas file lokal belum terbaca: " + path, new Win32Exception(Marshal.GetLastWin32Error()));
            FileIdInfo info;
            if (!GetFileInformationByHandleEx(h, 18, out info, (uint)Marshal.SizeOf(typeof(FileIdInfo)))) throw new IOException("Identitas file lokal belum terbaca: " + path, new Win32Exception(Marshal.GetLastWin32Error()));
            return info.Volume.ToString("x16") + ":" + info.High.ToString("x16") + info.Low.ToString("x16");
        }
    }
}
