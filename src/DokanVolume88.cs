/*
 * Exposes a VolumeFiles88 tree as a Dokan drive at one letter and, when the drive is writable,
 * turns local changes under files.Root into Explorer notifications. All volumes share one
 * process-wide Dokan runtime, counted through Acquire and Release, and the last volume to go
 * disposes it. The constructor builds the instance and then wires a FileSystemWatcher whose events
 * all pass through one change handler under the per-volume gate. Dispose takes the same gate, so
 * no notification starts once disposal has begun. If construction fails, the partial watcher and
 * instance are disposed and the runtime reference is released before the exception is rethrown.
 */
using DokanNet;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
public sealed class DokanVolume88 : IVolume88, IDisposable
{
    static readonly object runtimeGate = new object();
    static Dokan runtime;
    static int users;
    /// <summary>
    /// Guards disposed and serialises watcher callbacks against Dispose.
    /// </summary>
    readonly object gate = new object();
    readonly DokanInstance volume;
    FileSystemWatcher watcher;
    bool disposed;

    /// <summary>
    /// Creates the runtime on first use and counts one user per call. Each successful Acquire must
    /// be matched by exactly one Release.
    /// </summary>
    static Dokan Acquire()
    {
        lock (runtimeGate)
        {
            if (runtime == null)
                runtime = new Dokan(new DokanNet.Logging.NullLogger());
            users++;
            return runtime;
        }
    }

    /// <summary>
    /// At zero users the runtime is disposed and nulled, so the next Acquire builds a fresh one.
    /// </summary>
    static void Release()
    {
        lock (runtimeGate)
            if (--users == 0) { runtime.Dispose(); runtime = null; }
    }

    public DokanVolume88(string letter, VolumeFiles88 files, bool readOnly)
    {
        var dokan = Acquire();
        try
        {
            volume = Build155(dokan, letter, files, readOnly, false);
            Global155 = false;
            if (Global155 && !readOnly)
                files.AutorunLog155 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor170", "drive155-autorun.log");
            if (!readOnly)
            {
                // Gives Root exactly one trailing separator, so Substring(prefix.Length) yields
                // the root-relative path: root "C:\A" or "C:\A\" gives prefix "C:\A\", and
                // "C:\A\x\y.txt" becomes "x\y.txt".
                var prefix = files.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Maps a local full path to its drive path, e.g. letter "E" gives "E:\" followed
                // by MountRelative110 of the relative part.
                Func<string, string> path = p => letter + ":\\" + files.MountRelative110(p.Substring(prefix.Length));
                // kind is 1 for created, 2 for deleted, and anything else for changed.
                Action<FileSystemEventArgs, int> change = (e, kind) =>
                {
                    lock (gate)
                    {
                        // Events that arrive after Dispose are dropped here.
                        if (disposed) return;
                        // IOException and ArgumentException from mapping or notifying one event
                        // are swallowed, so one bad path doesn't break the watcher's later events.
                        try
                        {
                            // Windows juga dapat melaporkan perubahan
                            // sunting sementara. Hanya penamaan akun
                            // yang boleh diumumkan sebagai berkas tampak.
                            var relative = e.FullPath.Substring(prefix.Length);
                            var safe = relative.Split(Path.DirectorySeparatorChar);
                            // If any path segment fails SafeName, nothing is announced.
                            if (safe.Any(x => !SyncEngine171.SafeName(x))) return;
                            if (kind == 1)
                                Dokan.Notify.Create(volume, path(e.FullPath), Directory.Exists(e.FullPath));
                            else if (kind == 2)
                            {
                                // The item no longer exists to check, so the deletion is sent both
                                // as a file and as a directory.
                                Dokan.Notify.Delete(volume, path(e.FullPath), false);
                                Dokan.Notify.Delete(volume, path(e.FullPath), true);
                            }
                            else Dokan.Notify.Update(volume, path(e.FullPath));
                        }
                        catch (IOException) { }
                        catch (ArgumentException) { }
                    }
                };
                watcher = new FileSystemWatcher(files.Root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                        NotifyFilters.Size | NotifyFilters.LastWrite
                };
                watcher.Created += (s, e) => change(e, 1);
                watcher.Deleted += (s, e) => change(e, 2);
                watcher.Changed += (s, e) => change(e, 3);
                // A rename is sent as a delete of the old path, rebuilt from its folder and name,
                // followed by a create of the new path.
                watcher.Renamed += (s, e) =>
                {
                    change(new FileSystemEventArgs(WatcherChangeTypes.Deleted,
                        Path.GetDirectoryName(e.OldFullPath), Path.GetFileName(e.OldFullPath)), 2);
                    change(e, 1);
                };
                // Watcher errors are passed on to WindowsDriveHost84.Notify with this letter.
                watcher.Error += (s, e) => WindowsDriveHost84.Notify(letter);
                watcher.EnableRaisingEvents = true;
            }
        }
        catch
        {
            if (watcher != null) watcher.Dispose();
            if (volume != null) volume.Dispose();
            Release();
            throw;
        }
    }

    public bool Active
    {
        get
        {
            // Reports false after Dispose even while Dokan itself may still be running.
            lock (gate) return !disposed && volume.IsFileSystemRunning();
        }
    }

    public bool Global155 { get; private set; }

    static DokanInstance Build155(Dokan dokan, string letter, VolumeFiles88 files,
        bool readOnly, bool global)
    {
        return new DokanInstanceBuilder(dokan)
            .ConfigureOptions(o =>
            {
                o.MountPoint = letter + ":\\";
                // Without global the mount is per session, and readOnly adds write protection.
                o.Options = (global ? DokanOptions.MountManager : DokanOptions.CurrentSession) |
                    (readOnly ? DokanOptions.WriteProtection : 0);
                o.TimeOut = TimeSpan.FromMinutes(5);
                // Cakup pembuat dan SYSTEM; volume ini hanya dapat
                // dijangkau pembuatnya.
                if (global)
                {
                    var descriptor = OwnerOnly155();
                    var raw = new byte[16384];
                    descriptor.GetBinaryForm(raw, 0);
                    o.VolumeSecurityDescriptor = raw;
                    o.VolumeSecurityDescriptorLength = (int)descriptor.BinaryLength;
                }
            })
            .Build(files);
    }

    /// <summary>
    /// Builds a descriptor from SDDL whose owner and group are the current user's SID, with a
    /// protected DACL that grants full access only to that SID and to SYSTEM.
    /// </summary>
    public static global::System.Security.AccessControl.RawSecurityDescriptor OwnerOnly155()
    {
        var sid = WindowsIdentity.GetCurrent().User.Value;
        return new global::System.Security.AccessControl.RawSecurityDescriptor(
            "O:" + sid + "G:" + sid + "D:P(A;;FA;;;" + sid + ")(A;;FA;;;SY)");
    }

    /// <summary>
    /// Idempotent. The watcher is stopped under the gate, and the instance is disposed outside it.
    /// Release sits in finally, so the runtime count drops even if unmounting throws.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
        try { volume.Dispose(); }
        finally { Release(); }
    }
}
