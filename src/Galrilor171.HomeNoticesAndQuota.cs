/*
 * Drives the home page, search, notifications, account quota, the virtual drive and the
 * registration of laptop folders for backup. Sync reports are stored in homeReports93 by pair id.
 * UpdateHome93 and UpdateSimple95 then read them to build the status text, the home labels and the
 * notice list. AcceptQuota88 keeps the quota snapshot in quota88, which refreshes the labels and
 * is required before MountVolume88 can mount a drive. Registration scans the folder, makes sure
 * the cloud folder exists, asks the user to confirm, replaces the pair in pairs77, saves the pair
 * set and runs a first sync. Every view counts only the pairs that PairStore77.Bound accepts for
 * the current identity and workspace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    /// <summary>
    /// Stores the latest report for a pair and turns it into a customer activity line. A reported
    /// issue takes priority over transfer counts.
    /// </summary>
    private void RecordSyncReport93(SyncPair171 pair, SyncReport171 report) {
        // Reports for pairs that belong to another identity or workspace are dropped, so a stale
        // sync cannot touch the current session's home state.
        if (!PairStore77.Bound(pair, identity, workspace)) return;
        homeReports93[pair.PairId] = report;
        SyncNotice157(pair, report);
        RecordIssueReport100(pair, report);
        var issue = HomeState93.Issue(report);
        if (issue.Length > 0) { AppendCustomerActivity93(pair.RemoteName + " · " + issue + " Buka Rincian pada Aktivitas."); return; }
        // Writes a line only when something moved. For example, Uploaded 3 and Downloaded 0 gives
        // "3 file diunggah, 0 file diunduh.", while 0 and 0 writes nothing.
        if (report.Uploaded + report.Downloaded > 0) AppendCustomerActivity93(pair.RemoteName + " · " + report.Uploaded + " file diunggah, " + report.Downloaded + " file diunduh.");
    }
    /// <summary>
    /// Resets the per-session home state: cycle issue, progress, transfers, search mode, stored
    /// reports and activity. Activity lists are reset to their single placeholder row.
    /// </summary>
    void ClearHomeSession93() {
        cycleIssue100 = "";
        progress100 = null;
        ClearTransfers98();
        allSearch95 = false;
        if (globalSearch95 != null) globalSearch95.Clear();
        homeReports93.Clear(); customerActivity93.Clear();
        // Disposed list views are removed first, so the loop below never writes to a control that
        // has already been destroyed.
        customerLists93.RemoveAll(x => x.IsDisposed);
        foreach (var view in customerLists93) { view.Items.Clear(); view.Items.Add("Belum ada transfer file pada sesi ini."); }
    }
    /// <summary>
    /// Recomputes the home card from current connection, pair and quota state. It is safe to call
    /// repeatedly and returns early before the home page has been built.
    /// </summary>
    void UpdateHome93() {
        if (homeSync93 == null) return;
        // Counts as connected only when tokens exist and a workspace is selected; being signed in
        // without a workspace is not enough.
        var connected = tokens != null && !string.IsNullOrEmpty(workspace);
        var own = pairs77.Pairs.Where(p => PairStore77.Bound(p, identity, workspace)).ToArray();
        var active = own.Count(x => x.Enabled);
        // The resume button appears only when folders are saved but none is enabled, meaning every
        // pair is paused.
        homeResume107.Visible = connected && own.Length > 0 && active == 0;
        homeResume107.Enabled = !busy && !pairsFault77 && !exitRequested107;
        homeSync93.Text = HomeState93.Sync(connected, pairsFault77, syncExecuting, NetworkHeld76(), own.Length, active);
        homeFolders93.Text = own.Length == 0 ? "Folder belum dipilih. Gunakan tombol backup untuk memulai." : active == 0 ? own.Length + " folder tersimpan. Pilih Lanjutkan sinkronisasi untuk mengaktifkan kembali backup otomatis." : active + " dari " + own.Length + " folder aktif. Perubahan diperiksa otomatis saat aplikasi berjalan.";
        // Overrides the normal status when sync is idle and at least one of this user's pairs has
        // a stored report whose issue text is not empty.
        if (connected && active > 0 && !syncExecuting && !pairsFault77 && own.Any(p => homeReports93.ContainsKey(p.PairId) && HomeState93.Issue(homeReports93[p.PairId]).Length > 0)) { homeSync93.Text = "Beberapa file perlu perhatian"; homeFolders93.Text = "Lihat Aktivitas untuk transfer tertunda atau salinan konflik. Rincian teknis tersedia dari halaman tersebut."; }
        var quota = quota88.Get(DriveBinding84);
        // The bar uses a scale of 0 to 1000. For example, Used 250 and Total 1000 gives 250, usage
        // above the total is clamped to 1000, and a missing quota or a zero total gives 0. The bar
        // is hidden while syncCard153 exists.
        if (homeQuota93 != null) { homeQuota93.Visible = quota != null && syncCard153 == null; homeQuota93.Value = quota == null || quota.Total <= 0 ? 0 : (int)Math.Max(0d, Math.Min(1000d, (double)quota.Used / (double)quota.Total * 1000d)); }
        UpdateSimple95(connected, own, active);
        UpdateProgress100();
        // The button's Tag records the style it last received, so colours, radius and border
        // change only when the sign-in state flips rather than on every refresh.
        if (headerAccount93 != null) { var button = headerAccount93 as DesignButton83; headerAccount93.Text = connected ? Initials126.Of(identity) : "Masuk"; var tag = connected ? "primary29" : "action29"; if (button != null && !Equals(button.Tag, tag)) { button.Tag = tag; button.Radius99 = connected ? 20 : 14; button.BackColor = connected ? Accent83 : Panel29; button.ForeColor = connected ? OnAccent126 : Text29; button.FlatAppearance.BorderSize = connected ? 0 : 1; button.AccessibleName = connected ? "Menu profil" : "Masuk"; } if (headerAccount93.Parent != null) headerAccount93.Parent.PerformLayout(); }
        Refresh153(false);
    }
    async Task OpenHomeFolder93() {
        // Opens the first bound pair whose local root still exists. Explorer is started on the
        // thread pool so the UI thread does not wait on the process launch.
        var pair = pairs77.Pairs.Where(p => PairStore77.Bound(p, identity, workspace)).FirstOrDefault(p => Directory.Exists(p.LocalRoot));
        if (pair == null) { Note("Belum ada folder GalriLor yang siap dibuka."); return; }
        await Task.Run(() => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pair.LocalRoot + "\"") { UseShellExecute = true }));
    }
    void PresentMain93() {
        // Hides any of these secondary windows that are open, then shows the home page in front.
        foreach (var key in new[] { "login", "browser", "tray", "setup" }) { Form sub; if (windows29.TryGetValue(key, out sub) && !sub.IsDisposed) sub.Hide(); }
        SelectPage181("home"); UpdateHome93(); BringForward85(this);
    }
    /// <summary>
    /// In background mode, outside preview, the window handle is still created so handle-based work
    /// can run, but the form itself stays hidden.
    /// </summary>
    protected override void SetVisibleCore(bool value) { if (value && !previewMode182 && GalrilorEntry85.Background95) { if (!IsHandleCreated) CreateHandle(); base.SetVisibleCore(false); } else base.SetVisibleCore(value); }
    void InitializeBackground95() {
        if (previewMode182) return;
        // The timer drives one configuration attempt per tick. ConfigureBackgroundTask95 stops the
        // timer first, so each start gives at most one run.
        backgroundTaskTimer95.Tick += async (s, e) => await ConfigureBackgroundTask95();
        FormClosed += (s, e) => { backgroundTaskTimer95.Stop(); backgroundTaskTimer95.Dispose(); };
    }
    /// <summary>
    /// Builds the header with the search box, pause, settings and account buttons. It also creates
    /// hidden heading and account labels that other code expects to exist.
    /// </summary>
    Control SearchHeader95(Button account) {
        var shell = new HomeCard100 { Name = "SearchBar99", Tag = "card83" };
        var glass = Icon83("search", "Cari di GalriLor", () => SearchWorkspace95(), false);
        globalSearch95 = new TextBox { BorderStyle = BorderStyle.None, MaxLength = 160, AccessibleName = "Cari di GalriLor", Font = Fonts126.Make(12f, FontStyle.Regular) };
        // The hint text is sent through SearchCue99 once the handle exists, because the message
        // needs a real window handle. This happens only on NT platforms.
        globalSearch95.HandleCreated += (s, e) => { if (Environment.OSVersion.Platform == PlatformID.Win32NT) SearchCue99(globalSearch95.Handle, 0x1501, new IntPtr(1), "Cari di GalriLor"); };
        // Enter runs a search. Escape on a non-empty box clears it and searches again, which
        // leaves search mode because the text is now empty.
        globalSearch95.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; await SearchWorkspace95(); } else if (e.KeyCode == Keys.Escape && !string.IsNullOrEmpty(globalSearch95.Text)) { globalSearch95.Clear(); await SearchWorkspace95(); } };
        headerPause95 = SafeIcon100("pause", "Jeda / lanjutkan sinkronisasi", () => Toggle171()); var settings = SafeIcon100("settings", "Pengaturan", () => ShowWindow29("settings", SettingsView29));
        account.AccessibleName = "Profil akun atau masuk";
        var header = new SearchHeader107(shell, glass, globalSearch95, headerPause95, settings, account);
        tips99.SetToolTip(headerPause95, "Jeda / lanjutkan sinkronisasi"); tips99.SetToolTip(settings, "Pengaturan"); tips99.SetToolTip(account, "Profil akun");
        FormClosed += (s, e) => tips99.Dispose();
        heading181 = new Label { Visible = false };
        accountLabel = new Label { Visible = false };
        return header;
    }
    void BuildNotifications95() {
        var page = Page181("notifications", "Notifikasi");
        notificationSummary95 = Caption181("Tidak ada masalah yang perlu perhatian.", ink, 14f);
        page.Controls.Add(notificationSummary95);
        // Five hidden label slots are made here and filled by UpdateSimple95. Notices beyond the
        // fifth are counted in the summary but get no slot.
        for (var i = 0; i < 5; i++) { var slot = Caption181("", ink, 11f); slot.Visible = false; slot.Margin = new Padding(0, 8, 0, 20); page.Controls.Add(slot); notificationLabels95.Add(slot); }
        page.Controls.Add(Action181("Buka folder GalriLor", OpenHomeFolder93));
        page.Controls.Add(Action181("Kelola folder backup", () => ShowTask29(() => ShowWindow29("pairs", PairsView77))));
        // The retry action calls ConfigureBackgroundTask95 directly, outside the timer.
        page.Controls.Add(Action181("Coba lagi backup arsip", () => ConfigureBackgroundTask95()));
        page.Controls.Add(Action181("Backup arsip ke PC", () => ShowTask29(() => SelectPage181("backup"))));
        page.Controls.Add(Action181("Rincian drive", () => ShowTask29(() => ShowWindow29("explorer", ExplorerView82))));
        page.Controls.Add(Action181("Rincian teknis", () => ShowTask29(() => SelectPage181("details"))));
    }
    /// <summary>
    /// Builds the notice list from stored reports and session flags, then updates the attention
    /// text, the notification page and the pause button.
    /// </summary>
    void UpdateSimple95(bool connected, SyncPair171[] own, int active) {
        if (homeAttention95 == null) return;
        // Only pairs that already have a stored report add results. Pairs not yet synced are
        // skipped here.
        var results = own.Where(p => homeReports93.ContainsKey(p.PairId)).Select(p => homeReports93[p.PairId]);
        // The drive counts as a problem when it is blocked, or when the app is not busy, an
        // automatic mount was tried for the current binding, and no drive letter resulted.
        var notices = CustomerState95.Notices(connected, driveBlocked91 || (!busy && driveAutoAttempt84 == DriveBinding84 && string.IsNullOrEmpty(drivePath84)), pairsFault77, quota88.Get(DriveBinding84) != null, results);
        if (connected && featureBinding99 == DriveBinding84 && !serverSync99) notices.Add(new CustomerNotice95 { Key = "server99", Title = "Server perlu pembaruan sinkronisasi", Message = "File kosong dan penghapusan dua arah menunggu pembaruan server. File yang ada tetap disimpan." });
        if (connected && !string.IsNullOrEmpty(cycleIssue100)) notices.Add(new CustomerNotice95 { Key = "cycle100", Title = "Sinkronisasi akan dicoba lagi", Message = cycleIssue100 });
        if (!string.IsNullOrEmpty(resumeIssue107)) notices.Add(new CustomerNotice95 { Key = "resume107", Title = "Ada folder yang belum tersedia", Message = resumeIssue107 + "\nFolder lain tetap berjalan. Periksa lokasi atau izin melalui Kelola folder backup." });
        if (backgroundTaskIssue95) notices.Add(new CustomerNotice95 { Key = "backup", Title = "Backup arsip lama perlu perhatian", Message = BackgroundBackup95.LastIssue107 + " Jadwal lama tetap disimpan. Pilih Coba lagi backup arsip di halaman ini." });
        notices153 = notices;
        // Shows the count and at most three titles. For example, four notices give "4 hal perlu
        // perhatian" followed by three bullet lines.
        homeAttention95.Text = notices.Count == 0 ? "Tidak ada masalah yang dilaporkan pada sesi ini." : notices.Count + " hal perlu perhatian\n" + string.Join("\n", notices.Take(3).Select(x => "• " + x.Title)) + "\nBuka Notifikasi untuk rincian.";
        // Slot i is visible only when notice i exists, so an earlier longer list never leaves
        // stale text showing.
        if (notificationSummary95 != null) { notificationSummary95.Text = notices.Count == 0 ? "Tidak ada masalah yang perlu perhatian." : notices.Count + " hal perlu perhatian"; for (var i = 0; i < notificationLabels95.Count; i++) { notificationLabels95[i].Visible = i < notices.Count; if (i < notices.Count) notificationLabels95[i].Text = notices[i].ToString(); } }
        // Runs when idle and not held by the network, and CustomerState95.AllChecked accepts the
        // enabled pairs against the stored reports. It then replaces the text written by
        // UpdateHome93.
        if (connected && !syncExecuting && !pairsFault77 && !NetworkHeld76() && CustomerState95.AllChecked(own.Where(p => p.Enabled), homeReports93)) {
            homeSync93.Text = "Pemeriksaan selesai";
            // Takes the greatest Finished value among enabled pairs, ordered by ordinal string
            // comparison.
            var last = own.Where(p => p.Enabled).Select(p => homeReports93[p.PairId].Finished).OrderByDescending(x => x, StringComparer.Ordinal).First();
            homeFolders93.Text = "Diperiksa " + BackupBridge32.Date(last) + " · " + active + " folder aktif. File baru dan perubahan dipantau otomatis.";
        }
        // Appended after every earlier override, so it shows whenever a drive mirror is configured
        // and sync is not running.
        if (connected && ConfiguredMirror87() != null && !syncExecuting) homeFolders93.Text += "\nFile saya tersedia melalui Buka folder GalriLor.";
        // Shows pause while any pair is active and play otherwise. While busy, the button stays
        // enabled only if the busy state comes from a running sync.
        if (headerPause95 != null) { headerPause95.Text = ""; ((DesignButton83)(object)headerPause95).Glyph83 = active > 0 ? "pause" : "play"; headerPause95.Invalidate(); headerPause95.AccessibleName = active > 0 ? "Jeda sinkronisasi" : "Lanjutkan sinkronisasi"; headerPause95.Enabled = connected && own.Length > 0 && (!busy || syncExecuting); }
    }
    string QuotaText88() {
        var quota = quota88.Get(DriveBinding84);
        if (quota == null) return "Kuota akun belum tersedia dari server.";
        var text = QuotaSnapshot88.Display(quota.Free) + " tersedia dari " + QuotaSnapshot88.Display(quota.Total) + " · " + QuotaSnapshot88.Display(quota.Used) + " terpakai";
        // When a refresh error is recorded, the local HH:mm time of the held snapshot is added,
        // marking the numbers as the last known values.
        if (quotaError88.Length != 0) text += "\nAngka terakhir: " + quota.Updated.ToLocalTime().ToString("HH:mm") + " · pembaruan tertunda.";
        return text;
    }
    void RefreshQuotaLabels88() {
        foreach (var label in Controls.Find("quota88", true)) label.Text = QuotaText88();
        // Quota labels can live on any open form, so every open form is searched as well as this
        // one.
        foreach (Form form in Application.OpenForms) foreach (var label in form.Controls.Find("quota88", true)) label.Text = QuotaText88();
        RefreshQuota126();
        UpdateHome93();
    }
    /// <summary>
    /// Parses the account response into a quota snapshot. A parse failure clears the quota and
    /// stops the drive, because mounting requires a snapshot.
    /// </summary>
    void AcceptQuota88(Dictionary<string,object> me) {
        var previous = quota88.Get(DriveBinding84);
        try {
            var quota = QuotaSnapshot88.Parse(me, identity, workspace);
            quota88.Set(quota); quotaError88 = "";
            // The drive host is notified only when Total or Used actually changed, or when there
            // was no earlier snapshot.
            if (previous == null || previous.Total != quota.Total || previous.Used != quota.Used) RefreshDriveQuota88();
        } catch (Exception ex) {
            // quotaError88 keeps the message so QuotaText88 and the notices can show it.
            quota88.Clear(); quotaError88 = ex.Message; StopDrive84(); Note("Kuota akun belum dapat dibaca: " + ex.Message);
        }
        RefreshQuotaLabels88(); QuotaNotice157();
    }
    void InitializeQuota88() {
        // Each tick triggers a quota refresh. The timer is stopped, disposed and the snapshot
        // cleared when the form closes.
        quotaTimer88.Tick += (s,e) => { PollQuota88(); };
        quotaTimer88.Start();
        FormClosed += (s,e) => { quotaTimer88.Stop(); quotaTimer88.Dispose(); quota88.Clear(); };
    }
    void RefreshDriveQuota88() {
        // Passes only the drive letter, the first character of drivePath84. This happens only on
        // NT platforms and only when a drive is mounted.
        if (!string.IsNullOrEmpty(drivePath84) && Environment.OSVersion.Platform == PlatformID.Win32NT) WindowsDriveHost84.Notify(drivePath84.Substring(0, 1));
    }
    /// <summary>
    /// Mounts a directory as a DokanNet volume for the current binding. It throws IOException when
    /// no quota is held or the drive component is blocked. On success it records the assigned
    /// letter in drivePath84.
    /// </summary>
    VirtualDrive88 MountVolume88(string directory, bool readOnly, Action verify, HashSet<string> allowed = null, Func<string, bool> cloud = null, bool fileRoot = false) {
        var binding = DriveBinding84;
        if (quota88.Get(binding) == null) throw new IOException("Kuota akun belum tersedia. Hubungkan akun untuk menyiapkan drive.");
        if (driveBlocked91) throw new IOException("Windows memblokir komponen drive (kode 1275). Aplikasi dan backup folder tetap tersedia. Huruf drive dan kapasitas GalriLor di This PC belum aktif; kuota akun dapat dilihat di aplikasi.");
        NativeDokan88.Require();
        var mount = VirtualDrive88.ForUser();
        // The guard combines the mount's own check with the caller's verify. VolumeFiles88
        // receives it, so every file operation can re-check the mount and the local root.
        Action guard = () => { mount.Guard(); verify(); };
        // The binding is captured once, so the volume's quota delegate keeps reading the snapshot
        // for the binding it was mounted with.
        var letter = mount.Mount(directory, binding, "\"" + System.Windows.Forms.Application.ExecutablePath + "\",0", l => new DokanVolume88(l, new VolumeFiles88(directory, readOnly, () => quota88.Get(binding), guard, m => Note(m), allowed, cloud, fileRoot), readOnly));
        drivePath84 = letter;
        return mount;
    }
    /// <summary>
    /// Returns the single bound drive pair, or null when the pair store is faulted. SingleOrDefault
    /// throws if more than one bound pair has Drive87 set.
    /// </summary>
    SyncPair171 ConfiguredMirror87() => pairsFault77 ? null : pairs77.Pairs.SingleOrDefault(p => p.Drive87 && PairStore77.Bound(p, identity, workspace));
    /// <summary>
    /// Returns true whenever a drive pair is configured, even if mounting is blocked or fails. The
    /// outcome is reported through driveStatus84, not the return value.
    /// </summary>
    bool TryResumeMirror87() {
        var pair = ConfiguredMirror87();
        if (pair == null) return false;
        if (driveBlocked91) { driveStatus84 = "Windows memblokir komponen drive (kode 1275). Aplikasi dan backup folder tetap tersedia. Huruf drive dan kapasitas GalriLor di This PC belum aktif; kuota akun dapat dilihat di aplikasi."; return true; }
        try {
            SyncEngine171.ValidateRoot(pair);
            var expected = Path.Combine(Root, "mirror87", pair.PairId, "Files");
            // The local root must be exactly Root\mirror87\<PairId>\Files, compared
            // case-insensitively, which matches the path ActivateMirror87 builds.
            if (!string.Equals(pair.LocalRoot, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Lokasi drive sinkron berubah.");
            // When this pair is already mounted and the volume reports itself current for the same
            // letter, root and binding, nothing is remounted.
            if (mirror87 == pair && volume88 != null && !string.IsNullOrEmpty(drivePath84) && volume88.IsCurrent(drivePath84, pair.LocalRoot, DriveBinding84)) return true;
            // The explorer is stopped before mounting. The cloud-placeholder test turns the
            // volume's '/' separated relative path into a local path under the pair root.
            StopExplorer82(); volume88 = MountVolume88(pair.LocalRoot, false, () => SyncEngine171.ValidateRoot(pair), null, relative => CloudFiles160.IsPlaceholder(Path.Combine(pair.LocalRoot, relative.Replace('/', Path.DirectorySeparatorChar))), pair.Workspace99); mirror87 = pair; driveStatus84 = "GalriLor (" + drivePath84.Substring(0, 2) + ") · drive sinkron " + (pair.Enabled ? "aktif" : "dijeda") + "\nTujuan cloud: " + pair.RemoteName; Note(driveStatus84);
        } catch (Exception ex) { driveStatus84 = "Drive sinkron belum terhubung: " + ex.Message; Note(driveStatus84); }
        return true;
    }
    /// <summary>
    /// Shows the confirmation dialog with the scan results. It returns false on cancel, and startup
    /// reports whether the optional start-with-Windows box was ticked.
    /// </summary>
    bool ReviewComputer87(string local, string cloud, ComputerScan87 scan, bool drive, out bool startup) {
        startup = false;
        using (var f = Frame29(drive ? "Aktifkan drive sinkron" : "Backup folder laptop", new Size(800, 700))) {
            var body = Body29(); f.Controls.Add(body);
            body.Controls.Add(Label29(drive ? "Drive GalriLor" : "Folder dari laptop", 20, true));
            body.Controls.Add(Label29("Lokasi di laptop:\n" + local + "\n\nAkun: " + identity + "\nWorkspace: " + workspaceName + "\nFolder cloud baru: " + cloud, 10.5f, false));
            body.Controls.Add(Label29(scan.Files + " file ditemukan · " + scan.Bytes.ToString("N0") + " byte · " + scan.Skipped + " file/folder perlu perhatian.", 11f, true));
            body.Controls.Add(Label29("File baru dan perubahan disinkronkan dua arah saat aplikasi berjalan. File lokal tetap tersedia offline; saat koneksi kembali sinkronisasi dilanjutkan. Menutup jendela menyimpan aplikasi di tray.", 10.5f, false));
            body.Controls.Add(Label29("Salinan konflik dan riwayat tetap disimpan. Penghapusan masuk Sampah bila dukungan server aktif. Perubahan bersamaan dipertahankan. Tautan, file sistem, dan nama/jalur yang tidak didukung ditandai pada laporan. Ini bukan cadangan sistem Windows.", 9f, false));
            if (scan.Notes.Count > 0) body.Controls.Add(Label29("Perlu perhatian:\n" + string.Join("\n", scan.Notes.Take(5)), 9f, false));
            var auto = DialogChoice110("Aktifkan mulai bersama Windows (opsional)", false);
            body.Controls.Add(auto);
            body.Controls.Add(Label29("Jika tidak dipilih, pengaturan mulai bersama Windows yang sudah ada tetap berlaku. Anda dapat mengubahnya melalui Pengaturan.", 9f, false));
            var ok = DialogButton110(drive ? "Aktifkan drive dan sinkronisasi" : "Mulai backup otomatis", DialogResult.OK, true);
            var cancel = DialogButton110("Batal", DialogResult.Cancel, false); body.Controls.Add(ok); body.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
            if (f.ShowDialog(this) != DialogResult.OK) return false;
            startup = auto.Checked; return true;
        }
    }
    async Task ActivateMirror87() {
        var existing = ConfiguredMirror87();
        // With a mirror already configured, the existing drive is opened instead of starting a new
        // registration.
        if (existing != null) { StopExplorer82(); await OpenComputerDrive87(existing); return; }
        var chosen = GalriLorMirrorDialog143.Pick(this);
        if (chosen == null) return;
        // Whole-workspace mirrors include the workspace in the id. Otherwise an empty binding is
        // used, so the id depends only on the identity.
        var workspaceBinding = chosen.WholeWorkspace ? workspace : "";
        var id = GalriLorMirrorDialog143.ComputeId(identity, workspaceBinding);
        // This path must stay in step with the expected root checked in TryResumeMirror87, or
        // every later resume fails.
        var local = System.IO.Path.Combine(Root, "mirror87", id, "Files");
        SyncEngine171.NoLinks(local); System.IO.Directory.CreateDirectory(local);
        // For a mirror that is not whole-workspace, no existingRemote is passed, so a top-level
        // cloud folder with the fixed remote name is created and its id becomes the remote root.
        await RegisterComputer87(local, chosen.WholeWorkspace ? System.IO.Path.GetFileName(local) : GalriLorMirrorDialog143.RemoteName, id, true, false, chosen.WholeWorkspace ? "workspace:" + workspace : null, chosen.WholeWorkspace, chosen.Enabled);
    }
    Task OpenMirror87() {
        var pair = ConfiguredMirror87(); if (pair == null) throw new IOException("Aktifkan drive sinkron terlebih dahulu.");
        SyncEngine171.ValidateRoot(pair);
        // The drive letter is opened only when the mounted volume is current for this pair and
        // binding. Otherwise Explorer opens the local root.
        var virtualOpen = volume88 != null && !string.IsNullOrEmpty(drivePath84) && volume88.IsCurrent(drivePath84, pair.LocalRoot, DriveBinding84);
        // Whole-workspace mirrors open their "File saya" folder on the drive rather than the drive
        // root.
        var target = virtualOpen ? drivePath84 + (pair.Workspace99 ? "File saya" : "") : pair.LocalRoot;
        // A bare root such as "R:\" is exactly three characters and is passed unquoted. Every
        // other path is wrapped in quotes.
        Process.Start(new ProcessStartInfo("explorer.exe", target.Length == 3 ? target : "\"" + target + "\"") { UseShellExecute = true });
        return Task.FromResult(0);
    }
}
