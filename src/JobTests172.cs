/*
 * Job tests, second part: backup and restore of workspace content (newest versions and all
 * versions, with the resume of an interrupted all-versions restore), photo backup, and the sync rules
 * of a folder pair (renames on either side, a conflict and its three choices, pause and resume, a pair
 * whose local folder is gone). Each case drives the form's own members against the stand-in server
 * through JobFixture171 (JobTests171.cs). The backup and restore jobs ask for their folder or manifest
 * with an inline Windows Forms dialog; Answer fills that dialog as the user would (Mono's managed dialog
 * form). Run writes a JSON report and returns 0 (pass), 1 (fail) or 3 (report not written).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171
{
    /// <summary>
    /// Holds the second group of job cases; the helpers below are shared by every case in Run, and
    /// the cases pass data to one another through variables captured in Run, so they depend on
    /// running in the order written.
    /// </summary>
    internal static class JobTests172
    {
        /// <summary>
        /// Throws a plain Exception carrying the message when the condition is false, so the rest
        /// of that case's body is skipped.
        /// </summary>
        static void Need(bool value, string message) { if (!value) throw new Exception(message); }
        /// <summary>
        /// Parses the whole file in one call; MaxJsonLength is raised to int.MaxValue so a large
        /// manifest or report is not rejected by the serializer's default length limit.
        /// </summary>
        static Dictionary<string, object> Read(string file) { return Obj(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(file))); }
        /// <summary>
        /// Asks the server for the workspace manifest through the form's own Api call and returns
        /// its "files" entries as rows, one per node, including trashed ones.
        /// </summary>
        static Dictionary<string, object>[] Manifest(JobFixture171 f) { return Rows(f.Wait(() => f.Form.Api("/api/v1/manifest/"))["files"]).ToArray(); }
        /// <summary>
        /// Keeps nodes whose "parent" value equals parent and whose state is not "trash"; a null
        /// parent is compared as the empty string, which selects the top level.
        /// </summary>
        static Dictionary<string, object>[] Children(Dictionary<string, object>[] all, string parent) { return all.Where(n => T(n, "parent") == (parent ?? "") && T(n, "state") != "trash").ToArray(); }
        /// <summary>
        /// Hex SHA-256 of the UTF-8 bytes, matching the server's "sha256" field: BitConverter gives
        /// "AB-CD-…", which becomes "abcd…" after the dashes are removed and the text is
        /// lower-cased.
        /// </summary>
        static string Sha(string text) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Answers the next file or folder dialog the form opens: Mono shows CommonDialog.DialogForm,
        /// whose owner is the dialog. A folder dialog gets the path as its selection and OK; a file
        /// dialog gets the path typed into its name box and its Open button clicked.
        /// </summary>
        internal static void Answer(string path)
        {
            // The fields read below are private instance fields of Mono's dialog classes, so they
            // can only be reached through reflection.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // DialogForm is a private nested type of CommonDialog, so it also has to be looked up
            // with the NonPublic flag.
            var dialogForm = typeof(CommonDialog).GetNestedType("DialogForm", BindingFlags.NonPublic);
            // Stops at once when the running Windows Forms has no such type, rather than leaving a
            // timer that never finds a dialog.
            Need(dialogForm != null, "dialog Mono tidak dikenal");
            // A Windows Forms timer ticks on the UI thread's message loop, which keeps pumping
            // while the job's modal dialog is open; so Answer must be called before the job opens
            // its dialog.
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // OpenForms is copied to an array first because answering a dialog closes a form,
                // which would change the collection while it is being looped over.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Other forms, and a dialog form that has not yet become visible, are passed
                    // over until a later tick.
                    if (!dialogForm.IsInstanceOfType(form) || !form.Visible) continue;
                    // The dialog form's "owner" field holds the CommonDialog that opened it, which
                    // tells a folder dialog from a file dialog.
                    var dialog = (CommonDialog)dialogForm.GetField("owner", flags).GetValue(form);
                    // The timer is stopped and disposed before the dialog is answered, so one
                    // Answer call serves exactly one dialog and a later tick cannot answer it
                    // twice.
                    timer.Stop(); timer.Dispose();
                    // Setting DialogResult on the modal form closes it with OK, after the path has
                    // been stored as the dialog's selected path.
                    if (dialog is FolderBrowserDialog) { typeof(FolderBrowserDialog).GetField("selectedPath", flags).SetValue(dialog, path); form.DialogResult = DialogResult.OK; }
                    else { ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", flags).GetValue(dialog)).Text = path; ((Button)typeof(FileDialog).GetField("openSaveButton", flags).GetValue(dialog)).PerformClick(); }
                    // Only the first matching dialog is answered.
                    return;
                }
            };
            // Answer returns at once; the caller then starts the job that opens the dialog.
            timer.Start();
        }

        /// <summary>
        /// The path is handed to Suite, which writes the report there and produces the exit code.
        /// </summary>
        public static int Run(string path)
        {
            // Every case receives the same fixture, so server content built by one case is visible
            // to the next; the expected counts in later cases rely on this.
            return JobFixture171.Suite(path, "galrilor-jobs172-tests", "R172", true, (f, test) =>
            {
                // Workspace content: folder "Arsip" with laporan.txt (3 versions), and catatan.txt at the top.
                string[] laporan = { "laporan v1", "laporan versi dua", "laporan versi tiga, final" };
                // Filled in by the backup cases and read by the restore cases; if a backup case
                // fails, they stay null and the cases that depend on them fail too.
                string backupDir = null, manifest170 = null, manifest173 = null;
                test("backup_latest_versions_with_manifest", () =>
                {
                    var form = f.Form;
                    // The folder is created at the top level (null parent) through the form's
                    // transport interface.
                    string arsip = f.Wait(() => ((ISyncTransport171)form).MakeFolder(null, "Arsip")).Id;
                    string local = f.File("laporan.txt", laporan[0]);
                    // Each upload passes the node as it stood after the previous upload, so every
                    // text becomes a new version of the same file: three passes give versions 1, 2
                    // and 3.
                    SyncItem171 previous = null;
                    foreach (string text in laporan)
                    {
                        File.WriteAllText(local, text);
                        var up = f.Wait(() => form.Upload(local, arsip, "laporan.txt", previous));
                        // The node is fetched again after each upload so that the next upload
                        // refers to the newest version.
                        previous = Node171(f.Wait(() => form.Api("/api/v1/files/" + T(up, "node") + "/")));
                    }
                    // No earlier node is passed here, so catatan.txt is created as a new top-level
                    // file.
                    f.Wait(() => form.Upload(f.File("catatan.txt", "catatan rapat"), null, "catatan.txt"));
                    backupDir = Path.Combine(f.Temp, "backup");
                    Directory.CreateDirectory(backupDir);
                    // The dialog is armed before Backup runs, so the folder dialog it opens is
                    // answered with backupDir.
                    Answer(backupDir);
                    f.Wait(form.Backup);
                    // Single also checks that the backup made exactly one dated folder.
                    string made = Directory.GetDirectories(backupDir, "Galrilor_Drive_*").Single();
                    manifest170 = Path.Combine(made, "manifest170.json");
                    var m = Read(manifest170);
                    // Two files are expected, laporan.txt and catatan.txt; the Arsip folder is not
                    // among the files counted.
                    Need(B(m, "complete") && T(m, "status") == "COPY_VERIFIED_RESTORE_PENDING" && N(m, "file_count") == 2 && N(m, "source_file_count") == 2, "manifest " + T(m, "status") + " " + N(m, "file_count"));
                    // Each non-folder entry's name is mapped to the text of its copy on disk;
                    // ToDictionary would throw if two entries shared a name.
                    var copies = Rows(m["files"]).Where(n => !B(n, "folder")).ToDictionary(n => T(n, "name"), n => File.ReadAllText(Path.Combine(made, T(n, "backup_file"))));
                    // Only the newest version is backed up: laporan.txt must hold the third text,
                    // not the first.
                    Need(copies["laporan.txt"] == laporan[2] && copies["catatan.txt"] == "catatan rapat", "isi backup bukan versi terbaru");
                    // Exactly one .bin copy per file, and no .partial file left behind from an
                    // unfinished copy.
                    Need(Directory.GetFiles(made, "*.bin").Length == 2 && !Directory.GetFiles(made, "*.partial").Any(), "berkas backup " + Directory.GetFiles(made).Length);
                });
                test("restore_backup_into_new_folder", () =>
                {
                    var form = f.Form;
                    Answer(manifest170);
                    f.Wait(form.Restore);
                    // The restore writes its report next to the manifest it was given.
                    var report = Read(Path.Combine(Path.GetDirectoryName(manifest170), "restore170.json"));
                    Need(T(report, "status") == "PASS_SAVED_FILES_ROUNDTRIP" && N(report, "verified_files") == 2, "laporan " + T(report, "status"));
                    var all = Manifest(f);
                    string root = T(report, "folder");
                    // The restore goes into a newly made folder whose name begins with "Pemulihan
                    // ", not over the originals.
                    Need(T(all.Single(n => T(n, "id") == root), "name").StartsWith("Pemulihan "), "folder pemulihan");
                    var arsip = Children(all, root).Single(n => T(n, "name") == "Arsip" && B(n, "folder"));
                    var restored = Children(all, T(arsip, "id")).Single(n => T(n, "name") == "laporan.txt");
                    var versions = Rows(restored["versions"]).ToArray();
                    // A newest-versions backup restores a single version, whose hash must equal
                    // that of the third text.
                    Need(versions.Length == 1 && T(versions[0], "sha256") == Sha(laporan[2]), "laporan.txt dipulihkan " + versions.Length);
                    Need(Children(all, root).Any(n => T(n, "name") == "catatan.txt"), "catatan.txt tidak dipulihkan");
                    // Any restore-check-* files made while checking the backup must be gone once
                    // the restore has finished.
                    Need(!Directory.GetFiles(Path.GetDirectoryName(manifest170), "restore-check-*").Any(), "berkas periksa tersisa");
                });
                test("changed_backup_file_stops_restore_before_upload", () =>
                {
                    var form = f.Form;
                    string folder = Path.GetDirectoryName(manifest170);
                    string bin = Directory.GetFiles(folder, "*.bin").First();
                    // The original bytes are kept and written back in finally, so the backup is
                    // intact afterwards even when a check throws.
                    byte[] original = File.ReadAllBytes(bin);
                    File.WriteAllText(bin, "diubah di disk");
                    try
                    {
                        int before = Manifest(f).Length;
                        Answer(manifest170);
                        // Fails runs the action and yields the exception it threw, or null when it
                        // threw nothing.
                        var error = JobFixture171.Fails(() => f.Wait(form.Restore));
                        Need(error != null && error.Message == "Isi backup tidak lengkap atau checksum berbeda.", "pemulihan tidak berhenti: " + (error == null ? "tanpa galat" : error.Message));
                        // An unchanged node count shows that the checksum check came before any
                        // upload.
                        Need(Manifest(f).Length == before, "ada unggahan sebelum pemeriksaan");
                    }
                    finally { File.WriteAllBytes(bin, original); }
                });
                test("backup_all_versions", () =>
                {
                    var form = f.Form;
                    string target = Path.Combine(f.Temp, "semua");
                    Directory.CreateDirectory(target);
                    Answer(target);
                    f.Wait(form.BackupAll173);
                    string made = Directory.GetDirectories(target, "Galrilor_SemuaVersi_*").Single();
                    manifest173 = Path.Combine(made, "manifest173.json");
                    // This manifest is read into the typed ArchiveManifest173 rather than into a
                    // dictionary.
                    var m = new JavaScriptSerializer().Deserialize<ArchiveManifest173>(File.ReadAllText(manifest173));
                    // The restore above added two files with one version each: 3 + 1 + 1 + 1.
                    Need(m.Complete && m.ExpectedVersions == 6 && m.CopiedVersions == 6 && m.Pending.Count == 0, "manifest " + m.CopiedVersions + "/" + m.ExpectedVersions);
                    // The original laporan.txt is the node with three versions; its restored copy
                    // has only one.
                    var source = m.Nodes.Single(n => n.Name == "laporan.txt" && n.Versions.Count == 3);
                    // Version copies are stored in order, so copy i must hold laporan[i].
                    for (int i = 0; i < 3; i++) Need(File.ReadAllText(Path.Combine(made, source.Versions[i].File)) == laporan[i], "versi " + (i + 1));
                });
                test("restore_all_versions_in_order", () =>
                {
                    var form = f.Form;
                    Answer(manifest173);
                    f.Wait(form.RestoreAll173);
                    string folder = Path.GetDirectoryName(manifest173);
                    // Single also checks that exactly one all-versions restore report exists at
                    // this point.
                    var report = Read(Directory.GetFiles(folder, "restore173-*.json").Single());
                    Need(T(report, "status") == "PASS_SAVED_VERSIONS_ROUNDTRIP" && N(report, "verified_versions") == 6, "laporan " + T(report, "status"));
                    var all = Manifest(f);
                    var arsip = Children(all, T(report, "folder")).Single(n => T(n, "name") == "Arsip");
                    // Versions are sorted by number, since the server's order is not relied on.
                    var versions = Rows(Children(all, T(arsip, "id")).Single(n => T(n, "name") == "laporan.txt")["versions"]).OrderBy(v => N(v, "number")).ToArray();
                    // The order must be kept: version 1 holds laporan[0], version 2 holds
                    // laporan[1] and version 3 holds laporan[2].
                    Need(versions.Length == 3 && Enumerable.Range(0, 3).All(i => N(versions[i], "number") == i + 1 && T(versions[i], "sha256") == Sha(laporan[i])), "urutan versi");
                });
                test("interrupted_all_versions_restore_resumes_without_double_upload", () =>
                {
                    var form = f.Form;
                    string folder = Path.GetDirectoryName(manifest173);
                    // Reports already present are recorded so that the new run's report can be
                    // told apart with Except.
                    string[] earlier = Directory.GetFiles(folder, "restore173-*.json");
                    Answer(manifest173);
                    // The restore is started without waiting for it, so the test can cut the
                    // connection while it runs.
                    var run = form.RestoreAll173();
                    // The connection drops once two versions are verified: later requests go to a closed port.
                    string report = null;
                    // || binds more loosely than &&, so this waits until the run ends or until a
                    // new report exists that shows at least two verified versions; report is
                    // assigned again on every poll.
                    f.Until(() => run.IsCompleted || (report = Directory.GetFiles(folder, "restore173-*.json").Except(earlier).FirstOrDefault()) != null && N(Read(report), "verified_versions") >= 2, 120);
                    Environment.SetEnvironmentVariable("GALRILOR_ORIGIN", "http://127.0.0.1:9");
                    // The origin is restored in finally, so later cases reach the server again
                    // even if the wait times out.
                    try { f.Until(() => run.IsCompleted, 300); } finally { Environment.SetEnvironmentVariable("GALRILOR_ORIGIN", JobFixture171.Base); }
                    // The interrupted run must end faulted, with its report marked
                    // PARTIAL_INTERRUPTED.
                    Need(run.IsFaulted && T(Read(report), "status") == "PARTIAL_INTERRUPTED", "pemulihan tidak terputus: " + T(Read(report), "status"));
                    // The resume is given the interrupted run's report, not the manifest.
                    Answer(report);
                    f.Wait(form.ResumeAll175, 300);
                    var resumed = Read(Directory.GetFiles(folder, "resume175-*.json").Single());
                    // Every version must be counted once: for example, 2 reused plus 4 uploaded
                    // again makes 6; at least the two versions verified before the cut must be
                    // reused.
                    Need(T(resumed, "status") == "PASS_SAVED_VERSIONS_ROUNDTRIP" && N(resumed, "reused_existing") >= 2 && N(resumed, "reused_existing") + N(resumed, "re_uploaded") == 6, "lanjutan " + T(resumed, "status") + " dipakai " + N(resumed, "reused_existing"));
                    var all = Manifest(f);
                    var files = new List<Dictionary<string, object>>();
                    // walk is first set to null so that the lambda can call itself; it descends
                    // into subfolders and collects the non-trashed files.
                    Action<string> walk = null; walk = id => { foreach (var n in Children(all, id)) { if (B(n, "folder")) walk(T(n, "id")); else files.Add(n); } };
                    walk(T(Read(report), "folder"));
                    // Four files holding six versions (laporan.txt with 3, three files with 1
                    // each); an upload done twice would raise one of these counts.
                    Need(files.Count == 4 && files.Sum(n => Rows(n["versions"]).Count()) == 6, "unggahan ganda: " + files.Count + " file, " + files.Sum(n => Rows(n["versions"]).Count()) + " versi");
                });
                test("photo_folder_uploaded_once", () =>
                {
                    var form = f.Form;
                    string photos = Path.Combine(f.Temp, "foto");
                    Directory.CreateDirectory(photos);
                    foreach (string name in new[] { "IMG_0001.jpg", "IMG_0002.png", "catatan.txt" }) { string p = Path.Combine(photos, name); File.WriteAllText(p, "gambar " + name); File.SetLastWriteTimeUtc(p, DateTime.UtcNow.AddMinutes(-1)); }
                    string destination = f.Wait(() => ((ISyncTransport171)form).MakeFolder(null, "Foto")).Id;
                    // The settings name the local folder, the destination folder, the form's
                    // workspace and its identity, and are switched on.
                    form.photos182 = new PhotoSettings182 { Folder = photos, Destination = destination, Workspace = form.workspace, Account = form.identity, Enabled = true };
                    // The settings are saved before the first run.
                    form.SavePhotos182();
                    f.Wait(form.RunPhotos182);
                    // The second run must upload nothing new, which the version counts below
                    // check.
                    f.Wait(form.RunPhotos182);
                    var uploaded = Children(Manifest(f), destination);
                    // Only the two images are uploaded, each with a single version; catatan.txt in
                    // the same folder is left out.
                    Need(uploaded.Length == 2 && uploaded.All(n => Rows(n["versions"]).Count() == 1) && uploaded.Select(n => T(n, "name")).OrderBy(x => x).SequenceEqual(new[] { "IMG_0001.jpg", "IMG_0002.png" }), "foto terunggah " + uploaded.Length);
                    // Two seen entries, one per uploaded image, and photo backup still switched
                    // on.
                    Need(form.photos182.Seen.Count == 2 && form.photos182.Enabled, "foto tercatat " + form.photos182.Seen.Count);
                });
                // Sync rules on one pair registered as the program does it.
                string laptop = Path.Combine(f.Temp, "laptop");
                // Set by the first sync case and used by every later case, including through
                // cloud.
                SyncPair171 pair = null;
                // Evaluated on each call, so it always reads the server's current state; pair must
                // be set before the first call.
                Func<Dictionary<string, object>[]> cloud = () => Children(Manifest(f), pair.RemoteRoot);
                test("sync_rename_either_side_arrives_as_rename", () =>
                {
                    var form = f.Form;
                    Directory.CreateDirectory(laptop);
                    File.WriteAllText(Path.Combine(laptop, "draf.txt"), "draf awal");
                    string pairId = Guid.NewGuid().ToString("N");
                    // The local path is canonicalised with PairStore77 before registering, in the
                    // same way as the program does it.
                    f.Wait(() => form.RegisterComputer87(PairStore77.Canonical(laptop), "Laptop - aturan", pairId, false, false, null, false, true));
                    pair = form.pairs77.Pairs.Single(p => p.PairId == pairId);
                    // The first sync uploads draf.txt, so its node id can be taken from the cloud.
                    f.Wait(form.SyncNow171);
                    string id = T(cloud().Single(n => T(n, "name") == "draf.txt"), "id");
                    var item = Node171(f.Wait(() => form.Api("/api/v1/files/" + id + "/")));
                    // The rename is made on the server, using the item as it was fetched.
                    f.Wait(() => form.RenameItem99(item, "draf-final.txt"));
                    // A second rename from the same, now stale, item conflicts: the server refuses it and the name stays.
                    Need(JobFixture171.Fails(() => f.Wait(() => form.RenameItem99(item, "draf-lain.txt"))) != null && T(cloud().Single(n => T(n, "id") == id), "name") == "draf-final.txt", "ganti nama bertabrakan diterima");
                    f.Wait(form.SyncNow171);
                    // The cloud rename must reach the laptop as a local rename: the old name is
                    // gone and TotalDownloaded stays 0, so no content was downloaded.
                    Need(File.Exists(Path.Combine(laptop, "draf-final.txt")) && !File.Exists(Path.Combine(laptop, "draf.txt")) && pair.TotalDownloaded == 0, "nama cloud tidak sampai sebagai ganti nama (unduh " + pair.TotalDownloaded + ")");
                    File.Move(Path.Combine(laptop, "draf-final.txt"), Path.Combine(laptop, "draf-lokal.txt"));
                    // This sync carries the local rename to the cloud; the expected result depends
                    // on the platform.
                    f.Wait(form.SyncNow171);
                    var files = cloud().Where(n => !B(n, "folder")).ToArray();
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        var renamed = files.Single(n => T(n, "name") == "draf-lokal.txt");
                        // On Windows the node keeps its id and its single version, and no second
                        // file appears.
                        Need(T(renamed, "id") == id && Rows(renamed["versions"]).Count() == 1 && files.Length == 1, "nama lokal tidak sampai sebagai ganti nama");
                    }
                    else
                    {
                        // Off Windows LocalIdentity182 has no file id, so a local rename is not proven: it
                        // arrives as a conditional trash of the old node plus an upload of the new name.
                        var old = Manifest(f).Single(n => T(n, "id") == id);
                        // The new node's only version has the original text's hash, so the content
                        // is carried over and the old node is trashed.
                        Need(files.Length == 1 && T(files[0], "name") == "draf-lokal.txt" && T(files[0], "id") != id && T(old, "state") == "trash" && T(Rows(files[0]["versions"]).Single(), "sha256") == Sha("draf awal"), "nama lokal tanpa identitas file: " + string.Join(",", files.Select(n => T(n, "name"))) + " lama " + T(old, "state"));
                    }
                });
                test("conflict_resolved_by_each_choice", () =>
                {
                    var form = f.Form;
                    // The order of this array matters: each choice is matched to its radio button
                    // by its enum value.
                    var choices = new[] { ConflictChoice141.UseThisComputer, ConflictChoice141.UseGalriLor, ConflictChoice141.KeepBoth };
                    // One file per choice, named after the enum value, for example KeepBoth.txt.
                    foreach (var choice in choices) { File.WriteAllText(Path.Combine(laptop, choice + ".txt"), "awal"); }
                    f.Wait(form.SyncNow171);
                    foreach (var choice in choices)
                    {
                        var item = Node171(f.Wait(() => form.Api("/api/v1/files/" + T(cloud().Single(n => T(n, "name") == choice + ".txt"), "id") + "/")));
                        // A new cloud version is uploaded against the current node while the local
                        // file is changed as well, so both sides have changed since the last sync.
                        f.Wait(() => form.Upload(f.File("awan-" + choice + ".txt", "cloud " + choice), pair.RemoteRoot, choice + ".txt", item));
                        File.WriteAllText(Path.Combine(laptop, choice + ".txt"), "lokal " + choice);
                    }
                    int conflicts = pair.TotalConflicts;
                    f.Wait(form.SyncNow171);
                    // The sync must record exactly three new conflicts, one per file.
                    Need(pair.TotalConflicts == conflicts + 3, "konflik " + (pair.TotalConflicts - conflicts));
                    var records = ConflictStore41.Read(pair).Records.Where(r => r.Status == "OPEN").ToList();
                    // As a user: the conflict window shows the first open conflict (Detail stays closed); its
                    // choice is checked (the radios stand in the order of ConflictChoice141) and Terapkan pressed.
                    foreach (var record in records)
                    {
                        var choice = choices.Single(c => record.Original == c + ".txt");
                        // Before resolution the original name holds the cloud text and the
                        // conflict copy holds the local text.
                        Need(File.ReadAllText(Path.Combine(laptop, record.Original)) == "cloud " + choice && File.ReadAllText(Path.Combine(laptop, record.Copy)) == "lokal " + choice, "salinan konflik " + choice);
                        form.syncPair = null; // the row's pair, not the selected one
                        form.OpenConflict153(pair);
                        var window = form.windows29["conflicts"];
                        // The case waits until the window's list has been filled with the open
                        // conflicts.
                        f.Until(() => Desc41(window).OfType<ListView>().Single().Items.Count > 0);
                        // The enum value of the choice selects the radio button by its position.
                        Desc41(window).OfType<RadioButton>().ElementAt((int)choice).PerformClick();
                        var apply = Desc41(window).OfType<Button>().Single(b => b.Text == "Terapkan");
                        // Terapkan must be enabled, with exactly one radio checked.
                        Need(apply.Enabled && Desc41(window).OfType<RadioButton>().Count(r => r.Checked) == 1, "pilihan " + choice + " tidak siap diterapkan");
                        apply.PerformClick();
                        // Applying closes the window; waiting for its disposal keeps the next pass
                        // from finding it still open.
                        f.Until(() => window.IsDisposed);
                        Need(ConflictStore41.Read(pair).Records.Single(r => r.Id == record.Id).Status != "OPEN", "jendela tidak menerapkan " + record.Original);
                    }
                    f.Wait(form.SyncNow171);
                    var after = cloud();
                    // Gives the hash of the highest-numbered version of the named node.
                    Func<string, string> newest = name => T(Rows(after.Single(n => T(n, "name") == name)["versions"]).OrderByDescending(v => N(v, "number")).First(), "sha256");
                    // UseThisComputer: the local text becomes the newest cloud version and stays
                    // on disk.
                    Need(newest("UseThisComputer.txt") == Sha("lokal UseThisComputer") && File.ReadAllText(Path.Combine(laptop, "UseThisComputer.txt")) == "lokal UseThisComputer", "pilihan komputer ini");
                    // UseGalriLor: the cloud text wins on both sides.
                    Need(newest("UseGalriLor.txt") == Sha("cloud UseGalriLor") && File.ReadAllText(Path.Combine(laptop, "UseGalriLor.txt")) == "cloud UseGalriLor", "pilihan GalriLor");
                    // KeepBoth: the original keeps the cloud text, and a "KeepBoth (konflik PC …"
                    // node holds the local text.
                    Need(newest("KeepBoth.txt") == Sha("cloud KeepBoth") && after.Any(n => T(n, "name").StartsWith("KeepBoth (konflik PC ") && Rows(n["versions"]).Any(v => T(v, "sha256") == Sha("lokal KeepBoth"))), "simpan keduanya");
                    Need(ConflictStore41.Read(pair).Records.All(r => r.Status != "OPEN"), "konflik masih terbuka");
                });
                test("pause_stops_passes_and_resume_starts_them", () =>
                {
                    var form = f.Form;
                    // The first ToggleAll77 call pauses every pair, so no pair is left eligible.
                    form.ToggleAll77();
                    Need(!pair.Enabled && !form.AnyEligible77(), "pasangan tidak dijeda");
                    File.WriteAllText(Path.Combine(laptop, "saat-jeda.txt"), "ditulis saat jeda");
                    // nextSync is set in the past, so Tick171 would start a round if any pair were
                    // eligible.
                    form.nextSync = DateTime.UtcNow.AddSeconds(-1);
                    f.Wait(form.Tick171);
                    Need(!cloud().Any(n => T(n, "name") == "saat-jeda.txt"), "sinkron berjalan saat dijeda");
                    form.ToggleAll77();
                    // Resuming also makes the next sync due at once.
                    Need(pair.Enabled && form.nextSync <= DateTime.UtcNow, "pasangan tidak dilanjutkan");
                    f.Wait(form.Tick171);
                    // Tick171 may return before the round is over, so the test also waits for the
                    // form to stop being busy.
                    f.Until(() => !form.busy);
                    Need(cloud().Any(n => T(n, "name") == "saat-jeda.txt"), "sinkron tidak berjalan setelah dilanjutkan");
                });
                // A click held while a round transfers (Queue157) runs on the next tick, and automatic sync goes on.
                test("held_click_runs_after_the_round_yields", () =>
                {
                    var form = f.Form;
                    bool ran = false;
                    // At 512 KiB/s the 1 MiB upload takes two seconds, so its "Mengunggah" phase cannot pass
                    // unseen inside one DoEvents, as a short round could on a busy machine.
                    form.ApplyBandwidth75(new BandwidthSettings75(512, 0));
                    // 1 << 20 is 1,048,576 ASCII characters, one byte each.
                    File.WriteAllText(Path.Combine(laptop, "besar.txt"), new string('x', 1 << 20));
                    // The round is started without waiting for it, so the click can be queued
                    // while the upload is still running.
                    var round = form.SyncNow171();
                    // Text for failure messages: the round's base error or the form's cycle issue,
                    // plus the last 400 characters of the log; Math.Max keeps the start at 0 when
                    // the log is shorter.
                    Func<string> seen = () => (round.IsFaulted ? round.Exception.GetBaseException().Message : form.cycleIssue100) + " | " + form.log.Text.Substring(Math.Max(0, form.log.TextLength - 400));
                    // Fails catches a timeout from Until, so both a stalled wait and a round that
                    // ended early are reported through the check below.
                    var stalled = JobFixture171.Fails(() => f.Until(() => (form.progress100 != null && form.progress100.Phase == "Mengunggah") || round.IsCompleted));
                    Need(stalled == null && !round.IsCompleted, "putaran tidak terlihat mengunggah: " + seen());
                    // The action only sets ran, so whether and when it runs can be seen from the
                    // flag.
                    form.Queue157(() => { ran = true; return System.Threading.Tasks.Task.FromResult(0); });
                    f.Wait(() => round);
                    // Both limits are set back to 0 after the round, so later cases run at full
                    // speed.
                    form.ApplyBandwidth75(new BandwidthSettings75(0, 0));
                    // The held action must not have run during the round, and the log must show it
                    // was held.
                    Need(!ran && form.log.Text.Contains("Dijalankan setelah transfer saat ini selesai"), "tindakan tidak ditahan: " + seen());
                    File.WriteAllText(Path.Combine(laptop, "sesudah.txt"), "sesudah");
                    // The next tick runs the held action and also syncs the new file.
                    f.Wait(form.Tick171);
                    Need(ran, "tindakan tertahan tidak berjalan: " + seen());
                    Need(new[] { "besar.txt", "sesudah.txt" }.All(name => cloud().Any(n => T(n, "name") == name)), "sinkron berhenti: " + seen());
                });
                test("pair_with_missing_local_folder_reported_not_synced", () =>
                {
                    var form = f.Form;
                    string gone = Path.Combine(f.Temp, "lepas");
                    Directory.CreateDirectory(gone);
                    File.WriteAllText(Path.Combine(gone, "ada.txt"), "ada");
                    string pairId = Guid.NewGuid().ToString("N");
                    f.Wait(() => form.RegisterComputer87(PairStore77.Canonical(gone), "Drive lepas", pairId, false, false, null, false, true));
                    var lost = form.pairs77.Pairs.Single(p => p.PairId == pairId);
                    // The local folder is deleted after the pair has been registered, so the pair
                    // still exists with no folder behind it.
                    Directory.Delete(gone, true);
                    int before = Manifest(f).Length;
                    File.WriteAllText(Path.Combine(laptop, "tetap.txt"), "pasangan lain tetap jalan");
                    f.Wait(form.SyncNow171);
                    // The pair's last-result file is named after its pairId.
                    var last = Read(Path.Combine(Root, "sync77-last-" + pairId + ".json"));
                    Need(T(last, "Status") == "RETRY_PENDING", "status " + T(last, "Status"));
                    Need(new JavaScriptSerializer().Serialize(last).Contains("Folder sinkronisasi tidak tersedia"), "tidak dilaporkan: " + new JavaScriptSerializer().Serialize(last));
                    // Nothing may be uploaded under the missing pair's remote root.
                    Need(!Directory.Exists(gone) && Children(Manifest(f), lost.RemoteRoot).Length == 0, "pasangan hilang tetap disinkronkan");
                    Need(form.log.Text.Contains("Drive lepas: Folder sinkronisasi tidak tersedia"), "tidak tampil di aktivitas");
                    // Exactly one new node, tetap.txt from the other pair, shows that the missing
                    // folder did not stop the sync of other pairs.
                    Need(cloud().Any(n => T(n, "name") == "tetap.txt") && Manifest(f).Length == before + 1, "pasangan lain");
                });
            });
        }
    }
}
