/*
 * Superseded copies from Galrilor171.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// Access: superseded; the build uses Galrilor171.LoginAndRequests.cs Access.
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
// Request: superseded; the build uses Galrilor171.LoginAndRequests.cs Request (was Api).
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
// Login: superseded; the build uses Galrilor171.LoginAndRequests.cs Login.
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
// Session: superseded; the build uses Galrilor171.SessionAndBrowsing.cs Session (was SessionReady).
    /// <summary>
    /// Confirms the session against the /me endpoint before the home view is shown and the current
    /// folder is loaded. A null reply only logs a note.
    /// </summary>
    async Task Session()
    {
        if (await Say29(delegate { return Json("/api/desktop/me", Get("/api/desktop/me")); }) == null) { Note("Sesi masih perlu diperbarui. Masuk kembali bila diminta."); return; }
        ShowHome29(); SetSync148(true, "Sesi tersambung. Menyiapkan folder…", false); await RefreshFiles().ConfigureAwait(false);
    }
// RefreshFiles: superseded; the build uses Galrilor171.SessionAndBrowsing.cs RefreshFiles (was Refresh).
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
// Up: superseded; the build uses Galrilor171.SessionAndBrowsing.cs Up.
    /// <summary>
    /// Asks the server for the parent of the current folder, makes that the current folder and
    /// reloads the listing.
    /// </summary>
    async Task Up()
    {
        var r = await Say(() => Json("/api/desktop/tree-parent?id=" + folder, Get("/api/desktop/tree-parent?id=" + Uri.EscapeDataString(folder)))); folder = T(Obj(r), "id"); await RefreshFiles().ConfigureAwait(false);
    }
// OpenWeb: superseded; the build uses Galrilor171.SessionAndBrowsing.cs OpenWeb (was OpenWebsite).
    async Task OpenWeb()
    {
        await Say(() => Json("/api/desktop/exchange", Post("/api/desktop/exchange", new { destination = "web" }))); Note("Web terbuka");
    }
// Logout: superseded; the build uses Galrilor171.SessionAndBrowsing.cs Logout (was LogoutCurrent).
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
// Upload: superseded; the build uses Galrilor171.Upload.cs Upload.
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
// UploadSelected: superseded; the build uses Galrilor171.Upload.cs UploadSelected (was UploadSelection).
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
// DownloadSelected: superseded; the build uses Galrilor171.BackupAndDownload.cs DownloadSelected (was DownloadHighest).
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
// Backup: superseded; the build uses Galrilor171.BackupAndDownload.cs Backup (was Offsite).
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
// Restore: superseded; the build uses Galrilor171.RestoreAndSyncActions.cs Restore (was RestoreBackupToNewFolder).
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
