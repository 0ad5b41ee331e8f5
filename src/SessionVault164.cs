/*
 * Stores, reads and deletes one opaque session blob per data folder as a generic credential in the
 * Windows credential store through advapi32. Target derives the entry name from a folder, and
 * Write, Read and Delete all take that name. Off Windows, Write and Read report nothing stored and
 * Delete reports success. Failure turns the last Win32 error into a message and is meaningful only
 * right after a failing call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

public static class SessionVault164 {
  private const uint Generic = 1u;
  private const uint LocalMachine = 2u;
  private const int NotFound = 1168;
  public const int MaxBlob = 2560;

  [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CredWrite(ref Credential credential, uint flags);
  [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
  [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CredDelete(string target, uint type, uint flags);
  [DllImport("advapi32.dll", EntryPoint = "CredFree")]
  private static extern void CredFree(IntPtr buffer);

  public static string Target(string root) {
    // Normalizing first makes C:\Data, C:\Data\ and c:\DATA hash alike, so one folder always maps
    // to one entry.
    string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
    using (SHA256 sha = SHA256.Create()) {
      // Keeps the first 16 hex characters (64 bits of the SHA-256 digest) and appends them to a
      // fixed prefix.
      return "GalriLor Desktop/sesi/" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
    }
  }

  public static bool Write(string target, byte[] blob) {
    // Null, empty or over-MaxBlob input returns false without touching the store.
    if (Environment.OSVersion.Platform != PlatformID.Win32NT || blob == null || blob.Length == 0 || blob.Length > MaxBlob) return false;
    IntPtr buffer = Marshal.AllocHGlobal(blob.Length);
    try {
      Marshal.Copy(blob, 0, buffer, blob.Length);
      Credential credential = new Credential {
        Type = Generic,
        TargetName = target,
        UserName = "GalriLor",
        Comment = "Sesi GalriLor Desktop, terenkripsi untuk pengguna Windows ini",
        BlobSize = (uint)blob.Length,
        Blob = buffer,
        Persist = LocalMachine
      };
      // With flags 0 the write replaces any existing entry of the same target and type, and the
      // overwrite test depends on that.
      return CredWrite(ref credential, 0u);
    } finally {
      // Zeroes the unmanaged copy before freeing it so the session bytes don't stay in released
      // memory; this runs whether or not CredWrite succeeded.
      for (int i = 0; i < blob.Length; i++) Marshal.WriteByte(buffer, i, 0);
      Marshal.FreeHGlobal(buffer);
    }
  }

  public static byte[] Read(string target) {
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
    IntPtr pointer;
    // A missing entry and any other read failure both return null; Failure can tell them apart.
    if (!CredRead(target, Generic, 0u, out pointer)) return null;
    try {
      Credential credential = (Credential)Marshal.PtrToStructure(pointer, typeof(Credential));
      if (credential.BlobSize == 0u || credential.Blob == IntPtr.Zero) return null;
      byte[] blob = new byte[credential.BlobSize];
      Marshal.Copy(credential.Blob, blob, 0, blob.Length);
      return blob;
    } finally {
      // The store allocates the returned structure, so it must be released with CredFree, and only
      // after the blob has been copied out.
      CredFree(pointer);
    }
  }

  public static bool Delete(string target) {
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
    if (CredDelete(target, Generic, 0u)) return true;
    // Deleting an entry that doesn't exist counts as success, so cleanup can run unconditionally.
    return Marshal.GetLastWin32Error() == NotFound;
  }

  public static string Failure() {
    return new Win32Exception(Marshal.GetLastWin32Error()).Message;
  }

  /// <summary>
  /// Field order and types follow the native CREDENTIALW layout; reordering them would corrupt the
  /// marshaled structure.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct Credential {
    public uint Flags;
    public uint Type;
    public string TargetName;
    public string Comment;
    public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
    public uint BlobSize;
    public IntPtr Blob;
    public uint Persist;
    public uint AttributeCount;
    public IntPtr Attributes;
    public string TargetAlias;
    public string UserName;
  }
}
