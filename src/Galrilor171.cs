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
        Add("Buka file cloud", OpenCloudSelected78);
        Add("Edit teks", EditSelectedText79);
        Add("Edit foto", EditSelectedPhoto80);
        Add("Backup isi workspace", Backup);
        Add("Pulihkan backup", Restore);
        Add("Backup semua versi", BackupAll173);
        Add("Pulihkan semua versi", RestoreAll173);
        Add("Lanjutkan pemulihan", ResumeAll175);
        Add("Buka web / uji browser", OpenWeb);
        Add("Keluar", Logout);
        // A double-click runs the same action as the download button, which also opens folders and
        // spreadsheets.
        list.DoubleClick += async (s, e) => await Run(DownloadSelected);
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
    /// Returns the cached token while it is valid. Otherwise one caller refreshes it and the
    /// callers waiting on the semaphore reuse the new token.
    /// </summary>
    async Task<string> Access()
    {
        if (tokens == null) throw new UnauthorizedAccessException("Belum masuk.");
        if (DateTime.UtcNow < expires) return T(tokens, "token");
        await tokenLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The expiry is checked a second time after the lock is taken, because another caller
            // may have finished a refresh while this one waited.
            if (DateTime.UtcNow < expires) return T(tokens, "token");
            var b = Encoding.UTF8.GetBytes(json.Serialize(new { refresh_token = T(tokens, "refresh_token"), workspace_name = T(tokens, "workspace_name"), device_fingerprint = Fingerprint() }));
            using (var c = new StringContent(System.Text.Encoding.UTF8.GetString(b), System.Text.Encoding.UTF8, "application/json"))
            using (var r = await client.PostAsync(Api + "/api/desktop/refresh-session", c).ConfigureAwait(false))
            {
                string t = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Any refresh response that is not a success becomes UnauthorizedAccessException,
                // and tokens and expires stay unchanged.
                if (!r.IsSuccessStatusCode) throw new UnauthorizedAccessException("Sesi berakhir. Masuk kembali.");
                SaveTokens(Obj(json.DeserializeObject(t)));
                return T(tokens, "token");
            }
        }
        finally { tokenLock.Release(); }
    }
    /// <summary>
    /// Sends one API call with at most three attempts. A JSON body takes precedence over raw bytes,
    /// and when auth is set the bearer token is fetched fresh from Access on every attempt.
    /// </summary>
    async Task<HttpResponseMessage> Request(string path, string method, object body, bool auth, byte[] bytes = null, long offset = 0, CancellationToken cancellation = default(CancellationToken))
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var m = new HttpRequestMessage(new HttpMethod(method), Api + path);
            // The token is requested inside the loop, so a retry after a long wait can pick up a
            // token that was refreshed in the meantime.
            if (auth) m.Headers.TryAddWithoutValidation("Authorization", "Bearer " + await Access().ConfigureAwait(false));
            if (body != null) m.Content = new StringContent(System.Text.Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(json.Serialize(body))), System.Text.Encoding.UTF8, "application/json");
            else if (bytes != null) m.Content = new ReadOnlyBytesContent145(bytes);
            // The Upload-Offset header is sent only for offsets above zero, so the first chunk
            // goes without it.
            if (offset > 0) m.Headers.TryAddWithoutValidation("Upload-Offset", offset.ToString());
            HttpResponseMessage r;
            // When sending throws, the method waits 4^attempt seconds (1 s, then 4 s) and tries
            // again; the third failure is rethrown to the caller.
            try { r = await client.SendAsync(m, cancellation).ConfigureAwait(false); }
            catch { if (attempt == 2) throw; await Task.Delay((int)Math.Pow(4, attempt) * 1000, cancellation).ConfigureAwait(false); continue; }
            if (r.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 403 whose body mentions sync_pair_paused triggers the pair deactivation
                // handling, but the response is still returned to the caller.
                if (text.IndexOf("sync_pair_paused", StringComparison.Ordinal) >= 0) HandlePairDeactivation101();
            }
            // Payment Required and Insufficient Storage are never retried: the quota block handler
            // runs and an IOException ends the call.
            if (r.StatusCode == System.Net.HttpStatusCode.PaymentRequired || r.StatusCode == System.Net.HttpStatusCode.InsufficientStorage) { HandleQuotaBlock88(); throw new IOException("Kapasitas GalriLor terbatas."); }
            // A 429 or a 5xx response is retried after the same 1 s and 4 s waits. On the third
            // attempt that response is returned as it is.
            if (attempt < 2 && ((int)r.StatusCode == 429 || (int)r.StatusCode >= 500)) { await Task.Delay((int)Math.Pow(4, attempt) * 1000, cancellation).ConfigureAwait(false); continue; }
            return r;
        }
        throw new IOException("Permintaan gagal berulang.");
    }
    /// <summary>
    /// Shows the login window. Only the mode strings "signup" and "add_computer" are recognized,
    /// and anything else falls back to a normal login.
    /// </summary>
    async Task Login(string mode = "")
    {
        string fingerprint = Fingerprint();
        string openMode = mode == "signup" ? "signup" : (mode == "add_computer" ? "add_computer" : "login");
        string openUser = (openMode == "add_computer" ? "Tambah komputer baru ke workspace ini" : "Masuk");
        ShowWindow29("login", delegate
        {
            Func<Panel> form = null;
            // The builder delegate is stored in a variable it can reach itself, so the error
            // handler can replace the failed panel with a fresh one.
            form = delegate
            {
                var p = Card29(true);
                Label explainer = new Label { Text = openMode == "signup" ? "Login ini menambah komputer ke workspace yang akan Anda buat. Anda akan diminta memilih nama sebelum login diteruskan." : (openMode == "add_computer" ? "Login ini menambahkan komputer baru tanpa memindahkan workspace atau membuat folder baru." : "Masukkan akun GalriLor. Browser hanya untuk permohonan token, tidak disimpan."), Location = new Point(16, 84), Size = new Size(PageWidth29 - 72, 40), ForeColor = Theme29.Muted };
                Button open = AccentButton29(openUser, Point.Empty, 178, 38); open.Anchor = AnchorStyles.Top | AnchorStyles.Left; open.Click += async (s, e) =>
                {
                    // The state value is two concatenated GUIDs, 64 hex characters, and
                    // ListenCallback144 checks it against the browser callback.
                    string state = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    tokenRequest = NewTokenRequest144(out var request);
                    pending = new System.Collections.Generic.Dictionary<string, object>(){{"state", state},{"verifier", tokenRequest.Verifier},{"code_challenge", tokenRequest.Challenge},{"computer_name", Environment.MachineName},{"device_fingerprint", fingerprint}};
                    netLog.Clear(); Note("API dan token browser disiapkan");
                    roomTimer.Stop();
                    try
                    {
                        // Port 0 lets the operating system choose a free port on the loopback
                        // interface. The chosen port is then built into the redirect URI.
                        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                        listener.Start();
                        callbackRequestCancellation = new CancellationTokenSource();
                        // The callback listener starts before the browser opens, so an early
                        // redirect still finds it listening.
                        var callback = ListenCallback144(listener, state, request.CodeVerifier, callbackRequestCancellation.Token);
                        redirect = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/";
                        string auth = Api + "/api/desktop/start-login?mode=" + Uri.EscapeDataString(openMode) + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&state=" + Uri.EscapeDataString(state) + "&challenge=" + Uri.EscapeDataString(request.CodeChallenge) + "&fingerprint=" + Uri.EscapeDataString(fingerprint) + "&computer=" + Uri.EscapeDataString(Environment.MachineName);
                        SafeStart85(auth, false, "browser login");
                        Note("Browser terbuka");
                        var room = await callback;
                        // A null callback result is treated as a timeout. The catch block then
                        // clears pending and rebuilds the login panel.
                        if (room == null)
                            throw new TimeoutException("Verifikasi browser belum diterima. Login dibatalkan dengan aman; coba lagi bila Anda memang mencoba login.");
                        // The code is read with an upper limit of 4096 characters, and a missing
                        // value stops the login before any exchange is attempted.
                        var code = SafeString171(room, "code", null, 4096);
                        if (code == null)
                            throw new IOException("Kode login tidak lengkap.");
                        // The tokens from the exchange pass the same shape checks in SaveTokens as
                        // a refresh does, and the workspace name is cut to 120 characters for
                        // display.
                        SaveTokens(Obj(json.DeserializeObject(await Exchange144(code, request))));
                        workspaceName = SafeString171(tokens, "workspace_name", T(tokens, "workspace_name"), 120);
                        Note("Login berhasil; memuat folder cloud");
                        if (callbackRequestCancellation != null) { callbackRequestCancellation.Dispose(); callbackRequestCancellation = null; }
                        ShowTask29(delegate { ShowWindow29("profile", ProfileView29); });
                    }
                    catch (Exception ex) { pending = null; roomTimer.Stop(); if (callbackRequestCancellation != null) { callbackRequestCancellation.Dispose(); callbackRequestCancellation = null; } Note(ex.Message); p.Controls.Clear(); p.Controls.Add(form()); }
                }; p.Controls.Add(open);
                Label status = Label29("Menunggu browser", 16, 132, PageWidth29 - 72); status.Name = "loginStatus"; p.Controls.Add(status);
                return p;
            };
            // The page starts with the first built panel, and the catch above swaps later panels
            // into that same card.
            return new SettingsPage29 { Margin = new Padding(0, 0, 0, 34), Controls = { form() } };
        });
    }
    /// <summary>
    /// Confirms the session against the /me endpoint before the home view is shown and the current
    /// folder is loaded. A null reply only logs a note.
    /// </summary>
    async Task Session()
    {
        if (await Say29(delegate { return Json("/api/desktop/me", Get("/api/desktop/me")); }) == null) { Note("Sesi masih perlu diperbarui. Masuk kembali bila diminta."); return; }
        ShowHome29(); SetSync148(true, "Sesi tersambung. Menyiapkan folder…", false); await RefreshFiles().ConfigureAwait(false);
    }
    /// <summary>
    /// Loads the current folder's listing. nodes181 is replaced with a new list and filled while
    /// freshLock is held, and Fill181 draws it inside the same lock.
    /// </summary>
    async Task RefreshFiles()
    {
        var o = (System.Collections.Generic.Dictionary<string, object>)await Say(() => Json("/api/desktop/files?parent_id=" + Uri.EscapeDataString(folder), Get("/api/desktop/files?parent_id=" + Uri.EscapeDataString(folder))));
        UpdateAccount171();
        current = BrowsableNodes181(o);
        nodes181 = new List<Dictionary<string, object>>();
        await freshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var item in Rows(Bootstrap44(o, "items"))) nodes181.Add(item);
            Fill181();
        }
        finally { freshLock.Release(); }
    }
    /// <summary>
    /// Asks the server for the parent of the current folder, makes that the current folder and
    /// reloads the listing.
    /// </summary>
    async Task Up()
    {
        var r = await Say(() => Json("/api/desktop/tree-parent?id=" + folder, Get("/api/desktop/tree-parent?id=" + Uri.EscapeDataString(folder)))); folder = T(Obj(r), "id"); await RefreshFiles().ConfigureAwait(false);
    }
    async Task OpenWeb()
    {
        await Say(() => Json("/api/desktop/exchange", Post("/api/desktop/exchange", new { destination = "web" }))); Note("Web terbuka");
    }
    /// <summary>
    /// The server logout is attempted and its errors are ignored. After that the local tokens and
    /// expiry are always cleared and the sign-in view is shown.
    /// </summary>
    async Task Logout()
    {
        if (tokens != null) try { await Json("/api/desktop/logout", Post("/api/desktop/logout", new { }, false)); } catch { }
        tokens = null;
        // When the local credential store cannot be cleared, the user is warned, but the sign-out
        // still finishes.
        try { CredentialStore171.Clear(Path.Combine(Root, ".galrilor171.session")); }
        catch
        {
            Note("Peringatan: komputer ini ditutup di GalriLor, tetapi brankas lokal tidak dapat dibersihkan sepenuhnya.");
        }
        expires = DateTime.MinValue; ShowAuth29(); Note("Keluar");
    }
    /// <summary>
    /// Uploads a file as sequential PATCH chunks into one upload session and then completes it. The
    /// session id from the first chunk must come back on every later chunk.
    /// </summary>
    async Task<Dictionary<string, object>> Upload(string file, string destination, string name, SyncItem171 previous = null, bool photo = false)
    {
        FileInfo info = new FileInfo(file);
        long size = info.Length;
        string countedName = SafeString171(name, "name", ST("new_file"), 512);
        Note((previous != null ? ST("updating") : ST("uploading")) + " " + countedName);
        var buffer = new byte[UploadBufferBytes161]; long offset = 0; string init = null;
        using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
        {
            // The loop always runs at least once, because init is still null on the first pass. A
            // zero-byte file therefore sends one empty chunk, which creates the session.
            while (init == null || offset < size)
            {
                // Each read is capped at the bytes still expected. With a buffer of B bytes and a
                // file of 2.5×B, the chunks start at offsets 0, B and 2B, and the last one is
                // 0.5×B long.
                int read = size == 0 ? 0 : await src.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, size - offset)).ConfigureAwait(false);
                // If the stream ends before the size read at the start, the file has shrunk since
                // then, and the upload stops with an IOException.
                if (read <= 0 && size > 0) throw new IOException("BELUM LULUS: ukuran berubah atau offset tidak cocok");
                var chunk = new byte[read]; Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                using (var response = await Request(
                    "/api/desktop/uploads/chunk?offset=" + offset.ToString() + "&total_size=" + size.ToString() + (photo ? "&type=photo" : ""),
                    "PATCH", null, true, chunk, offset).ConfigureAwait(false))
                {
                    var value = Obj(json.DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                    if (!response.IsSuccessStatusCode) throw new IOException("BELUM LULUS: chunk cloud ditolak");
                    if (init == null) init = T(value, "id");
                    else if (T(value, "id") != init) throw new IOException("BELUM LULUS: sesi unggah berubah; bukti tidak ditulis");
                }
                offset += read;
            }
        }
        // When a previous item is given, its version is sent as base_version so the server can
        // check that the file has not changed since. Photo uploads add type=photo with "?" or "&"
        // as the query requires.
        string query = previous != null ? "?base_version=" + previous.Version : "";
        if (photo) query += (query.Length > 0 ? "&" : "?") + "type=photo";
        using (var response = await Request("/api/desktop/uploads/" + Uri.EscapeDataString(init) + "/complete" + query, "POST", null, true).ConfigureAwait(false))
        {
            var body = Obj(json.DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
            if (!response.IsSuccessStatusCode) throw new IOException("Unggah gagal.");
            return body;
        }
    }
    /// <summary>
    /// With no selection, pending conversions are started through upload179 and their failures are
    /// ignored. With a selection, a saved path is used: a file is uploaded with a progress dialog,
    /// and a folder is uploaded or queued.
    /// </summary>
    async Task UploadSelected()
    {
        if (current == null || list.SelectedItems.Count == 0) { List<Dictionary<string, object>> converted = null; try { converted = await Say(() => upload179(folder, 1L, null, seen179())).ConfigureAwait(false); } catch { } if (converted != null && converted.Count > 0) { Note("Converting " + converted.Count); await RefreshFiles().ConfigureAwait(false); } return; }
        var path = system85.SavedText85("upload:" + folder); if (path == null || path.Trim().Length == 0) return; path = path.Trim(); if (File.Exists(path))
        {
            Func<Task> startUpload = async delegate { await Say(() => Upload(path, folder, Path.GetFileName(path))); await RefreshFiles().ConfigureAwait(false); };
            using (var progress = new UploadProgressForm121(startUpload)) progress.ShowDialog(this); return;
        }
        if (!Directory.Exists(path)) { Note("File tidak ditemukan"); return; }
        // While the window is hidden, only one folder import runs at a time. A request made while
        // busy replaces the queued path and does not start a second transfer.
        if (!Visible)
        {
            if (!busy) { busy = true; queuedUi100 = null; Note("Mengunggah folder: " + path); BeginInvoke(new System.Action<string>(AbsorbSync148), path); }
            else { queuedUi100 = path; Note("Folder masuk antrean setelah transfer saat ini"); }
            return;
        }
        Func<Task> startFolder = async delegate { await UploadFolder(path, folder); await RefreshFiles().ConfigureAwait(false); };
        using (var progress = new UploadProgressForm121(startFolder)) progress.ShowDialog(this);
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
    /// <summary>
    /// The selected row is matched to current.Nodes through the id in its Tag. When no node
    /// matches, the selection is refreshed and nothing is downloaded.
    /// </summary>
    async Task DownloadSelected()
    {
        if (current == null || list.SelectedItems.Count == 0) return; var i = current.Nodes.FirstOrDefault(n => N(n, "id") == Convert.ToInt64(list.SelectedItems[0].Tag)); if (i == null) { await RefreshSelected112().ConfigureAwait(false); return; }
        // Folders are opened in place and spreadsheets go to the cloud opener. Only other files
        // lead to the save dialog, which has the overwrite prompt turned off.
        if (B(i, "folder")) { folder = T(i, "id"); await RefreshFiles().ConfigureAwait(false); return; } if (B(i, "spreadsheet")) { await OpenCloudSelected78().ConfigureAwait(false); return; } var file = dialog(new SaveFileDialog { FileName = SafeString171(T(i, "name"), "name", "download.bin", 180), Filter = "All files|*.*", OverwritePrompt = false }); if (file == null) return;
        // The cloud path must pass both guards, and the local target must be accepted by
        // AllowNewSync233031, or the download is abandoned without a note.
        if (ContainsRelativeTraversal236168(T(i,"path")) || !SameCloudGraphSubtree236168(T(i,"drive_key"),T(i,"path")))
            return;
        if (!AllowNewSync233031(file, T(i, "path"), directory: false))
            return;
        var id = N(i, "id"); var version = N(i, "version"); var path = file;
        try { await RepeatSafe(() => DownloadOnce175(id.ToString(), version, path, T(i, "sha256"), N(i, "size"))); Note("Diunduh " + system85.DisplayNameSafe(path)); }
        catch (Exception e) { Note((e is TimeoutException || (e.Message ?? "").IndexOf("authority_unknown", StringComparison.OrdinalIgnoreCase) >= 0) ? "ReconcileRequired: sinkronisasi ditunda" : "Unduh gagal"); }
    }
    /// <summary>
    /// Copies the workspace's mirror paths into a fresh local backup folder, but only after access
    /// control distribution has been confirmed complete. Any failure in that check skips the
    /// backup.
    /// </summary>
    async Task Backup()
    {
        try
        {
            // Pending is -1 when the selective recovery proof fails, and the confirmation call
            // runs only when pending is 0. Anything other than a count of 0 together with Complete
            // stops the backup.
            int pending = await SelectiveRecoveryProof225105() ? RecoveryIdentityPending225002("hak_akses") : -1;
            int confirmed = pending == 0 ? await Confirmations225002(T(tokens, "workspace_id")) : MirrorResult225083.Pending;
            if (pending != 0 || confirmed != MirrorResult225083.Complete)
            {
                Note(confirmed == MirrorResult225083.Unavailable
                    ? "ReconcileRequired: snapshot tidak terkonfirmasi; backup dilewati."
                    : "Backup dilewati: distribusi access_control ke server belum selesai.");
                return;
            }
        }
        catch (Exception exception)
        {
            Note(ControlDistributionError225018(exception)
                ? "ReconcileRequired: status access_control belum terbaca; backup dilewati."
                : "Backup dilewati: status distribusi access_control belum dapat dibaca.");
            return;
        }
        // An existing backup folder is renamed with a timestamp, never deleted. Before each file
        // is copied, the target must lie under the root and the snapshot must still be trusted.
        // CopyFile returning 0 counts a copy, 1 counts a skip, and any other value sets skipped to
        // 100000 and stops the loop, which makes BackupHasEvidence fail.
        var list = await Say(() => Json("/api/desktop/mirror-paths", Get("/api/desktop/mirror-paths"))); var ws = T(tokens, "workspace_slug"); string root = Path.Combine(Root, "backup-" + ws); if (Directory.Exists(root)) Directory.Move(root, root + "-retirada-" + DateTime.Now.ToString("yyyyMMddHHmmss")); int count = 0, skipped = 0; bool snapshotFailedClosed = false; foreach (var it in Rows(list)) { string p = T(it, "path"); if (!B(it, "folder")) { int status; string target = Path.Combine(root, p); if (!IsUnderFolder(root, target)) { Note("Dilewati, jalur di luar folder backup: " + p); skipped++; continue; } if (!currentBackupSnapshotStillTrusted225083(root, ws, T(tokens, "workspace_id"))) { OutcomeProof225019.RecordAndWaitSync163(p, "E8backup", "ReconcileRequired: snapshot changed before copy"); skipped++; snapshotFailedClosed = true; break; } status = await CopyFile(it, target, skipOlderLocalFile225020: true); if (status == 0) count++; else if (status == 1) skipped++; else { skipped = 100000; snapshotFailedClosed = true; break; } } } if (BackupHasEvidence(count, skipped)) Note("Backup lokal selesai: " + count + " file; " + skipped + " dilewati."); else Note("Backup tidak lulus: minimal satu file harus disalin tanpa error; " + (snapshotFailedClosed ? "snapshot berubah atau gagal diproses" : skipped + " dilewati") + ".");
    }
    /// <summary>
    /// Restores files from a chosen local folder into the current cloud folder, and ends with
    /// RestoreHasEvidence comparing the verified uploads against the planned ones.
    /// </summary>
    async Task Restore()
    {
        // When ControlStream225045 returns a dictionary, the restore stops before any folder is
        // chosen.
        var dialogResult = await ControlStream225045("cli_restore_selected", 2, false); if (dialogResult is Dictionary<string,object>) return;
        // A missing role_id causes the session to be reloaded before the permission state is read
        // on the next line.
        if (string.IsNullOrEmpty(T(tokens, "role_id"))) await Session().ConfigureAwait(false);
        if (ProductState225032("hak_akses") != "Active") { Note("Akun ini tidak memiliki izin akses."); return; }
        var directory = dialog(new FolderBrowserDialog { Description = "Pilih folder backup" }); if (directory == null) return;
        directory = directory.Trim();
        // Visible files under .sync-archive add to the exact count only. For every other file that
        // is observed, planned goes up by one; oversized files are counted as skipped yet stay
        // planned, so verified can no longer equal planned and the restore does not pass. Each
        // pending entry keeps the path, relative path, length and SHA-256.
        int exact = 0, skipped = 0, verified = 0, planned = 0; bool sourceComplete = true; var pending = new List<Tuple<string, string, long, string>>(); foreach (var local in await Files(Path.Combine(directory, ".sync-archive"))) exact += await CountVisible(local); foreach (var local in await Files(directory)) { bool fileObserved = false; sourceComplete = await WithoutArchive(directory, local, async delegate { int visible = await CountVisible(local); exact += visible; fileObserved = visible > 0; return 0; }) && sourceComplete; if (!fileObserved) continue; planned++; var oversized = await WithoutArchive(directory, local, async delegate { if (new FileInfo(local).Length > MaxUploadBytes) { Note("Tidak dipulihkan, ukuran file melebihi 2 GiB"); skipped++; return true; } return false; }); if (oversized) continue; pending.Add(Tuple.Create(local, Relative(directory, local), new FileInfo(local).Length, Hash(local))); }
        // When visible files exist and there are known conflicts, the restore stops before
        // anything is uploaded.
        if (exact > 0 && conflicts153.Count > 0) { Note("Aktivitas existing tidak memperoleh swap paksa atau penutupan paksa."); return; }
        // A false confirmation cancels the restore. A null confirmation reloads the session if
        // needed and prints the note about the first 200 entries.
        var confirmation = await ConfirmExternalAccessChange225104(pending.Count + skipped, "pemulihan dari " + Path.GetFileName(directory.TrimEnd('\\', '/'))); if (confirmation == false) return; if (confirmation == null) { if (string.IsNullOrEmpty(T(tokens, "role_id"))) await Session().ConfigureAwait(false); if (pending.Count + skipped > 200) { Note("Dari folder dipilih, 200 entri pertama diproses dan tersisa dilewati. Bagi folder bila perlu kategori terpisah."); } }
        // A file with the same name in the current listing becomes the previous item, so its
        // version goes with the upload as base_version. Only uploads that finish raise verified,
        // and each failure is logged on its own.
        foreach (var item in pending) try { if (!await Dedup("/api/desktop/dedup/restore-source", item.Item1, item.Item2)) continue; var existing = system85.SameName85(current == null ? new Dictionary<string, object>[0] : current.Nodes, Path.GetFileName(item.Item1)); await Repeat(() => Upload(item.Item1, folder, Path.GetFileName(item.Item1), existing != null && existing.IsFile ? new SyncItem171 { Id = existing.Id, Version = existing.Version, Hash = existing.Sha, Path = existing.Path } : null)); Note("Dipulihkan " + Path.GetFileName(item.Item1)); verified++; } catch (Exception e) { Note("Tidak dilewati: " + e.Message); }
        if (RestoreHasEvidence(verified, planned, sourceComplete)) Note("Pemulihan selesai: " + verified + " file terverifikasi."); else Note("Pemulihan tidak lulus: sumber harus lengkap dan setiap berkas direncanakan harus terverifikasi (" + verified + "/" + planned + " " + (sourceComplete ? "complete" : "source_unfinished") + ", " + skipped + " tidak dihitung).");
        await RefreshFiles().ConfigureAwait(false);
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
