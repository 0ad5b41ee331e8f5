/*
 * Superseded copies from Galrilor171.HomeNoticesAndQuota.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// ConfigureBackgroundTask95: superseded; the build uses Galrilor171.DriveBackupTaskAndSearch.cs ConfigureBackgroundTask95.
    async Task ConfigureBackgroundTask95() {
        backgroundTaskTimer95.Stop();
        // When the background task is not wanted, its stored state and any earlier issue flag are
        // cleared.
        if (!BackgroundBackup95.ActiveDesired136()) { BackgroundBackup95.ClearState136(); backgroundTaskIssue95 = false; return; }
        // Create107 runs on the thread pool and only when GalrilorEntry85.Background95 is set.
        // Otherwise ok is false without any creation attempt.
        var message = default(BackgroundBackup95.Message107); var ok = GalrilorEntry85.Background95 && await Task.Run(() => BackgroundBackup95.Create107(out message));
        backgroundTaskIssue95 = !ok;
        // Success queues an automatic save with the "restore_support" key. Failure shows the
        // returned message and leaves backgroundTaskIssue95 set for the notice list.
        if (ok) QueueAutomaticSave77("restore_support"); else Note(message.Text);
    }
// SearchWorkspace95: superseded; the build uses Galrilor171.DriveBackupTaskAndSearch.cs SearchWorkspace95.
    async Task SearchWorkspace95() {
        var text = globalSearch95 == null ? "" : globalSearch95.Text.Trim();
        // A single character is rejected. Empty text is allowed and means "leave search".
        if (text.Length > 0 && text.Length < 2) { Note("Ketik minimal dua huruf untuk mencari."); return; }
        var roots = pairs77.Pairs.Where(p => PairStore77.Bound(p, identity, workspace) && Directory.Exists(p.LocalRoot)).Select(p => p.LocalRoot).ToArray();
        if (roots.Length == 0) { Note("Gunakan backup folder terlebih dahulu."); return; }
        // The search runs only for two or more characters, over the local roots of bound pairs
        // that still exist.
        var search = default(EntryCore62); string error = null; var ok = text.Length >= 2 && await Task.Run(() => EntryCore62.Search(roots, text, out search, out error));
        // With empty text ok is false without searching, so search mode is turned off and the page
        // refreshes. With real text, a failed search shows its error.
        if (!ok) { if (text.Length >= 2) Note(error); else { allSearch95 = false; Refresh153(false); } return; }
        allSearch95 = true; explorerWhere95 = "Pencarian"; selectedFolder95 = "";
        SelectPage181("explorer"); await EnsureExplorer82();
        // Each hit becomes a row holding the file name, a source of "GalriLor" when Cloud is set
        // or "PC" otherwise, and the full display path.
        if (explorer82 != null) { var table = explorer82.Controls.Find("filesTable141", true).FirstOrDefault() as TaskTable127; if (table != null) table.Rows = search.Entries.Select(x => new TaskRow127(System.IO.Path.GetFileName(x.Display), x.Cloud ? "GalriLor" : "PC", x.Display, true)).ToArray(); }
        Note(search.Entries.Count + " hasil ada " + (search.Truncated ? " ditampilkan (batas tercapai)." : "."));
    }
// RegisterComputer87: superseded; the build uses Galrilor171.ComputerFolders.cs RegisterComputer87.
    /// <summary>
    /// Registers a local folder as a sync pair. The steps are scan, ensure the cloud folder,
    /// confirm, check overlaps, replace the pair, save, then run a first sync. Every failure resets
    /// the flags, alerts the user and rethrows.
    /// </summary>
    async Task RegisterComputer87(string local, string name, string pairId, bool drive, bool startup, string existingRemote = null, bool wholeWorkspace = false, bool enabled = true) {
        // When driveOwner87 is false, this call only sets it to true, shows a note and returns
        // without registering anything.
        if (!driveOwner87) { driveOwner87 = true; Note("Sesi ini dilayani oleh aplikasi backup utama."); return; }
        if (dialog29 != null && !dialog29.IsDisposed) throw new InvalidOperationException("Selesaikan jendela yang sedang terbuka sebelum menambahkan folder laptop.");
        var binding = (drive ? "drive:" : "mirror:") + pairId + '\n' + local + '\n' + name;
        // archiveReady87 stays false while registering. Each failure path sets it back to true.
        archiveReady87 = false;
        Busy(true, "Memeriksa folder laptop…"); Note("Hashing " + local);
        ComputerScan87 scan; string cloudName;
        try {
            // Scanning runs on the thread pool so hashing a large folder does not block the UI.
            scan = await Task.Run(() => ComputerFolders87.Scan(local));
            cloudName = existingRemote;
            if (cloudName == null) {
                var request = Api("ensure_folder"); request["workspace"] = workspace; request["path"] = ComputerFolders87.Destination(local, name); request["registry_id"] = registry; request["install_id"] = install;
                string response = await Http.Send(request);
                var info = Js().Deserialize<Dictionary<string,object>>(response);
                if (info.ContainsKey("error")) throw new InvalidOperationException(Text(info["error"]));
                // The server's "source" value is preferred. "rpath" is used only when source is
                // empty.
                cloudName = string.IsNullOrEmpty(Text(info["source"])) ? Text(info["rpath"]) : Text(info["source"]);
            }
        } catch (Exception ex) { archiveReady87 = true; driveOwner87 = false; Busy(false); Note(Er(ex.Message)); ShowOpsAlert85(Er(ex.Message), true); throw; }
        Busy(false); bool drawerStartup;
        // Cancelling releases driveOwner87 and returns. The cloud folder created by ensure_folder
        // is left on the server.
        if (!ReviewComputer87(local, cloudName, scan, drive, out drawerStartup)) { Note("Penambahan folder dibatalkan. Arsip cloud kosong tersebut tidak dikunci sehingga dapat dipilih kembali nanti."); driveOwner87 = false; return; }
        // Ticking the box can turn startup on, but an unticked box never turns off a startup
        // request made by the caller.
        startup |= drawerStartup;
        Busy(true, drive ? "Memasang drive sinkron…" : "Menjadwalkan backup folder…"); Note("Membaca versi cloud dan membuat manifest lokal…");
        SyncReport171 report; string workspaceNow;
        // When the registration belongs to this workspace, the background restore mode is saved,
        // set to 0 for the duration, and restored in the finally block on both success and
        // failure.
        var replaceSupport = registration87taken == workspace;
        var archiveRestoreMode = replaceSupport ? BackgroundBackup95.RestoreMode136() : 0;
        if (replaceSupport) BackgroundBackup95.RestoreMode136(0, "mirror87", "drive87");
        try {
            await RefreshMe87(); workspaceNow = workspace;
            // Only one drive mirror may exist. Passing existingRemote skips this check, which lets
            // the same mirror be registered again.
            if (existingRemote == null && ConfiguredMirror87() != null) throw new InvalidOperationException("Hanya satu sinkronisasi lengkap drive laptop yang didukung saat ini.");
            foreach (var existing in pairs77.Pairs.ToArray()) {
                if (existing.PairId == pairId) continue;
                // If either folder is missing on disk, a SyncPair161 is rebuilt for the existing
                // pair and checked with the engine's overlap preflight instead of comparing paths
                // directly. Drive pairs are rebuilt as LocalToRemote with Duplicate conflicts and
                // the current drive letter.
                if (!Directory.Exists(existing.LocalRoot) || !Directory.Exists(local)) {
                    var missing = new SyncPair161 { Direction = existing.Drive87 ? SyncDirection161.LocalToRemote : existing.Direction, ConflictPolicy = existing.Drive87 ? ConflictPolicy161.Duplicate : existing.ConflictPolicy, Id = existing.PairId, Name = existing.RemoteName, LocalRoot = existing.LocalRoot, Remote = new SyncEndpoint161 { Kind = "cloud", Workspace = workspaceNow, Path = existing.RemotePath, Source = existing.RemoteSource }, ManifestRoot = SyncEngine161.Tools + manifest + existing.PairId, MountLetter = existing.Drive87 ? drivePath84 : null };
                    SyncEngine161.ValidatePair(missing); if (SyncEngine161.PreflightLocalOverlaps(missing, local) != null) throw new InvalidOperationException("Folder ini tumpang tindih dengan folder GalriLor yang sudah ada."); continue;
                }
                // Paths are compared after trimming trailing separators and ignoring case, so
                // "C:\Data\" and "c:\data" count as the same folder.
                var equal = String.Equals(existing.LocalRoot.TrimEnd('\\','/'), local.TrimEnd('\\','/'), StringComparison.OrdinalIgnoreCase);
                // The nested-folder check applies only to drive registrations. For ordinary
                // folders, only the cloud target must be unique.
                if (drive && !equal && SyncEngine171.LocalRootsOverlap(existing.LocalRoot, local)) throw new InvalidOperationException("Folder ini tumpang tindih dengan folder GalriLor yang sudah ada.");
                // Each cloud target, RemoteSource or RemotePath when the source is empty, may be
                // used by only one local folder. Re-registering the same local root is allowed.
                if (!equal && string.Equals(String.IsNullOrEmpty(existing.RemoteSource) ? existing.RemotePath : existing.RemoteSource, cloudName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Folder cloud tujuan ini sudah digunakan pasangan lain.");
            }
            // Drive pairs upload only and keep duplicates on conflict. Ordinary folder pairs sync
            // both ways and keep both versions.
            var base171 = new SyncPair161 { Direction = drive ? SyncDirection161.LocalToRemote : SyncDirection161.TwoWay, ConflictPolicy = drive ? ConflictPolicy161.Duplicate : ConflictPolicy161.Both, Id = pairId, Name = cloudName, LocalRoot = local, Remote = new SyncEndpoint161 { Kind = "cloud", Workspace = workspaceNow, Path = "/", Source = cloudName }, ManifestRoot = SyncEngine161.Tools + manifest + pairId };
            SyncPair171 pairBase = new SyncPair171 { Direction = base171.Direction, ConflictPolicy = base171.ConflictPolicy, Id = pairId, Name = cloudName, LocalRoot = local, Remote = base171.Remote, ManifestRoot = base171.ManifestRoot }.Bind(identity, workspaceNow);
            // The earlier list is cloned before the pair is removed, so SaveMirrorSet87 receives
            // both the previous and the new pair sets.
            var oldList = pairs77.Clone();
            // Any pair with the same id is removed first, so registering again replaces the pair
            // instead of adding a second one.
            pairs77.RemoveAll(x => x.PairId == pairId);
            var pair = pairs77.Add(pairBase, local);
            pair.SetWorkspaceFlags99(wholeWorkspace, enabled);
            if (!enabled) StopExplorer82();
            syncStatus148 = (enabled ? "Backup otomatis" : "Backup nonaktif") + "\n" + scan.Files + " file · " + scan.Bytes.ToString("N0") + " byte diperiksa.";
            report = await SaveMirrorSet87(oldList, registration87taken == workspace ? Text(registration87d["registry_id"]) : null, false);
            // The account is read again after saving, because the workspace value can change, and
            // the first sync must use the current one.
            await RefreshMe87(); workspaceNow = workspace;
            safeAutomaticSync77 = false;
            // Automatic sync is marked not safe before this pair's first sync runs.
            await SyncOne75(pair, false, workspaceNow);
            UpdateHome93(); PresentMain93();
        } catch (Exception ex) {
            archiveReady87 = true; driveOwner87 = false; Busy(false); Note(Er(ex.Message)); ShowOpsAlert85(Er(ex.Message), true); throw;
        } finally { if (replaceSupport) BackgroundBackup95.RestoreMode136(archiveRestoreMode, "mirror87", "drive87"); }
        Busy(false); Note(drive ? "Drive sinkron mendukung sinkronisasi dua arah. " + report.Summary() : "Backup folder mendukung sinkronisasi dua arah. " + report.Summary());
        // Start with Windows is registered with the "--background" argument, so a later launch
        // starts hidden through SetVisibleCore.
        if (startup) SetStartup(true, "--background");
    }
// BackupCommonFolders90: superseded; the build uses Galrilor171.ComputerFolders.cs ChooseComputerFolders90.
    /// <summary>
    /// Registers the common personal folders under one fixed pair id. The flow follows
    /// RegisterComputer87, but the pair always uploads only and uses a built-in confirmation
    /// dialog.
    /// </summary>
    async Task BackupCommonFolders90() {
        if (dialog29 != null && !dialog29.IsDisposed) throw new InvalidOperationException("Selesaikan jendela yang sedang terbuka sebelum menambahkan folder laptop.");
        var binding = "drive:common90\n" + Common90.Root();
        // Unlike RegisterComputer87, this method claims driveOwner87 directly and never returns
        // early on it.
        archiveReady87 = false; driveOwner87 = true;
        Busy(true, "Memeriksa Desktop, Dokumen, dan Foto…"); Note("Hashing");
        ComputerScan87 scan; string cloudName = null;
        try {
            scan = await Task.Run(() => ComputerFolders87.ScanEntries(true, false, Common90.Include));
            // The "/File saya" cloud folder is ensured here only when the registration belongs to
            // this workspace. Otherwise cloudName stays null, and the pair is saved with an empty
            // Source.
            if (registration87taken == workspace) {
                // The registration's own registry id is used when present. Otherwise the default
                // registry value is sent.
                var request = Api("ensure_folder"); request["workspace"] = workspace; request["path"] = "/File saya"; request["registry_id"] = registration87d.ContainsKey("registry_id") ? Text(registration87d["registry_id"]) : registry; request["install_id"] = install;
                string response = await Http.Send(request); var info = Js().Deserialize<Dictionary<string,object>>(response); if (info.ContainsKey("error")) throw new InvalidOperationException(Text(info["error"]));
                cloudName = string.IsNullOrEmpty(Text(info["source"])) ? Text(info["rpath"]) : Text(info["source"]);
            }
        } catch (Exception ex) { archiveReady87 = true; driveOwner87 = false; Busy(false); Note(Er(ex.Message)); throw; }
        Busy(false); bool startup;
        using (var f = Frame29("Backup folder umum PC", new Size(800, 650))) {
            var body = Body29(); f.Controls.Add(body);
            body.Controls.Add(Label29("File saya", 20, true));
            body.Controls.Add(Label29(cloudName == null ? "Folder akan otomatis dibuat di akun ini.\nBackup tetap disimpan pada server; informasi lama pada laporan ini bukan jaminan cadangan tersedia." : "Akun: " + identity + "\nTujuan di GalriLor: " + cloudName + "\nBackup tetap disimpan pada server; informasi lama pada laporan ini bukan jaminan cadangan tersedia.", 10.5f, false));
            body.Controls.Add(Label29("Data dibaca apa adanya. Tidak ada upload, hapus, kompresi, atau pembacaan lokasi sistem lainnya.", 10.5f, false));
            body.Controls.Add(Label29(scan.Files + " file ditemukan · " + scan.Bytes.ToString("N0") + " byte · " + scan.Skipped + " item perlu perhatian.", 11f, true));
            if (scan.Notes.Count > 0) body.Controls.Add(Label29("Perlu perhatian:\n" + string.Join("\n", scan.Notes.Take(5)), 9f, false));
            var auto = DialogChoice110("Aktifkan mulai bersama Windows (opsional)", false); body.Controls.Add(auto);
            var ok = DialogButton110("Mulai backup folder umum", DialogResult.OK, true); var cancel = DialogButton110("Batal", DialogResult.Cancel, false); body.Controls.Add(ok); body.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
            // Cancelling restores both flags and returns before anything is saved.
            if (f.ShowDialog(this) != DialogResult.OK) { archiveReady87 = true; driveOwner87 = false; return; }
            startup = auto.Checked;
        }
        Busy(true, "Mendaftarkan cadangan…"); Note("Membuat manifest lokal…");
        SyncReport171 report; string workspaceNow;
        var replaceSupport = registration87taken == workspace;
        var archiveRestoreMode = replaceSupport ? BackgroundBackup95.RestoreMode136() : 0;
        if (replaceSupport) BackgroundBackup95.RestoreMode136(0, "mirror87", "drive87");
        try {
            await RefreshMe87(); workspaceNow = workspace;
            // Refused while a drive mirror is configured, because the two would be competing full
            // syncs.
            if (ConfiguredMirror87() != null) throw new InvalidOperationException("Hanya satu sinkronisasi lengkap yang didukung saat ini.");
            // The pair uploads only, keeps duplicates on conflict, and targets "/File saya" with
            // the common root as its local side.
            var old = pairs77.Clone(); pairs77.RemoveAll(x => x.PairId == Common90.Id, true); var pairBase = new SyncPair171 { Direction = SyncDirection161.LocalToRemote, ConflictPolicy = ConflictPolicy161.Duplicate, Id = Common90.Id, Name = cloudName, LocalRoot = Common90.Root(), Remote = new SyncEndpoint161 { Kind = "cloud", Workspace = workspaceNow, Path = "/File saya", Source = cloudName ?? "" }, ManifestRoot = SyncEngine161.Tools + manifest + Common90.Id }.Bind(identity, workspaceNow);
            var pair = pairs77.Add(pairBase, Common90.Root()); pair.SetWorkspaceFlags99(true, true);
            syncStatus148 = "Backup umum PC\n" + scan.Files + " file · " + scan.Bytes.ToString("N0") + " byte diperiksa."; report = await SaveMirrorSet87(old, registration87taken == workspace && registration87d.ContainsKey("registry_id") ? Text(registration87d["registry_id"]) : null, false);
            await RefreshMe87(); workspaceNow = workspace; safeAutomaticSync77 = false; await SyncOne75(pair, false, workspaceNow); UpdateHome93(); PresentMain93();
        } catch (Exception ex) { archiveReady87 = true; driveOwner87 = false; Busy(false); Note(Er(ex.Message)); ShowOpsAlert85(Er(ex.Message), true); throw; }
        finally { if (replaceSupport) BackgroundBackup95.RestoreMode136(archiveRestoreMode, "mirror87", "drive87"); }
        // Start with Windows is registered here without the "--background" argument.
        Busy(false); Note("Backup umum PC mendukung sinkronisasi dua arah. " + report.Summary()); if (startup) SetStartup(true);
    }
// AddComputerFolder87: superseded; the build uses Galrilor171.ComputerFolders.cs AddComputerFolder87.
    /// <summary>
    /// Lets the user pick a folder. A cancelled picker returns null and nothing happens. The pair
    /// id comes from the identity and the chosen path.
    /// </summary>
    async Task AddComputerFolder87() {
        var local = Browse("Pilih folder utama di laptop untuk backup", true);
        if (local == null) return;
        await RegisterComputer87(local, System.IO.Path.GetFileName(local), ComputerFolders87.PairId(identity, local), false, false);
    }
