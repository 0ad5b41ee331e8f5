/*
 * Form members for the Windows-only parts: the read-only Explorer list (manifest fetch and catalog,
 * download progress, window refresh, log line), the "Buka folder GalriLor" locations and the drive
 * access of the workspace mirror, the streaming helpers (component check, manifest confirmation,
 * on-demand download of a streamed placeholder, registration clean-up) and the per-transfer
 * preference file TransferControl901 watches. Under Mono every native step ends in the code's own
 * "needs Windows" message (RequirePlatform, NativeDokan88, CloudFiles160.Supported) while the rest
 * keeps working.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    internal static string TransferPreferenceFile901 { get { return BandwidthFile75; } }
    /// <summary>
    /// The mounted mirror pair, else the configured one (null when there is none).
    /// </summary>
    SyncPair171 CurrentMirrorPair() { return mirror87 ?? ConfiguredMirror87(); }
    void ShowForm(string id) { if (id == "explorer") ShowWindow29(id, ExplorerView82); else { Form form; if (windows29.TryGetValue(id, out form) && !form.IsDisposed) BringForward85(form); } }
    void UiRefresh() { Update29(); RefreshExplorerWindows82(); }
    /// <summary>
    /// Lets Explorer re-read the drive and its free space, and refreshes the open Explorer window.
    /// </summary>
    void WarmFolderDeck88() { RefreshDriveQuota88(); RefreshExplorerWindows82(); }
    void LogOperation(string title, string detail) { Note(title + ": " + detail); }
    /// <summary>
    /// One JSON call through the built Request, given up after timeoutMs.
    /// </summary>
    async Task<Dictionary<string, object>> ApiJson(HttpMethod method, string path, object body, int timeoutMs) {
        using (var deadline = new CancellationTokenSource(timeoutMs))
        using (HttpResponseMessage response = await Request(path, method.Method, body, true, null, 0L, deadline.Token))
            return Obj(json.DeserializeObject(await response.Content.ReadAsStringAsync()));
    }
    /// <summary>
    /// Builds the Explorer catalog for the connected folder from the workspace manifest; a manifest of
    /// another workspace is refused.
    /// </summary>
    ExplorerCatalog82 CatalogForMirror89(Dictionary<string, object> manifest) {
        if (T(manifest, "workspace") != workspace) throw new IOException("Akun/workspace daftar Explorer berubah.");
        return ExplorerCatalog82.Build(Rows(manifest["files"]).Select<Dictionary<string, object>, SyncItem171>(Node171), identity, workspace, explorer82.Directory);
    }
    /// <summary>
    /// Explorer download progress 0..1, shown in the Explorer window's state line.
    /// </summary>
    void Progress(double fraction) {
        explorerMessage82 = "Mengunduh isi Explorer · " + (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100) + "%";
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(RefreshExplorerWindows82));
    }
    /// <summary>
    /// Opens the mirror of an existing pair: mounts it when needed, then opens it in Explorer.
    /// </summary>
    Task OpenComputerDrive87(SyncPair171 pair) { if (pair != ConfiguredMirror87()) throw new IOException("Drive sinkron ini bukan milik akun aktif."); TryResumeMirror87(); RefreshExplorerWindows82(); return OpenMirror87(); }
    /// <summary>
    /// The folders "Buka folder GalriLor" can open: the mirror, a connected Explorer list and the
    /// account's other folder pairs that exist on this PC.
    /// </summary>
    string[] ExplorerRoots78() {
        var roots = new List<string>(); var mirror = ConfiguredMirror87();
        if (mirror != null && Directory.Exists(mirror.LocalRoot)) roots.Add(mirror.LocalRoot);
        if (explorer82 != null && explorerSaved82 != null && explorerSaved82.Stage == "READY" && Directory.Exists(explorerSaved82.Directory)) roots.Add(explorerSaved82.Directory);
        if (!pairsFault77) roots.AddRange(pairs77.Pairs.Where(p => !p.Drive87 && PairStore77.Bound(p, identity, workspace) && Directory.Exists(p.LocalRoot)).Select(p => p.LocalRoot));
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    Task ChooseDrive79() { return ActivateMirror87(); }
    Task OpenLocation78(string location) {
        var mirror = ConfiguredMirror87();
        if (mirror != null && string.Equals(location, mirror.LocalRoot, StringComparison.OrdinalIgnoreCase)) return OpenMirror87();
        if (explorerSaved82 != null && string.Equals(location, explorerSaved82.Directory, StringComparison.OrdinalIgnoreCase)) return OpenExplorer82();
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + location + "\"") { UseShellExecute = true }); }
        catch (Win32Exception error) { Note("Folder belum dapat dibuka: " + error.Message); }
        return Task.FromResult(0);
    }
    void ExplorerMenu78(DesignButton83 anchor) {
        var menu = new ContextMenuStrip();
        foreach (var location in ExplorerRoots78()) { var target = location; menu.Items.Add(target, null, async delegate { try { await OpenLocation78(target); } catch (Exception error) { Note(error.Message); } }); }
        menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
        menu.Show(anchor, new Point(0, anchor.Height));
    }
    bool AnyDriveBlocked91() { return new[] { Application.StartupPath, Root }.Any(dir => Directory.Exists(dir) && DriveStatus91.IsBlocked(dir)); }
    /// <summary>
    /// Mounts the configured mirror (or, on an explicit open without one, starts activation) and
    /// opens it when asked.
    /// </summary>
    async Task ApplyDriveAccess91(bool explicitOpen) {
        if (previewMode182) return;
        if (ConfiguredMirror87() == null) { if (explicitOpen) await ActivateMirror87(); return; }
        TryResumeMirror87(); RefreshExplorerWindows82();
        if (explicitOpen) await OpenMirror87();
    }
    /// <summary>
    /// Removes this app's Cloud Files registration of Root so Register can be tried again.
    /// </summary>
    void CleanupRegistration155() { if (!previewMode182) CloudFiles160.UnregisterBlocking(Root); }
    /// <summary>
    /// Null when the Cloud Files API is usable for Root, else the reason to show.
    /// </summary>
    string MissingCloudDependency113() { string reason; return CloudFiles160.Supported(Root, out reason) ? null : reason; }
    Func<bool> SyncOptions() { return () => exitRequested107 || pairsFault77; }
    /// <summary>
    /// The workspace manifest as sync items; a manifest of another workspace is refused.
    /// </summary>
    async Task<List<SyncItem171>> ItemsAsync171(string space) {
        var manifest = await Api("/api/v1/manifest/");
        if (T(manifest, "workspace") != space) throw new IOException("Manifest cloud bukan untuk workspace ini.");
        return Rows(manifest["files"]).Select<Dictionary<string, object>, SyncItem171>(Node171).ToList();
    }
    /// <summary>
    /// Confirms the mirror's cloud state from a fresh manifest before its mode changes; the pair is
    /// then marked CloudConfirmed163.
    /// </summary>
    async Task<List<NetworkSyncItem167>> MirrorManifestReady163(SyncPair171 mirror, Form owner, string purpose) {
        if (!PairStore77.Bound(mirror, identity, workspace)) throw new IOException("Pasangan ini bukan milik akun aktif; tidak dapat " + purpose + ".");
        var items = await ItemsAsync171(mirror.Workspace);
        mirror.CloudConfirmed163 = true; SavePairs77();
        return items.Select(x => new NetworkSyncItem167 { Item = x }).ToList();
    }
    /// <summary>
    /// Downloads a streamed placeholder's exact version through the built Download into a new file
    /// under Root\stream160 and returns its path.
    /// </summary>
    async Task<string> DownloadStream160(Identity160 file, Action<long> progress, CancellationToken stop) {
        stop.ThrowIfCancellationRequested();
        string folder = Path.Combine(Root, "stream160"); SyncEngine171.NoLinks(folder); Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".download");
        await Download(file.Id, file.Version, path, file.Hash, file.Size);
        stop.ThrowIfCancellationRequested(); progress(file.Size); return path;
    }
}

/// <summary>
/// One manifest item confirmed from the network for a mirror mode change.
/// </summary>
public sealed class NetworkSyncItem167 { public SyncItem171 Item; }

/// <summary>
/// Marks a pair's mirror cycle as cancelled when another job takes the mirror's folder over:
/// CancelFor98 records the request and notes it ("{pair}" is the pair's cloud name).
/// </summary>
public static class MirrorScope154 {
    static readonly HashSet<string> cancelled = new HashSet<string>(StringComparer.Ordinal);
    public static void CancelFor98(SyncPair171 pair, string messageTemplate, Action<string> note) {
        if (pair == null) return;
        lock (cancelled) cancelled.Add(pair.PairId);
        note(messageTemplate.Replace("{pair}", pair.RemoteName ?? pair.PairId));
    }
}
