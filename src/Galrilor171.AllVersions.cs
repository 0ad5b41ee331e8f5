/*
 * Backs up every saved version of every workspace file into a new local folder, and restores such
 * a backup into a new workspace folder, checking each version by a full round trip. The backup
 * builds its manifest from the server tree and saves it atomically before copying and again after
 * each version, so an interrupted run still records what was copied and what is pending. The
 * restore first checks the manifest and its files, then recreates folders in the validator's plan
 * order. It uploads each file's versions oldest first, chaining every upload on the previous
 * result, and rewrites a report after each one. ApiAttempt packages one API call for
 * owner.Session175 and forwards failures, with the attempt number, to NetworkNote175.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    private async System.Threading.Tasks.Task BackupAll173()
    {
        await Session();
        using var dialog = new FolderBrowserDialog { Description = "Pilih lokasi backup seluruh versi. Salinan lokal tidak dienkripsi; gunakan drive terenkripsi milik Anda." };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        SyncEngine171.NoLinks(dialog.SelectedPath);
        var tree = await Api("/api/v1/manifest/", "GET", null, true);
        // Rejects a tree from another workspace so one manifest never mixes workspaces.
        if (T(tree, "workspace") != workspace) throw new System.IO.IOException("Workspace berbeda.");
        var m = new ArchiveManifest173
        {
            Workspace = workspace,
            Created = System.DateTime.UtcNow.ToString("o")
        };
        foreach (var item in Rows(tree["files"]))
        {
            var node = new ArchiveNode173
            {
                Id = T(item, "id"),
                Parent = T(item, "parent"),
                Name = T(item, "name"),
                Folder = B(item, "folder"),
                State = T(item, "state")
            };
            // Folders get no versions. File versions are sorted by number, and each gets its own
            // file name, e.g. node "a1" version 3 becomes "a1-3.bin".
            if (!node.Folder)
                foreach (var version in Rows(item["versions"]).OrderBy(v => N(v, "number")))
                    node.Versions.Add(new ArchiveVersion173
                    {
                        Number = N(version, "number"),
                        Size = N(version, "size"),
                        Sha256 = T(version, "sha256"),
                        File = node.Id + "-" + N(version, "number") + ".bin"
                    });
            m.Nodes.Add(node);
        }
        // Fixed before any copy starts, so the Complete check below compares against the server's
        // count, not against what happened to succeed.
        m.ExpectedVersions = m.Nodes.Sum(n => n.Versions.Count);
        ArchiveValidator173.Validate(m);
        // The UTC timestamp plus 8 hex characters of a GUID keeps two backups started in the same
        // second in separate folders.
        var top = System.IO.Path.Combine(dialog.SelectedPath, "Galrilor_SemuaVersi_" + System.DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ") + "_" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
        System.IO.Directory.CreateDirectory(top);
        string manifest = System.IO.Path.Combine(top, "manifest173.json");
        // Each call rewrites the whole manifest through Atomic, carrying the current counters and
        // Pending list.
        var save = new System.Action(() => Atomic(manifest, System.Text.Encoding.UTF8.GetBytes(json.Serialize(m))));
        save();
        foreach (var node in m.Nodes.Where(n => !n.Folder))
            foreach (var version in node.Versions)
            {
                try
                {
                    // A node not in the "ready" state is not downloaded; the throw sends it to the
                    // catch below, which records it as pending.
                    if (node.State != "ready") throw new System.IO.IOException("Source is not ready");
                    await Download(node.Id, version.Number, System.IO.Path.Combine(top, version.File), version.Sha256, version.Size);
                    m.CopiedVersions++;
                    Note("Backup versi " + version.Number + ": " + node.Name);
                }
                catch (Exception e)
                {
                    // Entry format is "id:number:ExceptionType", e.g. "a1:3:IOException". The loop
                    // goes on with the next version instead of aborting the backup.
                    m.Pending.Add(node.Id + ":" + version.Number + ":" + e.GetType().Name);
                    Note("Versi belum tersalin; lihat manifest173.json.");
                }
                save();
            }
        // True only when every expected version was copied and nothing is pending.
        m.Complete = m.CopiedVersions == m.ExpectedVersions && m.Pending.Count == 0;
        save();
        Note("Backup semua versi: " + m.CopiedVersions + "/" + m.ExpectedVersions + ". " + (m.Complete ? "Checksum salinan cocok; uji pemulihan masih diperlukan." : "BELUM LENGKAP.") + " Lokasi: " + top);
    }

    private async System.Threading.Tasks.Task RestoreAll173()
    {
        await Session();
        using var dialog = new OpenFileDialog { Filter = "Backup seluruh versi|manifest173.json", Title = "Pulihkan seluruh versi ke folder BARU" };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        SyncEngine171.NoLinks(dialog.FileName);
        // 32L << 20 is 33,554,432 bytes; larger manifests are refused before being read into
        // memory.
        if (new System.IO.FileInfo(dialog.FileName).Length > 32L << 20) throw new System.IO.IOException("Manifest terlalu besar.");
        var m = json.Deserialize<ArchiveManifest173>(System.IO.File.ReadAllText(dialog.FileName));
        if (m == null || m.Workspace != workspace) throw new System.IO.IOException("Backup bukan milik workspace aktif.");
        string local = System.IO.Path.GetDirectoryName(dialog.FileName);
        // The file checks run off the UI thread and finish before anything is created on the
        // server.
        await System.Threading.Tasks.Task.Run(() => ArchiveValidator173.ValidateFiles(m, local));
        var plan = ArchiveValidator173.Validate(m);
        string run = System.Guid.NewGuid().ToString("N");
        string restoreName = "Pemulihan semua versi " + System.DateTime.UtcNow.ToString("yyyyMMdd HHmmss") + " " + run.Substring(0, 6);
        // The restore goes into a fresh root folder (parent null), so existing nodes are never
        // overwritten.
        var top = await Api("/api/v1/folders/", "POST", new { name = restoreName, parent = (string)null }, true);
        string topId = T(top, "id");
        var ids = new Dictionary<string, string>();
        var results = new List<object>();
        string report = System.IO.Path.Combine(local, "restore173-" + run + ".json");
        // The save lambda captures this variable, so reassigning it changes what the next report
        // shows.
        string status = "RUNNING";
        var save = new System.Action(() => Atomic(report, System.Text.Encoding.UTF8.GetBytes(json.Serialize(new { schema = "galrilor-restore-all-versions173", status, workspace, folder = topId, expected_versions = m.ExpectedVersions, verified_versions = results.Count, versions = results, scope = "Roundtrip content of accessible saved versions in NEW nodes; original version numbers mapped, original IDs/authors/timestamps not recreated" }))));
        save();
        try
        {
            foreach (var folder in plan)
            {
                // ids[folder.Parent] throws KeyNotFoundException unless the parent was created
                // earlier, so the plan must list parents before their children.
                var created = await Api("/api/v1/folders/", "POST", new { name = folder.Name, parent = string.IsNullOrEmpty(folder.Parent) ? topId : ids[folder.Parent] }, true);
                ids.Add(folder.Id, T(created, "id"));
            }
            foreach (var node in m.Nodes.Where(n => !n.Folder))
            {
                // A null base makes the first upload create a new node; later uploads pass the
                // previous result so they add versions to that same node.
                SyncItem171 basev = null;
                long expected = 0;
                foreach (var version in node.Versions.OrderBy(v => v.Number))
                {
                    var up = await Upload(System.IO.Path.Combine(local, version.File), string.IsNullOrEmpty(node.Parent) ? topId : ids[node.Parent], node.Name, basev, false);
                    var meta = await Api("/api/v1/files/" + Uri.EscapeDataString(T(up, "node")) + "/", "GET", null, true);
                    var got = Node171(meta);
                    expected++;
                    // Restored numbers must run 1, 2, 3… even if the source numbers were, say, 2,
                    // 5, 9. Any hash, size or node-id mismatch aborts the restore.
                    if (got.Version != expected || got.Hash != version.Sha256 || got.Size != version.Size || (basev != null && got.Id != basev.Id)) throw new System.IO.IOException("Versi hasil pemulihan tidak cocok.");
                    // The re-download goes to a uniquely named temp file, which the finally block
                    // deletes whether or not the check passes.
                    string proof = System.IO.Path.Combine(local, "restore-check173-" + System.Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        await Download(got.Id, got.Version, proof, version.Sha256, version.Size);
                    }
                    finally
                    {
                        if (System.IO.File.Exists(proof)) System.IO.File.Delete(proof);
                    }
                    results.Add(new { source = node.Id, source_version = version.Number, restored = got.Id, restored_version = got.Version, sha256 = version.Sha256, status = "PASS_ROUNDTRIP" });
                    basev = got;
                    save();
                }
            }
            // PARTIAL means fewer versions were verified than the manifest expected.
            status = results.Count == m.ExpectedVersions ? "PASS_SAVED_VERSIONS_ROUNDTRIP" : "PARTIAL";
            save();
            Note(status + ": " + results.Count + " versi. Laporan: " + report);
        }
        catch
        {
            // On any failure the report is marked interrupted before rethrowing; RefreshFiles is
            // then skipped.
            status = "PARTIAL_INTERRUPTED";
            save();
            throw;
        }
        await RefreshFiles();
    }

    private sealed partial class ApiAttempt
    {
        public Galrilor171 owner;
        public string path;
        public string method;
        public object data;
        public bool auth;
        /// <summary>
        /// Tags the call with Operation175(path, method) and passes a delegate that repeats the
        /// same owner.Api request.
        /// </summary>
        public async Task<Dictionary<string, object>> Send() => await owner.Session175(Operation175(path, method), delegate { return owner.Api(path, method, data, auth); });
        public void Report(Exception e, int attempt) { owner.NetworkNote175(Operation175(path, method), e, attempt); }
    }
}
