/*
 * Switches a sync pair between streaming, where files can stay online-only, and full local mirror
 * copies, and keeps or frees local copies of single items. It also stores the login session,
 * pauses and resumes sync after mass changes, and drives the backup and physical-snapshot page.
 * Most sync mutations edit fields on a SyncPair171, persist them with SavePairs77, and set
 * nextSync to now, so the sync loop does the real work on its next pass. Dialogs are posted with
 * BeginInvoke, so code running on worker threads can raise them. Preview mode skips the credential
 * vault, the log file and external processes, and backupBusy32 keeps backup and snapshot refreshes
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    /// <summary>
    /// Throws IOException with the text from MissingCloudDependency113 before changing anything, so
    /// a missing component leaves the pair untouched. It then turns streaming on, persists the pair
    /// and asks for an immediate sync.
    /// </summary>
    private async Task EnableStreaming160(SyncPair171 pair) {
        string error = MissingCloudDependency113();
        if (error != null) throw new IOException(error);
        // had is true only when the pair already streams without a mirror fallback reason. Only in
        // that case does an existing Free160 list survive; a fresh switch starts with no pending
        // free requests.
        bool had = pair.Streaming160 && pair.MirrorFallbackReason160 == null;
        pair.Streaming160 = true;
        if (!had) pair.Free160 = null;
        SavePairs77(); nextSync = DateTime.UtcNow; UpdateSync171();
        Note("Mode Streaming dipilih. File hanya-online akan dibuat pada sinkron berikutnya.");
    }
    /// <summary>
    /// Synchronous, but returns a completed task so SwitchMode162 can await either mode the same
    /// way. A null pair is a no-op. Free160 is cleared because freeing is only accepted in
    /// streaming mode (see FreeNow160).
    /// </summary>
    private Task DisableStreaming160(SyncPair171 pair) {
        if (pair == null) return Task.FromResult(0);
        pair.Streaming160 = false; pair.Free160 = null;
        SavePairs77(); nextSync = DateTime.UtcNow; UpdateSync171();
        Note("Mode Cerminan dipilih. File yang hanya online diunduh ke komputer ini pada sinkron berikutnya.");
        return Task.FromResult(0);
    }
    /// <summary>
    /// Unregisters the streaming root only after a mirror-mode sync finished with SYNC_OK and no
    /// entry is still online-only, checked both in the report count and in the pair's own entries.
    /// One online entry is enough to keep the root registered for another pass.
    /// </summary>
    private void FinishMirror160(SyncPair171 pair, SyncReport171 report) {
        if (pair == null || !pair.Registered160 || pair.Streaming160 || report == null ||
            report.Status != "SYNC_OK" || report.Online160 > 0 || pair.Entries.Any(e => e != null && e.Online160)) return;
        // The stream is stopped before unregistering. If Unregister throws, the catch starts it
        // again so a root that is still registered keeps being served, and Registered160 stays
        // true because it is cleared only after success.
        StopStream160();
        try {
            CloudFiles160.Unregister(pair.LocalRoot, CloudFiles160.RootIdentity(pair));
            pair.Registered160 = false; SavePairs77();
            Note("Mode Cerminan aktif: semua file File saya ada di komputer ini.");
        } catch (Exception error) { Note("Folder streaming belum dilepas: " + error.Message); StartStream160(); }
    }
    /// <summary>
    /// Keeps Pinned160 and Free160 exclusive for a name: both lists drop it, compared
    /// case-insensitively, before it is added to one. Example: Pin160(p, "Docs", true) then
    /// Pin160(p, "docs", false) leaves Pinned160 empty and Free160 holding "docs". Repeated calls
    /// never create duplicates. Null lists are created on demand.
    /// </summary>
    private void Pin160(SyncPair171 pair, string name, bool keep) {
        if (pair == null) throw new IOException("Aktifkan File saya di PC terlebih dahulu.");
        if (pair.Pinned160 == null) pair.Pinned160 = new List<string>();
        if (pair.Free160 == null) pair.Free160 = new List<string>();
        pair.Pinned160.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        pair.Free160.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        if (keep) pair.Pinned160.Add(name); else pair.Free160.Add(name);
        SavePairs77(); nextSync = DateTime.UtcNow;
        Note(keep ? name + " diunduh dan selalu tersedia di komputer ini." : "Salinan lokal " + name + " dikosongkan pada sinkron berikutnya. File yang belum tersinkron tetap disimpan.");
    }
    /// <summary>
    /// Accepted only in streaming mode; otherwise it throws IOException. It replaces Free160
    /// outright, so earlier per-name free requests are discarded.
    /// </summary>
    private void FreeNow160(SyncPair171 pair) {
        if (pair == null || !pair.Streaming160) throw new IOException("Kosongkan ruang tersedia dalam mode Streaming.");
        pair.Free160 = new List<string> { "" }; SavePairs77(); nextSync = DateTime.UtcNow;
        Note("File yang sudah tersinkron di luar folder yang disimpan dikosongkan pada sinkron berikutnya.");
    }
    /// <summary>
    /// Counts online-only files and excludes folders; a null pair gives 0.
    /// </summary>
    private int OnlineCount160(SyncPair171 pair) { return pair == null ? 0 : pair.Entries.Count(e => e != null && !e.Folder && e.Online160); }
    /// <summary>
    /// Returns the used size from quota88 for DriveBinding84 as a parenthesised suffix, or an empty
    /// string when no quota snapshot is available.
    /// </summary>
    private string NeedText161() {
        QuotaSnapshot88 quota = quota88.Get(DriveBinding84);
        if (quota != null) return " (sekitar " + Size137(quota.Used) + ")";
        return "";
    }
    /// <summary>
    /// IO and access errors come back as -1, so callers must read a negative value as "unknown".
    /// Any other exception still propagates.
    /// </summary>
    private static long LocalBytes161(string folder) { try { return CloudFiles160.LocalBytes(folder); } catch (IOException) { return -1L; } catch (UnauthorizedAccessException) { return -1L; } }
    /// <summary>
    /// Calls Hydrate only when OnlineState reports a value for the path, so paths without online
    /// state are left alone.
    /// </summary>
    private static void HydrateForDrive161(string path) {
        if (CloudFiles160.OnlineState(path) != null) CloudFiles160.Hydrate(path);
    }
    /// <summary>
    /// Appends one timestamped line per note to aktivitas162.log under Root. Carriage returns and
    /// newlines are replaced with spaces so a note never spans lines. The file is written as UTF-8
    /// without a BOM. IO and access errors are swallowed, so logging never fails the caller, and
    /// nothing is written in preview mode.
    /// </summary>
    private void LogNote162(string text) {
        if (previewMode182) return;
        try {
            string file = Path.Combine(Root, "aktivitas162.log");
            // The lock on noteLog162 makes rotation and append one step, so two threads cannot
            // both rotate or write into a file that is being moved.
            lock (noteLog162) {
                // Rotates once the file exceeds 2*1024*1024 = 2,097,152 bytes. The current file
                // becomes ".1" and replaces any older ".1", so at most two files are kept. The
                // size is checked before appending, so a file can end slightly above the limit.
                if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024) {
                    string old = file + ".1"; if (File.Exists(old)) File.Delete(old); File.Move(file, old);
                }
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                    (text ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Posts the message box to this form's thread and returns at once, so any thread can call it
    /// without blocking. The owner is used only while it is not disposed and still visible;
    /// otherwise this form owns the box. InvalidOperationException is ignored both when posting,
    /// for example with no window handle, and when showing.
    /// </summary>
    private void Shown163(Form owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon) {
        try {
            this.BeginInvoke((Action)(() => {
                try { MessageBox.Show(owner != null && !owner.IsDisposed && owner.Visible ? owner : (IWin32Window)this,
                    text, caption, buttons, icon); } catch (InvalidOperationException) { }
            }));
        } catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Order matters here. Check the component (streaming only), fetch a manifest if needed, refuse
    /// while anything is pending, warn about unsynced mirror work, apply the mode, then log, call
    /// done and confirm. Any exception is noted and shown as a warning, and the mode is left as it
    /// was if it was not yet applied.
    /// </summary>
    private async Task SwitchMode162(SyncPair171 mirror, bool streaming, Form owner, Action done) {
        string error = streaming ? MissingCloudDependency113() : null;
        if (error != null) { Shown163(owner, error, "Menambahkan komponen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Yields so the caller, typically a click handler, gets control back before the manifest
        // and report work starts.
        await Task.Yield();
        try {
            // The manifest is fetched only when the cloud state is not yet confirmed; otherwise
            // null is passed and the report works without it.
            List<NetworkSyncItem167> manifest = mirror.CloudConfirmed163 ? null : await MirrorManifestReady163(mirror, owner, "mengubah mode Streaming/Cerminan");
            SyncReport171 dirty = await Task.Run(() => SyncEngine171.SelectiveMirrorReport113(mirror, SyncOptions(), manifest));
            // Any non-OK status or any pending change blocks the switch; for example LocalBefore =
            // 3 with RemoteBefore = 0 still aborts. A null report does not block.
            if (dirty != null && (dirty.Status != "SYNC_OK" || dirty.LocalBefore > 0 || dirty.RemoteBefore > 0)) {
                Shown163(owner, "Selesaikan sinkron/konflik ini dahulu. Mode tidak dapat diubah saat masih ada perubahan tertunda atau belum yakin tersinkron.", "Mode belum diubah", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Informational only: the user is told unsynced local files will be kept apart, and
            // the switch to mirror mode continues.
            if (!streaming && await Task.Run(() => SyncEngine171.HasUnsyncedMirrorWork())) {
                Shown163(owner, "File lokal yang belum tersinkron akan dipertahankan pada folder CloudFiles. Folder dipisahkan sebagai salinan rusak agar tidak bercampur dengan Cerminan normal.", "Salinan rusak dipertahankan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            if (streaming) await EnableStreaming160(mirror); else await DisableStreaming160(mirror);
            if (streaming) LogNote162("MODE124 aktif, folder Streaming tetap " + (mirror.AutoStart ? "AUTO-START" : "MANUAL"));
            nextSync = DateTime.UtcNow;
            // done runs before the confirmation box is posted, so the caller can refresh its view
            // first.
            if (done != null) done();
            Shown163(owner, streaming ? "Mode pratinjau streaming siap. Jalankan sinkron saat ada koneksi untuk membuat placeholder di File saya." :
                "Mode Cerminan siap. Sinkron berikutnya akan memastikan salinan lengkap; folder streaming dilepas setelah semua file tersedia di komputer ini.", "Mode folder berubah", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception error2) { Note(error2.Message); Shown163(owner, error2.Message, "Mode belum diubah", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Only forwards to ItemsAsync171 for the given space.
    /// </summary>
    private async Task<List<SyncItem171>> ManifestItems163(string space) {
        return await ItemsAsync171(space);
    }
    /// <summary>
    /// Retries a pending switch to streaming that was saved in settings. attempted163 is never
    /// cleared here, so this makes at most one attempt until other code resets it. It also does
    /// nothing while a retry runs or another UI job is queued.
    /// </summary>
    private void RetryPendingMode163() {
        if (previewMode182 || retrying163 || attempted163 || queuedUi100 != null) return;
        var settings = Settings157();
        if (settings.PendingMode162 != "streaming") return;
        var mirror = ConfiguredMirror87();
        // With no mirror pair, or one already streaming, the pending marker is stale and is
        // cleared. A failed save is ignored, so the marker may come back on the next start.
        if (mirror == null || mirror.Streaming160) { settings.PendingMode162 = ""; try { SaveSettings157(); } catch (IOException) { } catch (UnauthorizedAccessException) { } return; }
        retrying163 = true; attempted163 = true;
        // Only queues the work in queuedUi100 for later. retrying163 is reset in finally, so a
        // failed EnableStreaming160 does not block later checks.
        queuedUi100 = async () => { try { await EnableStreaming160(mirror); Note("Folder Streaming/Cerminan yang tertunda berhasil dipasang."); } finally { retrying163 = false; } };
    }
    /// <summary>
    /// Fallback session file, used when the credential vault cannot hold the session and always
    /// used in preview mode.
    /// </summary>
    private string SessionFile164 { get { return Path.Combine(Root, "session.bin"); } }
    private string SessionTarget164 { get { return SessionVault164.Target(Root); } }
    /// <summary>
    /// Prefers Windows Credential Manager. If writing there fails, the old vault entry must be
    /// deleted first because LoadSession164 reads the vault before the file and a stale entry would
    /// win; if that delete also fails, it throws. After a successful vault write, the fallback file
    /// is deleted on a best-effort basis.
    /// </summary>
    private void StoreSession164(byte[] sealedBytes) {
        if (previewMode182 || !SessionVault164.Write(SessionTarget164, sealedBytes)) {
            if (!previewMode182 && !SessionVault164.Delete(SessionTarget164))
                throw new IOException("Sesi lama di Credential Manager belum dapat diganti: "
                    + SessionVault164.Failure());
            Atomic(SessionFile164, sealedBytes); return;
        }
        try { if (File.Exists(SessionFile164)) File.Delete(SessionFile164); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Reads the vault first, then the file; returns null when neither has a session. fromFile is
    /// true only for a file read, so the caller can move that session with MoveSession164.
    /// </summary>
    private byte[] LoadSession164(out bool fromFile) {
        fromFile = false;
        if (!previewMode182) { byte[] vault = SessionVault164.Read(SessionTarget164); if (vault != null) return vault; }
        if (!File.Exists(SessionFile164)) return null;
        fromFile = true; return File.ReadAllBytes(SessionFile164);
    }
    /// <summary>
    /// Deletes the file only after the vault write succeeded; on failure the file copy stays and no
    /// error is raised.
    /// </summary>
    private void MoveSession164(byte[] sealedBytes) {
        if (previewMode182 || !SessionVault164.Write(SessionTarget164, sealedBytes)) return;
        try { File.Delete(SessionFile164); LogNote162("SESSION164 sesi dipindah ke Windows Credential Manager"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Deletes the file even when removing the vault entry failed, then throws so the caller knows
    /// a session may still be stored. In preview mode the vault counts as already removed.
    /// </summary>
    private void ForgetSession164() {
        bool removedVault = previewMode182 || SessionVault164.Delete(SessionTarget164);
        if (File.Exists(SessionFile164)) File.Delete(SessionFile164);
        if (!removedVault)
            throw new IOException("Sesi di Credential Manager belum dapat dihapus: "
                + SessionVault164.Failure());
    }
    /// <summary>
    /// Checks the file first and queries the vault only outside preview mode.
    /// </summary>
    private bool SessionStored164() {
        if (File.Exists(SessionFile164)) return true;
        return !previewMode182 && SessionVault164.Read(SessionTarget164) != null;
    }
    /// <summary>
    /// Prompts only for a disabled pair that has MassHold164 set. massShown164 is keyed by pair id
    /// plus hold value, so each hold prompts once and a new hold value prompts again. The dialog
    /// defaults to Cancel.
    /// </summary>
    private void MassNotice164(SyncPair171 pair) {
        if (previewMode182 || pair == null || pair.MassHold164 == null || pair.Enabled
            || !massShown164.Add(pair.PairId + "|" + pair.MassHold164)) return;
        LogNote162("MASS164 dijeda: " + pair.RemoteName);
        Notify157("Sinkron dijeda", "Banyak file di " + pair.RemoteName +
            " berubah atau dihapus dalam waktu singkat. Periksa sebelum melanjutkan.", "notifications");
        // The dialog keeps the id and name, and ResumeMass164 looks the pair up again by id when
        // the user answers.
        string id = pair.PairId, name = pair.RemoteName;
        try { BeginInvoke((Action)(() => {
            DialogResult answer;
            try { answer = MessageBox.Show(this, "GalriLor menjeda sinkron folder \"" + name + "\": lebih dari " +
                MassGuard164.Limit164 + " file yang sudah ada di GalriLor berubah, dipindah, atau dihapus di komputer ini dalam " +
                (int)MassGuard164.Window164.TotalMinutes + " menit. Ini bisa terjadi bila ransomware mengenkripsi file.\n\n" +
                "Versi sebelumnya tetap ada di Riwayat versi, dan file yang dihapus ada di Sampah GalriLor.\n\n" +
                "OK: perubahan ini memang dari Anda, lanjutkan sinkron.\nBatal: tetap dijeda dan buka GalriLor di browser untuk memulihkan file.",
                "GalriLor - perlindungan ransomware", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2); } catch (InvalidOperationException) { return; }
            // OK resumes the pair; any other answer leaves it paused and opens the trash web page,
            // with failures reported as a note.
            if (answer == DialogResult.OK) ResumeMass164(id);
            else { try { OpenWebPage149("trash"); } catch (Exception ex) { Note(ex.Message); } }
        })); } catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Does nothing if the pair is gone or already enabled. It needs the pair bound to the current
    /// identity and workspace and a valid root before enabling. If saving fails, Enabled is set
    /// back so memory matches what was stored, and the error ends as a note.
    /// </summary>
    private void ResumeMass164(string id) {
        SyncPair171 pair = pairs77.Pairs.FirstOrDefault(p => p != null && p.PairId == id);
        if (pair == null || pair.Enabled) return;
        try {
            if (!PairStore77.Bound(pair, identity, workspace))
                throw new IOException("Masuk ke akun dan workspace folder ini terlebih dahulu.");
            SyncEngine171.ValidateRoot(pair); pair.Enabled = true;
            try { SavePairs77(); } catch { pair.Enabled = false; throw; }
            WatchPairs77(); nextSync = DateTime.UtcNow; UpdateSync171(); Update29();
        } catch (Exception error) { Note("Sinkron belum dapat dilanjutkan: " + error.Message); }
    }
    /// <summary>
    /// Hides the form now and defers closing to Close165; the list never holds the same form twice.
    /// </summary>
    private void Hide165(Form form) {
        form.Hide();
        if (!closeLater165.Contains(form)) closeLater165.Add(form);
    }
    /// <summary>
    /// Waits while busy. The list is copied and cleared before closing, so handlers that call
    /// Hide165 while a form closes do not change the list being walked. Forms that were shown again
    /// are skipped and dropped.
    /// </summary>
    private void Close165() {
        if (busy || closeLater165.Count == 0) return;
        Form[] toClose = closeLater165.ToArray(); closeLater165.Clear();
        foreach (Form form in toClose) if (!form.IsDisposed && !form.Visible) {
            try { form.Close(); } catch (InvalidOperationException) { }
        }
    }
    /// <summary>
    /// Builds the backup controls on the backup page. The status is refreshed when that page is
    /// selected and on each timer tick while it stays active and no refresh is running. The timer
    /// is stopped and disposed with the form and never starts in preview mode.
    /// </summary>
    private void InitializeBackup32() {
        FlowLayoutPanel page = (FlowLayoutPanel)pages181.Pages["backup"].Controls[0];
        backupTitle32 = Caption181("Backup otomatis ke PC", ink, 14f);
        backupTitle32.Font = Fonts126.Make(14f, FontStyle.Bold);
        backupDetail32 = Caption181("Buka halaman ini untuk membaca status backup.", ink, 10f);
        backupSchedule32 = Caption181("Jadwal dan salinan terakhir akan tampil di sini.", muted, 10f);
        backupNotice32 = Caption181("PC harus menyala, akun Windows tetap login, dan jaringan tersedia.", muted, 9f);
        FlowLayoutPanel actions = Flow181();
        actions.Dock = DockStyle.Top;
        backupStart32 = BackupButton32("Jalankan sekarang", () => RefreshBackup32("start"));
        // The action is chosen at click time: "pause" only when the current state says the task is
        // enabled, otherwise "resume", including when no state has been read yet.
        backupPause32 = BackupButton32("Jeda jadwal", () => RefreshBackup32(backupState32 != null && backupState32.task_enabled ? "pause" : "resume"));
        backupOpen32 = BackupButton32("Buka salinan", () => { OpenBackup32(); return Task.FromResult(0); });
        backupRefresh32 = BackupButton32("Muat ulang status", () => RefreshBackup32("status"));
        actions.Controls.AddRange(new Control[] { backupStart32, backupPause32, backupOpen32, backupRefresh32 });
        Control[] items = new Control[] { backupTitle32, backupDetail32, backupSchedule32, actions, backupNotice32 };
        // SetChildIndex fixes these controls at positions 0 to 4; InitializePhysical41 places its
        // controls from position 5.
        for (int i = 0; i < items.Length; i++) { page.Controls.Add(items[i]); page.Controls.SetChildIndex(items[i], i); }
        SetBackupButtons32(); LiteralCaptions182(page);
        pages181.PageChanged += async (s, e) => { if ((string)s == "backup") await RefreshBackup32("status"); };
        backupTimer32.Tick += async (s, e) => { if (pages181.ActivePage != null && pages181.ActivePage.Name == "backup" && !backupBusy32) { try { await RefreshBackup32("status"); } catch (Exception error) { Note(error.Message); } } };
        FormClosed += (s, e) => { backupTimer32.Stop(); backupTimer32.Dispose(); };
        if (!previewMode182) backupTimer32.Start();
    }
    /// <summary>
    /// Errors from the action become a note and a warning instead of escaping the click handler.
    /// UseMnemonic is false so an ampersand in the title shows as written.
    /// </summary>
    private Button BackupButton32(string title, Func<Task> action) {
        DesignButton83 button = new DesignButton83();
        button.Text = title; button.UseMnemonic = false; button.AccessibleName = title;
        StyleButton181(button, false);
        button.Click += async (s, e) => { try { await action(); } catch (Exception error) { Note(error.Message); Warn181(error.Message); } };
        return button;
    }
    /// <summary>
    /// Start needs a valid, enabled task with no task or transfer running. Pause/resume needs only
    /// a valid task, and its caption flips to resume while the schedule is paused. Open needs a
    /// verified pull. Every button is off in preview mode or while a refresh runs.
    /// </summary>
    private void SetBackupButtons32() {
        bool valid = backupState32 != null && backupState32.task_valid;
        backupStart32.Enabled = !previewMode182 && !backupBusy32 && valid && backupState32.task_enabled && !backupState32.task_running && !backupState32.transfer_running;
        backupPause32.Enabled = !previewMode182 && !backupBusy32 && valid;
        backupPause32.Text = valid && !backupState32.task_enabled ? "Lanjutkan jadwal" : "Jeda jadwal";
        backupOpen32.Enabled = !previewMode182 && !backupBusy32 && backupState32 != null && backupState32.pull != null && backupState32.pull.verified;
        backupRefresh32.Enabled = !previewMode182 && !backupBusy32;
    }
    /// <summary>
    /// Size is bytes / 1,000,000,000 in decimal GB, formatted with the id-ID culture. Example:
    /// 5,247,303,680 bytes shows as "5,25 GB", since id-ID uses a comma as the decimal mark.
    /// </summary>
    private void PresentBackup32(BackupState32 state) {
        backupTitle32.Text = "Backup otomatis ke PC · " + BackupBridge32.Title(state);
        if (state.pull != null && state.pull.verified) {
            BackupPull32 pull = state.pull;
            backupDetail32.Text = string.Format(CultureInfo.GetCultureInfo("id-ID"), "{0:N2} GB · {1:N0} file\nSnapshot: {2}\nSalinan diverifikasi: {3}", pull.bytes / 1000000000.0, pull.content_files, BackupBridge32.Date(pull.backup_created_utc),
                BackupBridge32.Date(pull.finished_utc));
        } else backupDetail32.Text = "Belum ada salinan terverifikasi yang dapat ditampilkan.";
        backupSchedule32.Text = state.task_valid ? (state.task_enabled ? "Setiap hari 09.15 dan saat login · berikutnya: " + BackupBridge32.Date(state.next_run_utc) :
            "Jadwal dijeda. Transfer yang sudah berjalan tetap diselesaikan.") :
            "Jadwal belum dapat dikelola. Gunakan peluncur pemasangan R31 jika belum dipasang.";
        // Later checks override earlier ones, so an error code wins over everything. The
        // correlation sentence is appended only to the default or stale text and is lost when
        // REQUESTED or RESUMED replaces the notice.
        string notice = "PC harus menyala, akun Windows tetap login, dan jaringan tersedia.";
        if (state.status == "STALE" || (state.pull != null && state.pull.stale)) notice = "Snapshot berumur lebih dari 48 jam. Perlu backup sumber yang lebih baru.";
        if (state.scheduler_run_correlated) notice += " Eksekusi jadwal terakhir cocok dengan laporan salinan; pemicu hariannya belum dipastikan.";
        if (state.operation_status == "REQUESTED") notice = "Permintaan backup diterima. Status akan diperbarui otomatis; tunggu hasil salinan.";
        if (state.operation_status == "RESUMED") notice = "Jadwal diaktifkan kembali. Gunakan Jalankan sekarang untuk segera membuat salinan.";
        if (!string.IsNullOrEmpty(state.error_code)) notice = BackupBridge32.Hint(state.error_code);
        backupNotice32.Text = notice;
    }
    /// <summary>
    /// The folder must pass NoLinks and exist before Explorer opens it; a missing folder throws
    /// BACKUP_COPY_MISSING.
    /// </summary>
    private void OpenBackup32() {
        string folder = BackupBridge32.Copies(backupState32);
        SyncEngine171.NoLinks(folder);
        if (!Directory.Exists(folder)) throw new IOException("BACKUP_COPY_MISSING");
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
    }

    /// <summary>
    /// Renders the backup page with fixture data in light or dark and normal or narrow, four runs,
    /// checks layout, saves a PNG per run and writes a JSON summary. The first failing run stops
    /// the rest. It returns 0 only when all four passed.
    /// </summary>
    private static int PreviewBackup32(string destination) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Directory.CreateDirectory(destination); List<object> captures = new List<object>(); string failure = null;
        try {
            foreach (bool dark in new[] { false, true }) foreach (bool narrow in new[] { false, true }) {
                using (Galrilor171 app = new Galrilor171(true)) {
                using (Timer timer = new Timer { Interval = 400 }) {
                    // The narrow run shrinks the window to its minimum width to test clipping.
                    app.quitRequested = true; app.dark29 = dark; if (narrow) app.Width = app.MinimumSize.Width;
                    // Dark runs also use a stale fixture, so the stale notice path is rendered
                    // too.
                    BackupState32 state = new BackupState32 { schema = "galrilor-backup-center32", status = dark ? "STALE" : "READY",
                        task_valid = true, task_enabled = true, next_run_utc = "2026-10-16T02:15:00Z",
                        pull = new BackupPull32 { verified = true, stale = dark, bytes = 5247303680L, content_files = 76,
                        backup_created_utc = "2026-10-15T01:24:20Z", finished_utc = "2026-10-15T05:42:24Z" } };
                    app.backupState32 = state; app.PresentBackup32(state);
                    app.backupNotice32.Text = "PRATINJAU DATA CONTOH · " + app.backupNotice32.Text;
                    app.SelectPage181("backup"); app.ApplyTheme29(app);
                    bool done = false; Exception error = null;
                    // The checks run 400 ms after Shown, once the form is on screen and laid out.
                    app.Shown += (s, e) => { timer.Start(); };
                    timer.Tick += (s, e) => { timer.Stop(); try {
                        app.PerformLayout(); app.Refresh();
                        FlowLayoutPanel page = (FlowLayoutPanel)app.pages181.Pages["backup"].Controls[0];
                        if (!app.Visible || !app.backupTitle32.Visible || !app.backupStart32.Visible)
                            throw new Exception("BACKUP_VIEW_HIDDEN");
                        // Each label must end inside the page's client width and be at least 100
                        // pixels wide.
                        foreach (Label item in new[] { app.backupTitle32, app.backupDetail32, app.backupSchedule32, app.backupNotice32 })
                            if (item.Right > page.ClientSize.Width || item.Width < 100) throw new Exception("BACKUP_TEXT_HORIZONTAL_CLIP");
                        foreach (Button button in new[] { app.backupStart32, app.backupPause32, app.backupOpen32, app.backupRefresh32 }) {
                            Size size = TextRenderer.MeasureText(button.Text, button.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                            // Each caption needs 8 pixels of horizontal and 4 of vertical slack.
                            // Any enabled button fails the run, because preview mode must disable
                            // every action.
                            if (size.Width + 8 > button.Width || size.Height + 4 > button.Height) throw new Exception("BACKUP_BUTTON_CLIP");
                            if (button.Enabled) throw new Exception("PREVIEW_ACTION_ENABLED");
                        }
                        if (!LiteralCaptionsValid182(page)) throw new Exception("BACKUP_CAPTION_MNEMONIC");
                        string file = "backup32-" + (dark ? "dark" : "light") + "-" + (narrow ? "narrow" : "normal") + ".png";
                        FrameEvidence81 frame = NativePreview81.Capture(app, Path.Combine(destination, file));
                        captures.Add(new { status = "PASS", file, frame_checks = frame, theme = dark ? "dark" : "light", size = narrow ? "narrow" : "normal", button_captions_fit = true, horizontal_text_fits = true });
                        done = true;
                    } catch (Exception exception) { error = exception; } finally { app.Close(); } }; Application.Run(app);
                    if (error != null) throw error; if (!done) throw new Exception("BACKUP_PREVIEW_INTERRUPTED");
                }
                }
            }
        } catch (Exception error) { failure = error.GetType().Name + ": " + error.Message; }
        // Passing needs exactly four captures and no recorded failure.
        bool passed = captures.Count == 4 && failure == null;
        File.WriteAllText(Path.Combine(destination, "backup32-preview.json"), new JavaScriptSerializer().Serialize(new { schema = "galrilor-backup32-preview", status = passed ? "PASS" : "FAIL", captures, fixture_only = true, network_used = false, personal_reports_loaded = false, error = failure }));
        return passed ? 0 : 1;
    }
    /// <summary>
    /// Adds the physical-snapshot controls to the same backup page after the five backup controls.
    /// The open button checks NoLinks and does nothing when the folder is missing. Both buttons are
    /// disabled in preview mode.
    /// </summary>
    private void InitializePhysical41() {
        FlowLayoutPanel page = (FlowLayoutPanel)pages181.Pages["backup"].Controls[0];
        physicalTitle41 = Caption181("Snapshot fisik terenkripsi · R40", ink, 14f);
        physicalDetail41 = Caption181("Buka halaman ini untuk membaca salinan fisik di PC.", ink, 10f);
        physicalNotice41 = Caption181("Snapshot bertanggal tetap. Jadwal snapshot fisik dan pemulihan ke waktu tertentu belum aktif.", muted, 9f);
        FlowLayoutPanel actions = Flow181(); actions.Dock = DockStyle.Top;
        physicalHash41 = BackupButton32("Periksa SHA256 salinan fisik", () => RefreshPhysical41(true));
        Button open = BackupButton32("Buka folder snapshot", () => { string folder = PhysicalBackup41.Folder; SyncEngine171.NoLinks(folder);
            if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            return Task.FromResult(0); });
        actions.Controls.AddRange(new Control[] { physicalHash41, open });
        Control[] items = new Control[] { physicalTitle41, physicalDetail41, actions, physicalNotice41 };
        for (int i = 0; i < items.Length; i++) { page.Controls.Add(items[i]); page.Controls.SetChildIndex(items[i], 5 + i); }
        if (previewMode182) { physicalHash41.Enabled = false; open.Enabled = false; }
    }
}
