/*
 * Runs two self-test suites and a recovery entry point, each writing a JSON report to the given
 * target and returning 0 only when nothing failed. Run checks catalog building and validation,
 * range alignment, hash-verified source streams, recovery and fixture cleanup against a throwaway
 * temp folder. Native drives the live placeholder path on Windows in a fixed order: plan and save
 * a fixture record, register the root, connect with a supply callback, hydrate and probe,
 * disconnect, reconnect, detach, then clean up in a finally block. The fixture record in
 * fixture.json is the shared state. Its Stage moves from CREATED to REGISTERED to DETACHED, and
 * Cleanup and Recover read it to decide what still needs undoing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
public static class ExplorerTests82 {
 /// <summary>
 /// Builds a ready, version-1, three-byte item whose Hash is Digest("abc"), so it matches the
 /// source.txt bytes written later and the same descriptor can pass VerifiedSource; an empty parent
 /// places it at the root.
 /// </summary>
 static SyncItem171 Item(string id = "file", string name = "Catatan.txt", string parent = "") { return new SyncItem171 { Id = id, Name = name, Parent = parent, State = "ready", Version = 1, Size = 3, Hash = ExplorerCatalog82.Digest("abc") }; }
 /// <summary>
 /// The generic Exception is recorded by the test wrapper as "Exception: ASSERTION_FAILED".
 /// </summary>
 static void Need(bool ok) { if (!ok) { throw new Exception("ASSERTION_FAILED"); } }
 /// <summary>
 /// Passes only when the action throws an IOException or a subclass; any other exception type
 /// escapes to the wrapper as a failure, and no exception fails through Need(false).
 /// </summary>
 static void Reject(Action action) { bool v = false; try { action(); } catch (IOException) { v = true; } Need(v); }
 public static int Run(string target) {
  var tests = new List<object>(); int failed = 0;
  // Catches every exception so one failing test never stops the rest; each outcome becomes an
  // anonymous object whose property names are the JSON keys in the report.
  Action<string, Action> t = (name, action) => { try { action(); tests.Add(new { name, status = "PASS" }); } catch (Exception e) { failed++; tests.Add(new { name, status = "FAIL", error = e.GetType().Name + ": " + e.Message }); } };
  // A GUID in "N" format makes the folder unique per run; root is only passed around as a path and
  // Run never creates it itself.
  var folder = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-unit-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); var root = Path.Combine(folder, "Files");
  // Fixes account, workspace and root so the identity tests below can change exactly one of them.
  Func<SyncItem171[], ExplorerCatalog82> build = items => ExplorerCatalog82.Build(items, "fixture@example.invalid", "fixture-workspace", root);
  t("nested_catalog_preserves_cloud_hierarchy", () => { var c = build(new[] { new SyncItem171 { Id = "folder", Name = "Dokumen", Folder = true }, Item("file", "Catatan.txt", "folder") }); Need(c.Directories.Single() == "Dokumen" && c.Files.Single().RelativePath == "Dokumen/Catatan.txt"); });
  // The same two items in reversed order must yield the same Key, so Key cannot depend on input
  // order.
  t("manifest_order_does_not_change_catalog_identity", () => { var folderItem = new SyncItem171 { Id = "folder", Name = "Dokumen", Folder = true }; var first = build(new[] { folderItem, Item("file", "Catatan.txt", "folder") }).Key; var second = build(new[] { Item("file", "Catatan.txt", "folder"), folderItem }).Key; Need(first == second); });
  t("account_bound_catalog_identity", () => { var first = build(new[] { Item() }).Key; Need(first != ExplorerCatalog82.Build(new[] { Item() }, "other@example.invalid", "fixture-workspace", root).Key); });
  t("workspace_bound_catalog_identity", () => { var first = build(new[] { Item() }).Key; Need(first != ExplorerCatalog82.Build(new[] { Item() }, "fixture@example.invalid", "other", root).Key); });
  // Key must change when only Version changes; the next test does the same for Hash.
  t("version_change_invalidates_catalog_identity", () => { var first = build(new[] { Item() }); var item = Item(); item.Version = 2; Need(first.Key != build(new[] { item }).Key); });
  t("hash_change_invalidates_catalog_identity", () => { var first = build(new[] { Item() }); var item = Item(); item.Hash = ExplorerCatalog82.Digest("def"); Need(first.Key != build(new[] { item }).Key); });
  t("duplicate_cloud_id_rejected", () => Reject(() => build(new[] { Item(), Item("file", "Other.txt") })));
  // Names differing only in case must collide, matching case-insensitive Windows file names.
  t("windows_case_collision_rejected", () => Reject(() => build(new[] { Item(), Item("other", "CATATAN.TXT") })));
  // A folder whose name equals an existing file name case-insensitively is also a collision.
  t("file_folder_collision_rejected", () => Reject(() => build(new[] { Item(), new SyncItem171 { Id = "folder", Name = "catatan.txt", Folder = true } })));
  t("missing_parent_rejected", () => Reject(() => build(new[] { Item("file", "Catatan.txt", "missing") })));
  t("file_as_parent_rejected", () => Reject(() => build(new[] { Item(), Item("child", "Other.txt", "file") })));
  // Two folders that name each other as parent form a cycle with no path to the root.
  t("folder_cycle_rejected", () => Reject(() => build(new[] { new SyncItem171 { Id = "one", Name = "One", Parent = "two", Folder = true }, new SyncItem171 { Id = "two", Name = "Two", Parent = "one", Folder = true } })));
  t("traversal_name_rejected", () => Reject(() => build(new[] { Item("file", "../escape.txt") })));
  t("alternate_stream_name_rejected", () => Reject(() => build(new[] { Item("file", "report.txt:secret") })));
  t("windows_device_name_rejected", () => Reject(() => build(new[] { Item("file", "CON.txt") })));
  t("trailing_dot_name_rejected", () => Reject(() => build(new[] { Item("file", "Report.txt.") })));
  t("invalid_utf16_control_name_rejected", () => Reject(() => build(new[] { Item("file", "bad\u0001.txt") })));
  t("unicode_filename_preserved", () => Need(build(new[] { Item("file", "Catatan 日本語.txt") }).Files.Single().File.Name == "Catatan 日本語.txt"));
  // Unsupported items do not throw; they are left out of Files and counted in UnsupportedFiles,
  // here 1 exposed and 1 counted.
  t("unsupported_executable_is_counted_not_exposed", () => { var c = build(new[] { Item(), Item("exe", "program.exe") }); Need(c.Files.Count == 1 && c.UnsupportedFiles == 1); });
  t("unready_file_is_counted_not_exposed", () => { var unready = Item(); unready.State = "scanning"; Need(build(new[] { unready }).Files.Count == 0 && build(new[] { unready }).UnsupportedFiles == 1); });
  // 536870913 is 2^29 + 1 bytes.
  t("oversize_file_is_counted_not_exposed", () => { var big = Item(); big.Size = 536870913L; Need(build(new[] { big }).UnsupportedFiles == 1); });
  // Unlike the counted cases above, a malformed hash or a negative size makes Build throw.
  t("invalid_hash_rejected_before_placeholder_creation", () => { var item = Item(); item.Hash = "invalid"; Reject(() => build(new[] { item })); });
  t("negative_size_rejected", () => { var item = Item(); item.Size = -1; Reject(() => build(new[] { item })); });
  // An empty file pairs Size 0 with Digest("") so size and hash stay consistent.
  t("zero_byte_file_supported", () => { var item = Item(); item.Size = 0; item.Hash = ExplorerCatalog82.Digest(""); Need(build(new[] { item }).Files.Single().File.Size == 0); });
  // Ids "0" to "2000" and names "0.txt" to "2000.txt" are all distinct, so only the count of 2001
  // can cause the rejection.
  t("entry_limit_rejected_before_creating_files", () => Reject(() => build(Enumerable.Range(0, 2001).Select(i => Item(i.ToString(), i + ".txt")).ToArray())));
  // A 200-character folder segment under the temp folder must make LocalPath throw.
  t("long_root_path_rejected", () => Reject(() => ExplorerCatalog82.LocalPath(Path.Combine(folder, new string('x', 200)), "Catatan.txt")));
  // Each tampering test edits a built catalog and expects Validate to notice the mismatch with the
  // stored content.
  t("catalog_path_tampering_rejected", () => { var c = build(new[] { Item() }); c.Files[0].RelativePath = "Other.txt"; Reject(() => c.Validate(root)); });
  t("catalog_account_tampering_rejected", () => { var c = build(new[] { Item() }); c.Account = "other@example.invalid"; Reject(() => c.Validate(root)); });
  // The stored Key is overwritten so it no longer corresponds to the catalog content.
  t("catalog_hash_tampering_rejected", () => { var c = build(new[] { Item() }); c.Key = new string('0', 64); Reject(() => c.Validate(root)); });
  // Root and file identities must differ, and a file identity must encode to fewer than 4096 UTF-8
  // bytes.
  t("root_and_file_identities_are_distinct", () => { var c = build(new[] { Item() }); Need(c.RootIdentity != ExplorerCatalog82.FileIdentity(c.Files[0]) && Encoding.UTF8.GetByteCount(ExplorerCatalog82.FileIdentity(c.Files[0])) < 4096); });
  // Traced from the expected result: offset 4097 rounds down to page start 4096, and the 1-byte
  // request widens to the whole page, length 4096.
  t("range_aligns_to_windows_page_boundary", () => { var r = ExplorerCatalog82.AlignedRange(9000, 4097, 1); Need(r[0] == 4096 && r[1] == 4096); });
  // Traced from the expected result: the last page starts at 8192 and is cut at the 9001-byte end,
  // so its length is 9001 - 8192 = 809.
  t("range_last_page_ends_at_exact_eof", () => { var r = ExplorerCatalog82.AlignedRange(9001, 8192, 4096); Need(r[0] == 8192 && r[1] == 809); });
  t("range_negative_offset_rejected", () => Reject(() => ExplorerCatalog82.AlignedRange(9000, -1, 100)));
  // An offset plus long.MaxValue length would overflow a long, and the test expects this to be
  // rejected.
  t("range_integer_overflow_rejected", () => Reject(() => ExplorerCatalog82.AlignedRange(9000, 1, long.MaxValue)));
  t("range_beyond_eof_rejected", () => Reject(() => ExplorerCatalog82.AlignedRange(9000, 9001, 1)));
  t("range_at_eof_rejected", () => Reject(() => ExplorerCatalog82.AlignedRange(9000, 9000, 1)));
  t("zero_length_request_rejected", () => Reject(() => ExplorerCatalog82.AlignedRange(9000, 0, 0)));

  // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the three bytes of
  // "abc", matching Size 3 and the item hash.
  var source = Path.Combine(folder, "source.txt"); File.WriteAllText(source, "abc", new UTF8Encoding(false));
  var descriptor = build(new[] { Item() }).Files[0].File;
  // The returned stream must be positioned back at 0 after verification, so the first byte read is
  // 'a'.
  t("verified_source_matches_complete_hash", () => { using (var stream = ExplorerCatalog82.VerifiedSource(source, descriptor, CancellationToken.None)) { Need(stream.Length == 3 && stream.Position == 0 && stream.ReadByte() == (int)'a'); } });
  // "abd" keeps the length but changes the hash; finally restores "abc" so later tests see the
  // original bytes.
  t("same_size_tampering_rejected", () => { File.WriteAllText(source, "abd"); try { Reject(() => { using (ExplorerCatalog82.VerifiedSource(source, descriptor, CancellationToken.None)) { } }); } finally { File.WriteAllText(source, "abc"); } });
  t("source_size_tampering_rejected", () => { File.WriteAllText(source, "abcdef"); try { Reject(() => { using (ExplorerCatalog82.VerifiedSource(source, descriptor, CancellationToken.None)) { } }); } finally { File.WriteAllText(source, "abc"); } });
  // With an already-cancelled token the call must throw OperationCanceledException, not
  // IOException, and no stream reaches the using block.
  t("cancelled_source_exposes_no_stream", () => { using (var tokenSource = new CancellationTokenSource()) { tokenSource.Cancel(); bool blocked = false; try { using (ExplorerCatalog82.VerifiedSource(source, descriptor, tokenSource.Token)) { } } catch (OperationCanceledException) { blocked = true; } Need(blocked); } });
  t("x64_cloud_files_abi_layout", () => ExplorerNative82.CheckAbi());
  // fixture_directory names the unit-test folder itself; Recover must fail with 1 and leave
  // source.txt untouched. Both the state file and the .cleanup.json that Recover writes are
  // removed afterwards.
  t("recovery_rejects_non_fixture_directory", () => { var state = Path.Combine(folder, "recovery.json"); File.WriteAllText(state, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", fixture_only = true, fixture_directory = folder })); Need(Recover(state) == 1 && File.ReadAllText(source) == "abc"); File.Delete(state); File.Delete(state + ".cleanup.json"); });
  // The saved catalog comes from build, so its workspace and root differ from the fixture's Files
  // directory; Recover must fail and keep fixture.json in place.
  t("recovery_refuses_foreign_account_catalog", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(fixture); var state = Path.Combine(folder, "recovery.json"); var record = Path.Combine(fixture, "fixture.json"); var foreign = build(new[] { Item() }); File.WriteAllText(record, new JavaScriptSerializer().Serialize(new ExplorerSaved82 { Directory = Path.Combine(fixture, "Files"), Catalog = foreign, Stage = "READY" })); File.WriteAllText(state, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", fixture_only = true, fixture_directory = fixture })); Need(Recover(state) == 1 && File.Exists(record)); File.Delete(state); File.Delete(state + ".cleanup.json"); File.Delete(record); Directory.Delete(fixture); });
  // The fixture folder is never created, so Recover skips cleanup and succeeds; calling it twice
  // checks that a repeated recovery still returns 0.
  t("recovery_missing_fixture_is_idempotent", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = Path.Combine(folder, "recovery.json"); File.WriteAllText(state, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", fixture_only = true, fixture_directory = fixture })); Need(Recover(state) == 0 && Recover(state) == 0 && !Directory.Exists(fixture)); File.Delete(state); File.Delete(state + ".cleanup.json"); });
  // The last argument is the provider's own pid, so the request appears to come from the provider
  // process.
  t("client_rejects_same_provider_process", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "REGISTERED"); Reject(() => ExplorerFixture82.ValidateRequest(state, new ExplorerFixtureRequest82 { Folder = fixture, Action = "rename", Ticket = state.Ticket, ProviderPid = state.ProviderPid }, fixture, state.ProviderPid)); });
  // The last argument is a different pid, so only the replaced ticket can cause the rejection.
  t("client_rejects_changed_ticket", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "REGISTERED"); Reject(() => ExplorerFixture82.ValidateRequest(state, new ExplorerFixtureRequest82 { Folder = fixture, Action = "rename", Ticket = new string('0', 64), ProviderPid = state.ProviderPid }, fixture, state.ProviderPid + 1)); });
  // Ticket and pid are valid here; only the action name "delete-all" differs.
  t("client_rejects_unapproved_operation", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "REGISTERED"); Reject(() => ExplorerFixture82.ValidateRequest(state, new ExplorerFixtureRequest82 { Folder = fixture, Action = "delete-all", Ticket = state.Ticket, ProviderPid = state.ProviderPid }, fixture, state.ProviderPid + 1)); });
  // At Stage DETACHED, Cleanup has nothing to detach; the only file is renamed-probe.txt holding
  // the fixture payload, and the whole fixture folder must be removed.
  t("cleanup_accepts_only_verified_renamed_probe", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "DETACHED"); Directory.CreateDirectory(state.Directory); SaveFixture(fixture, state); File.WriteAllBytes(Path.Combine(state.Directory, "renamed-probe.txt"), ExplorerFixture82.Payload(false)); ExplorerFixture82.Cleanup(fixture, state); Need(!Directory.Exists(fixture)); });
  // An unknown file makes Cleanup throw before deleting anything, so both files survive. Once the
  // extra file is removed, a second Cleanup finishes the job.
  t("cleanup_preserves_unknown_file_before_deleting_fixture", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "DETACHED"); Directory.CreateDirectory(state.Directory); SaveFixture(fixture, state); var good = Path.Combine(state.Directory, "good.txt"); var extra = Path.Combine(state.Directory, "unknown.txt"); File.WriteAllBytes(good, ExplorerFixture82.Payload(false)); File.WriteAllText(extra, "Synthetic user sentinel"); Reject(() => ExplorerFixture82.Cleanup(fixture, state)); Need(File.Exists(good) && File.ReadAllText(extra) == "Synthetic user sentinel"); File.Delete(extra); ExplorerFixture82.Cleanup(fixture, state); });
  // A changed payload.txt blocks Cleanup the same way an unknown file does.
  t("cleanup_preserves_changed_fixture_source", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "DETACHED"); Directory.CreateDirectory(state.Directory); SaveFixture(fixture, state); var good = Path.Combine(state.Directory, "good.txt"); var source = Path.Combine(fixture, "payload.txt"); File.WriteAllBytes(good, ExplorerFixture82.Payload(false)); File.WriteAllText(source, "Changed synthetic source"); Reject(() => ExplorerFixture82.Cleanup(fixture, state)); Need(File.Exists(good) && File.ReadAllText(source) == "Changed synthetic source"); File.Delete(source); ExplorerFixture82.Cleanup(fixture, state); });
  // At Stage REGISTERED, Cleanup calls the detach action once. The action creates an unknown file,
  // so the later check fails. fixture.json must already say DETACHED, and the retry with the saved
  // record must not detach again.
  t("cleanup_records_detach_before_post_detach_failure", () => { var fixture = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var state = PlanFixture(fixture, "REGISTERED"); Directory.CreateDirectory(state.Directory); SaveFixture(fixture, state); var good = Path.Combine(state.Directory, "good.txt"); var extra = Path.Combine(state.Directory, "unknown.txt"); File.WriteAllBytes(good, ExplorerFixture82.Payload(false)); var calls = 0; Reject(() => ExplorerFixture82.Cleanup(fixture, state, () => { calls++; File.WriteAllText(extra, "Created during synthetic detach"); })); var saved = ExplorerFixture82.Read<ExplorerFixtureRecord82>(Path.Combine(fixture, "fixture.json")); Need(calls == 1 && saved.Stage == "DETACHED" && File.Exists(good) && File.Exists(extra)); File.Delete(extra); ExplorerFixture82.Cleanup(fixture, saved); Need(!Directory.Exists(fixture)); });
  // Directory.Delete is recursive, so files left behind by a failing test are removed with the
  // folder.
  File.Delete(source); Directory.Delete(folder, true);
  // tests keeps run order; the exit code mirrors status.
  File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-tests", revision = "R82", status = failed == 0 ? "PASS" : "FAIL", fixture_mode = true, network_enabled = false, native_render_tested = false, tests }), Encoding.UTF8); return failed == 0 ? 0 : 1;
 }
 /// <summary>
 /// Reads on a pool task and waits up to 20 seconds. A fault reaches the caller as
 /// AggregateException from Wait, and a hang becomes TimeoutException while the task keeps running.
 /// </summary>
 static byte[] ReadBounded(string path) { var task = Task.Run(() => File.ReadAllBytes(path)); if (!task.Wait(TimeSpan.FromSeconds(20))) { throw new TimeoutException("Native read timed out."); } return task.GetAwaiter().GetResult(); }
 /// <summary>
 /// Accepts the three failure types a blocked hydration can surface; TimeoutException is not
 /// caught, so a hang counts as a failure, not a pass.
 /// </summary>
 static void ReadFails(string path) { bool failed = false; try { ReadBounded(path); } catch (AggregateException) { failed = true; } catch (IOException) { failed = true; } catch (UnauthorizedAccessException) { failed = true; } Need(failed); }
 /// <summary>
 /// Parses the report only after checking that it is at most 65536 bytes, then requires the schema
 /// and fixture_only markers that Native writes at the start. A fixture folder that does not exist
 /// counts as already cleaned, which keeps repeated calls idempotent. Any exception becomes error,
 /// and a .cleanup.json beside the target is always written. fixture_cleanup_complete is true only
 /// with no error, a resolved folder and the folder gone.
 /// </summary>
 public static int Recover(string target) { string fixture = null; string error = null; try { SyncEngine171.NoLinks(target); Need(new FileInfo(target).Length <= 65536); var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(target)); ExplorerFixture82.Need(Convert.ToString(state["schema"]) == "galrilor-explorer82-native" && Convert.ToBoolean(state["fixture_only"]), "Laporan bukan milik fixture Explorer."); fixture = ExplorerFixture82.Folder(Convert.ToString(state["fixture_directory"])); if (Directory.Exists(fixture)) { var record = ExplorerFixture82.Read<ExplorerFixtureRecord82>(Path.Combine(fixture, "fixture.json")); ExplorerFixture82.Validate(record, fixture); ExplorerFixture82.Cleanup(fixture, record, () => ExplorerNative82.Detach(record.Directory, record.Catalog, true)); } } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; } File.WriteAllText(target + ".cleanup.json", new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-cleanup", status = error == null ? "PASS" : "FAIL", fixture_only = true, fixture_cleanup_complete = error == null && fixture != null && !Directory.Exists(fixture), fixture_directory = fixture, error }), Encoding.UTF8); return error == null ? 0 : 1; }
 /// <summary>
 /// Makes one item per fixture name with Id set to the name without extension, so "bad.txt" becomes
 /// "bad", the id that supply checks. empty.txt gets size 0 and Digest(""); every other name gets
 /// the payload length and the payload's lowercase hex SHA-256. Two "N" GUIDs make a 64-character
 /// ticket.
 /// </summary>
 static ExplorerFixtureRecord82 PlanFixture(string folder, string stage) { byte[] payload = ExplorerFixture82.Payload(false); string hash; using (var sha = SHA256.Create()) { hash = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant(); } var items = ExplorerFixture82.Names.Select(name => new SyncItem171 { Id = Path.GetFileNameWithoutExtension(name), Name = name, State = "ready", Version = 1, Size = name == "empty.txt" ? 0 : payload.Length, Hash = name == "empty.txt" ? ExplorerCatalog82.Digest("") : hash }).ToArray(); var directory = Path.Combine(folder, "Files"); return new ExplorerFixtureRecord82 { Directory = directory, Catalog = ExplorerCatalog82.Build(items, "fixture@example.invalid", "native-fixture", directory), Stage = stage, ProviderPid = Process.GetCurrentProcess().Id, Ticket = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N") }; }
 /// <summary>
 /// Writes to the fixture.json path that Recover and the cleanup tests read back.
 /// </summary>
 static void SaveFixture(string folder, ExplorerFixtureRecord82 state) { ExplorerFixture82.Save(Path.Combine(folder, "fixture.json"), state); }
 public static int Native(string target) {
  // state stays null until a fixture is planned; the cleanup in finally relies on that to tell
  // whether a record exists.
  var tests = new List<object>(); var clients = new List<ExplorerFixtureResult82>(); var errors = new List<string>(); int failed = 0; ExplorerNative82.Connection connection = null; ExplorerFixtureRecord82 state = null; var folder = Path.Combine(Path.GetTempPath(), "Galrilor-explorer82-fixture-" + Guid.NewGuid().ToString("N")); var root = Path.Combine(folder, "Files"); var source = Path.Combine(folder, "payload.txt"); var bad = Path.Combine(folder, "bad.txt");
  // Off Windows nothing is created, and the run reports NOT_RUN_NON_WINDOWS with exit code 0.
  if (Environment.OSVersion.Platform != PlatformID.Win32NT) { File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", status = "NOT_RUN_NON_WINDOWS", tests, fixture_only = true, network_used = false })); return 0; }
  Action<string, Action> t = (name, action) => { try { action(); tests.Add(new { name, status = "PASS" }); } catch (Exception e) { failed++; tests.Add(new { name, status = "FAIL", error = e.GetType().Name + ": " + e.Message }); } };
  try {
   // Written before anything exists on disk, with the schema, fixture_only and fixture_directory
   // fields that Recover requires, so a crashed run can be recovered from this same target.
   File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", status = "RUNNING", fixture_only = true, fixture_directory = folder }));
   // source gets the good payload and bad gets Payload(true), whose bytes are served for the "bad"
   // id.
   ExplorerNative82.RequirePlatform(root); Directory.CreateDirectory(root); var payload = ExplorerFixture82.Payload(false); File.WriteAllBytes(source, payload); File.WriteAllBytes(bad, ExplorerFixture82.Payload(true));
   // Stage CREATED is saved before registration, so a crash from here on still leaves a record for
   // Cleanup.
   state = PlanFixture(folder, "CREATED"); SaveFixture(folder, state); var plan = state.Catalog;
   t("native_x64_abi", () => ExplorerNative82.CheckAbi());
   // The callback persists REGISTERED as soon as registration happens, so a later crash leaves a
   // record telling Cleanup to detach.
   ExplorerNative82.Create(root, plan, () => { state.Stage = "REGISTERED"; SaveFixture(folder, state); });
   t("native_registered_root_identity", () => Need(ExplorerNative82.OwnedRoot(root, plan.RootIdentity) != 0));
   // Every placeholder must carry its catalog file identity, have nothing on disk and be in sync
   // before any read.
   t("native_initial_placeholders_online_only", () => { foreach (var entry in plan.Files) { var file = ExplorerCatalog82.LocalPath(root, entry.RelativePath); var reading = ExplorerNative82.State(file); Need(reading.Identity == ExplorerCatalog82.FileIdentity(entry) && reading.OnDisk == 0 && reading.InSync == 1); } });
   // Zone id 3 is the standard Windows Internet zone.
   t("native_readonly_and_internet_zone", () => { foreach (var entry in plan.Files) { var file = ExplorerCatalog82.LocalPath(root, entry.RelativePath); Need((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0 && CloudOrigin78.ReadZone(file).Contains("ZoneId=3")); } });
   // ReparsePoint is forced into the attributes passed to the check, which must still accept a
   // real placeholder.
   t("native_cloudpaths121_accepts_real_placeholder", () => { foreach (var entry in plan.Files) { var file = ExplorerCatalog82.LocalPath(root, entry.RelativePath); CloudPaths121.Check(file, File.GetAttributes(file) | FileAttributes.ReparsePoint); } });
   // mklink /J creates a real junction; the check must refuse it with IOException. Deleting the
   // junction removes only the link, and then the target folder is removed.
   t("native_cloudpaths121_refuses_real_junction", () => { var junction = Path.Combine(folder, "junction121"); var junctionTarget = Path.Combine(folder, "junction-target121"); Directory.CreateDirectory(junctionTarget); var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), "/c mklink /J \"" + junction + "\" \"" + junctionTarget + "\"") { UseShellExecute = false, CreateNoWindow = true }; using (var process = Process.Start(startInfo)) { process.WaitForExit(); Need(process.ExitCode == 0); } try { bool refused = false; try { CloudPaths121.Check(junction, File.GetAttributes(junction)); } catch (IOException) { refused = true; } Need(refused); } finally { Directory.Delete(junction); Directory.Delete(junctionTarget); } });
   // Checks cancellation first, then maps ids to outcomes: "denied" throws IOException,
   // "cancelled" throws OperationCanceledException, "bad" serves the bad file whose hash
   // mismatches the catalog, and every other id gets the good source.
   Func<CloudFile78, CancellationToken, Task<string>> supply = (file, stop) => { stop.ThrowIfCancellationRequested(); if (file.Id == "denied") { throw new IOException("FIXTURE_ACCESS_DENIED"); } if (file.Id == "cancelled") { throw new OperationCanceledException("FIXTURE_CANCELLED"); } return Task.FromResult(file.Id == "bad" ? bad : source); };
   // errors is locked because diagnostic messages may arrive on other threads.
   connection = new ExplorerNative82.Connection(root, plan, supply, message => { lock (errors) { errors.Add(message); } }, true);
   // The first read of the online-only good.txt triggers hydration, and the bytes must equal the
   // payload exactly.
   t("native_on_demand_hydration_exact_bytes", () => Need(ReadBounded(Path.Combine(root, "good.txt")).SequenceEqual(payload)));
   t("native_fetch_callback_observed", () => Need(connection.FetchCount > 0));
   // At least the payload length must be on disk, with no local modification and the file still in
   // sync.
   t("native_hydrated_file_in_sync", () => { var reading = ExplorerNative82.State(Path.Combine(root, "good.txt")); Need(reading.OnDisk >= payload.Length && reading.Modified == 0 && reading.InSync == 1); });
   t("native_zero_byte_file", () => Need(ReadBounded(Path.Combine(root, "empty.txt")).Length == 0));
   // Each failed supply must leave the placeholder with zero bytes on disk.
   t("native_wrong_hash_blocks_hydration", () => { ReadFails(Path.Combine(root, "bad.txt")); Need(ExplorerNative82.State(Path.Combine(root, "bad.txt")).OnDisk == 0); });
   t("native_authorization_failure_blocks_hydration", () => { ReadFails(Path.Combine(root, "denied.txt")); Need(ExplorerNative82.State(Path.Combine(root, "denied.txt")).OnDisk == 0); });
   t("native_cancelled_supply_blocks_hydration", () => { ReadFails(Path.Combine(root, "cancelled.txt")); Need(ExplorerNative82.State(Path.Combine(root, "cancelled.txt")).OnDisk == 0); });
   // rename-probe.txt is hydrated first. The denial count is sampled before the separate client
   // runs, and SpinUntil waits up to 2000 ms because the callback may be counted after the client
   // returns. The delta is stored in the result for the report.
   t("native_rename_is_blocked", () => { Need(ReadBounded(Path.Combine(root, "rename-probe.txt")).SequenceEqual(payload)); var before = connection.RenameDenials; var result = ExplorerFixture82.RunClient(folder, state, "rename"); SpinWait.SpinUntil(() => connection.RenameDenials > before, 2000); result.CallbackDenials = connection.RenameDenials - before; clients.Add(result); ExplorerFixture82.Need(result.Status == "BLOCKED" && result.SourceExists && !result.RenamedExists && connection.RenameDenials > before, "Rename oleh klien terpisah belum ditolak melalui callback Windows."); });
   // ReadOnly is cleared so the delete attempt reaches the provider callback. Because & binds
   // tighter than |, the finally block ORs the current attributes with the original ReadOnly bit,
   // restoring it only if it was set.
   t("native_delete_is_blocked", () => { var file = Path.Combine(root, "delete-probe.txt"); Need(ReadBounded(file).SequenceEqual(payload)); var attributes = File.GetAttributes(file); var before = connection.DeleteDenials; try { File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly); var result = ExplorerFixture82.RunClient(folder, state, "delete"); SpinWait.SpinUntil(() => connection.DeleteDenials > before, 2000); result.CallbackDenials = connection.DeleteDenials - before; clients.Add(result); ExplorerFixture82.Need(result.Status == "BLOCKED" && result.SourceExists && connection.DeleteDenials > before, "Delete oleh klien terpisah belum ditolak melalui callback Windows."); } finally { if (File.Exists(file)) { File.SetAttributes(file, File.GetAttributes(file) | attributes & FileAttributes.ReadOnly); } } });
   // Setting connection to null keeps the finally block from disposing it twice.
   connection.Dispose(); connection = null;
   // later.txt was never read, so with no connection its hydration must fail; the next test checks
   // that already-hydrated good.txt still reads.
   t("native_disconnected_online_only_read_fails", () => ReadFails(Path.Combine(root, "later.txt")));
   t("native_hydrated_read_survives_disconnect", () => Need(ReadBounded(Path.Combine(root, "good.txt")).SequenceEqual(payload)));
   connection = new ExplorerNative82.Connection(root, plan, supply, message => { lock (errors) { errors.Add(message); } }, true);
   // The same placeholder that failed while disconnected must hydrate once a new connection is up.
   t("native_reconnect_hydrates_existing_placeholder", () => Need(ReadBounded(Path.Combine(root, "later.txt")).SequenceEqual(payload)));
   connection.Dispose(); connection = null;
   // DETACHED is saved only after Detach returns, so a crash in between leaves REGISTERED and
   // cleanup detaches again.
   ExplorerNative82.Detach(root, plan, true); state.Stage = "DETACHED"; SaveFixture(folder, state);
   t("native_detach_preserves_hydrated_bytes", () => Need(File.ReadAllBytes(Path.Combine(root, "good.txt")).SequenceEqual(payload)));
   // Placeholders whose hydration failed must be gone after detaching.
   t("native_detach_removes_unhydrated_placeholders", () => Need(!File.Exists(Path.Combine(root, "bad.txt")) && !File.Exists(Path.Combine(root, "denied.txt")) && !File.Exists(Path.Combine(root, "cancelled.txt"))));
  } catch (Exception e) { failed++; tests.Add(new { name = "native_fixture_execution", status = "FAIL", error = e.GetType().Name + ": " + e.Message }); } finally {
   // Runs whether or not the body threw, and disposes any connection still open. With no record it
   // refuses to delete and leaves the folder for inspection; otherwise Cleanup detaches using the
   // record's catalog.
   t("native_fixture_cleanup", () => { if (connection != null) { connection.Dispose(); } if (Directory.Exists(folder)) { ExplorerFixture82.Need(state != null, "Ledger belum tersedia; folder fixture dipertahankan untuk diperiksa."); ExplorerFixture82.Cleanup(folder, state, () => ExplorerNative82.Detach(root, state.Catalog, true)); } });
  }
  // Replaces the RUNNING report; fixture_directory_if_cleanup_failed is set only while the folder
  // still exists.
  File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-explorer82-native", status = failed == 0 ? "PASS" : "FAIL", tests, mutation_clients = clients, fixture_only = true, personal_session_loaded = false, network_used = false, user_files_read = false, production_root_registered = false, fixture_cleanup_complete = !Directory.Exists(folder), fixture_directory = folder, fixture_directory_if_cleanup_failed = Directory.Exists(folder) ? folder : null, diagnostics = errors.ToArray() }), Encoding.UTF8); return failed == 0 ? 0 : 1;
 }
}
