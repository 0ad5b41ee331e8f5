/*
 * Runs a self-test of the sync client's pair settings and scheduler and writes a JSON report of
 * the results. Each named case builds a throwaway Fixture in its own temp folder and exercises
 * PairStore77 loading, saving, validation and scheduling. The sync cases drive real SyncEngine171
 * cycles against the in-memory Remote transport. Remote counts pushes and can run a hook after
 * each one, so a test can pause a pair or raise a global hold partway through a cycle. A failing
 * case is recorded and the run continues, and the overall outcome becomes both the report status
 * and the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class PairsTests77 {
    /// <summary>
    /// Any false condition throws a plain Exception, which add records as a failure under that
    /// exception's type name.
    /// </summary>
    static void Need(bool value) { if (!value) throw new Exception("ASSERTION_FAILED"); }
    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception propagates out of Reject and
    /// fails the case, so every rejection these tests expect must surface as IOException.
    /// </summary>
    static void Reject(Action action) { bool rejected = false; try { action(); } catch (IOException) { rejected = true; } Need(rejected); }
    /// <summary>
    /// Validates cloud roots against the current remote items before each pair's cycle, so a cloud
    /// tree that became nested or cyclic stops that pair. The engine's stop check also reads
    /// p.Enabled, so disabling a pair from a hook halts it mid-cycle. The call blocks on the
    /// scheduler task.
    /// </summary>
    static List<SyncReport171> Run(Fixture f, Remote remote, Func<bool> stop) { return PairStore77.Run(f.Data, "fixture@example.invalid", "workspace-fixture", async p => { PairStore77.ValidateRemoteRoots(f.Data, remote.Items, p.Account, p.Workspace); return await new SyncEngine171(p, remote, f.Save, () => !p.Enabled || stop(), ignored => { }).Cycle(); }, stop).GetAwaiter().GetResult(); }
    public static int Run(string destination) {
        // Each case runs in its own try block, so one failure sets pass to false without skipping
        // the remaining cases.
        var tests = new List<object>(); bool pass = true; Action<string, Action> add = (name, body) => { try { body(); tests.Add(new { name = name, status = "PASS" }); } catch (Exception x) { pass = false; tests.Add(new { name = name, status = "FAIL", error = x.GetType().Name }); } };
        // Once a current file exists, even an empty one, reloading must ignore the legacy file;
        // its garbage content would otherwise cause a failure.
        add("empty_collection_persists_without_legacy_resurrection", () => { using (var f = new Fixture()) { f.Save(); File.WriteAllText(f.Legacy, "broken"); Need(f.Reload().Pairs.Count == 0); } });
        add("two_pairs_and_selected_paused_state_roundtrip", () => { using (var f = new Fixture()) { f.Add("a"); var p = f.Add("b"); p.Enabled = false; f.Data.SelectedId = p.PairId; f.Save(); var loaded = f.Reload(); Need(loaded.Pairs.Count == 2 && PairStore77.Selected(loaded).PairId == p.PairId && !loaded.Pairs[1].Enabled && loaded.Pairs[0].Enabled); } });
        // The legacy file holds a single serialized pair. After the import and a save, the legacy
        // bytes must be unchanged and the entry's Version of 2 must survive the round trip.
        add("legacy_journal_import_preserves_original_bytes", () => { using (var f = new Fixture()) { var old = f.Add("old"); old.Entries.Add(new SyncEntry171 { Path = "file.txt", Id = "remote-file", Hash = new string('a', 64), Version = 2 }); var emitted = new JavaScriptSerializer().Serialize(old); File.WriteAllText(f.Legacy, emitted); bool imported; var loaded = PairStore77.Load(f.FilePath, f.Legacy, out imported); Need(imported && loaded.Pairs[0].Entries.Count == 1); PairStore77.Save(f.FilePath, loaded); Need(File.ReadAllText(f.Legacy) == emitted && f.Reload().Pairs[0].Entries[0].Version == 2); } });
        // A corrupt current file must fail the load even though the legacy file is valid, and the
        // corrupt bytes must stay on disk.
        add("corrupt_current_does_not_fall_back_or_overwrite", () => { using (var f = new Fixture()) { var p = f.Add("a"); File.WriteAllText(f.Legacy, new JavaScriptSerializer().Serialize(p)); File.WriteAllText(f.FilePath, "corrupt"); Reject(() => f.Reload()); Need(File.ReadAllText(f.FilePath) == "corrupt"); } });
        // Each text lacks a valid collection shape, schema, pair list or closed field set. The
        // final case relies on JavaScriptSerializer writing compact JSON, so the boolean can be
        // swapped for a string by plain text replacement.
        add("invalid_schema_types_and_missing_fields_rejected", () => { string[] bad = { "null", "[]", "{}", "{\"Schema\":\"future\",\"SelectedId\":\"\",\"Pairs\":[]}", "{\"Schema\":\"galrilor-sync77-pairs\",\"SelectedId\":\"\",\"Pairs\":null}", "{\"Schema\":\"galrilor-sync77-pairs\",\"SelectedId\":\"\",\"Pairs\":[],\"extra\":true}" }; foreach (string raw in bad) { var text = raw; Reject(() => PairStore77.Parse(text)); } using (var f = new Fixture()) { f.Add("a"); var valid = new JavaScriptSerializer().Serialize(f.Data); Reject(() => PairStore77.Parse(valid.Replace("\"Enabled\":true", "\"Enabled\":\"true\""))); } });
        // Tickets are drawn in order, so old precedes newer. Saving with newer first and then old
        // must leave the newer content in place.
        add("save159_older_ticket_never_overwrites_newer", () => { using (var f = new Fixture()) { var a = f.Add("a"); var old = PairStore77.Ticket159(); var newer = PairStore77.Ticket159(); a.RemoteName = "baru"; PairStore77.Save(f.FilePath, f.Data, newer); a.RemoteName = "lama"; PairStore77.Save(f.FilePath, f.Data, old); Need(f.Reload().Pairs[0].RemoteName == "baru"); } });
        // Mutating the live entries and exclusion list after Copy159 must not reach the copy, so
        // both lists must be copied element by element while PairId stays shared.
        add("copy159_is_independent_of_live_journal", () => { using (var f = new Fixture()) { var a = f.Add("a"); a.Entries.Add(new SyncEntry171 { Path = "x.txt", Id = "1", Hash = new string('a', 64), Version = 1 }); a.Excluded157 = new List<string> { "Arsip" }; var copy = a.Copy159(); a.Entries[0].Path = "y.txt"; a.Entries.Add(new SyncEntry171 { Path = "z.txt", Id = "2" }); a.Excluded157.Clear(); Need(copy.Entries.Count == 1 && copy.Entries[0].Path == "x.txt" && copy.Excluded157.Count == 1 && copy.PairId == a.PairId); } });
        add("duplicate_pair_identity_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); b.PairId = a.PairId; Reject(f.Save); } });
        add("path_in_pair_identity_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); a.PairId = "../../outside"; f.Data.SelectedId = a.PairId; Reject(f.Save); } });
        add("unknown_selected_pair_rejected", () => { using (var f = new Fixture()) { f.Add("a"); f.Data.SelectedId = Guid.NewGuid().ToString("N"); Reject(f.Save); } });
        // Only the letter case differs between the two local roots, so the comparison must ignore
        // case.
        add("duplicate_local_folder_case_insensitive", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); b.LocalRoot = a.LocalRoot.ToUpperInvariant(); Reject(f.Save); } });
        add("nested_child_and_parent_local_folders_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); Reject(() => PairStore77.CheckNewLocal(f.Data, Path.Combine(a.LocalRoot, "child"))); Reject(() => PairStore77.CheckNewLocal(f.Data, f.Root)); } });
        // A folder named "ab" starts with the same characters as "a" but is a sibling, so overlap
        // must be judged by whole path segments.
        add("sibling_name_prefix_is_not_overlap", () => { using (var f = new Fixture()) { f.Add("a"); PairStore77.CheckNewLocal(f.Data, Path.Combine(f.Root, "ab")); f.Add("ab"); f.Save(); Need(f.Reload().Pairs.Count == 2); } });
        // Path.GetPathRoot of the temp path yields a bare drive root; UNC shares are rejected in
        // both slash styles.
        add("relative_drive_root_and_unc_rejected", () => { foreach (string value in new[] { "relative", Path.GetPathRoot(Path.GetTempPath()), @"\\server\share", "//server/share" }) { var path = value; Reject(() => PairStore77.Canonical(path)); } });
        add("duplicate_cloud_root_same_binding_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); b.RemoteRoot = a.RemoteRoot; Reject(f.Save); } });
        // Reusing a cloud root ID is allowed when the workspace differs. Save must not throw here,
        // and any exception fails the case.
        add("cloud_root_id_in_other_workspace_is_isolated", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); b.RemoteRoot = a.RemoteRoot; b.Workspace = "other-workspace"; f.Save(); } });
        add("journal_traversal_and_duplicate_paths_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); a.Entries.Add(new SyncEntry171 { Path = "../escape", Id = "file" }); Reject(f.Save); a.Entries.Clear(); a.Entries.Add(new SyncEntry171 { Path = "A.txt", Id = "one" }); a.Entries.Add(new SyncEntry171 { Path = "a.txt", Id = "two" }); Reject(f.Save); } });
        add("missing_binding_or_journal_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); a.Account = ""; Reject(f.Save); a.Account = "fixture"; a.Entries = null; Reject(f.Save); } });
        // With sixteen pairs saved, CheckNewLocal must refuse another pair without touching the
        // file. A seventeenth pair added directly must also fail at Save.
        add("max_pairs_limit_blocks_new_before_changes", () => { using (var f = new Fixture()) { for (int i = 0; i < 16; i++) f.Add("p" + i); f.Save(); string raw = File.ReadAllText(f.FilePath); Reject(() => PairStore77.CheckNewLocal(f.Data, Path.Combine(f.Root, "extra"))); Need(File.ReadAllText(f.FilePath) == raw); f.Add("extra"); Reject(f.Save); } });
        // A directory placed at the target path forces the save to fail, and no *.tmp file may be
        // left in Root afterwards.
        add("failed_save_cleans_temporary_file", () => { using (var f = new Fixture()) { f.Add("a"); Directory.CreateDirectory(f.FilePath); Reject(f.Save); Need(Directory.GetFiles(f.Root, "*.tmp").Length == 0); } });
        add("invalid_edit_preserves_previous_file", () => { using (var f = new Fixture()) { var p = f.Add("a"); f.Save(); string raw = File.ReadAllText(f.FilePath); p.Workspace = ""; Reject(f.Save); Need(File.ReadAllText(f.FilePath) == raw); } });
        // A missing local folder must not drop the pair from settings. Only ValidateRoot refuses
        // it.
        add("unavailable_folder_remains_in_settings", () => { using (var f = new Fixture()) { var p = f.Add("a"); f.Save(); Directory.Delete(p.LocalRoot, true); Need(f.Reload().Pairs.Count == 1); Reject(() => SyncEngine171.ValidateRoot(f.Reload().Pairs[0])); } });
        // Removing a pair from settings must leave its local files and marker file alone.
        add("removed_pair_keeps_local_file_and_marker", () => { using (var f = new Fixture()) { var p = f.Add("a"); string local = Path.Combine(p.LocalRoot, "keep.txt"); File.WriteAllText(local, "keep"); f.Data.Pairs.Remove(p); f.Data.SelectedId = ""; f.Save(); Need(f.Reload().Pairs.Count == 0 && File.ReadAllText(local) == "keep" && File.Exists(Path.Combine(p.LocalRoot, ".galrilor-pair171"))); } });
        // Only a is enabled and matches both the account and the workspace, so it must be the
        // single pair passed to the callback.
        add("scheduler_skips_paused_and_other_account_workspace", () => { using (var f = new Fixture()) { var a = f.Add("a"); f.Add("b").Enabled = false; f.Add("c").Account = "other"; f.Add("d").Workspace = "other"; var seen = new List<string>(); var reports = PairStore77.Run(f.Data, a.Account, a.Workspace, p => { seen.Add(p.PairId); return Task.FromResult(new SyncReport171 { PairId = p.PairId }); }, () => false).GetAwaiter().GetResult(); Need(reports.Count == 1 && seen.Single() == a.PairId); } });
        // The hold turns on during the first pair's callback, so the second pair is never run. A
        // hold must not be stored as a pause on any pair.
        add("scheduler_obeys_global_hold_between_pairs", () => { using (var f = new Fixture()) { f.Add("a"); f.Add("b"); bool held = false; var reports = PairStore77.Run(f.Data, "fixture@example.invalid", "workspace-fixture", p => { held = true; return Task.FromResult(new SyncReport171 { PairId = p.PairId }); }, () => held).GetAwaiter().GetResult(); Need(reports.Count == 1 && f.Data.Pairs.All(p => p.Enabled)); } });
        // Giving b's cloud root the parent a.RemoteRoot nests one pair's cloud folder inside
        // another's.
        add("cloud_pair_nested_after_move_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); var r = new Remote(); r.Root(a); r.Root(b); r.Items[1].Parent = a.RemoteRoot; Reject(() => PairStore77.ValidateRemoteRoots(f.Data, r.Items, a.Account, a.Workspace)); } });
        // a's root and middle are each other's parents, which forms a cycle the validator must
        // detect instead of walking forever.
        add("cloud_parent_cycle_rejected", () => { using (var f = new Fixture()) { var a = f.Add("a"); var r = new Remote(); r.Root(a); r.Items[0].Parent = "middle"; r.Items.Add(new SyncItem171 { Id = "middle", Parent = a.RemoteRoot, Folder = true }); Reject(() => PairStore77.ValidateRemoteRoots(f.Data, r.Items, a.Account, a.Workspace)); } });
        // Equal file names with different contents must yield separate remote items under each
        // pair's own root. The second run must push nothing, and the reloaded journals must show
        // that the engine saved each entry.
        add("two_real_engines_isolate_same_filename_and_repeat", () => { using (var f = new Fixture()) { var a = f.Add("a"); var b = f.Add("b"); File.WriteAllText(Path.Combine(a.LocalRoot, "same.txt"), "alpha"); File.WriteAllText(Path.Combine(b.LocalRoot, "same.txt"), "beta"); var r = new Remote(); r.Root(a); r.Root(b); var first = Run(f, r, () => false); Need(first.Count == 2 && first.All(x => x.Status == "SYNC_OK") && r.Pushes == 2); Need(a.Entries.Single().Hash != b.Entries.Single().Hash && a.Entries.Single().Id != b.Entries.Single().Id); Need(r.Items.Single(x => x.Id == a.Entries.Single().Id).Parent == a.RemoteRoot); Need(r.Items.Single(x => x.Id == b.Entries.Single().Id).Parent == b.RemoteRoot); Run(f, r, () => false); Need(r.Pushes == 2 && f.Reload().Pairs.All(p => p.Entries.Count == 1)); } });
        // The hook disables the first pair after its first push, so it reports PAUSED with one of
        // its two files journaled. The second pair must still sync, for a total of two pushes.
        add("per_pair_pause_does_not_starve_other_pair", () => { using (var f = new Fixture()) { var first = f.Add("a"); var second = f.Add("b"); File.WriteAllText(Path.Combine(first.LocalRoot, "a.txt"), "one"); File.WriteAllText(Path.Combine(first.LocalRoot, "b.txt"), "two"); File.WriteAllText(Path.Combine(second.LocalRoot, "c.txt"), "three"); var r = new Remote(); r.Root(first); r.Root(second); r.AfterPush = () => first.Enabled = false; var reports = Run(f, r, () => false); Need(reports.Count == 2 && reports[0].Status == "PAUSED" && reports[1].Status == "SYNC_OK" && r.Pushes == 2 && first.Entries.Count == 1 && second.Entries.Count == 1); } });
        // The hold starts after the first push, so the second pair stays unsynced while both
        // remain enabled. Clearing the hold and running again must push only the pending file.
        add("global_network_hold_preserves_all_pending_pairs", () => { using (var f = new Fixture()) { var first = f.Add("a"); var second = f.Add("b"); File.WriteAllText(Path.Combine(first.LocalRoot, "a.txt"), "one"); File.WriteAllText(Path.Combine(second.LocalRoot, "b.txt"), "two"); bool held = false; var r = new Remote(); r.Root(first); r.Root(second); r.AfterPush = () => held = true; Run(f, r, () => held); Need(r.Pushes == 1 && first.Enabled && second.Enabled && second.Entries.Count == 0); held = false; r.AfterPush = null; Run(f, r, () => held); Need(r.Pushes == 2 && second.Entries.Count == 1); } });
        // UTF8Encoding(false) writes the report without a byte-order mark.
        File.WriteAllText(destination, new JavaScriptSerializer().Serialize(new { schema = "galrilor-pairs77-tests", revision = "R77", status = pass ? "PASS" : "FAIL", fixture_mode = true, network_enabled = false, tests = tests }), new System.Text.UTF8Encoding(false));
        // Exit code 0 means every case passed; 1 means at least one failed.
        return pass ? 0 : 1;
    }
    /// <summary>
    /// Owns a unique temp root holding the settings file, the legacy file and every pair's local
    /// folder. Dispose deletes the whole tree.
    /// </summary>
    sealed class Fixture : IDisposable {
        public string FilePath { get { return Path.Combine(Root, "pairs.json"); } }
        public string Legacy { get { return Path.Combine(Root, "legacy.json"); } }
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galrilor-pairs77-" + Guid.NewGuid().ToString("N"));
        public readonly PairCollection77 Data = new PairCollection77();
        public Fixture() { Directory.CreateDirectory(Root); }
        /// <summary>
        /// Creates the local folder and writes a marker file that holds the new PairId. The remote
        /// root ID is "cloud-" plus the name, so names must be unique within a fixture. While
        /// SelectedId is empty, the first pair added becomes selected.
        /// </summary>
        public SyncPair171 Add(string name) { string local = Path.Combine(Root, name); Directory.CreateDirectory(local); var p = new SyncPair171 { PairId = Guid.NewGuid().ToString("N"), Account = "fixture@example.invalid", Workspace = "workspace-fixture", RemoteRoot = "cloud-" + name, RemoteName = name, LocalRoot = local, Enabled = true }; File.WriteAllText(Path.Combine(local, ".galrilor-pair171"), p.PairId); Data.Pairs.Add(p); if (Data.SelectedId == "") Data.SelectedId = p.PairId; return p; }
        /// <summary>
        /// Discards the imported flag; only the legacy-import case reads it.
        /// </summary>
        public PairCollection77 Reload() { bool ignored; return PairStore77.Load(FilePath, Legacy, out ignored); }
        public void Save() { PairStore77.Save(FilePath, Data); }
        public void Dispose() { Directory.Delete(Root, true); }
    }
    /// <summary>
    /// An in-memory transport that supports only fetching and pushing. MakeFolder and Pull throw,
    /// so a case fails if the engine tries to create a folder or download a file.
    /// </summary>
    sealed class Remote : ISyncTransport171 {
        public readonly List<SyncItem171> Items = new List<SyncItem171>();
        public int Pushes;
        public Action AfterPush;
        /// <summary>
        /// Returns a new list over the same item objects, so later pushes don't change a fetched
        /// list, but edits to existing items stay visible.
        /// </summary>
        public Task<List<SyncItem171>> Fetch() { return Task.FromResult(Items.ToList()); }
        public Task<SyncItem171> MakeFolder(string parent, string name) { throw new Exception("UNEXPECTED_FOLDER"); }
        public Task Pull(SyncItem171 item, string path) { throw new Exception("UNEXPECTED_PULL"); }
        /// <summary>
        /// Each push gets a fresh ID and replaces any previous item. Its version goes from 1 upward
        /// by one per replacement; for example, replacing version 2 gives 3. The AfterPush hook
        /// runs after the counter rises and before the result returns, which lets a case change
        /// state partway through a cycle.
        /// </summary>
        public Task<SyncItem171> Push(string source, string parent, string name, SyncItem171 previous) { var created = new SyncItem171 { Id = Guid.NewGuid().ToString("N"), Parent = parent, Name = name, State = "ready", Hash = SyncEngine171.HashFile(source), Size = new FileInfo(source).Length, Version = previous == null ? 1 : previous.Version + 1 }; if (previous != null) Items.RemoveAll(x => x.Id == previous.Id); Items.Add(created); Pushes++; if (AfterPush != null) AfterPush(); return Task.FromResult(created); }
        /// <summary>
        /// Root folder items have no parent, so the nesting and cycle cases set Parent by hand.
        /// </summary>
        public void Root(SyncPair171 pair) { Items.Add(new SyncItem171 { Id = pair.RemoteRoot, Name = pair.RemoteName, Folder = true, State = "ready" }); }
    }
}
