/*
 * Maps a Dokan-mounted volume onto one local account folder, so every operation first turns the
 * volume path into a checked local path through Resolve and then acts on the real file. CreateFile
 * opens a FileStream and stores it in a per-open Handle in info.Context. ReadFile, WriteFile,
 * SetEndOfFile, MoveFile, Cleanup and CloseFile reuse that stream under the handle's Gate, and
 * fall back to short-lived streams when there is none. Before a file's contents are first changed,
 * truncated, replaced or deleted, a copy goes into a history folder under the root. Writes are
 * checked against the quota callback and local free space, and two read-only files are served from
 * memory at the volume top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

/// <summary>
/// Implements the Dokan operations. The constructor's callbacks supply the quota, a root check run
/// before each resolve or write, and a log sink used when Cleanup fails.
/// </summary>
public sealed class VolumeFiles88 : IDokanOperations {
  public const string FilesName110 = "File saya";
  private const string Autorun152 = "autorun.inf";
  private const string Icon152 = "galrilor-drive.ico";
  private static readonly DateTime Stamp152 = new DateTime(2026, 11, 3, 0, 0, 0, DateTimeKind.Local);
  public static Action<string> Hydrate161;
  /// <summary>
  /// Per-open state. Preserved records that a history copy of this file has already been taken, so
  /// later writes through the same open do not copy again. Gate serialises use of Stream, whose
  /// position is shared.
  /// </summary>
  private sealed class Handle { public FileStream Stream; public string Path; public bool Directory, Preserved; public readonly object Gate = new object(); }
  /// <summary>
  /// Any of these bits makes an open count as a write request, which a read-only mount refuses and
  /// virtual files deny.
  /// </summary>
  private const FileAccess Writes = FileAccess.WriteData | FileAccess.AppendData | FileAccess.WriteExtendedAttributes | FileAccess.DeleteChild | FileAccess.WriteAttributes | FileAccess.Delete | FileAccess.ChangePermissions | FileAccess.SetOwnership | FileAccess.GenericAll | FileAccess.GenericWrite;
  private readonly string root; private readonly bool readOnly; private readonly Func<QuotaSnapshot88> quota; private readonly Action rootGuard; private readonly Action<string> note; private readonly HashSet<string> allowed; private readonly Func<string, bool> cloudPlaceholder; private readonly bool fileRoot110;
  public string Root { get { return root; } }
  /// <summary>
  /// root is made absolute once so later prefix checks compare like with like. catalog, when given,
  /// limits visible paths to its relative forward-slash entries, and fileRoot puts the account
  /// folder one level down under FilesName110.
  /// </summary>
  public VolumeFiles88(string directory, bool protect, Func<QuotaSnapshot88> capacity, Action guard, Action<string> log, HashSet<string> catalog = null, Func<string, bool> cloud = null, bool fileRoot = false) { root = Path.GetFullPath(directory); readOnly = protect; quota = capacity; rootGuard = guard; note = log; allowed = catalog; cloudPlaceholder = cloud; fileRoot110 = fileRoot; }
  private static bool VolumeRoot110(string name) { return string.IsNullOrEmpty(name) || name == "\\" || name == "/"; }
  /// <summary>
  /// In fileRoot mode "docs/a.txt" becomes FilesName110 + "\docs\a.txt", the form Resolve expects
  /// back; otherwise only slashes are turned into backslashes.
  /// </summary>
  public string MountRelative110(string relative) { return (fileRoot110 ? FilesName110 + "\\" : "") + relative.Replace('/', '\\'); }
  /// <summary>
  /// In fileRoot mode the root stands in for the FilesName110 folder, whose attributes, times and
  /// ACLs may not be changed.
  /// </summary>
  private void MetadataGuard110(string path) { if (fileRoot110 && path == root) throw new UnauthorizedAccessException("Folder File saya dikelola oleh GalriLor."); }
  /// <summary>
  /// Returns content only for the two names directly under the volume top, compared
  /// case-insensitively. When the account folder is the volume top, a real file of the same name
  /// takes precedence. The icon is read from the embedded resource once and cached in the static
  /// field; a missing resource falls back to Branding84's icon.
  /// </summary>
  internal byte[] Virtual152(string name) { string v = (name ?? "").TrimStart('\\'); if (v.Contains("\\")) return null; bool autorun = string.Equals(v, Autorun152, StringComparison.OrdinalIgnoreCase), icon = string.Equals(v, Icon152, StringComparison.OrdinalIgnoreCase); if (!autorun && !icon) return null; if (!fileRoot110 && File.Exists(Path.Combine(root, v))) return null; if (autorun) return System.Text.Encoding.ASCII.GetBytes("[autorun]\r\nicon=galrilor-drive.ico\r\nlabel=GalriLor\r\n"); if (iconBytes152 == null) { using (var s = typeof(VolumeFiles88).Assembly.GetManifestResourceStream("galrilor.brand.ico")) { var m = new MemoryStream(); if (s != null) s.CopyTo(m); else using (var i = Branding84.LoadIcon()) i.Save(m); iconBytes152 = m.ToArray(); } } return iconBytes152; }
  /// <summary>
  /// Virtual entries are reported read-only, hidden and system with a fixed timestamp, so Explorer
  /// sees stable metadata.
  /// </summary>
  private static FileInformation VirtualInfo152(string name, int length) { return new FileInformation { FileName = (name ?? "").TrimStart('\\'), Attributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System, CreationTime = Stamp152, LastAccessTime = Stamp152, LastWriteTime = Stamp152, Length = length }; }
  private static byte[] iconBytes152;
  public static bool SystemFolder155(string first) { return string.Equals(first, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) || string.Equals(first, "System Volume Information", StringComparison.OrdinalIgnoreCase); }
  public string AutorunLog155;
  private int autorunLines155;
  /// <summary>
  /// Appends one line per open of a virtual file to AutorunLog155 when it is set, and stops after
  /// 200 lines via the interlocked counter. A process that has exited or cannot be queried is
  /// logged as "?", and log write failures are ignored so the open still succeeds.
  /// </summary>
  private void Opened155(string name, IDokanFileInfo info) { string log = AutorunLog155; if (log == null || Interlocked.Increment(ref autorunLines155) > 200) return; try { string who = "?"; try { using (var p = System.Diagnostics.Process.GetProcessById(info.ProcessId)) who = p.ProcessName; } catch (ArgumentException) { } catch (InvalidOperationException) { } File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " | " + info.ProcessId + " | " + who + " | " + (name ?? "").TrimStart('\\') + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
  /// <summary>
  /// Turns a volume path into a local path under root or throws, and the exception type picks the
  /// NtStatus through Error. Example: in fileRoot mode "\File saya\docs\a.txt" becomes "File
  /// saya/docs/a.txt", loses its prefix to "docs/a.txt", passes the catalog check and resolves to
  /// root\docs\a.txt.
  /// </summary>
  public string Resolve(string name) {
    rootGuard();
    if (VolumeRoot110(name)) return root;
    // Virtual files have no backing path, so any operation that needs one is refused.
    if (Virtual152(name) != null) throw new UnauthorizedAccessException("Berkas sistem drive GalriLor hanya dapat dibaca.");
    var safe = name.Trim('\\').Replace('\\', '/');
    // Every segment must pass SyncEngine171.SafeName; a single failing segment rejects the whole
    // path.
    if (Array.Exists(safe.Split('/'), p => !SyncEngine171.SafeName(p))) throw new UnauthorizedAccessException("Jalur drive tidak diizinkan.");
    if (SystemFolder155(safe.Split('/')[0])) throw new UnauthorizedAccessException("Folder sistem Windows tidak disimpan di drive GalriLor.");
    if (fileRoot110) {
      if (string.Equals(safe, FilesName110, StringComparison.OrdinalIgnoreCase)) return root;
      // In fileRoot mode only FilesName110 exists at the top, so any other top-level name reports
      // not found.
      if (!safe.StartsWith(FilesName110 + "/", StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException("Buka folder File saya untuk mengakses file cloud.");
      safe = safe.Substring(FilesName110.Length + 1);
    }
    // The catalog is keyed by paths relative to the account folder, so it is checked after the
    // prefix has been removed.
    if (allowed != null && !allowed.Contains(safe)) throw new FileNotFoundException("File tidak berada pada daftar cloud aktif.");
    var full = Path.GetFullPath(Path.Combine(root, safe.Replace('/', Path.DirectorySeparatorChar)));
    // Appending the separator stops a sibling from matching: with root "C:\a", the path "C:\ab\x"
    // is refused. The length cap is SyncEngine171.MaxPath149.
    if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.Length > SyncEngine171.MaxPath149) throw new UnauthorizedAccessException("Jalur drive keluar dari folder akun.");
    // Walks from the target up to root and refuses any existing reparse point on the way. Only the
    // target itself may be one, and only when cloudPlaceholder accepts its relative path. Reaching
    // an empty parent means the walk never met root.
    for (var e = full; !string.Equals(e, root, StringComparison.OrdinalIgnoreCase); e = Path.GetDirectoryName(e)) { if (string.IsNullOrEmpty(e)) throw new UnauthorizedAccessException(); if ((File.Exists(e) || Directory.Exists(e)) && (File.GetAttributes(e) & FileAttributes.ReparsePoint) != 0 && (e != full || cloudPlaceholder == null || !cloudPlaceholder(safe))) throw new UnauthorizedAccessException("Tautan di luar drive tidak dibuka."); }
    return full;
  }
  /// <summary>
  /// Win32 codes sit in the low 16 bits of HResult. Codes 32 and 33 become sharing violations, 112
  /// becomes disk full, and 80 and 183 become name collisions; anything unmatched falls through to
  /// a generic error.
  /// </summary>
  private static NtStatus Error(Exception error) { if (error is UnauthorizedAccessException) return NtStatus.AccessDenied; if (error is FileNotFoundException) return NtStatus.ObjectNameNotFound; if (error is DirectoryNotFoundException) return NtStatus.ObjectPathNotFound; if (error is ArgumentException || error is PathTooLongException) return NtStatus.ObjectNameInvalid; var io = error as IOException; if (io != null) { var code = error.HResult & 0xFFFF; if (code == 32 || code == 33) return NtStatus.SharingViolation; if (code == 112) return NtStatus.DiskFull; if (code == 80 || code == 183) return NtStatus.ObjectNameCollision; } return NtStatus.Error; }
  private static Handle Context(IDokanFileInfo info) { return info.Context as Handle; }
  /// <summary>
  /// Checked before every change, so a read-only mount refuses writes before any path work is done.
  /// </summary>
  private void WriteGuard() { if (readOnly) throw new UnauthorizedAccessException("Daftar cloud ini baca-saja."); rootGuard(); }
  private NtStatus Act(Action action) { try { action(); return NtStatus.Success; } catch (Exception error) { return Error(error); } }
  public NtStatus CreateFile(string name, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attrs, IDokanFileInfo info) {
    try {
      // Virtual files accept only plain opens. Any write bit, create or truncate disposition,
      // delete-on-close or directory open is denied. No Handle is created, so reads go straight to
      // the byte array.
      if (Virtual152(name) != null) { Opened155(name, info); bool writing = (access & Writes) != 0 || (mode != FileMode.Open && mode != FileMode.OpenOrCreate) || (options & FileOptions.DeleteOnClose) != 0; if (writing || info.IsDirectory) return NtStatus.AccessDenied; info.Context = null; return NtStatus.Success; }
      // Any disposition other than Open counts as a write request here, including OpenOrCreate, so
      // read-only mounts refuse it even when the file exists.
      var path = Resolve(name); bool exists = File.Exists(path) || Directory.Exists(path), existsDirectory = Directory.Exists(path) || info.IsDirectory; var writeRequested = (access & Writes) != 0 || mode != FileMode.Open || (options & FileOptions.DeleteOnClose) != 0; if (writeRequested) WriteGuard();
      // The root itself can only be opened as it is, never created, replaced or deleted.
      if (path == root && (mode != FileMode.Open || (options & FileOptions.DeleteOnClose) != 0 || (access & FileAccess.Delete) != 0)) return NtStatus.AccessDenied;
      // existsDirectory is true both for an existing directory and for a request to create one.
      if (existsDirectory) {
        if (File.Exists(path)) return NtStatus.NotADirectory;
        if (mode == FileMode.CreateNew && exists) return NtStatus.ObjectNameCollision;
        // A missing directory is created for any disposition other than Open.
        if (!exists) { if (mode == FileMode.Open) return NtStatus.ObjectPathNotFound; Directory.CreateDirectory(path); }
        info.IsDirectory = true; info.Context = new Handle { Path = path, Directory = true };
      } else {
        // These flags decide the FileStream access. Write bits without read bits give Write, and
        // both give ReadWrite. An open with neither, such as an attribute query, falls back to
        // Read.
        bool fileWriting = (access & (FileAccess.WriteData | FileAccess.AppendData | FileAccess.GenericAll | FileAccess.GenericWrite)) != 0 || (mode != FileMode.Open && !(mode == FileMode.OpenOrCreate && exists)), reading = (access & (FileAccess.ReadData | FileAccess.Execute | FileAccess.GenericAll | FileAccess.GenericExecute | FileAccess.GenericRead)) != 0;
        System.IO.FileAccess nativeAccess = fileWriting ? (reading ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Write) : System.IO.FileAccess.Read;
        if ((options & FileOptions.DeleteOnClose) != 0) WriteGuard();
        // DeleteOnClose is stripped so the stream never deletes the file itself; deletion is left
        // to Cleanup, which moves the file into history. Existing files are hydrated first so that
        // reads and the history copy see the full contents.
        var localOptions = options & ~FileOptions.DeleteOnClose; if (exists && (reading || fileWriting) && Hydrate161 != null) Hydrate161(path);
        // The copy must be taken before the FileStream opens, since Create or Truncate would empty
        // the file at that moment.
        if (exists && fileWriting) Preserve(path);
        var stream = new FileStream(path, mode, nativeAccess, share, 4096, localOptions);
        // Preserved is set whenever the open may write, so WriteFile and SetEndOfFile skip a
        // second copy for this handle.
        info.Context = new Handle { Path = path, Stream = stream, Preserved = fileWriting };
      }
      // Dokan expects ObjectNameCollision rather than an error when Create or OpenOrCreate found
      // an existing item; 0 is Success.
      return exists && (mode == FileMode.Create || mode == FileMode.OpenOrCreate) ? NtStatus.ObjectNameCollision : 0;
    } catch (Exception error) { return Error(error); }
  }
  public void Cleanup(string name, IDokanFileInfo info) {
    var handle = Context(info);
    try {
      // The stream is closed before the delete step, because a file being moved must not still be
      // held open by this handle.
      if (handle != null) lock (handle.Gate) { if (handle.Stream != null) { handle.Stream.Dispose(); handle.Stream = null; } }
      // Delete-on-close is carried out here. Directories are removed only when empty, and files
      // are moved into history rather than erased. Cleanup cannot return a failure, so errors go
      // to the log callback.
      if (info.DeletePending) { WriteGuard(); var path = Resolve(name); if (path == root) throw new UnauthorizedAccessException(); if (info.IsDirectory) Directory.Delete(path, false); else if (File.Exists(path)) File.Move(path, Retained(path)); }
    } catch (Exception error) { note("Perubahan drive belum selesai: " + error.Message); }
  }
  /// <summary>
  /// Disposal is repeated here because Cleanup may not have run, or may have thrown before clearing
  /// the stream.
  /// </summary>
  public void CloseFile(string name, IDokanFileInfo info) { var handle = Context(info); if (handle != null) lock (handle.Gate) { if (handle.Stream != null) handle.Stream.Dispose(); handle.Stream = null; } info.Context = null; }
  /// <summary>
  /// Copies the current contents into a new history file. It needs the file size plus 64 MiB of
  /// local free space, so a 10 MiB file needs about 74 MiB free. A partly written copy is deleted
  /// before the error is rethrown, so a failed copy leaves no stub.
  /// </summary>
  private void Preserve(string path) { if (!File.Exists(path)) return; if (Hydrate161 != null) Hydrate161(path);
    var size = new FileInfo(path).Length; if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < size + 64L * 1024 * 1024) throw new IOException("Ruang lokal belum cukup untuk menyimpan salinan sebelumnya."); var retained = Retained(path); try { using (var source = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)) using (var target = new FileStream(retained, FileMode.CreateNew, System.IO.FileAccess.Write, FileShare.None)) { source.CopyTo(target); target.Flush(true); } } catch { if (File.Exists(retained)) File.Delete(retained); throw; } }
  /// <summary>
  /// Only growth is charged. Extending from 4 MiB to 10 MiB gives a delta of 6 MiB, which must fit
  /// the quota's Free and still leave at least 64 MiB locally. Shrinking gives a delta of 0 and
  /// always passes. A null quota snapshot reports the device busy.
  /// </summary>
  private NtStatus Growth(long length, long current) { var space = quota(); if (space == null) return NtStatus.DeviceBusy; var delta = Math.Max(0, length - current); if (delta > space.Free) return NtStatus.DiskFull; if (delta > 0 && new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace - delta < 64L * 1024 * 1024) return NtStatus.DiskFull; return NtStatus.Success; }
  /// <summary>
  /// Names combine a UTC timestamp to the millisecond with a new GUID. Two copies taken in the same
  /// millisecond still get distinct names, so CreateNew in Preserve does not collide.
  /// </summary>
  private string Retained(string path) { var dir = Path.Combine(root, ".galrilor-history"); SyncEngine171.NoLinks(dir); Directory.CreateDirectory(dir); return Path.Combine(dir, "drive-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".copy"); }
  public NtStatus ReadFile(string name, byte[] buffer, out int read, long offset, IDokanFileInfo info) {
    read = 0;
    try {
      if (offset < 0) return NtStatus.InvalidParameter;
      // Serves a slice of the in-memory bytes. With 60 bytes, offset 40 and a 4096-byte buffer, 20
      // bytes are copied. An offset at or past the end returns Success with zero bytes read.
      var virtualFile = Virtual152(name); if (virtualFile != null) { if (offset < virtualFile.Length) { read = (int)Math.Min(buffer.Length, virtualFile.Length - offset); Array.Copy(virtualFile, offset, buffer, 0, read); } return NtStatus.Success; }
      var handle = Context(info); var path = Resolve(name);
      // The shared stream's position is set and read under Gate, so concurrent reads on one handle
      // do not move each other's position.
      if (handle != null && handle.Stream != null) lock (handle.Gate) { handle.Stream.Position = offset; read = handle.Stream.Read(buffer, 0, buffer.Length); } else {
        if (Hydrate161 != null) Hydrate161(path);
        // Without an open stream a temporary one is used, sharing read, write and delete so it
        // does not block other opens.
        using (var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) { stream.Position = offset; read = stream.Read(buffer, 0, buffer.Length); }
      }
      return NtStatus.Success;
    } catch (Exception error) { return Error(error); }
  }
  public NtStatus WriteFile(string name, byte[] buffer, out int written, long offset, IDokanFileInfo info) {
    written = 0;
    try {
      WriteGuard(); var path = Resolve(name); var handle = Context(info);
      // Writes without a handle lock the whole instance instead of a per-handle Gate.
      lock (handle == null ? (object)this : handle.Gate) {
        // A handle-less call, or the first change through an open that did not request write
        // access, takes the history copy here.
        if (handle == null || !handle.Preserved) { Preserve(path); if (handle != null) handle.Preserved = true; }
        bool temporary = handle == null || handle.Stream == null;
        var stream = temporary ? new FileStream(path, FileMode.Open, System.IO.FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete) : handle.Stream;
        // Paging I/O may not extend the file. With length 1000, position 900 and 4096 bytes, only
        // 100 are written, and a position past the end writes nothing. The end position uses
        // checked so an overflow throws instead of wrapping. The quota check runs before any byte
        // is written.
        try { long position = info.WriteToEndOfFile ? stream.Length : offset; if (position < 0) return NtStatus.InvalidParameter; int count = buffer.Length; if (info.PagingIo) count = (int)Math.Max(0, Math.Min(count, stream.Length - position)); var result = Growth(checked(position + count), stream.Length); if (result != NtStatus.Success) return result; stream.Position = position; stream.Write(buffer, 0, count); written = count; } finally { if (temporary) stream.Dispose(); }
      }
      return NtStatus.Success;
    } catch (Exception error) { return Error(error); }
  }
  /// <summary>
  /// Flush(true) pushes data to the disk and not only out of the stream buffer. Opens without a
  /// stream succeed without doing anything.
  /// </summary>
  public NtStatus FlushFileBuffers(string name, IDokanFileInfo info) { return Act(() => { var handle = Context(info); if (handle != null && handle.Stream != null) lock (handle.Gate) handle.Stream.Flush(true); }); }
  private FileInformation Information(string path) {
    var attrs = File.GetAttributes(path); var directory = (attrs & FileAttributes.Directory) != 0; var meta = directory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
    // The raw attribute bit is read before the clear below, so it can still be reported as
    // Offline.
    var offline = (attrs & (FileAttributes)0x00400000) != 0;
    // ReparsePoint is always removed so placeholders look like ordinary files, and Offline is kept
    // only when the raw bit was set.
    attrs &= ~(FileAttributes.Offline | FileAttributes.ReparsePoint);
    if (offline) attrs |= FileAttributes.Offline;
    // A read-only mount marks every entry read-only.
    if (readOnly) attrs |= FileAttributes.ReadOnly;
    return new FileInformation { FileName = meta.Name, Attributes = attrs, CreationTime = meta.CreationTime, LastAccessTime = meta.LastAccessTime, LastWriteTime = meta.LastWriteTime, Length = directory ? 0 : ((FileInfo)meta).Length };
  }
  public NtStatus GetFileInformation(string name, out FileInformation item, IDokanFileInfo info) { item = default(FileInformation); try { var virtualFile = Virtual152(name); if (virtualFile != null) { item = VirtualInfo152(name, virtualFile.Length); return NtStatus.Success; } var path = Resolve(name); item = Information(path);
      // In fileRoot mode the root is given an empty name when queried as the volume top, and the
      // name FilesName110 when reached through that folder.
      if (fileRoot110 && path == root) item.FileName = VolumeRoot110(name) ? "" : FilesName110; return NtStatus.Success;
    } catch (Exception error) { return Error(error); } }
  public NtStatus FindFiles(string name, out IList<FileInformation> files, IDokanFileInfo info) { return FindFilesWithPattern(name, "*", out files, info); }
  public NtStatus FindFilesWithPattern(string name, string pattern, out IList<FileInformation> files, IDokanFileInfo info) {
    files = new List<FileInformation>();
    try {
      var path = Resolve(name);
      // In fileRoot mode the volume top lists only the FilesName110 folder, and only when it
      // matches the pattern.
      if (fileRoot110 && VolumeRoot110(name)) { if (DokanNet.DokanHelper.DokanIsNameInExpression(pattern ?? "*", FilesName110, true)) { var root110 = Information(root); root110.FileName = FilesName110; files.Add(root110); } return NtStatus.Success; }
      // Each entry goes back through Resolve via its mounted path. Names that Resolve would
      // refuse, such as links or system folders, are silently left out rather than failing the
      // whole listing.
      foreach (var entry in Directory.GetFileSystemEntries(path)) { var safe = Path.GetFileName(entry); if (!SyncEngine171.SafeName(safe)) continue; if (!DokanNet.DokanHelper.DokanIsNameInExpression(pattern ?? "*", safe, true)) continue; var relative = entry.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'); if (allowed != null && !allowed.Contains(relative)) continue; try { Resolve("\\" + MountRelative110(relative)); files.Add(Information(entry)); } catch (UnauthorizedAccessException) { } catch (FileNotFoundException) { } }
      return NtStatus.Success;
    } catch (Exception error) { return Error(error); }
  }
  /// <summary>
  /// A value of zero means there are no attributes to set and is skipped. The reparse bit can never
  /// be set through the volume.
  /// </summary>
  public NtStatus SetFileAttributes(string name, FileAttributes attrs, IDokanFileInfo info) { return Act(() => { WriteGuard(); var path = Resolve(name); MetadataGuard110(path); if ((attrs & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException(); if (attrs != 0) File.SetAttributes(path, attrs); }); }
  public NtStatus SetFileTime(string name, DateTime? created, DateTime? accessed, DateTime? written, IDokanFileInfo info) { return Act(() => { WriteGuard(); var path = Resolve(name); MetadataGuard110(path); if (created.HasValue) File.SetCreationTime(path, created.Value); if (accessed.HasValue) File.SetLastAccessTime(path, accessed.Value); if (written.HasValue) File.SetLastWriteTime(path, written.Value); }); }
  /// <summary>
  /// Only checks that deletion may go ahead; once DeletePending is set, Cleanup moves the file into
  /// history. Directories and read-only files are refused.
  /// </summary>
  public NtStatus DeleteFile(string name, IDokanFileInfo info) { return Act(() => { WriteGuard(); var path = Resolve(name); if (path == root || Directory.Exists(path)) throw new UnauthorizedAccessException(); if (!File.Exists(path)) throw new FileNotFoundException(); if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new UnauthorizedAccessException(); }); }
  /// <summary>
  /// Only checks that the directory is empty; Cleanup removes it.
  /// </summary>
  public NtStatus DeleteDirectory(string name, IDokanFileInfo info) { try { WriteGuard(); var path = Resolve(name); if (path == root) return NtStatus.AccessDenied; return Directory.EnumerateFileSystemEntries(path).Any() ? NtStatus.DirectoryNotEmpty : NtStatus.Success; } catch (Exception error) { return Error(error); } }
  public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info) {
    return Act(() => {
      WriteGuard(); var source = Resolve(oldName); var target = Resolve(newName);
      if (source == root || target == root) throw new UnauthorizedAccessException();
      // The handle's stream is closed first, because a file still held open here could not be
      // renamed or replaced.
      var handle = Context(info); if (handle != null && handle.Stream != null) { handle.Stream.Dispose(); handle.Stream = null; }
      // A directory is never moved over an existing item, even when replace is set. Replacing a
      // file keeps the old target as a history copy through File.Replace's backup argument.
      // A folder renamed only in letter case goes through a temporary name, since the framework's
      // Directory.Move refuses two paths that differ only in case.
      var sameItem = string.Equals(source, target, StringComparison.OrdinalIgnoreCase);
      if (Directory.Exists(source)) { if (sameItem) { var step = source + "." + Guid.NewGuid().ToString("N"); Directory.Move(source, step); source = step; } else if (File.Exists(target) || Directory.Exists(target)) throw new IOException("Tujuan sudah ada."); Directory.Move(source, target); } else if (!sameItem && File.Exists(target)) { if (!replace) throw new IOException("Tujuan sudah ada."); File.Replace(source, target, Retained(target)); } else File.Move(source, target);
      // The handle follows the file to its new path.
      if (handle != null) handle.Path = target;
    });
  }
  public NtStatus SetEndOfFile(string name, long length, IDokanFileInfo info) {
    try {
      WriteGuard(); if (length < 0) return NtStatus.InvalidParameter;
      var path = Resolve(name); var handle = Context(info);
      lock (handle == null ? (object)this : handle.Gate) {
        // The current length comes from the open stream when there is one, so data not yet flushed
        // is counted.
        long current = handle != null && handle.Stream != null ? handle.Stream.Length : new FileInfo(path).Length;
        // Quota is checked before the history copy, so a refused extension does not leave an extra
        // copy behind.
        var result = Growth(length, current); if (result != NtStatus.Success) return result;
        if (handle == null || !handle.Preserved) { Preserve(path); if (handle != null) handle.Preserved = true; }
        if (handle != null && handle.Stream != null) handle.Stream.SetLength(length); else { using (var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete)) stream.SetLength(length); }
      }
      return NtStatus.Success;
    } catch (Exception error) { return Error(error); }
  }
  /// <summary>
  /// Allocation requests can only shrink a file. A length below the current size truncates through
  /// SetEndOfFile, and larger values succeed without any change.
  /// </summary>
  public NtStatus SetAllocationSize(string name, long length, IDokanFileInfo info) { try { WriteGuard(); if (length < 0) return NtStatus.InvalidParameter; return new FileInfo(Resolve(name)).Length > length ? SetEndOfFile(name, length, info) : NtStatus.Success; } catch (Exception error) { return Error(error); } }
  /// <summary>
  /// Byte-range locks need an open stream; without one, the IOException is mapped by Error.
  /// </summary>
  public NtStatus LockFile(string name, long offset, long length, IDokanFileInfo info) { return Act(() => { var handle = Context(info); if (handle == null || handle.Stream == null) throw new IOException(); handle.Stream.Lock(offset, length); }); }
  public NtStatus UnlockFile(string name, long offset, long length, IDokanFileInfo info) { return Act(() => { var handle = Context(info); if (handle == null || handle.Stream == null) throw new IOException(); handle.Stream.Unlock(offset, length); }); }
  /// <summary>
  /// Sizes come from the quota callback, not the local disk, and both available and free report its
  /// Free value.
  /// </summary>
  public NtStatus GetDiskFreeSpace(out long available, out long total, out long free, IDokanFileInfo info) { available = total = free = 0; try { rootGuard(); var space = quota(); if (space == null) return NtStatus.DeviceBusy; total = space.Total; available = free = space.Free; return NtStatus.Success; } catch (Exception error) { return Error(error); } }
  /// <summary>
  /// Names are limited to 160 characters per component, and a read-only mount advertises
  /// ReadOnlyVolume.
  /// </summary>
  public NtStatus GetVolumeInformation(out string label, out FileSystemFeatures features, out string name, out uint maximum, IDokanFileInfo info) { label = "GalriLor"; name = "GalriLor"; maximum = 160; features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.PersistentAcls; if (readOnly) features |= FileSystemFeatures.ReadOnlyVolume; return NtStatus.Success; }
  /// <summary>
  /// Virtual files have no ACL to report.
  /// </summary>
  public NtStatus GetFileSecurity(string name, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) { security = null; try { if (Virtual152(name) != null) return NtStatus.NotImplemented; var path = Resolve(name); security = Directory.Exists(path) ? (FileSystemSecurity)Directory.GetAccessControl(path, sections) : File.GetAccessControl(path, sections); return NtStatus.Success; } catch (Exception error) { return Error(error); } }
  public NtStatus SetFileSecurity(string name, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) { return Act(() => { WriteGuard(); var path = Resolve(name); MetadataGuard110(path); if (Directory.Exists(path)) Directory.SetAccessControl(path, (DirectorySecurity)security); else File.SetAccessControl(path, (FileSecurity)security); }); }
  public NtStatus Mounted(string point, IDokanFileInfo info) {
    try {
      var letter = (point ?? "").TrimEnd('\\', ':');
      // For a single drive letter ("R:\" gives "R"), WindowsDriveHost84.Notify is called on a pool
      // thread after waits of 2, 4 and 6 seconds, about 12 seconds in all. Its failures are
      // ignored so mounting still succeeds.
      if (letter.Length == 1) System.Threading.ThreadPool.QueueUserWorkItem(_ => { foreach (var delay in new[] { 2000, 4000, 6000 }) { Thread.Sleep(delay); try { WindowsDriveHost84.Notify(letter); } catch { } } });
    } catch { }
    return NtStatus.Success;
  }
  public NtStatus Unmounted(IDokanFileInfo info) { return NtStatus.Success; }
  /// <summary>
  /// Alternate streams are not exposed, so an empty list is returned with NotImplemented.
  /// </summary>
  public NtStatus FindStreams(string name, out IList<FileInformation> streams, IDokanFileInfo info) { streams = new List<FileInformation>(); return NtStatus.NotImplemented; }
}
