/*
 * Builds the rows behind the notices page, the home sync and attention cards and the tray activity
 * list, and keeps each notice's read and first-seen state on disk. It raises tray balloons for
 * conflicts, rising attention counts and a nearly full quota, and sends balloon clicks to the
 * matching page. UI redraws and pair saves are coalesced: redraws through a 250 ms timer, saves
 * through a pair snapshot written on a pool thread. It also runs the streaming connection that
 * supplies cloud-only file content on demand, moving each request onto the UI thread. Stored state
 * is read lazily once and written through Atomic after NoLinks, and previewMode182 turns off every
 * disk read and write.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Maps a notice key to a button label and action, and is shared by the notices page and the
    /// attention card. An unknown key returns null with an empty label, and callers then show no
    /// button.
    /// </summary>
    private Action NoticeAction153(string key, out string label)
    {
        label = "";
        if (key == "account") { label = "Masuk"; return delegate () { RunLogin153(); }; }
        if (key == "drive") { label = "Rincian drive"; return delegate () { ShowWindow29("explorer", ExplorerView82); }; }
        if (key == "folders" || key == "resume107") { label = "Kelola folder"; return delegate () { ShowWindow29("pairs", PairsView77); }; }
        if (key == "sync" || key == "cycle100") { label = "Lihat"; return delegate () { SelectPage181("activity"); }; }
        if (key == "backup") { label = "Coba lagi"; return delegate () { ConfigureBackgroundTask95(); }; }
        return null;
    }

    private List<MainRow153> NoticeRows153()
    {
        LoadNotices153();
        DateTime now = DateTime.Now;
        List<MainRow153> rows = new List<MainRow153>();
        // Collects every key shown in this pass so that stored seen and read state for rows that
        // no longer exist can be pruned below.
        HashSet<string> live = new HashSet<string>();
        foreach (CustomerNotice95 n in notices153)
        {
            string key = MainState153.NoticeKey(n.Key, n.Title);
            live.Add(key);
            string label;
            Action action = NoticeAction153(n.Key, out label);
            rows.Add(new MainRow153 { Key = key, Name = n.Title, Sub = MainState153.Short(n.Message, 140), Glyph = NoticeGlyph153(n.Key), Tone = NoticeTone153(n.Key), Action = action == null ? "" : label, Act = action });
        }
        foreach (Tuple<SyncPair171, ConflictRecord41> item in conflicts153)
        {
            string key = MainState153.NoticeKey("conflict:" + item.Item2.Id, item.Item2.Original);
            live.Add(key);
            // The button opens the conflict window with the pair preset in ssOpenPair153, and When
            // comes from the conflict's creation time.
            SyncPair171 localPair = item.Item1; rows.Add(new MainRow153 { Key = key, Name = MainState153.Leaf(item.Item2.Original) + " diubah di dua tempat", Sub = "Tidak ada yang ditimpa sampai Anda memilih versi.", Glyph = "alert", Tone = 2, Action = "Pilih versi", Act = delegate () { Show171(); ssOpenPair153 = localPair; ShowWindow29("conflicts", ConflictView29); }, When = Utc153(item.Item2.CreatedUtc) });
        }
        foreach (MainRow153 row in rows)
        {
            string text; DateTime seen;
            // Seen holds round-trip ("o") strings in the invariant culture, parsed back as UTC. A
            // missing or unparsable entry is stamped with the row's own When if it has one
            // (conflicts); otherwise it gets the current time, since customer notices leave When
            // at MinValue.
            if (!noticeStore153.Seen.TryGetValue(row.Key, out text) || !DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out seen))
            {
                seen = row.When == DateTime.MinValue ? DateTime.UtcNow : row.When;
                noticeStore153.Seen[row.Key] = seen.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                noticeDirty153 = true;
            }
            // When is replaced by the stored first-seen time, so a notice's age counts from its
            // first appearance and not from this refresh. A row is unread until its key is in
            // Read.
            row.When = seen; row.Right = MainState153.When(seen, now); row.Unread = !noticeStore153.Read.Contains(row.Key);
        }
        // ToArray takes a copy of the keys, because removing entries while enumerating the
        // dictionary's Keys would throw.
        foreach (string stale in noticeStore153.Seen.Keys.Where(k => !live.Contains(k)).ToArray())
        {
            noticeStore153.Seen.Remove(stale); noticeDirty153 = true;
        }
        noticeStore153.Read.RemoveAll(k => !live.Contains(k));
        if (noticeDirty153) SaveNotices153();
        // Unread rows come first (true sorts above false), then the newest first within each
        // group.
        return rows.OrderByDescending(r => r.Unread).ThenByDescending(r => r.When).ToList();
    }

    private void LoadNotices153()
    {
        // Loads only once; later calls reuse the cached store. If reading fails, the empty store
        // stays in place, so the file is not retried.
        if (noticeStore153 != null) return; noticeStore153 = new NoticeStore153();
        // Preview mode keeps only the in-memory store. A file over 262144 bytes (256 KiB) is
        // ignored, and a parsed file is used only if its schema tag matches and both collections
        // are present. Otherwise the defaults stay and read or parse errors are swallowed.
        if (previewMode182) return; try { string path = NoticeFile153; SyncEngine171.NoLinks(path); if (File.Exists(path) && new FileInfo(path).Length <= 262144) { NoticeStore153 data = json.Deserialize<NoticeStore153>(File.ReadAllText(path, Encoding.UTF8)); if (data != null && data.Schema == "galrilor-notifications153" && data.Read != null && data.Seen != null) noticeStore153 = data; } }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
    }

    private void SaveNotices153()
    {
        // The dirty flag is cleared before the preview check, so in preview mode NoticeRows153
        // does not try to save on every pass. A failed write is swallowed and the state stays in
        // memory.
        noticeDirty153 = false; if (previewMode182 || noticeStore153 == null) return;
        try { string path = NoticeFile153; SyncEngine171.NoLinks(path); Atomic(path, Encoding.UTF8.GetBytes(json.Serialize(noticeStore153))); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void MarkAllRead153()
    {
        // NoticeRows153 runs first so that rows which just appeared, such as new conflicts, are
        // marked read as well. The forced refresh then skips the 200 ms throttle.
        LoadNotices153(); foreach (MainRow153 row in NoticeRows153()) if (!noticeStore153.Read.Contains(row.Key)) noticeStore153.Read.Add(row.Key);
        SaveNotices153(); Refresh153(true);
    }

    private void Refresh153(bool force = false)
    {
        // Skipped before the home card exists, during a refresh already in progress, or after
        // disposal. Calls that are not forced and come within 200 ms of the last refresh are
        // dropped, and refreshing153 is reset in finally.
        if (syncCard153 == null || refreshing153 || IsDisposed) return; if (!force && (DateTime.UtcNow - refreshed153).TotalMilliseconds < 200) return;
        refreshing153 = true; refreshed153 = DateTime.UtcNow;
        try
        {
            // mirrors holds the pairs bound to the current identity and workspace; the number of
            // enabled ones decides between the pause and resume wording.
            ReadConflicts153(); bool connected = tokens != null && !string.IsNullOrEmpty(workspace); SyncPair171[] mirrors = pairs77.Pairs.Where(p => PairStore77.Bound(p, identity, workspace)).ToArray(); int running = mirrors.Count(p => p.Enabled); List<MainRow153> recent = ActivityRows153(); string title = homeSync93 == null ? "" : homeSync93.Text; string detail = ""; float progressValue = -1;
            if (!connected) { title = "Masuk untuk menghubungkan akun"; detail = "Masuk melalui browser untuk memulai sinkronisasi."; }
            else if (syncExecuting && progress100 != null)
            {
                title = "Menyinkronkan file"; if (runningPair77 != null && !runningPair77.Enabled) title = "Menjeda sinkronisasi…";
                // Index is clamped to Total: Index 130 with Total 100 shows "100 dari 100" and a
                // fraction of 1.0. With Total 0 only the folder is shown and the fraction stays
                // -1.
                detail = progress100.Total > 0 ? Math.Min(progress100.Index, progress100.Total) + " dari " + progress100.Total + " item diperiksa · " + progress100.Folder : progress100.Folder;
                if (progress100.Total > 0) progressValue = Math.Min(1f, progress100.Index / (float)progress100.Total);
            }
            else if (homeFolders93 != null) { detail = (homeFolders93.Text ?? "").Split('\n')[0]; }
            // The sync card lists the first three recent rows that need no action and are not held
            // by the scanner.
            syncCard153.Title153 = title; syncCard153.Sub153 = detail; syncCard153.Fraction = progressValue; syncCard153.List.Set(recent.Where(r => !r.NeedsAction && (r.Key == null || !r.Key.StartsWith("held:", StringComparison.Ordinal))).Take(3).ToList());
            List<MainRow153> warning = new List<MainRow153>();
            // The attention card holds at most three rows, filled in priority order: conflicts,
            // then held items, then other rows that need action, then customer notices other than
            // quota and account. Each later source only takes the slots still free, so two
            // conflicts leave room for one held item.
            foreach (Tuple<SyncPair171, ConflictRecord41> item in conflicts153.Take(3)) { MainRow153 row = ConflictRow153(item.Item1, item.Item2, DateTime.Now); row.Sub = "Diubah di dua tempat"; warning.Add(row); }
                foreach (MainRow153 row in recent.Where(r => r.Key != null && r.Key.StartsWith("held:", StringComparison.Ordinal)).Take(Math.Max(0, 3 - warning.Count))) warning.Add(new MainRow153 { Key = row.Key, Name = row.Name, Sub = "Ditahan pemindai", Glyph = "shield", Tone = 3, Action = "Lihat", Act = delegate () { SelectPage181("activity"); } });
            foreach (MainRow153 row in recent.Where(r => r.NeedsAction && !r.Key.StartsWith("conflict:", StringComparison.Ordinal)).Take(3 - Math.Min(3, warning.Count))) warning.Add(new MainRow153 { Key = row.Key, Name = row.Name, Sub = "Perlu perhatian", Glyph = "alert", Tone = 2, Action = "Lihat", Act = delegate () { SelectPage181("activity"); } });
            foreach (CustomerNotice95 n in notices153.Where(n => n.Key != "quota" && n.Key != "account").Take(Math.Max(0, 3 - warning.Count)))
            {
                string label;
                Action action = NoticeAction153(n.Key, out label);
                warning.Add(new MainRow153 { Key = n.Key, Name = n.Title, Sub = MainState153.Short(n.Message, 60), Glyph = NoticeGlyph153(n.Key), Tone = NoticeTone153(n.Key), Action = "Lihat", Act = delegate () { SelectPage181("notifications"); } });
            }
            attentionCard153.List.Set(warning);
            QuotaSnapshot88 storage = quota88.Get(DriveBinding84);
            if (storageTile153 != null) { storageTile153.Text = storage == null ? "Penyimpanan" : "Penyimpanan " + QuotaShort126(); storageTile153.Invalidate(); }
            ArrangeHome153(); syncCard153.Invalidate();
            // Chip filters: 1 shows group 0, 2 shows rows that need action, 3 shows the other
            // groups without action, and any other value shows everything. The counts on chips 1
            // and 2 are set only when exactly four chips exist, and every chip is resized to fit
            // its text.
            if (activityList153 != null) { List<MainRow153> rows = chip153 == 1 ? recent.Where(r => r.Group == 0).ToList() : chip153 == 2 ? recent.Where(r => r.NeedsAction).ToList() : chip153 == 3 ? recent.Where(r => r.Group != 0 && !r.NeedsAction).ToList() : recent; activityList153.Set(rows); if (chips153.Count == 4) { chips153[1].Count = recent.Count(r => r.Group == 0); chips153[2].Count = recent.Count(r => r.NeedsAction); foreach (Chip153 c in chips153) { int w = c.Fit(); if (c.Width != w) c.Width = w; c.Invalidate(); } } }
            // The activity pause button is enabled only when connected with at least one mirror,
            // and only if the app is idle or the busy work is the sync itself.
            string pauseText = running > 0 ? "Jeda sinkron" : "Lanjutkan sinkron"; if (activityPause153 != null) { activityPause153.Text = pauseText; activityPause153.AccessibleName = pauseText; ((DesignButton83)activityPause153).Glyph83 = running > 0 ? "pause" : "play"; activityPause153.Enabled = connected && mirrors.Length > 0 && (!busy || syncExecuting); }
            // Disposed tray buttons are dropped first, and a glyph is repainted only when it
            // actually changes.
            trayPause153.RemoveAll(b => b.IsDisposed); foreach (System.Windows.Forms.Button b in trayPause153) { b.Text = pauseText; b.AccessibleName = pauseText; b.Enabled = connected && mirrors.Length > 0; DesignButton83 dpi = b as DesignButton83; if (dpi != null) { string wanted = running > 0 ? "pause" : "play"; if (dpi.Glyph83 != wanted) { dpi.Glyph83 = wanted; dpi.Invalidate(); } } }
            if (markRead153 != null && markRead153.LinkColor != Accent83) markRead153.LinkColor = markRead153.ActiveLinkColor = markRead153.VisitedLinkColor = Accent83;
            // NoticeRows153 also records first-seen times, so a refresh can save notice state. The
            // badge is hidden at zero unread.
            if (noticeList153 != null) { List<MainRow153> notices = NoticeRows153(); noticeList153.Set(notices); int unread = notices.Count(n => n.Unread); if (noticeBadge153 != null) { noticeBadge153.Count = unread; noticeBadge153.Visible = unread > 0; noticeBadge153.Invalidate(); } }
        }
        finally { refreshing153 = false; }
    }

    private string[] TrayRows153()
    {
        List<MainRow153> rows = ActivityRows153(); if (rows.Count == 0) return new string[0];
        // Encodes at most 12 rows with MainState153.Encode and removes both arrow glyphs from the
        // detail. Conflict rows get a fixed status; otherwise a right-hand value ending in "%" is
        // appended, so "Mengunggah" with "45%" becomes "Mengunggah 45%".
        return rows.Take(12).Select(r => MainState153.Encode(new MainRow153 { Name = r.Name, Sub = r.Sub.Replace(MainState153.Arrow(true), "").Replace(MainState153.Arrow(false), ""), Status = r.NeedsAction && r.Key.StartsWith("conflict:", StringComparison.Ordinal) ? "Konflik · pilih" : r.Status + (r.Right.EndsWith("%", StringComparison.Ordinal) ? " " + r.Right : ""), Tone = r.Tone, Progress = r.Progress })).ToArray();
    }

    private string SettingsFile157 { get { return Path.Combine(Root, "desktop157.json"); } }

    private DesktopSettings157 Settings157()
    {
        // Uses the same lazy, load-once pattern as the notices, with a 16384-byte cap and its own
        // schema tag.
        if (settings157 != null) return settings157; settings157 = new DesktopSettings157(); if (previewMode182) return settings157;
        try { string path = SettingsFile157; SyncEngine171.NoLinks(path); if (File.Exists(path) && new FileInfo(path).Length <= 16384) { DesktopSettings157 data = json.Deserialize<DesktopSettings157>(File.ReadAllText(path, Encoding.UTF8)); if (data != null && data.Schema == "galrilor-desktop157") settings157 = data; } }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        return settings157;
    }

    /// <summary>
    /// IO errors propagate from here, so callers that can tolerate a failed write must catch them,
    /// as QuotaNotice157 does.
    /// </summary>
    private void SaveSettings157() { if (previewMode182) return; string path = SettingsFile157; SyncEngine171.NoLinks(path); Atomic(path, Encoding.UTF8.GetBytes(json.Serialize(Settings157()))); }

    private void Notify157(string title, string text, string target)
    {
        // Balloons are suppressed in preview, without a tray icon, or when the user turned
        // notifications off. Only the latest target is kept, so a newer balloon replaces the click
        // destination of an older one.
        if (previewMode182 || tray == null || !Settings157().Notifications) return;
        try { notifyTarget157 = target; tray.BalloonTipTitle = title; tray.BalloonTipText = text; tray.BalloonTipIcon = ToolTipIcon.Info; tray.ShowBalloonTip(8000); }
        catch (InvalidOperationException) { } catch (ArgumentException) { }
    }

    private void NotifyClicked157()
    {
        // The target is used once and cleared, so a later click with no new balloon falls through
        // to the activity page.
        string target = notifyTarget157; notifyTarget157 = "";
        try
        {
            if (target == "conflicts") { Show171(); ShowWindow29("conflicts", ConflictView29); return; }
            PresentMain93(); SelectPage181(target == "notifications" ? "notifications" : "activity");
        }
        catch (Exception e) { Note(e.Message); }
    }

    private void SyncNotice157(SyncPair171 pair, SyncReport171 report)
    {
        if (pair == null || report == null) return;
        if (report.Conflicts > 0) Notify157("Konflik file", report.Conflicts + " file diubah di dua tempat. Tidak ada yang ditimpa sampai Anda memilih versi.", "conflicts");
        // Keeps the last attention count per pair; a pair's first report compares against 0 from
        // TryGetValue. The new count is stored before the comparison, so the next report is
        // compared against this one.
        int previous; attentionSeen157.TryGetValue(pair.PairId, out previous); attentionSeen157[pair.PairId] = report.Attention;
        if (Notice157.AttentionRose(previous, report.Attention)) Notify157("File perlu perhatian", report.Attention + " file di " + pair.RemoteName + " belum bisa disinkronkan. Buka Aktivitas sinkron untuk rinciannya.", "activity");
    }

    private void QuotaNotice157()
    {
        QuotaSnapshot88 quota = quota88.Get(DriveBinding84); if (quota == null) return;
        // Notice157.QuotaDue decides from usage, total, the last warning stamp and the current
        // time. The stamp is set on the cached settings before saving, so a failed save still
        // stops a repeat warning for as long as the app runs.
        DesktopSettings157 settings = Settings157(); if (!Notice157.QuotaDue(quota.Used, quota.Total, settings.QuotaWarnedUtc, DateTime.UtcNow)) return;
        settings.QuotaWarnedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        try { SaveSettings157(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Notify157("Kuota hampir penuh", QuotaShort126() + " terpakai. Kosongkan Sampah atau naikkan paket di web.", "notifications");
    }

    private void Queue157(Func<Task> action)
    {
        // Only one deferred action is held, and only while a sync is running and no exit is
        // pending; syncYield100 asks the sync to give way. In every other case the action is
        // dropped and only a message is shown.
        if (syncExecuting && queuedUi100 == null && !exitRequested107) { queuedUi100 = action; syncYield100 = true; Note("Dijalankan setelah transfer saat ini selesai…"); }
        else Note(queuedUi100 != null ? "Masih menunggu tindakan sebelumnya selesai." : "Tunggu proses yang sedang berjalan selesai.");
    }

    private static void DeleteParked157(string parked)
    {
        // Removes the parked directory with all its contents and ignores failures.
        try { if (Directory.Exists(parked)) Directory.Delete(parked, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void IncludeFolder157(SyncPair171 pair, string name)
    {
        if (pair == null) throw new IOException("Aktifkan File saya di PC terlebih dahulu.");
        // Setting nextSync to now brings the next sync forward, and that sync downloads the
        // folder's contents.
        SyncEngine171.Include157(pair, name); SavePairs77(); nextSync = DateTime.UtcNow; Note(name + " kembali disimpan di komputer ini; isinya diunduh pada sinkron berikutnya.");
    }

    /// <summary>
    /// Coalesces UI updates. The first call creates a 250 ms one-shot timer, and calls made while
    /// it runs do not restart it, so a burst of changes ends in a single flush. The timer is
    /// disposed when the form closes.
    /// </summary>
    private void UiSoon159()
    {
        if (IsDisposed) return;
        if (ui159 == null)
        {
            ui159 = new System.Windows.Forms.Timer { Interval = 250 };
            ui159.Tick += delegate (Object s, EventArgs e)
            {
                ui159.Stop(); FlushUi159();
            };
            FormClosed += delegate (Object s, FormClosedEventArgs e)
            {
                ui159.Dispose();
            };
        }
        if (!ui159.Enabled) ui159.Start();
    }

    private void FlushUi159()
    {
        if (IsDisposed) return;
        if (transfersDirty159)
        {
            // Transfer lists are refilled only when marked dirty, and disposed views are removed
            // before the refill.
            transfersDirty159 = false; transferViews98.RemoveAll(v => v.IsDisposed);
            foreach (ListView view in transferViews98) FillTransfers98(view);
        }
        Update29();
    }

    private void TransfersSoon159() { transfersDirty159 = true; UiSoon159(); }

    /// <summary>
    /// Copies each pair with Copy159 so the background save serialises data that UI-thread edits
    /// cannot change; null entries are kept as null.
    /// </summary>
    private static PairCollection77 Snapshot159(PairCollection77 data)
    {
        return new PairCollection77
        {
            Schema = data.Schema, SelectedId = data.SelectedId,
            Pairs = data.Pairs.Select(p => p == null ? null : p.Copy159()).ToList()
        };
    }

    private void SaveLater159()
    {
        // Skipped after an earlier save failure (pairsFault77 stays set), while a save is still
        // running, or within 10 seconds of the previous one.
        if (pairsFault77 || saving159 || (DateTime.UtcNow - saved159).TotalSeconds < 10) return;
        saved159 = DateTime.UtcNow; PairCollection77 copy = Snapshot159(pairs77); long ticket = PairStore77.Ticket159(); string path = PairsFile77; saving159 = true;
        Task.Run(delegate ()
        {
            PairStore77.Save(path, copy, ticket);
        }).ContinueWith(delegate (Task task)
        {
            // The continuation runs on the thread pool, so state changes go back through
            // BeginInvoke. If the form's handle is gone, that call throws
            // InvalidOperationException, which is ignored.
            Exception failure = task.IsFaulted ? task.Exception.GetBaseException() : null;
            try { BeginInvoke(new Action(delegate () { saving159 = false; if (failure != null) { pairsFault77 = true; Note("Jurnal sinkron belum tersimpan: " + failure.Message); } })); } catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
    }

    private void StartStream160()
    {
        if (previewMode182) return;
        SyncPair171 pair = ConfiguredMirror87();
        if (pair == null || !pair.Registered160) { StopStream160(); return; }
        // Nothing changes if a live connection already serves the same root, compared
        // case-insensitively; any other connection is closed before a new one opens.
        if (stream160 != null && stream160.Connected && string.Equals(streamRoot160, pair.LocalRoot, StringComparison.OrdinalIgnoreCase)) return;
        StopStream160();
        // On failure the stream stays null and the error is kept in streamError160, so
        // StreamActive160 reports false and the next Placeholders160For call tries again.
        try { stream160 = new StreamConnection160(pair.LocalRoot, CloudFiles160.RootIdentity(pair), SupplyStream160, Note, OpenedStream160, false); streamRoot160 = pair.LocalRoot; streamError160 = ""; }
        catch (Exception e) { stream160 = null; streamError160 = e.Message; Note("Streaming belum tersambung: " + e.Message); }
    }

    private void StopStream160()
    {
        // The field is cleared before disposal so that StreamActive160 already reports false while
        // the old connection shuts down.
        StreamConnection160 old = stream160; stream160 = null;
        if (old != null) { try { old.Dispose(); } catch (Exception e) { Note(e.Message); } }
    }

    private bool StreamActive160(SyncPair171 pair)
    {
        return stream160 != null && stream160.Connected && pair != null && string.Equals(streamRoot160, pair.LocalRoot, StringComparison.OrdinalIgnoreCase);
    }

    private IPlaceholders160 Placeholders160For(SyncPair171 pair)
    {
        // Returns null for pairs that are not workspace pairs or not registered, and starts the
        // stream on demand. The delegate re-checks the connection for this pair on every call
        // instead of fixing the state now.
        if (pair == null || !pair.Workspace99 || !pair.Registered160) return null;
        if (!StreamActive160(pair)) StartStream160();
        return new NativePlaceholders160(delegate () { return StreamActive160(pair); });
    }

    private Task<string> SupplyStream160(Identity160 file, Action<long> progress, System.Threading.CancellationToken stop)
    {
        TaskCompletionSource<string> done = new TaskCompletionSource<string>();
        // A closed form fails the request at once with an IOException instead of queuing work onto
        // a dead handle.
        if (IsDisposed || Disposing || !IsHandleCreated) { done.SetException(new IOException("Aplikasi GalriLor sudah ditutup.")); return done.Task; }
        try
        {
            BeginInvoke(new Action(delegate ()
            {
                // The download starts on the UI thread, and its outcome (fault with all inner
                // exceptions, cancellation or result) is passed on to the returned task. The
                // continuation runs on the default scheduler, so completion does not wait on the
                // UI thread.
                try { Task<string> task = DownloadStream160(file, progress, stop); task.ContinueWith(delegate (Task<string> finished) { if (finished.IsFaulted) done.TrySetException(finished.Exception.InnerExceptions); else if (finished.IsCanceled) done.TrySetCanceled(); else done.TrySetResult(finished.Result); }, TaskScheduler.Default); }
                catch (Exception e) { done.TrySetException(e); }
            }));
        }
        catch (InvalidOperationException e) { done.TrySetException(new IOException(e.Message)); }
        return done.Task;
    }

    private void OpenedStream160(Identity160 file, long bytes)
    {
        try
        {
            // Runs on the UI thread. The file is looked up in the configured mirror by id; if it
            // is not found, the id itself serves as the path for the transfer record and the note,
            // and the entry is left unchanged.
            BeginInvoke(new Action(delegate ()
            {
                SyncPair171 pair = ConfiguredMirror87();
                if (pair == null) return;
                SyncEntry171 entry = pair.Entries.FirstOrDefault(e => e != null && e.Id == file.Id);
                string path = entry == null ? file.Id : entry.Path;
                // A file with a matching entry has its Online160 flag cleared once its content has
                // been opened from the cloud.
                if (entry != null) entry.Online160 = false;
                RecordTransfer98(pair, path, file.Size, false); Note("Dibuka dari cloud: " + SyncEngine171.FileName(path));
            }));
        }
        catch (InvalidOperationException) { }
    }
}
