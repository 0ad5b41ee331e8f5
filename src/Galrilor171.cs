/*
 * Main window of the desktop client: the constructor builds every shared field and toolbar button,
 * then starts the other initializers, and each button action passes through Run so that any
 * exception becomes a log note. All server calls go through Request, which gets a bearer token
 * from Access; Access refreshes the session under a semaphore and stores it through SaveTokens.
 * Login receives the browser's answer on a loopback listener. Upload sends PATCH chunks and then a
 * completion call, and downloads are written to a temporary part file and checked before they
 * replace the target. Backup and Restore end with the evidence checks that SelfTest exercises
 * without a server, and closing the window hides it or delays the exit while sync work or a
 * transfer is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Every field is assigned here before any Initialize method runs, because those methods and
    /// the toolbar lambdas read these collections and timers. The preview flag is stored in
    /// previewMode182, and Initialize171 checks it to skip loading pairs, starting the tray icon
    /// and starting the sync timer.
    /// </summary>
    private Galrilor171(bool preview)
    {
        // The serializer's MaxJsonLength is raised so that large file listings and manifests can
        // be parsed with JavaScriptSerializer's default limit out of the way.
        json = new JavaScriptSerializer { MaxJsonLength = 134217728 };
        // Redirects and cookies are turned off, so each call carries only the headers that Request
        // adds itself. The four-minute timeout covers every request on this shared client, chunk
        // uploads included.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(4) };
        // A semaphore with a count of one lets only one session refresh run at a time inside
        // Access.
        tokenLock = new SemaphoreSlim(1, 1);
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 145 };
        list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, AutoScroll = true };
        buttons = new List<Button>();
        workspace = "";
        identity = "";
        workspaceName = "";
        expires = DateTime.MinValue;
        parents = new Stack<string>();
        // The first periodic sync is held back about ten seconds after the window is constructed.
        nextSync = DateTime.UtcNow.AddSeconds(10);
        syncTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        blue = Color.FromArgb(37, 99, 235);
        ink = Color.FromArgb(15, 23, 42);
        muted = Color.FromArgb(100, 116, 139);
        authState173 = "LOGIN_REQUIRED";
        nodes181 = new List<Dictionary<string, object>>();
        nav181 = new Dictionary<string, Button>();
        surface181 = Color.FromArgb(247, 249, 252);
        photos182 = new PhotoSettings182();
        photoTimer182 = new System.Windows.Forms.Timer { Interval = 30000 };
        computerNext118 = DateTime.MinValue;
        computerRegistered118 = new Dictionary<string, string>();
        computerIssue118 = "";
        featureBinding99 = "";
        featureDue99 = DateTime.MinValue;
        cycleIssue100 = "";
        progressPaint100 = DateTime.MinValue;
        driveRetry98 = DateTime.MinValue;
        transfers98 = new List<TransferItem98>();
        transferViews98 = new List<ListView>();
        trayProgress151 = new List<Tuple<Label, ProgressBar151>>();
        customerLists93 = new List<ListBox>();
        customerActivity93 = new List<string>();
        homeReports93 = new Dictionary<string, SyncReport171>();
        tips99 = new ToolTip();
        backgroundTaskTimer95 = new System.Windows.Forms.Timer { Interval = 30000 };
        notificationLabels95 = new List<Label>();
        quota88 = new QuotaCache88();
        quotaTimer88 = new System.Windows.Forms.Timer { Interval = 30000 };
        quotaError88 = "";
        windows29 = new Dictionary<string, Form>();
        status29 = new List<Label>();
        actions29 = new List<Button>();
        activity29 = new List<TextBox>();
        dark29 = true;
        dpi29 = ScreenDpi29();
        pendingApproval95 = "";
        activities83 = new List<ListBox>();
        chips153 = new List<Chip153>();
        trayPause153 = new List<Button>();
        notices153 = new List<CustomerNotice95>();
        conflicts153 = new List<Tuple<SyncPair171, ConflictRecord41>>();
        conflictsRead153 = DateTime.MinValue;
        refreshed153 = DateTime.MinValue;
        notifyTarget157 = "";
        attentionSeen157 = new Dictionary<string, int>();
        downloadWindow157 = new Queue<DateTime>();
        downloadGate157 = new object();
        saved159 = DateTime.MinValue;
        streamError160 = "";
        noteLog162 = new object();
        massShown164 = new HashSet<string>(StringComparer.Ordinal);
        closeLater165 = new List<Form>();
        backupTimer32 = new System.Windows.Forms.Timer { Interval = 30000 };
        bandwidth75 = new BandwidthSettings75(0, 0);
        uploadPacer75 = new BandwidthPacer75(0);
        downloadPacer75 = new BandwidthPacer75(0);
        networkGate76 = new NetworkGate76();
        networkTimer76 = new System.Windows.Forms.Timer { Interval = 5000 };
        probeClock76 = Stopwatch.StartNew();
        pairs77 = new PairCollection77();
        watchers77 = new List<FileSystemWatcher>();
        resumeIssue107 = "";
        manifestBatch108 = new ManifestBatch108();
        explorerAttempt82 = "";
        explorerMessage82 = "Belum disiapkan.";
        drivePath84 = "";
        driveStatus84 = "";
        driveAutoAttempt84 = "";
        activateTimer85 = new System.Windows.Forms.Timer { Interval = 250 };
        explorerStartTimer85 = new System.Windows.Forms.Timer { Interval = 1000 };
        previewMode182 = preview;
        Text = "GalriLor";
        Width = 1040;
        Height = 660;
        list.Columns.Add("Nama", 460);
        list.Columns.Add("Ukuran byte", 140);
        list.Columns.Add("Status", 160);
        // The Fill list is added before the log and the button bar. WinForms docks controls in
        // reverse order of addition, so the top and bottom controls take their edges first and the
        // list fills what is left.
        Controls.Add(list);
        Controls.Add(log);
        Controls.Add(bar);
        // The first button does two jobs: it opens the profile window once a workspace is set, and
        // otherwise it starts the browser sign-in.
        Add("Masuk melalui browser", () => !string.IsNullOrEmpty(workspace) ? ShowTask29(delegate { ShowWindow29("profile", ProfileView29); }) : Login(""));
        Add("Muat ulang", RefreshFiles);
        Add("Folder induk", Up);
        Add("Unggah file", UploadSelected);
        Add("Unduh pilihan", DownloadSelected);
        Add("Buka file cloud", OpenCloudFile78);
        Add("Edit teks", OpenCloudTextEditor80);
        Add("Edit foto", EditSelectedPhoto80);
        Add("Kelola salinan cloud", () => ShowTask29(delegate { ShowWindow29("salinan", CloudView78); }));
        Add("Backup isi workspace", Backup);
        Add("Pulihkan backup", Restore);
        Add("Backup semua versi", BackupAll173);
        Add("Pulihkan semua versi", RestoreAll173);
        Add("Lanjutkan pemulihan", ResumeAll175);
        Add("Buka web / uji browser", OpenWeb);
        Add("Keluar", Logout);
        // A double-click runs the same action as the download button, which also opens folders and
        // spreadsheets.
        list.DoubleClick += async (s, e) => { var n = list.SelectedItems.Count == 1 ? (Dictionary<string, object>)list.SelectedItems[0].Tag : null; if (n != null && B(n, "folder")) MakeFolder(); else await Run(n != null && B(n, "spreadsheet") ? OpenCloudFile78 : (Func<Task>)DownloadSelected); };
        FormClosing += Closing171;
        Shown += (s, e) => QueueStartup85();
        // Startup work is queued only after the window is first shown, so it does not run during
        // construction.
        Initialize171();
        InitializeBackup32();
        InitializePhysical41();
        Initialize29();
        InitializeBackground95();
        InitializeBandwidth75();
        InitializeNetwork76();
        LiteralCaptions182(this);
        Note("Galrilor siap. File, backup, aktivitas, dan pengaturan tersedia melalui menu samping.");
    }
    /// <summary>
    /// Creates a toolbar button whose click handler awaits the action through Run, so failures
    /// appear as notes and never reach the WinForms event loop.
    /// </summary>
    void Add(string title, Func<Task> action)
    {
        var button = new Button { Text = title, AutoSize = true, Height = 30 };
        button.Click += async (s, e) => await Run(action);
        buttons.Add(button);
        bar.Controls.Add(button);
    }
    /// <summary>
    /// Every exception from the action is caught and only its message is logged. Callers never see
    /// the failure.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) { Note(e.Message); }
    }
    /// <summary>
    /// Can be called from any thread, and the BeginInvoke below moves it onto the UI thread. It
    /// does nothing once the form is disposed.
    /// </summary>
    void Note(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action<string>(Note), text); return; }
        RecordCustomerActivity93(text);
        // Messages that start with the "BELUM LULUS:" prefix are replaced in the activity label by
        // a generic pointer to the activity report, while the log keeps the full text.
        if (activity181 != null) activity181.Text = text.StartsWith("BELUM LULUS:") ? "Operasi belum selesai. Buka Aktivitas & laporan." : text;
        // Caps the log box: once it holds more than 90000 characters, only the last 45000 are kept
        // before the new line is appended.
        if (log.TextLength > 90000) log.Text = log.Text.Substring(log.TextLength - 45000);
        log.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + text + Environment.NewLine);
        LogNote162(text);
        UiSoon159();
    }
    /// <summary>
    /// JSON helpers for dictionaries from JavaScriptSerializer. T returns "" for a missing or null
    /// key, N throws on a missing key because it reads the indexer directly, and B treats a missing
    /// key as false.
    /// </summary>
    static Dictionary<string, object> Obj(object x) { return (Dictionary<string, object>)x; }
    static string T(Dictionary<string, object> d, string k) { if (!d.ContainsKey(k) || d[k] == null) return ""; return Convert.ToString(d[k]); }
    static long N(Dictionary<string, object> d, string k) { return Convert.ToInt64(d[k]); }
    static bool B(Dictionary<string, object> d, string k) { return d.ContainsKey(k) && Convert.ToBoolean(d[k]); }
    static IEnumerable<Dictionary<string, object>> Rows(object o) { return ((IEnumerable)o).Cast<object>().Select(Obj); }
    /// <summary>
    /// Materializes the rows and requires at least one that is not a folder. An empty list and a
    /// list of folders only both throw InvalidOperationException.
    /// </summary>
    static Dictionary<string, object>[] RequireFileContent(object items)
    {
        var rows = Rows(items).ToArray();
        if (!rows.Any(n => !B(n, "folder"))) throw new InvalidOperationException("Tidak ada isi file. Workspace/backup kosong belum dapat digunakan sebagai bukti pemulihan. Unggah file uji dan buat backup baru.");
        return rows;
    }
    /// <summary>
    /// A backup counts only if something was copied and nothing was skipped: (1,0) passes, while
    /// (0,0) and (1,1) fail.
    /// </summary>
    static bool BackupHasEvidence(int copied, int skipped) { return copied > 0 && skipped == 0; }
    /// <summary>
    /// The base folder is given exactly one trailing separator, so a sibling such as C:\backup-ws2
    /// does not match the prefix C:\backup-ws\. The comparison ignores case, as Windows paths do.
    /// </summary>
    private static bool IsUnderFolder(string folder, string target)
    {
        string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(target);
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A restore passes only when the planned count is above zero, every planned file was verified
    /// and the source was read completely. (2,2,true) passes, while (1,2,true) and (1,1,false)
    /// fail.
    /// </summary>
    static bool RestoreHasEvidence(int verified, int planned, bool sourceComplete) { return verified > 0 && planned > 0 && verified == planned && sourceComplete; }
    /// <summary>
    /// Runs the evidence rules on fixed inputs without touching the network, writes a JSON report
    /// to the given path and returns 0 when every check passes, 1 when any check fails, or 3 when
    /// the report cannot be written.
    /// </summary>
    static int SelfTest(string path)
    {
        var checks = new List<object>();
        bool all = true;
        // Each check adds a PASS or FAIL entry, and the overall result stays true only while every
        // check has passed.
        Action<string, bool> add = delegate(string name, bool ok)
        {
            checks.Add(new { name = name, status = ok ? "PASS" : "FAIL" });
            all = all && ok;
        };
        try
        {
            // The threw flag is reset before each rejection test, so a pass cannot carry over from
            // the previous case.
            bool threw = false;
            try { RequireFileContent(new object[0]); } catch (InvalidOperationException) { threw = true; }
            add("empty_manifest_rejected", threw);
            threw = false;
            try { RequireFileContent(new object[] { new Dictionary<string, object> { { "folder", true } } }); } catch (InvalidOperationException) { threw = true; }
            add("folder_only_manifest_rejected", threw);
            add("nonempty_manifest_accepted", RequireFileContent(new object[] { new Dictionary<string, object> { { "folder", false } } }).Length == 1);
            add("zero_backup_not_pass", !BackupHasEvidence(0, 0));
            add("partial_backup_not_pass", !BackupHasEvidence(1, 1));
            add("nonempty_backup_complete", BackupHasEvidence(1, 0));
            add("zero_restore_not_pass", !RestoreHasEvidence(0, 0, true));
            add("partial_source_not_pass", !RestoreHasEvidence(1, 1, false));
            add("missing_restored_file_not_pass", !RestoreHasEvidence(1, 2, true));
            add("nonempty_complete_restore_pass", RestoreHasEvidence(2, 2, true));
        }
        catch (Exception x) { all = false; checks.Add(new { name = "selftest_exception", status = "FAIL", error = x.GetType().Name }); }
        try
        {
            // The schema field and the per-check list are written even when an unexpected
            // exception was caught above, so the report always says which checks ran.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new { schema = "desktop170-r4-regression", status = all ? "PASS" : "FAIL", tests = checks }), System.Text.Encoding.UTF8);
        }
        catch { return 3; }
        return all ? 0 : 1;
    }
    /// <summary>
    /// Turns bytes into lowercase hex with no separators. A SHA-256 digest from Hash therefore
    /// becomes 64 characters, which DownloadOnce175 compares with the server's sha256 regardless of
    /// case.
    /// </summary>
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    static string Hash(string file) { using (var x = File.OpenRead(file))using (var h = SHA256.Create())return Hex(h.ComputeHash(x)); }
    /// <summary>
    /// Produces 32 random bytes as URL-safe Base64 with no padding: 32 bytes encode to 44
    /// characters ending in one "=", and trimming it leaves 43.
    /// </summary>
    static string Random() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and then replaces or moves it
    /// into place, so readers see either the old content or the new content in full.
    /// </summary>
    internal static void Atomic(string p, byte[] bytes) { var t = p + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllBytes(t, bytes); if (File.Exists(p)) File.Replace(t, p, null); else File.Move(t, p); }
    /// <summary>
    /// Checks the shape of the session response before anything is stored, so a malformed reply
    /// leaves the previous tokens and expiry as they were.
    /// </summary>
    void SaveTokens(Dictionary<string, object> v)
    {
        if (!T(v, "token").StartsWith("sk_") || T(v, "refresh_token").Length != 43) throw new Exception("Respons sesi tidak valid.");
        // The local expiry is 30 seconds earlier than the server's. For example, expires_in of
        // 3600 means Access starts refreshing after 3570 seconds.
        expires = DateTime.UtcNow.AddSeconds(N(v, "expires_in") - 30);
        v["local_expiry"] = expires.ToString("o");
        // The whole response, with local_expiry added, is serialized and encrypted with DPAPI for
        // the current Windows user before it is handed to StoreSession164.
        StoreSession164(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json.Serialize(v)), null, DataProtectionScope.CurrentUser));
        tokens = v;
    }
    /// <summary>
    /// Downloads into a unique part file next to the target, so a failed or partial download never
    /// touches the existing file.
    /// </summary>
    async Task DownloadOnce175(string id, long version, string path, string sha, long size) {
        var part = path + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (var response = await Request("/api/desktop/files/" + Uri.EscapeDataString(id) + "/download", "GET", null, true).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new IOException("Unduhan gagal.");
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await source.CopyToAsync(target).ConfigureAwait(false);
            }
            // The part file must have exactly the expected size and, when the cloud reports a
            // hash, the same SHA-256. Otherwise it is thrown away.
            if (new FileInfo(part).Length != size || (sha.Length > 0 && !Hash(part).Equals(sha, StringComparison.OrdinalIgnoreCase))) throw new IOException("Unduhan tidak cocok dengan cloud.");
            // The target is replaced only after the part file has been checked.
            if (File.Exists(path)) File.Replace(part, path, null); else File.Move(part, path);
        }
        finally
        {
            // The finally block removes the part file whenever it still exists, which happens only
            // when an earlier step failed.
            if (File.Exists(part)) File.Delete(part);
        }
    }
    static string PairFile { get { return Path.Combine(Root, "sync171-pair.json"); } }
    /// <summary>
    /// The report path depends on the selected pair, so reading this property throws until a pair
    /// is chosen.
    /// </summary>
    string ReportFile
    {
        get
        {
            if (syncPair == null) throw new IOException("Pilih pasangan folder terlebih dahulu.");
            return Path.Combine(Root, "sync77-last-" + syncPair.PairId + ".json");
        }
    }
    static string StartupFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Galrilor Desktop 171.lnk"); } }
    /// <summary>
    /// Wires sync, storage and tray services in order: pairs are loaded before the hash cache and
    /// the drive hydration hook, and the tray and timer come last.
    /// </summary>
    void Initialize171()
    {
        Initialize181();
        Initialize182();
        // Preview mode refreshes the sync display and stops there, without loading pairs, creating
        // a tray icon or starting the timer.
        if (previewMode182) { UpdateSync171(); return; }
        LoadPairs77();
        SyncEngine171.LoadHashes160(Path.Combine(Root, "hash160.txt"));
        VolumeFiles88.Hydrate161 = HydrateForDrive161;
        StartStream160();
        InitializeQuota88();
        tray = new NotifyIcon { Icon = Icon, Text = "Galrilor Desktop 182", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Buka GalriLor", null, (s, e) => ShowHome29());
        menu.Items.Add("Jeda / lanjutkan sinkronisasi", null, (s, e) => Toggle171());
        // Setting quitRequested first lets Closing171 skip the hide-to-tray branch for this close.
        menu.Items.Add("Tutup aplikasi", null, (s, e) => { quitRequested = true; Close(); });
        tray.ContextMenuStrip = menu;
        tray.BalloonTipClicked += (s, e) => NotifyClicked157();
        tray.DoubleClick += (s, e) => ShowHome29();
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) TrayClick126(); };
        // The timer handler is async and is not awaited by the timer, so Tick171 must cope with
        // being entered again every two seconds.
        syncTimer.Tick += async (s, e) => await Tick171();
        syncTimer.Start();
        UpdateSync171();
    }
    Button Nav171(string title, int y)
    {
        var button = new Button { Text = title, Location = new Point(16, y), Size = new Size(205, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
    /// <summary>
    /// Hides the tray, setup, login and browser windows when they exist and are not disposed, then
    /// brings the main window forward.
    /// </summary>
    void Show171()
    {
        foreach (string key in new[] { "tray", "setup", "login", "browser" })
        {
            Form window;
            if (windows29.TryGetValue(key, out window) && !window.IsDisposed) window.Hide();
        }
        BringForward85(this);
    }
    /// <summary>
    /// A user close without quitRequested only hides the window while sync pairs, the explorer or
    /// the mirror are active. A busy transfer delays the exit until it ends. Otherwise the services
    /// are stopped and the shared HttpClient is disposed.
    /// </summary>
    void Closing171(object sender, FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing && !quitRequested)
        {
            if (AnyEnabled77() || explorer82 != null || mirror87 != null) { e.Cancel = true; Hide(); return; }
        }
        if (busy && e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling here and setting the exit and yield flags lets the running transfer
            // finish, and clearing the queue keeps a queued folder from starting.
            e.Cancel = true;
            exitRequested107 = true;
            syncYield100 = true;
            queuedUi100 = null;
            if (homeSync93 != null) homeSync93.Text = "Menutup setelah transfer saat ini selesai…";
            if (homeFolders93 != null) homeFolders93.Text = "Backup otomatis dilanjutkan saat GalriLor dibuka kembali.";
            return;
        }
        // A failure while stopping the explorer is logged, and the rest of the shutdown still
        // runs.
        try { StopExplorer82(); }
        catch (Exception x) { Note(x.Message); }
        StopStream160();
        syncTimer.Stop();
        DisposeWatchers77();
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        client.Dispose();
    }
    /// <summary>
    /// The account label shows the identity and the workspace name, and it is updated only once
    /// that label exists.
    /// </summary>
    void UpdateAccount171()
    {
        if (accountLabel != null) accountLabel.Text = identity + "  /  " + workspaceName;
    }
}
