/*
 * Runs a fixed list of named checks against the quota parser, the quota cache, the file-operation
 * layer and the drive mounter, then writes a JSON report of the results to the given path. Each
 * check gets its own Fixture: a temporary mirror folder, a quota snapshot that can be swapped, a
 * Closed flag, and a fake host that records drive letters and brands. File operations are called
 * directly on VolumeFiles88 with a hand-made IDokanFileInfo, not through a mounted drive. A check
 * passes when it returns without throwing. Need throws when a condition is false, and Fails turns
 * an expected IOException into true. Run returns 0 only when every check passed, otherwise 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using DokanNet;

public static class QuotaTests88
{
    /// <summary>
    /// Throws a plain Exception with a fixed marker when the condition is false. The wrapper in Run
    /// records that as a FAIL, so the failing condition is identified only by the test name and the
    /// stack trace.
    /// </summary>
    private static void Need(bool value)
    {
        if (!value) throw new Exception("ASSERTION_FAILED");
    }

    /// <summary>
    /// Builds the payload shape given to QuotaSnapshot88.Parse. The account and workspace are fixed
    /// to match the binding most checks expect. Quota and used are typed as object so checks can
    /// pass long, int, string or double values and see how each type is treated.
    /// </summary>
    private static Dictionary<string, object> Data(object total, object used)
    {
        return new Dictionary<string, object>
        {
            { "email", "fixture" },
            { "workspace", "workspace" },
            { "quota", total },
            { "used", used }
        };
    }

    /// <summary>
    /// Returns true only when the action throws IOException or a subclass. Any other exception
    /// escapes and fails the enclosing check, and a normal return gives false, so the rejection
    /// checks require Parse to refuse with an IOException specifically.
    /// </summary>
    private static bool Fails(Action action)
    {
        try { action(); return false; } catch (IOException) { return true; }
    }

    /// <summary>
    /// Runs every check in order, writes the report to path and returns the exit code.
    /// </summary>
    public static int Run(string path)
    {
        // Holds one anonymous record per check. JavaScriptSerializer writes their property names
        // name, status and error as the JSON keys.
        List<object> tests = new List<object>();
        int failures = 0;
        // Each check gets a fresh Fixture, which is disposed before the result is recorded, so
        // files, quota and host letters never leak between checks. An exception from the check or
        // from Fixture.Dispose is counted as a failure.
        Action<string, Action<Fixture>> test = delegate(string name, Action<Fixture> run)
        {
            try { using (Fixture f = new Fixture()) run(f); tests.Add(new { name = name, status = "PASS" }); }
            catch (Exception exception) { failures++; tests.Add(new { name = name, status = "FAIL", error = exception.ToString() }); }
        };

        test("server_bytes_exact_above_32bit", delegate(Fixture f)
        {
            // These values are beyond the 32-bit range: 536870912000 minus 12345678901 gives
            // 524525233099 free, so Parse must keep full 64-bit values.
            QuotaSnapshot88 snapshot = QuotaSnapshot88.Parse(Data(536870912000L, 12345678901L), "fixture", "workspace");
            Need(snapshot.Total == 536870912000L && snapshot.Free == 524525233099L);
        });
        // Boxed int values rather than long must still be accepted: 1000 minus 300 gives 700 free.
        test("small_integer_payload", delegate(Fixture f)
        {
            Need(QuotaSnapshot88.Parse(Data(1000, 300), "fixture", "workspace").Free == 700L);
        });
        // Usage above the quota must clamp free space to zero, since 1000 minus 1200 would
        // otherwise give -200.
        test("over_quota_clamps_available_to_zero", delegate(Fixture f)
        {
            Need(QuotaSnapshot88.Parse(Data(1000, 1200), "fixture", "workspace").Free == 0L);
        });
        test("zero_quota_remains_zero", delegate(Fixture f)
        {
            Need(QuotaSnapshot88.Parse(Data(0, 0), "fixture", "workspace").Total == 0L);
        });
        test("full_quota_zero_free", delegate(Fixture f)
        {
            Need(QuotaSnapshot88.Parse(Data(1000, 1000), "fixture", "workspace").Free == 0L);
        });
        // This and the next three checks require Parse to throw IOException for a negative quota,
        // a negative usage, a quota sent as a string, or a fractional usage.
        test("negative_quota_rejected", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data(-1, 0), "fixture", "workspace"); }));
        });
        test("negative_usage_rejected", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data(1000, -1), "fixture", "workspace"); }));
        });
        test("string_quota_not_silently_coerced", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data("1000", 0), "fixture", "workspace"); }));
        });
        test("fractional_usage_rejected", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data(1000, 0.5), "fixture", "workspace"); }));
        });
        // With the used key removed, Parse must fail rather than take usage from any other source.
        test("missing_usage_no_local_disk_fallback", delegate(Fixture f)
        {
            Dictionary<string, object> data = Data(1000, 0);
            data.Remove("used");
            Need(Fails(delegate { QuotaSnapshot88.Parse(data, "fixture", "workspace"); }));
        });
        // The last two Parse arguments are the expected account and workspace. A mismatch with the
        // payload's email or workspace must be refused.
        test("wrong_account_rejected", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data(1000, 0), "other", "workspace"); }));
        });
        test("wrong_workspace_rejected", delegate(Fixture f)
        {
            Need(Fails(delegate { QuotaSnapshot88.Parse(Data(1000, 0), "fixture", "other"); }));
        });
        // Set stores a snapshot under its Binding. Get must return that same instance, must return
        // null for an unknown binding, and must return null after Clear.
        test("account_cache_isolation", delegate(Fixture f)
        {
            QuotaCache88 cache = new QuotaCache88();
            cache.Set(f.Quota);
            Need(ReferenceEquals(cache.Get(f.Quota.Binding), f.Quota) && cache.Get("other") == null);
            cache.Clear();
            Need(cache.Get(f.Quota.Binding) == null);
        });
        // With the fixture's quota of 1000 and 300 used, free and total free are both 700 and
        // total is 1000. All three come from the snapshot, not from the temp disk.
        test("volume_capacity_server_total_and_free", delegate(Fixture f)
        {
            long free, total, totalFree;
            Need(f.Ops(false, null, false).GetDiskFreeSpace(out free, out total, out totalFree, new Info()) == NtStatus.Success
                && free == 700L && total == 1000L && totalFree == 700L);
        });
        // Ops reads Quota through a delegate on every call, so replacing the field is seen by the
        // same instance: 2000 minus 450 gives 1550.
        test("volume_quota_changes_without_remount", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, false);
            long free, total, totalFree;
            ops.GetDiskFreeSpace(out free, out total, out totalFree, new Info());
            f.Quota = new QuotaSnapshot88("fixture", "workspace", 2000L, 450L, DateTime.UtcNow);
            ops.GetDiskFreeSpace(out free, out total, out totalFree, new Info());
            Need(total == 2000L && free == 1550L && totalFree == 1550L);
        });
        // A null snapshot must yield DeviceBusy with all three outputs zeroed.
        test("quota_unavailable_returns_not_ready", delegate(Fixture f)
        {
            f.Quota = null;
            long free, total, totalFree;
            Need(f.Ops(false, null, false).GetDiskFreeSpace(out free, out total, out totalFree, new Info()) == NtStatus.DeviceBusy
                && free == 0L && total == 0L && totalFree == 0L);
        });
        // The expected label must come back together with a maximum component length of 160.
        test("volume_label_galrilor", delegate(Fixture f)
        {
            string label, fileSystem;
            uint length;
            FileSystemFeatures features;
            Need(f.Ops(false, null, false).GetVolumeInformation(out label, out features, out fileSystem, out length, new Info()) == NtStatus.Success
                && label == "GalriLor" && length == 160u);
        });
        // Passing readOnly true must set the ReadOnlyVolume flag in the reported features.
        test("snapshot_advertises_readonly_volume", delegate(Fixture f)
        {
            string label, fileSystem;
            uint length;
            FileSystemFeatures features;
            f.Ops(true, null, false).GetVolumeInformation(out label, out features, out fileSystem, out length, new Info());
            Need((features & FileSystemFeatures.ReadOnlyVolume) != 0);
        });
        // A leading parent segment must make Resolve throw UnauthorizedAccessException. Any other
        // exception, or a normal return, fails the check.
        test("drive_path_traversal_rejected", delegate(Fixture f)
        {
            bool blocked = false;
            try { f.Ops(false, null, false).Resolve("\\..\\private"); }
            catch (UnauthorizedAccessException) { blocked = true; }
            Need(blocked);
        });
        // The dot-prefixed metadata file exists on disk but must not be listed, which leaves only
        // visible.txt.
        test("hidden_internal_metadata_not_exposed", delegate(Fixture f)
        {
            f.Write(".galrilor-pair171", "private");
            f.Write("visible.txt", "ok");
            IList<FileInformation> listed;
            Need(f.Ops(false, null, false).FindFiles("\\", out listed, new Info()) == NtStatus.Success
                && listed.Count == 1 && listed[0].FileName == "visible.txt");
        });
        // With a non-null allowed set, only names in the set are listed, even though both files
        // exist on disk.
        test("catalog_whitelist_excludes_unknown_files", delegate(Fixture f)
        {
            f.Write("a.txt", "a");
            f.Write("unknown.txt", "private");
            HashSet<string> allowed = new HashSet<string>();
            allowed.Add("a.txt");
            IList<FileInformation> listed;
            Need(f.Ops(true, allowed, false).FindFiles("\\", out listed, new Info()) == NtStatus.Success
                && listed.Count == 1 && listed[0].FileName == "a.txt");
        });
        // In read-only mode, a write open with FileMode.Create must be denied and must leave no
        // file on disk.
        test("readonly_create_cannot_modify", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(true, null, false);
            Need(ops.CreateFile("\\new.txt", DokanNet.FileAccess.GenericWrite, FileShare.ReadWrite, FileMode.Create, FileOptions.None, FileAttributes.Normal, new Info()) == NtStatus.AccessDenied
                && !File.Exists(Path.Combine(f.Files, "new.txt")));
        });
        // Opening an existing file with FileMode.Create must return ObjectNameCollision. The same
        // Info is passed to CloseFile, so any per-handle Context set on open is seen there.
        // Afterwards the file must be empty while a history copy holds the old text.
        test("truncate_preserves_previous_bytes", delegate(Fixture f)
        {
            f.Write("doc.txt", "original");
            VolumeFiles88 ops = f.Ops(false, null, false);
            Info info = new Info();
            Need(ops.CreateFile("\\doc.txt", DokanNet.FileAccess.GenericWrite, FileShare.ReadWrite, FileMode.Create, FileOptions.None, FileAttributes.Normal, info) == NtStatus.ObjectNameCollision);
            ops.CloseFile("\\doc.txt", info);
            Need(f.Read("doc.txt") == "" && f.History().Contains("original"));
        });
        // Byte 120 is ASCII x written at offset 0, which turns abc into xbc. After close, the old
        // content must also appear in history.
        test("write_edit_preserves_previous_bytes", delegate(Fixture f)
        {
            f.Write("doc.txt", "abc");
            VolumeFiles88 ops = f.Ops(false, null, false);
            Info info = new Info();
            Need(ops.CreateFile("\\doc.txt", DokanNet.FileAccess.GenericWrite | DokanNet.FileAccess.GenericRead, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info) == NtStatus.Success);
            int written;
            Need(ops.WriteFile("\\doc.txt", new byte[] { 120 }, out written, 0L, info) == NtStatus.Success && written == 1);
            ops.CloseFile("\\doc.txt", info);
            Need(f.Read("doc.txt") == "xbc" && f.History().Contains("abc"));
        });
        // An open-or-create that only reads an existing file is a plain open: it reports the
        // collision and copies nothing to history.
        test("open_or_create_read_keeps_history_empty", delegate(Fixture f)
        {
            f.Write("doc.txt", "keep");
            VolumeFiles88 ops = f.Ops(false, null, false);
            Info info = new Info();
            Need(ops.CreateFile("\\doc.txt", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.OpenOrCreate, FileOptions.None, FileAttributes.Normal, info) == NtStatus.ObjectNameCollision);
            ops.CloseFile("\\doc.txt", info);
            Need(f.Read("doc.txt") == "keep" && f.History().Length == 0);
        });
        // The file holds 1 byte. Writing 800 bytes at offset 1 would grow it by 800, more than the
        // 700 free, so the write must return DiskFull, report 0 written and leave the file
        // unchanged.
        test("write_growth_rejected_over_server_free", delegate(Fixture f)
        {
            f.Write("doc.txt", "x");
            int written;
            Need(f.Ops(false, null, false).WriteFile("\\doc.txt", new byte[800], out written, 1L, new Info()) == NtStatus.DiskFull
                && f.Read("doc.txt") == "x" && written == 0);
        });
        // Extending the 1-byte file to 900 adds 899 bytes, more than the 700 free, so DiskFull is
        // expected and the content stays x.
        test("set_length_rejected_over_server_free", delegate(Fixture f)
        {
            f.Write("doc.txt", "x");
            Need(f.Ops(false, null, false).SetEndOfFile("\\doc.txt", 900L, new Info()) == NtStatus.DiskFull && f.Read("doc.txt") == "x");
        });
        // Deletion takes two steps. DeleteFile with DeletePending set must succeed, and the file
        // is gone only after Cleanup with the same Info, with its content kept in history.
        test("delete_retains_local_copy", delegate(Fixture f)
        {
            f.Write("doc.txt", "recover");
            VolumeFiles88 ops = f.Ops(false, null, false);
            Info info = new Info { DeletePending = true };
            Need(ops.DeleteFile("\\doc.txt", info) == NtStatus.Success);
            ops.Cleanup("\\doc.txt", info);
            Need(!File.Exists(Path.Combine(f.Files, "doc.txt")) && f.History().Contains("recover"));
        });
        // In read-only mode DeleteFile itself must be refused, and the content must stay intact.
        test("readonly_delete_refused", delegate(Fixture f)
        {
            f.Write("doc.txt", "keep");
            Need(f.Ops(true, null, false).DeleteFile("\\doc.txt", new Info()) == NtStatus.AccessDenied && f.Read("doc.txt") == "keep");
        });
        // GenericAll includes write rights, so even an Open of an existing file must be denied in
        // read-only mode.
        test("generic_all_on_readonly_denied", delegate(Fixture f)
        {
            f.Write("doc.txt", "keep");
            Need(f.Ops(true, null, false).CreateFile("\\doc.txt", DokanNet.FileAccess.GenericAll, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, new Info()) == NtStatus.AccessDenied
                && f.Read("doc.txt") == "keep");
        });
        // The guard delegate throws IOException when Closed is set. The capacity call must then
        // fail and leave free and total at zero.
        test("closed_account_cannot_read_capacity", delegate(Fixture f)
        {
            f.Closed = true;
            long free, total, totalFree;
            Need(f.Ops(false, null, false).GetDiskFreeSpace(out free, out total, out totalFree, new Info()) != NtStatus.Success
                && free == 0L && total == 0L);
        });
        // Letter D is held by another target, so the first free letter is expected to be E. After
        // Stop, the volume's own entry must be gone, D untouched, no brand left and RemoveExact
        // never called.
        test("first_unused_letter_and_owned_handle_close", delegate(Fixture f)
        {
            f.Host.Devices["D"] = "other";
            VirtualDrive88 drive = f.Mount();
            string mounted = drive.Mount(f.Files, f.Quota.Binding, "icon", (string letter) => new Volume(f.Host, letter));
            Need(mounted == "E:\\" && drive.IsCurrent(mounted, f.Files, f.Quota.Binding));
            // Stop takes a logging callback and returns a task. Wait blocks until it finishes, so
            // the host state is checked only after stopping is complete.
            drive.Stop((string s) => { }).Wait();
            Need(f.Host.Devices.Count == 1 && f.Host.Devices["D"] == "other" && f.Host.Brands.Count == 0 && f.Host.Removed == 0);
        });
        // Pointing the mounted letter at another target simulates a remap by a different owner.
        // IsCurrent must then report false, and Stop must leave the foreign mapping in place.
        test("foreign_remap_never_unmounted", delegate(Fixture f)
        {
            VirtualDrive88 drive = f.Mount();
            string mounted = drive.Mount(f.Files, f.Quota.Binding, "icon", (string letter) => new Volume(f.Host, letter));
            f.Host.Devices[mounted.Substring(0, 1)] = "foreign";
            Need(!drive.IsCurrent(mounted, f.Files, f.Quota.Binding));
            drive.Stop((string s) => { }).Wait();
            Need(f.Host.Devices[mounted.Substring(0, 1)] == "foreign" && f.Host.Removed == 0);
        });
        // While the drive is mounted its target is still present, so Recover must keep the brand.
        // After Stop, Recover must drop the brand and leave no receipt files in Root's drives88
        // folder.
        test("stale_receipt_cleaned_only_after_target_absent", delegate(Fixture f)
        {
            VirtualDrive88 drive = f.Mount();
            drive.Mount(f.Files, f.Quota.Binding, "icon", (string letter) => new Volume(f.Host, letter));
            drive.Recover();
            Need(f.Host.Brands.Count == 1);
            drive.Stop((string s) => { }).Wait();
            drive.Recover();
            // Directory.GetFiles throws if drives88 does not exist, so this check also requires
            // that folder to remain.
            Need(f.Host.Brands.Count == 0 && Directory.GetFiles(Path.Combine(f.Root, "drives88")).Length == 0);
        });
        // The volume factory throws IOException, and Mount must surface it as an IOException.
        // Afterwards no receipt file may remain, and the drives88 folder must exist for GetFiles
        // to succeed.
        test("failed_mount_clears_unmounted_receipt", delegate(Fixture f)
        {
            VirtualDrive88 drive = f.Mount();
            Need(Fails(delegate
            {
                drive.Mount(f.Files, f.Quota.Binding, "icon", (string letter) => { throw new IOException("fixture failure"); });
            }));
            Need(Directory.GetFiles(Path.Combine(f.Root, "drives88")).Length == 0);
        });
        // With fileRoot true, the root exposes a virtual autorun.inf and icon. autorun.inf must
        // report the hidden, system and read-only attributes, be readable with an icon line, and
        // refuse write, delete and rename.
        test("drive_icon_autorun_is_virtual152", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            Info info = new Info();
            FileInformation autorun;
            Need(ops.GetFileInformation("\\autorun.inf", out autorun, info) == NtStatus.Success
                && (autorun.Attributes & FileAttributes.Hidden) != 0
                && (autorun.Attributes & FileAttributes.System) != 0
                && (autorun.Attributes & FileAttributes.ReadOnly) != 0);
            Need(ops.CreateFile("\\autorun.inf", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info) == NtStatus.Success);
            byte[] buffer = new byte[256];
            int count;
            Need(ops.ReadFile("\\autorun.inf", buffer, out count, 0L, info) == NtStatus.Success
                && Encoding.ASCII.GetString(buffer, 0, count).Contains("icon=galrilor-drive.ico"));
            // Only the first four bytes of the icon are read and compared with fixed values.
            byte[] icon = new byte[4];
            Need(ops.ReadFile("\\galrilor-drive.ico", icon, out count, 0L, new Info()) == NtStatus.Success
                && count == 4 && icon[0] == 0 && icon[1] == 0 && icon[2] == 1 && icon[3] == 0);
            Need(ops.CreateFile("\\autorun.inf", DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, new Info()) == NtStatus.AccessDenied);
            Need(ops.DeleteFile("\\autorun.inf", new Info()) != NtStatus.Success
                && ops.MoveFile("\\autorun.inf", "\\x.inf", false, new Info()) != NtStatus.Success);
            IList<FileInformation> listed;
            // The virtual files must not appear in the listing, which holds only the single
            // folder, and must never be written into the mirror. They exist only at the root, so
            // the same name one level down must not be found.
            Need(ops.FindFiles("\\", out listed, new Info()) == NtStatus.Success && listed.Count == 1 && listed[0].FileName == "File saya");
            Need(!File.Exists(Path.Combine(f.Files, "autorun.inf")) && !File.Exists(Path.Combine(f.Files, "galrilor-drive.ico")));
            FileInformation nested;
            Need(ops.GetFileInformation("\\File saya\\autorun.inf", out nested, new Info()) != NtStatus.Success);
        });
        // A real autorun.inf in the mirror must be returned byte for byte when read through an
        // instance built with fileRoot false.
        test("drive_real_autorun_keeps_priority152", delegate(Fixture f)
        {
            f.Write("autorun.inf", "mine");
            VolumeFiles88 ops = f.Ops(false, null, false);
            byte[] buffer = new byte[16];
            int count;
            Need(ops.ReadFile("\\autorun.inf", buffer, out count, 0L, new Info()) == NtStatus.Success
                && Encoding.ASCII.GetString(buffer, 0, count) == "mine");
        });
        // With fileRoot true, the root lists exactly one entry: a directory with the folder name.
        // Existing files stay where they are, and no folder of that name is created on disk.
        test("workspace_root_has_single_file_saya_namespace110", delegate(Fixture f)
        {
            f.Write("existing.txt", "kept");
            IList<FileInformation> all;
            Need(f.Ops(false, null, true).FindFiles("\\", out all, new Info()) == NtStatus.Success
                && all.Count == 1
                && all[0].FileName == "File saya"
                && (all[0].Attributes & FileAttributes.Directory) != 0
                && f.Read("existing.txt") == "kept"
                && !Directory.Exists(Path.Combine(f.Files, "File saya")));
        });
        // Paths under the folder name map straight onto the mirror root. The folder name is
        // matched case-insensitively by Resolve.
        test("namespace_maps_existing_cloud_mirror_without_move110", delegate(Fixture f)
        {
            f.Write("existing.txt", "cloud bytes");
            VolumeFiles88 ops = f.Ops(false, null, true);
            byte[] buffer = new byte[32];
            int count;
            Need(ops.ReadFile("\\File saya\\existing.txt", buffer, out count, 0L, new Info()) == NtStatus.Success
                && Encoding.UTF8.GetString(buffer, 0, count) == "cloud bytes"
                && ops.Resolve("\\file SAYA\\existing.txt") == Path.Combine(f.Files, "existing.txt"));
        });
        // A file created, written and flushed under the folder must land directly in the mirror
        // root as new.txt, holding ASCII 97, 98, 99, which is abc.
        test("namespace_copy_paste_uses_watched_pair_root110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            Info info = new Info();
            string file = "\\File saya\\new.txt";
            Need(ops.CreateFile(file, DokanNet.FileAccess.GenericWrite, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info) == NtStatus.Success);
            int written;
            Need(ops.WriteFile(file, new byte[] { 97, 98, 99 }, out written, 0L, info) == NtStatus.Success && written == 3);
            Need(ops.FlushFileBuffers(file, info) == NtStatus.Success);
            ops.CloseFile(file, info);
            Need(f.Read("new.txt") == "abc");
        });
        // Inside the folder the same hidden-name filter applies: the metadata file and the history
        // directory are omitted, which leaves only a.txt.
        test("namespace_listing_hides_internal_journal110", delegate(Fixture f)
        {
            f.Write("a.txt", "a");
            f.Write(".galrilor-pair171", "private");
            Directory.CreateDirectory(Path.Combine(f.Files, ".galrilor-history"));
            IList<FileInformation> listed;
            Need(f.Ops(false, null, true).FindFiles("\\File saya", out listed, new Info()) == NtStatus.Success
                && listed.Count == 1 && listed[0].FileName == "a.txt");
        });
        // Patterns are matched against the virtual root entry: Other* finds nothing, File* finds
        // the one folder, and that folder's information reports its name.
        test("namespace_pattern_and_metadata110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            IList<FileInformation> found;
            Need(ops.FindFilesWithPattern("\\", "Other*", out found, new Info()) == NtStatus.Success && found.Count == 0);
            Need(ops.FindFilesWithPattern("\\", "File*", out found, new Info()) == NtStatus.Success && found.Count == 1);
            FileInformation information;
            Need(ops.GetFileInformation("\\File saya", out information, new Info()) == NtStatus.Success && information.FileName == "File saya");
        });
        // With fileRoot true, a root path without the folder prefix must not be found, even though
        // the file exists in the mirror.
        test("namespace_cannot_bypass_prefix110", delegate(Fixture f)
        {
            f.Write("a.txt", "keep");
            FileInformation information;
            Need(f.Ops(false, null, true).GetFileInformation("\\a.txt", out information, new Info()) == NtStatus.ObjectNameNotFound
                && f.Read("a.txt") == "keep");
        });
        // Each candidate must make Resolve throw UnauthorizedAccessException: a parent segment, a
        // path into the history directory, a bare parent after the folder, and a name with a colon
        // stream separator.
        test("namespace_traversal_and_hidden_paths_denied110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            string[] paths = { "\\File saya\\..\\secret", "\\File saya\\.galrilor-history\\secret", "\\File saya\\..", "\\File saya\\a:stream" };
            foreach (string candidate in paths)
            {
                bool blocked = false;
                try { ops.Resolve(candidate); }
                catch (UnauthorizedAccessException) { blocked = true; }
                Need(blocked);
            }
        });
        // The mapped folder itself must not be deleted or renamed, and the mirror directory must
        // still exist afterwards.
        test("namespace_cannot_delete_or_rename110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            Need(ops.DeleteDirectory("\\File saya", new Info()) == NtStatus.AccessDenied);
            Need(ops.MoveFile("\\File saya", "\\renamed", false, new Info()) != NtStatus.Success && Directory.Exists(f.Files));
        });
        // Opening the folder with DeleteOnClose, changing its ACL and changing its attributes must
        // each be denied. A null security object is passed, so any attempt to use it would throw
        // and fail the check.
        test("namespace_delete_on_close_and_acl_changes_denied110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            Need(ops.CreateFile("\\File saya", DokanNet.FileAccess.GenericRead, FileShare.ReadWrite, FileMode.Open, FileOptions.DeleteOnClose, FileAttributes.Directory, new Info { IsDirectory = true }) == NtStatus.AccessDenied);
            Need(ops.SetFileSecurity("\\File saya", null, AccessControlSections.Access, new Info()) == NtStatus.AccessDenied);
            Need(ops.SetFileAttributes("\\File saya", FileAttributes.Hidden, new Info()) == NtStatus.AccessDenied);
        });
        // A real subfolder named like the virtual folder is reached one level down: the first
        // segment is the mapping, and the second is the real directory.
        test("namespace_nested_file_saya_is_real_user_folder110", delegate(Fixture f)
        {
            Directory.CreateDirectory(Path.Combine(f.Files, "File saya"));
            File.WriteAllText(Path.Combine(f.Files, "File saya", "a.txt"), "nested");
            Need(f.Ops(false, null, true).Resolve("\\File saya\\File saya\\a.txt") == Path.Combine(f.Files, "File saya", "a.txt"));
        });
        // Two-step deletion also works through the folder prefix, and the removed file's content
        // is kept in history.
        test("namespace_delete_retains_file110", delegate(Fixture f)
        {
            f.Write("a.txt", "recover");
            VolumeFiles88 ops = f.Ops(false, null, true);
            Info info = new Info { DeletePending = true };
            Need(ops.DeleteFile("\\File saya\\a.txt", info) == NtStatus.Success);
            ops.Cleanup("\\File saya\\a.txt", info);
            Need(!File.Exists(Path.Combine(f.Files, "a.txt")) && f.History().Contains("recover"));
        });
        // A rename within the folder must move the file inside the mirror root, where b.txt then
        // holds the old content.
        test("namespace_move_keeps_data_in_pair110", delegate(Fixture f)
        {
            f.Write("a.txt", "keep");
            Need(f.Ops(false, null, true).MoveFile("\\File saya\\a.txt", "\\File saya\\b.txt", false, new Info()) == NtStatus.Success
                && f.Read("b.txt") == "keep");
        });
        // MountRelative110 turns a mirror-relative path with forward slashes into a drive path
        // with backslashes. It adds the folder name as a prefix only when fileRoot is true.
        test("namespace_notifications_include_file_saya110", delegate(Fixture f)
        {
            Need(f.Ops(false, null, true).MountRelative110("sub/doc.txt") == "File saya\\sub\\doc.txt"
                && f.Ops(false, null, false).MountRelative110("sub/doc.txt") == "sub\\doc.txt");
        });
        // The folder mapping keeps the same capacity of 700 free out of 1000. Once Closed is set,
        // listing must fail and still return an empty list, because a null list would throw on
        // Count and fail the check.
        test("namespace_preserves_quota_and_account_guard110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            long free, total, totalFree;
            Need(ops.GetDiskFreeSpace(out free, out total, out totalFree, new Info()) == NtStatus.Success && free == 700L && total == 1000L);
            f.Closed = true;
            IList<FileInformation> listed;
            Need(ops.FindFiles("\\", out listed, new Info()) != NtStatus.Success && listed.Count == 0);
        });
        // A directory created through CreateFile with IsDirectory set must appear as the only
        // entry in the folder listing.
        test("namespace_directory_create_and_enumerate110", delegate(Fixture f)
        {
            VolumeFiles88 ops = f.Ops(false, null, true);
            Info info = new Info { IsDirectory = true };
            Need(ops.CreateFile("\\File saya\\new folder", DokanNet.FileAccess.GenericWrite | DokanNet.FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, info) == NtStatus.Success);
            ops.CloseFile("\\File saya\\new folder", info);
            IList<FileInformation> listed;
            Need(ops.FindFiles("\\File saya", out listed, new Info()) == NtStatus.Success && listed.Count == 1 && listed[0].FileName == "new folder");
        });
        // Read-only mode also applies under the folder prefix: creating a file is denied and
        // nothing is written.
        test("namespace_respects_readonly_mode110", delegate(Fixture f)
        {
            Need(f.Ops(true, null, true).CreateFile("\\File saya\\new.txt", DokanNet.FileAccess.GenericWrite, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, new Info()) == NtStatus.AccessDenied
                && !File.Exists(Path.Combine(f.Files, "new.txt")));
        });

        // The report marks fixture mode and records that neither a native Windows mount nor a live
        // cloud service was exercised, so a PASS covers only these in-process checks.
        string body = new JavaScriptSerializer().Serialize(new
        {
            schema = "galrilor-quota88-tests",
            status = failures == 0 ? "PASS" : "FAIL",
            fixture_mode = true,
            native_windows_tested = false,
            live_cloud_tested = false,
            tests = tests
        });
        // File.WriteAllText overwrites any existing report. It throws if the target folder is
        // missing, and that exception escapes Run.
        File.WriteAllText(path, body);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// A minimal IDokanFileInfo that lets file operations be called without a mounted drive. Checks
    /// reuse one instance across open, write and close, so any Context set on open carries to later
    /// calls. GetRequestor returns null and TryResetTimeout always reports success.
    /// </summary>
    private sealed class Info : IDokanFileInfo
    {
        public object Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache { get; set; }
        public bool PagingIo { get; set; }
        public int ProcessId { get; set; }
        public bool SynchronousIo { get; set; }
        public bool WriteToEndOfFile { get; set; }

        public WindowsIdentity GetRequestor() { return null; }
        public bool TryResetTimeout(int milliseconds) { return true; }
    }

    /// <summary>
    /// A fake drive host. Devices maps a letter to its current target, and Brands records branded
    /// letters. Add and RemoveExact both throw, so any call to create an alias or unmount a letter
    /// fails the check. RemoveExact counts the attempt first, so checks can also assert that it was
    /// never reached.
    /// </summary>
    private sealed class Host : IDriveHost84
    {
        public int Removed;
        public Dictionary<string, string> Devices = new Dictionary<string, string>();
        public Dictionary<string, DriveState84> Brands = new Dictionary<string, DriveState84>();

        /// <summary>
        /// Returns the single recorded target for a letter, or an empty array when no device holds
        /// it.
        /// </summary>
        public string[] Targets(string letter)
        {
            if (!Devices.ContainsKey(letter)) return new string[0];
            return new string[] { Devices[letter] };
        }

        /// <summary>
        /// A letter is available when no device holds it, and it can be branded when no brand is
        /// recorded for it.
        /// </summary>
        public bool Available(string letter) { return !Devices.ContainsKey(letter); }
        public bool CanBrand(string letter) { return !Brands.ContainsKey(letter); }

        public void Add(string letter, string path)
        {
            throw new Exception("DOS_ALIAS_MUST_NOT_BE_CREATED");
        }

        public void RemoveExact(string letter, string path)
        {
            Removed++;
            throw new Exception("NO_LETTER_UNMOUNT");
        }

        /// <summary>
        /// Dictionary.Add throws for a letter that is already branded, so branding a letter twice
        /// fails the check.
        /// </summary>
        public void Brand(DriveState84 state) { Brands.Add(state.Letter, state); }

        /// <summary>
        /// Removes a brand only when the recorded owner matches, so a brand owned by someone else
        /// stays in place.
        /// </summary>
        public void Unbrand(DriveState84 state)
        {
            if (Brands.ContainsKey(state.Letter) && Brands[state.Letter].Owner == state.Owner)
                Brands.Remove(state.Letter);
        }
    }

    /// <summary>
    /// A fake mounted volume. Construction claims the letter in the host with a unique target, so a
    /// letter already present in Devices makes Dictionary.Add throw.
    /// </summary>
    private sealed class Volume : IVolume88, IDisposable
    {
        private readonly Host host;
        private readonly string letter;
        private readonly string target;

        public bool Active { get; private set; }

        public Volume(Host host, string letter)
        {
            this.host = host;
            this.letter = letter;
            target = "device-" + Guid.NewGuid().ToString("N");
            host.Devices.Add(letter, target);
            Active = true;
        }

        /// <summary>
        /// Removes the letter only if it still maps to this volume's own target, so a mapping
        /// replaced by another owner survives disposal.
        /// </summary>
        public void Dispose()
        {
            if (host.Devices.ContainsKey(letter) && host.Devices[letter] == target)
                host.Devices.Remove(letter);
            Active = false;
        }
    }

    /// <summary>
    /// The per-check environment under a random temp Root. Files is a nested mirror folder, and a
    /// check can change Quota, Closed and Host before or after building Ops.
    /// </summary>
    private sealed class Fixture : IDisposable
    {
        public string Files;
        public bool Closed;
        public string Root = Path.Combine(Path.GetTempPath(), "sk88-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public QuotaSnapshot88 Quota = new QuotaSnapshot88("fixture", "workspace", 1000L, 300L, DateTime.UtcNow);
        public Host Host = new Host();

        public Fixture()
        {
            Files = Path.Combine(Root, "mirror87", Guid.NewGuid().ToString("N"), "Files");
            Directory.CreateDirectory(Files);
        }

        /// <summary>
        /// Each call builds a new VolumeFiles88 over the same mirror. The quota source and the
        /// guard are delegates that read Quota and Closed at call time, so later changes to those
        /// fields reach instances already built.
        /// </summary>
        public VolumeFiles88 Ops(bool readOnly = false, HashSet<string> allowed = null, bool fileRoot = false)
        {
            return new VolumeFiles88(Files, readOnly, () => Quota, () =>
            {
                // When Closed is set, the guard throws IOException before DriveMount84.NoLinks is
                // reached.
                if (Closed) throw new IOException("closed");
                DriveMount84.NoLinks(Files);
            }, (string s) => { }, allowed, null, fileRoot);
        }

        public void Write(string name, string body)
        {
            File.WriteAllText(Path.Combine(Files, name), body);
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Files, name));
        }

        /// <summary>
        /// Returns the contents of every file directly inside the history folder, or an empty array
        /// if no history exists yet. Nested folders are not read.
        /// </summary>
        public string[] History()
        {
            string history = Path.Combine(Files, ".galrilor-history");
            if (!Directory.Exists(history)) return new string[0];
            return Directory.GetFiles(history).Select(File.ReadAllText).ToArray();
        }

        public VirtualDrive88 Mount()
        {
            return new VirtualDrive88(Root, Host);
        }

        /// <summary>
        /// Deletes the whole temp Root recursively, including the mirror, its history and any
        /// receipts.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
