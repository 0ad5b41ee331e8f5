/*
 * Restores a saved session at startup, keeps a sync drive ready on a throttled timer, and builds a
 * read-only Explorer cloud view from the workspace manifest, fetching file contents only when they
 * are opened. Startup either restores in the background, or shows the home window first and then
 * restores. Preparing the view saves a staged ExplorerSaved82 record (PREPARING, READY, DETACHED)
 * around native registration, so an interrupted run leaves a known state. Downloads check the
 * file's cloud binding before the request and during the copy. The plain classes at the end hold
 * sync items, entries and pair settings, with deep Copy159 clones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    /// <summary>
    /// Downloads one file version to a path that must not exist yet, so an existing file is never
    /// overwritten.
    /// </summary>
    async Task DownloadExplorer82(CloudFile78 file, string destination, CancellationToken stop) {
        CheckCloudBinding78(file);
        RequireBandwidth75();
        stop.ThrowIfCancellationRequested();
        if (File.Exists(destination)) throw new IOException("Tujuan unduhan Explorer sudah ada.");
        // The request names the exact file.Version, so the bytes match the catalog entry and not
        // whatever version is current.
        using (HttpResponseMessage response = await Request("/api/v1/files/" + Uri.EscapeDataString(file.Id) + "/download/?version=" + file.Version, "GET", null, true, null, 0L, stop))
        using (Stream source = await response.Content.ReadAsStreamAsync())
        using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            // file.Size and downloadPacer75 let the copy pace bandwidth against the expected
            // length. The callback repeats the cancellation and binding checks while bytes are
            // flowing.
            await DownloadStream75.Copy(source, target, file.Size, downloadPacer75, stop, () => {
                stop.ThrowIfCancellationRequested();
                CheckCloudBinding78(file);
            });
            // Flush(true) forces buffered data to disk before the stream is disposed.
            target.Flush(true);
        }
        stop.ThrowIfCancellationRequested();
    }


    async Task PrepareExplorerCatalog82() {
        if (ConfiguredMirror87() != null)
            throw new IOException("Drive sinkron aktif. Lepaskan pasangan drive melalui Pasangan folder sebelum menggunakan tampilan cloud baca-saja.");
        CheckExplorerLocation82();
        ExplorerNative82.RequirePlatform(ExplorerBase82);
        // Refuses to build a second catalog while a saved view for the same account and workspace
        // is in any stage other than DETACHED.
        if (explorerSaved82 != null && explorerSaved82.Catalog.Account == identity && explorerSaved82.Catalog.Workspace == workspace && explorerSaved82.Stage != "DETACHED")
            throw new IOException("Tampilan tersimpan masih ada. Lepaskan dahulu untuk membuat daftar baru; salinan yang sudah terunduh tetap disimpan.");
        // The identity is captured before the await, so the check below catches a sign-in or
        // workspace switch during the fetch, as well as a manifest for another workspace.
        string account = identity;
        string space = workspace;
        Dictionary<string, object> manifest = await Api("/api/v1/manifest/", "GET", null, true);
        if (T(manifest, "workspace") != space || identity != account || workspace != space)
            throw new IOException("Akun/workspace daftar Explorer berubah.");
        // Each catalog gets a fresh folder under ExplorerBase82, shaped like <base>\<32 hex
        // digits>\Files.
        string directory = Path.Combine(Path.Combine(ExplorerBase82, Guid.NewGuid().ToString("N")), "Files");
        ExplorerCatalog82 catalog = ExplorerCatalog82.Build(Rows(manifest["files"]).Select<Dictionary<string, object>, SyncItem171>(Node171), account, space, directory);
        Directory.CreateDirectory(directory);
        // Saved as PREPARING before native registration, so an interrupted run can be found later.
        explorerSaved82 = new ExplorerSaved82 { Directory = directory, Catalog = catalog, Stage = "PREPARING" };
        SaveExplorer82();
        // Set by the Create callback. If a later step throws after registration, the record is not
        // marked DETACHED, because the registration exists.
        bool registered = false;
        try {
            ExplorerNative82.Create(directory, catalog, () => { registered = true; });
            explorerSaved82.Stage = "READY";
            SaveExplorer82();
            explorer82 = new ExplorerNative82.Connection(directory, catalog, SupplyExplorer82, Note, false);
            explorerMessage82 = "Aktif · " + catalog.Files.Count + " file · " + catalog.UnsupportedFiles + " file dibuka lewat File saya.";
            AttachDrive84();
            Note("Daftar Explorer siap. Isi file diunduh saat dibuka dan diverifikasi sebelum tersedia.");
        } catch {
            if (!registered) {
                explorerSaved82.Stage = "DETACHED";
                SaveExplorer82();
            }
            throw;
        } finally {
            // Explorer windows refresh on success and on failure.
            RefreshExplorerWindows82();
        }
    }

    async Task AutoPrepareDrive84() {
        // Skips in preview mode, without a session, or before driveRetry98. The retry time moves
        // 30 seconds ahead before every attempt, so both successes and failures throttle the next
        // try.
        if (previewMode182 || tokens == null || string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(workspace) || DateTime.UtcNow < driveRetry98) return;
        // An existing workspace mirror is resumed instead of preparing a drive.
        if (ConfiguredMirror87() != null && ConfiguredMirror87().Workspace99) {
            TryResumeMirror87();
            return;
        }
        driveAutoAttempt84 = DriveBinding84;
        driveRetry98 = DateTime.UtcNow.AddSeconds(30);
        try {
            await EnsureWritable98(false);
        } catch (Exception x) {
            driveStatus84 = "Folder sinkron belum siap: " + x.Message;
            Note(driveStatus84);
        }
    }

    /// <summary>
    /// Stops for good when the form is disposing or MountMirrorNow154 succeeds. While busy, the
    /// timer keeps ticking as a retry; otherwise it stops and makes one preparation attempt through
    /// Run.
    /// </summary>
    async void ExplorerStartTick85(object sender, EventArgs e) {
        if (IsDisposed || Disposing) {
            explorerStartTimer85.Stop();
            return;
        }
        if (MountMirrorNow154()) {
            explorerStartTimer85.Stop();
            return;
        }
        if (busy) return;
        explorerStartTimer85.Stop();
        if (tokens == null || string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(workspace)) return;
        await Run(async () => await AutoPrepareDrive84());
    }

    /// <summary>
    /// An async void entry point, so every exception is caught here, traced and reported.
    /// Foreground starts first bring the window forward and ignore errors from that.
    /// </summary>
    async void StartupSequence85() {
        try {
            if (GalrilorEntry85.Background95) await RestoreSession85();
            else await StartupCore85.OpenThenRestore(PresentHome85, GalrilorEntry85.Acknowledge, RestoreSession85);
            await ConfigureBackgroundTask95();
        } catch (Exception x) {
            StartupTrace85.Failure("startup_sequence", x);
            if (!IsDisposed) {
                if (!GalrilorEntry85.Background95) {
                    try { BringForward85(this); } catch { }
                }
                GalrilorEntry85.Report(x);
            }
        }
    }

    async Task RestoreSession85() {
        StartupTrace85.Write("restore_session");
        RecoverDrive84();
        try {
            try {
                // A logout marker, or an interrupted refresh that cannot be replayed, ends the
                // restore with an auth state instead of loading tokens.
                if (File.Exists(LogoutMarker73)) {
                    AuthState173("LOGGED_OUT");
                    return;
                }
                if (File.Exists(RefreshGuardFile173) && !RefreshReplayable173()) {
                    AuthState173("LOGIN_REQUIRED_REFRESH_UNCERTAIN");
                    Note("Pembaruan sesi sebelumnya terputus. Klik Masuk melalui browser.");
                    return;
                }
                bool migrate;
                // The saved bytes are DPAPI-protected for the current user. migrate moves them
                // through MoveSession164, but only after they decrypt and parse.
                byte[] protectedSession = LoadSession164(out migrate);
                if (protectedSession != null) {
                    tokens = Obj(json.DeserializeObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedSession, null, DataProtectionScope.CurrentUser))));
                    expires = DateTime.Parse(T(tokens, "local_expiry")).ToUniversalTime();
                    if (migrate) MoveSession164(protectedSession);
                    await Run(RefreshFiles);
                } else {
                    AuthState173("LOGIN_REQUIRED");
                }
            } catch (Exception x) {
                tokens = null;
                AuthState173("LOGIN_REQUIRED");
                StartupTrace85.Failure("restore_session", x);
                Note("Sesi belum dapat dipakai; masuk kembali melalui browser.");
            }
        } finally {
            if (!IsDisposed) {
                // Foreground starts show the home window on every path, including early returns
                // and failures, unless the form is disposed; with no session the sign-in screen opens over it.
                if (!GalrilorEntry85.Background95) { PresentHome85(); if (tokens == null) ShowWindow29("login", () => Welcome83(false)); }
                StartupTrace85.Write("session_restore_finished");
            }
        }
    }
}
public sealed class SyncItem171 {
    public string Id, Parent, Name, Path, Hash, State;
    public long Version, Size;
    public bool Folder;
}
public sealed class SyncEntry171 {
    public string Path, Id, Hash;
    public long Version;
    public bool Folder;
    public string LocalIdentity182;
    public bool Tracked99, Online160;
    /// <summary>
    /// All fields are strings, numbers or bools, so a MemberwiseClone copy shares nothing mutable
    /// with the original.
    /// </summary>
    public SyncEntry171 Copy159() { return (SyncEntry171)MemberwiseClone(); }
}
public sealed class SyncPair171 {
    public string Schema = "galrilor-sync171-pair";
    public string PairId, Account, Workspace, RemoteRoot, RemoteName, LocalRoot;
    public bool Enabled, ComputerFolder87, Drive87, Workspace99;
    public int TotalUploaded, TotalDownloaded, TotalConflicts;
    public string LastTransferUtc;
    public List<string> Excluded157;
    public bool Streaming160, Registered160;
    /// <summary>
    /// CloudConfirmed163: the cloud manifest was confirmed for this mirror; MirrorFallbackReason160:
    /// why streaming fell back to a full mirror (null while streaming works).
    /// </summary>
    public bool CloudConfirmed163; public string MirrorFallbackReason160;
    public List<string> Pinned160;
    public List<string> Free160;
    public List<SyncEntry171> Entries = new List<SyncEntry171>();
    public string MassHold164;
    public bool Published118;
    public SyncPair171() { }
    /// <summary>Copy constructor: the same deep copy as Copy159, so an initializer can change the copy.</summary>
    public SyncPair171(SyncPair171 source) { var c = source.Copy159(); foreach (var f in typeof(SyncPair171).GetFields()) f.SetValue(this, f.GetValue(c)); }
    /// <summary>Re-reads and re-checks the pair's conflict journal off the UI thread; a damaged journal throws.</summary>
    public Task RecordConflicts(bool force) { return Task.Run(() => { ConflictStore41.Read(this); }); }
    /// <summary>Derived, not stored: an enabled pair starts with the app; Mode names the pair's kind for SyncModes171;
    /// SafetyMangled is set while the mass-change guard holds the pair.</summary>
    [ScriptIgnore] public bool AutoStart { get { return Enabled; } }
    [ScriptIgnore] public string Mode { get { return Streaming160 ? "streaming" : Drive87 ? "mirror" : ComputerFolder87 ? "computer" : "sync"; } }
    [ScriptIgnore] public string DisplayPath { get { return LocalRoot; } }
    [ScriptIgnore] public bool SafetyMangled { get { return !string.IsNullOrEmpty(MassHold164); } }
    public SyncPair171 Copy159() {
        // MemberwiseClone copies the scalars, then each list is rebuilt so the clone shares no
        // list or entry with the original. Null lists and null entries stay null.
        SyncPair171 c = (SyncPair171)MemberwiseClone();
        c.Entries = Entries == null ? null : Entries.Select(e => e == null ? null : e.Copy159()).ToList();
        c.Excluded157 = Excluded157 == null ? null : new List<string>(Excluded157);
        c.Pinned160 = Pinned160 == null ? null : new List<string>(Pinned160);
        c.Free160 = Free160 == null ? null : new List<string>(Free160);
        return c;
    }
}
