/*
 * Restores a verified backup into a freshly created cloud folder, re-downloads each restored file
 * to check it, and also holds the form's sync actions: the timed auto-sync tick, opening sync
 * pairs or local folders, and exporting the sync report. The restore runs in a fixed order: it
 * reads the manifest, checks every backup file on disk, recreates the folder tree, then uploads
 * and re-downloads each file. No upload happens unless every local check has passed. After each
 * file it rewrites restore170.json, so an interrupted run still leaves a record of which files
 * were done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    async Task Restore() {
        await Session();
        using (var dialog = new OpenFileDialog { Filter = "Manifest Galrilor|manifest170.json", Title = "Pilih backup untuk dipulihkan ke folder BARU" }) {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // 33554432 bytes is 32 MiB. Larger manifests are refused before they are read into
            // memory.
            if (new FileInfo(dialog.FileName).Length > 33554432L) throw new Exception("Manifest terlalu besar.");
            var manifest = Obj(json.DeserializeObject(File.ReadAllText(dialog.FileName)));
            if (T(manifest, "schema") != "galrilor-backup170" || T(manifest, "workspace") != workspace) throw new Exception("Manifest bukan backup workspace aktif.");
            var rows = RequireFileContent(manifest["files"]);
            var backupFolder = Path.GetDirectoryName(dialog.FileName);
            int expected = rows.Count(n => !B(n, "folder"));
            // The source counts as complete only if it is flagged complete, lists no skipped
            // entries, and any recorded source_file_count equals the number of non-folder rows.
            bool sourceComplete = B(manifest, "complete")
                && (!manifest.ContainsKey("skipped") || Rows(manifest["skipped"]).Count() == 0)
                && (!manifest.ContainsKey("source_file_count") || N(manifest, "source_file_count") == expected);

            foreach (var row in rows.Where(x => !B(x, "folder"))) {
                var version = Obj(row["backup_version"]);
                var backupFile = T(row, "backup_file");
                // The file name must rebuild exactly from the parsed id and the version number,
                // for example "<guid>-4.bin" for version 4. Guid.Parse normalises the id to
                // lowercase with hyphens, so an id stored in any other form never matches.
                // Requiring this name keeps Path.Combine inside the backup folder.
                if (backupFile != Guid.Parse(T(row, "id")).ToString() + "-" + N(version, "number") + ".bin") throw new Exception("Jalur backup tidak valid.");
                var path = Path.Combine(backupFolder, backupFile);
                // Any missing file, size mismatch or checksum mismatch aborts the whole restore
                // before anything is created in the cloud.
                if (!File.Exists(path) || new FileInfo(path).Length != N(version, "size") || await Task.Run(() => Hash(path)) != T(version, "sha256"))
                    throw new Exception("Isi backup tidak lengkap atau checksum berbeda.");
            }

            // A UTC timestamp plus six hex characters from a new Guid keeps names distinct when
            // restores run within the same second.
            var restoreName = "Pemulihan " + DateTime.UtcNow.ToString("yyyyMMdd HHmmss") + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var created = await Api("/api/v1/folders/", "POST", new { name = restoreName, parent = (string)null }, true);
            var folderMap = new Dictionary<string, string>();
            var rootId = T(created, "id");
            var pending = rows.Where(n => B(n, "folder")).ToList();
            // A folder waits while its parent is still pending. With A (no parent) and B (parent
            // A), A is created first and B goes under A's new id. A folder whose parent is not a
            // folder row goes under the restore root.
            while (pending.Count > 0) {
                bool progressed = false;
                foreach (var row in pending.ToArray()) {
                    var oldParent = T(row, "parent");
                    if (oldParent != "" && pending.Any(x => T(x, "id") == oldParent)) continue;
                    var createdFolder = await Api("/api/v1/folders/", "POST", new { name = T(row, "name"), parent = folderMap.ContainsKey(oldParent) ? folderMap[oldParent] : rootId }, true);
                    folderMap[T(row, "id")] = T(createdFolder, "id");
                    pending.Remove(row);
                    progressed = true;
                }
                // With A under B and B under A, neither can ever be created, so a full pass with
                // no progress stops the loop instead of spinning forever.
                if (!progressed) throw new Exception("Siklus folder pada manifest; pemulihan dihentikan.");
            }

            var restored = new List<object>();
            foreach (var row in rows.Where(x => !B(x, "folder"))) {
                var parent = T(row, "parent");
                var version = Obj(row["backup_version"]);
                // The parent is looked up in folderMap, which holds new ids keyed by old ids;
                // files with no mapped parent land in the restore root.
                var uploaded = await Upload(Path.Combine(backupFolder, T(row, "backup_file")), folderMap.ContainsKey(parent) ? folderMap[parent] : rootId, T(row, "name"), null, false);
                var node = T(uploaded, "node");
                var checkFile = Path.Combine(backupFolder, "restore-check-" + Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    // The re-download receives the expected checksum and size from the manifest.
                    // The temporary copy is removed in the finally block whether or not the
                    // download succeeds.
                    await Download(node, 1L, checkFile, T(version, "sha256"), N(version, "size"));
                } finally {
                    if (File.Exists(checkFile)) File.Delete(checkFile);
                }
                restored.Add(new { source = T(row, "id"), restored = node, sha256 = T(version, "sha256"), status = "PASS_ROUNDTRIP" });
                // Rewritten after every file with complete=false, so progress is on disk if a
                // later file fails.
                Atomic(Path.Combine(backupFolder, "restore170.json"), Encoding.UTF8.GetBytes(json.Serialize(new { complete = false, folder = rootId, files = restored })));
            }

            // Only the result of RestoreHasEvidence decides the PASS status; a source backup that
            // is not complete is still reported beside it.
            bool passed = RestoreHasEvidence(restored.Count, expected, sourceComplete);
            Atomic(Path.Combine(backupFolder, "restore170.json"), Encoding.UTF8.GetBytes(json.Serialize(new {
                schema = "galrilor-restore170-r4",
                status = passed ? "PASS_SAVED_FILES_ROUNDTRIP" : "PARTIAL",
                complete = passed,
                workspace = workspace,
                workspace_name = workspaceName,
                scope = "files saved in selected latest-version backup; older versions excluded",
                source_backup_complete = sourceComplete,
                expected_files = expected,
                verified_files = restored.Count,
                folder = rootId,
                files = restored
            })));
            Note((passed ? "PEMULIHAN ISI PASS: " : "PEMULIHAN SEBAGIAN: ") + restored.Count + " dari " + expected + " file di folder baru " + restoreName + ", diunduh ulang dan checksum cocok." + (sourceComplete ? "" : " Backup sumber tidak lengkap.") + " File asal tetap tersedia.");
            await RefreshFiles();
        }
    }

    async Task Tick171() {
        // An action held while a sync transferred runs once no sync executes any more (Pump99).
        if (!syncExecuting) await Pump99();
        // Each guard returns quietly, so the tick is a no-op unless there is an eligible pair, no
        // work is running, tokens exist, the scheduled time has come and the network is not held.
        if (!AnyEligible77() || busy || tokens == null || DateTime.UtcNow < nextSync || NetworkHeld76()) return;
        await Run(SyncNow171);
    }

    async Task OpenPairs77() {
        // With no pairs, the add-pair flow runs in place of an empty window.
        if (pairs77.Pairs.Count == 0) {
            await AddComputerFolder87();
            return;
        }
        ShowWindow29("pairs", PairsView77);
        await Task.FromResult(0);
    }

    async Task OpenLocalFolder(bool history) {
        if (syncPair == null) throw new IOException("Atur pasangan sinkronisasi terlebih dahulu.");
        // The root and the target path are both validated before the shell opens anything.
        SyncEngine171.ValidateRoot(syncPair);
        var path = history ? Path.Combine(syncPair.LocalRoot, ".galrilor-history") : syncPair.LocalRoot;
        SyncEngine171.NoLinks(path);
        // The history folder exists only after a local version has been replaced, so its absence
        // is reported rather than treated as an error.
        if (!Directory.Exists(path)) {
            MessageBox.Show("Belum ada versi lokal yang digantikan.");
            return;
        }
        var start = new ProcessStartInfo(path);
        // Shell execution lets a directory path open in the system file browser.
        start.UseShellExecute = true;
        Process.Start(start);
        await Task.FromResult(0);
    }

    async Task ExportSyncReport() {
        if (!File.Exists(ReportFile)) throw new IOException("Belum ada siklus sinkronisasi. Atur pasangan lalu jalankan Sinkron sekarang.");
        using (var dialog = new SaveFileDialog { FileName = "Galrilor_Bukti_Sinkron171.json", Filter = "JSON|*.json", OverwritePrompt = true }) {
            // The dialog has already asked before overwriting, so the copy is allowed to replace
            // an existing file.
            if (dialog.ShowDialog() == DialogResult.OK) File.Copy(ReportFile, dialog.FileName, true);
        }
        await Task.FromResult(0);
    }

    async Task SyncAllPairs() {
        await SyncNow171();
    }
}
