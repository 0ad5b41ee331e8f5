/*
 * Runs a self-test of cloud-only placeholder files in a fresh temporary folder and writes the
 * results to the target path as a JSON report. Native registers a root, creates placeholders, and
 * opens a stream connection whose supply callback serves fixture bytes from memory. Named checks
 * then drive hydration, freeing, removal, renaming, a virtual drive and full engine cycles, each
 * adding a PASS or FAIL entry. The Cloud class stands in for the remote side during the engine
 * cycles and also feeds the supply callback. Cleanup always runs, and the return value is 0 only
 * when every check passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using FileAccess = DokanNet.FileAccess;
using System.Web.Script.Serialization;

public static class StreamTests161
{
    /// <summary>
    /// Throws an IOException carrying the message, which check records as that test's FAIL error.
    /// </summary>
    static void Need(bool value, string what) { if (!value) throw new IOException(what); }
    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters with the dashes of BitConverter removed,
    /// so it can be compared directly with the Hash fields of items and entries.
    /// </summary>
    static string Sha(byte[] data) { using (SHA256 hasher = SHA256.Create()) return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Reports whether reading the whole file is refused. Only IOException and
    /// UnauthorizedAccessException count as a refusal; any other exception reaches the caller.
    /// </summary>
    static bool ReadFails(string path)
    {
        try { File.ReadAllBytes(path); return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
    /// <remarks>
    /// 1.61.4 native proof: the engine reads Windows' online state bit, verifies
    /// downloaded bytes by SHA before handing them over, and hydrates placeholders
    /// only for normal Explorer opens. Engine metadata reads do not hydrate.
    /// </remarks>
    public static int Native(string target)
    {
        // Every run uses its own GUID-named folder, so parallel or leftover runs never share
        // placeholders. Files is the synced root and the folder above it holds the supplied .part
        // files.
        string folder = Path.Combine(Path.GetTempPath(), "Galrilor-stream161-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(folder, "Files");
        // A fresh GUID suffix ties the root registration to this run only.
        string identityText = "sk160-root|fixture-" + Guid.NewGuid().ToString("N");
        int failed = 0;
        var tests = new List<object>(); var notes = new List<string>();
        // Runs one named test and records it, so a failing check doesn't stop the ones after it.
        // Every failure increments the exit tally.
        Action<string, Action> check = (name, body) =>
            {
                try { body(); tests.Add(new { name, status = "PASS" }); }
                catch (Exception exception) { failed++; tests.Add(new { name, status = "FAIL", error = exception.GetType().Name + ": " + exception.Message }); }
            };
        // On other platforms a NOT_RUN report is written and 0 is returned before any folder is
        // created.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-stream161-native", status = "NOT_RUN_NON_WINDOWS" }));
            return 0;
        }
        // Deterministic 300000-byte content. For example, i = 40 gives 280 % 251 = 29. Every
        // placeholder built by item claims this content's hash and size.
        byte[] payload = Enumerable.Range(0, 300000).Select(i => (byte)((i * 7) % 251)).ToArray();
        byte[] other = Encoding.UTF8.GetBytes("isi lain dari komputer");
        string hash = Sha(payload);
        var cloud = new Cloud();
        int supplied = 0;

        // Stands in for the download. It counts every call, including the refused ones, which is
        // why later checks compare supplied against fixed numbers. Bytes stored in the Cloud take
        // priority, the id "denied" throws, and "bad" yields the reversed payload: same length,
        // different hash. The data goes to a fresh .part file outside the root, and its full
        // length is reported in a single progress call.
        StreamConnection160.Supply correctBytes = (file, progress, stop) =>
        {
            Interlocked.Increment(ref supplied);
            if (file.Id == "denied") throw new IOException("FIXTURE_DENIED");
            byte[] data = cloud.Data.ContainsKey(file.Id) ? cloud.Data[file.Id] : file.Id == "bad" ? payload.Reverse().ToArray() : payload;
            string supplied_file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
            File.WriteAllBytes(supplied_file, data);
            progress(data.Length);
            return Task.FromResult(supplied_file);
        };

        StreamConnection160 connection = null;
        bool registered = false;
        // Every placeholder gets version 1, the payload's hash and size, and the state "ready".
        // Only the id differs.
        Func<string, SyncItem171> item = id => new SyncItem171 { Id = id, Version = 1, Hash = hash, Size = payload.Length, State = "ready" };
        Func<string, string> at = name => Path.Combine(root, name);
        try
        {
            // A RUNNING report is written first, so a run that dies midway still leaves the
            // fixture folder on record.
            File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-stream161-native", status = "RUNNING", fixture_directory = folder }));
            Directory.CreateDirectory(root);
            // A regular file placed before registration makes the root non-empty and later proves
            // that registration leaves existing files untouched.
            File.WriteAllText(at("lokal.txt"), "sudah ada sebelum streaming");

            check("abi", () => ExplorerNative82.CheckAbi());
            check("register_non_empty_root", () =>
            {
                CloudFiles160.Register(root, identityText); registered = true;
                Need(CloudFiles160.Registered(root, identityText), "root not registered");
                // A second Register with the same identity must not throw.
                CloudFiles160.Register(root, identityText);
            });
            check("root_and_existing_file_pass_link_checks", () =>
            {
                SyncEngine171.NoLinks(root);
                SyncEngine171.NoLinks(at("lokal.txt"));
                Need(File.ReadAllText(at("lokal.txt")) == "sudah ada sebelum streaming", "existing file changed");
            });
            check("create_online_only_placeholder", () =>
            {
                CloudFiles160.Create(at("a.bin"), item("fixture-a"));
                Identity160 identity = CloudFiles160.OnlineState(at("a.bin"));
                string state;
                // The state query sits in its own try, so a failure there only adds detail to the
                // identity message and doesn't fail the check by itself.
                try { var query = ExplorerNative82.State(at("a.bin")); state = "ondisk=" + query.OnDisk + " insync=" + query.InSync + " id=" + query.Identity; }
                catch (Exception exception) { state = "state error " + exception.GetType().Name + ": " + exception.Message; }
                Need(identity != null && identity.Hash == hash && identity.Id == "fixture-a", "identity " + (identity == null ? "null" : identity.Id) + " | " + state + " | attrs=" + File.GetAttributes(at("a.bin")) + " | len=" + new FileInfo(at("a.bin")).Length);
                Need(new FileInfo(at("a.bin")).Length == payload.Length, "size");
                CloudPaths121.Check(at("a.bin"), File.GetAttributes(at("a.bin")));
                SyncEngine171.NoLinks(at("a.bin"));
                Need(CloudFiles160.IsPlaceholder(at("a.bin")), "is placeholder");
            });
            // The connection is opened only after a.bin exists and before any read test. Notes can
            // arrive from other threads, so they are appended under a lock, and at most 40 go into
            // the report.
            connection = new StreamConnection160(root, identityText, correctBytes, m => { lock (notes) notes.Add(m); }, null, false);
            check("own_process_implicit_read_is_blocked", () =>
            {
                // A read from this process must be refused, and the supply must not have been
                // called.
                Need(ReadFails(at("a.bin")), "read succeeded");
                Need(CloudFiles160.OnlineState(at("a.bin")) != null && supplied == 0, "hydrated");
            });
            check("engine_metadata_reads_do_not_hydrate", () =>
            {
                // These are the engine's own metadata reads. Afterwards the file must still be
                // online and supplied must still be 0.
                LocalIdentity182.Read(at("a.bin"));
                FileStamp159.Read(at("a.bin"), DateTime.UtcNow.AddMinutes(1));
                File.GetAttributes(at("a.bin"));
                new FileInfo(at("a.bin")).Refresh();
                Need(CloudFiles160.OnlineState(at("a.bin")) != null && supplied == 0, "hydrated by metadata");
            });
            check("explicit_hydrate_gives_exact_bytes", () =>

            {
                // Only this explicit call may trigger the first supply. It is expected to leave
                // exact bytes and clear the online state, with supplied becoming 1.
                CloudFiles160.Hydrate(at("a.bin"));
                Need(File.ReadAllBytes(at("a.bin")).SequenceEqual(payload), "bytes");
                Need(CloudFiles160.OnlineState(at("a.bin")) == null && supplied == 1, "state");
            });
            check("other_process_read_hydrates", () =>
            {
                CloudFiles160.Create(at("b.bin"), item("fixture-b"));
                // Reads b.bin from a separate PowerShell process. Single quotes in the path are
                // doubled to fit a PowerShell single-quoted literal, and the script prints the
                // byte count, which must be "300000".
                var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
                    "-NoProfile -Command \"[IO.File]::ReadAllBytes('" + at("b.bin").Replace("'", "''") + "').Length\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                string output;
                using (Process process = Process.Start(info))
                {
                    // Standard output is read to the end before waiting, so a full pipe can't
                    // block the child process.
                    output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(60000);
                    Need(output == payload.Length.ToString(), "other process read " + output);
                }
                Need(CloudFiles160.OnlineState(at("b.bin")) == null && File.ReadAllBytes(at("b.bin")).SequenceEqual(payload), "not hydrated");
            });
            check("dehydrate_synced_file", () =>
            {
                // The entry matches b.bin's id, version and hash, so freeing must succeed. The
                // placeholder then keeps its identity and its reported length of 300000, and
                // own-process reads fail again.
                Need(CloudFiles160.Dehydrate(at("b.bin"), new SyncEntry171 { Path = "b.bin", Id = "fixture-b", Version = 1, Hash = hash }), "refused");
                Identity160 identity = CloudFiles160.OnlineState(at("b.bin"));
                Need(identity != null && identity.Hash == hash && new FileInfo(at("b.bin")).Length == payload.Length, "state");
                Need(ReadFails(at("b.bin")), "own read after dehydrate");
            });
            check("dehydrate_refuses_changed_bytes", () =>
            {
                // Overwriting a.bin makes its hash differ from the entry, so Dehydrate must return
                // false and keep the new bytes. a.bin keeps these local bytes for the remove test
                // below.
                File.WriteAllBytes(at("a.bin"), other);
                Need(!CloudFiles160.Dehydrate(at("a.bin"), new SyncEntry171 { Path = "a.bin", Id = "fixture-a", Version = 1, Hash = hash }), "changed file freed");
                Need(File.ReadAllBytes(at("a.bin")).SequenceEqual(other), "changed bytes lost");
            });
            check("dehydrate_refuses_open_file", () =>
            {
                // b.bin was freed above, so it is hydrated again here, which is the third supply.
                // The stream held with FileShare.Read must make Dehydrate return false.
                CloudFiles160.Hydrate(at("b.bin"));
                using (var held = new FileStream(at("b.bin"), FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                    Need(!CloudFiles160.Dehydrate(at("b.bin"), new SyncEntry171 { Path = "b.bin", Id = "fixture-b", Version = 1, Hash = hash }), "open file freed");
                Need(CloudFiles160.OnlineState(at("b.bin")) == null, "state");
            });
            check("regular_file_converts_and_hydrates_again", () =>
            {
                // A plain file that was never a placeholder is freed and then hydrated back, which
                // is the fourth supply.
                File.WriteAllBytes(at("c.bin"), payload);
                Need(CloudFiles160.Dehydrate(at("c.bin"), new SyncEntry171 { Path = "c.bin", Id = "fixture-c", Version = 1, Hash = hash }), "refused");
                Need(CloudFiles160.OnlineState(at("c.bin")) != null, "not online");
                CloudFiles160.Hydrate(at("c.bin"));
                Need(File.ReadAllBytes(at("c.bin")).SequenceEqual(payload), "bytes");
            });
            check("remove_refuses_local_bytes", () =>
            {
                bool refused = false;
                // a.bin holds local bytes, so Remove is expected to throw an IOException and leave
                // the file in place.
                try { CloudFiles160.Remove(at("a.bin"), hash); } catch (IOException) { refused = true; }
                Need(refused && File.Exists(at("a.bin")), "removed local bytes");
            });
            check("remove_online_placeholder", () =>
            {
                CloudFiles160.Create(at("d.bin"), item("fixture-d"));
                CloudFiles160.Remove(at("d.bin"), hash);
                Need(!File.Exists(at("d.bin")), "still there");
            });
            check("rename_and_delete_online_placeholder", () =>
            {
                CloudFiles160.Create(at("e.bin"), item("fixture-e"));
                File.Move(at("e.bin"), at("e2.bin"));
                // Moving must keep the file online. The supplies so far are a, b, b again and c,
                // so at most 4 are allowed.
                Need(CloudFiles160.OnlineState(at("e2.bin")) != null && supplied <= 4, "moved");
                File.Delete(at("e2.bin"));
                Need(!File.Exists(at("e2.bin")), "not deleted");
            });
            check("refused_supply_keeps_placeholder", () =>
            {
                // The "denied" id makes the supply throw. Hydrate must surface an IOException and
                // leave the placeholder online. It is then removed so it can't affect later
                // checks.
                CloudFiles160.Create(at("f.bin"), item("denied"));
                bool refused = false;
                try { CloudFiles160.Hydrate(at("f.bin")); } catch (IOException) { refused = true; }
                Need(refused && CloudFiles160.OnlineState(at("f.bin")) != null, "hydrated");
                CloudFiles160.Remove(at("f.bin"), hash);
            });
            check("wrong_bytes_never_reach_windows", () =>
            {
                // The "bad" supply returns bytes whose hash differs from the placeholder's.
                // Hydrate must throw and the file must stay online.
                CloudFiles160.Create(at("g.bin"), item("bad"));
                bool refused = false;
                try { CloudFiles160.Hydrate(at("g.bin")); } catch (IOException) { refused = true; }
                Need(refused && CloudFiles160.OnlineState(at("g.bin")) != null, "bad bytes accepted");
                CloudFiles160.Remove(at("g.bin"), hash);
            });
            check("drive_lists_and_opens_online_file", () =>
            {
                // The hook is static and shared, so it is swapped for one that hydrates only
                // online files and is restored in the finally block.
                var backup = VolumeFiles88.Hydrate161;
                VolumeFiles88.Hydrate161 = path => { if (CloudFiles160.OnlineState(path) != null) CloudFiles160.Hydrate(path); };
                try
                {
                    CloudFiles160.Create(at("drive.bin"), item("fixture-drive"));
                    CloudFiles160.Create(at("drive2.bin"), item("fixture-drive2"));
                    // Drive-relative paths use '/' and are mapped under the root with '\\' before
                    // the placeholder test.
                    var drive = new VolumeFiles88(root, false, () => new QuotaSnapshot88("fixture", "workspace", 10000000, 0, DateTime.UtcNow),
                        () => { }, _ => { }, null, rel => CloudFiles160.IsPlaceholder(Path.Combine(root, rel.Replace('/', '\\'))), false);
                    IList<FileInformation> listing; Need(drive.FindFiles("\\", out listing, new Info161()) == NtStatus.Success, "list");
                    // FirstOrDefault on these entries yields a default value when drive.bin is
                    // missing. The Need below then fails on the file name instead of throwing.
                    FileInformation info = listing.FirstOrDefault(x => x.FileName == "drive.bin");
                    Need(info.FileName == "drive.bin" && (info.Attributes & FileAttributes.Offline) != 0 && info.Length == payload.Length, "listing attrs " + info.Attributes);
                    Need(CloudFiles160.OnlineState(at("drive.bin")) != null, "listing hydrated");
                    // Attribute-only opens never hydrate.
                    var meta = new Info161();
                    // An open that asks only for ReadAttributes must leave drive2.bin online.
                    // Cleanup is called before CloseFile, as the drive's callbacks are ordered.
                    Need(drive.CreateFile("\\drive2.bin", FileAccess.ReadAttributes, System.IO.FileShare.ReadWrite, System.IO.FileMode.Open, FileOptions.None, FileAttributes.Normal, meta) == NtStatus.Success, "meta open");
                    drive.Cleanup("\\drive2.bin", meta); drive.CloseFile("\\drive2.bin", meta);
                    Need(CloudFiles160.OnlineState(at("drive2.bin")) != null, "attribute open hydrated");
                    var info2 = new Info161(); NtStatus read = drive.CreateFile("\\drive.bin", FileAccess.ReadData, System.IO.FileShare.Read, System.IO.FileMode.Open, FileOptions.None, FileAttributes.Normal, info2);
                    Need(read == NtStatus.Success, "open " + read);
                    // Reads in 64 KiB chunks until a zero count. For 300000 bytes that is four
                    // chunks of 65536 (262144 bytes), then 37856, then 0.
                    var output = new MemoryStream(); byte[] buffer = new byte[65536]; long offset = 0;
                    while (true)
                    {
                        int count; NtStatus status = drive.ReadFile("\\drive.bin", buffer, out count, offset, info2);
                        Need(status == NtStatus.Success, "read " + status);
                        if (count == 0) break;
                        output.Write(buffer, 0, count); offset += count;
                    }
                    drive.Cleanup("\\drive.bin", info2); drive.CloseFile("\\drive.bin", info2);
                    Need(output.ToArray().SequenceEqual(payload), "bytes");
                    // Opening for ReadData and reading must have hydrated drive.bin. drive2.bin is
                    // still online and is removed here.
                    Need(CloudFiles160.OnlineState(at("drive.bin")) == null, "not hydrated");
                    CloudFiles160.Remove(at("drive2.bin"), hash);
                }
                finally { VolumeFiles88.Hydrate161 = backup; }
            });
            check("unregister_refused_while_online", () =>
            {
                // h.bin stays online on purpose. Unregister must throw an IOException and the root
                // must stay registered. Cleanup removes h.bin later.
                CloudFiles160.Create(at("h.bin"), item("fixture-h"));
                bool refused = false;
                try { CloudFiles160.Unregister(root, identityText); } catch (IOException) { refused = true; }
                Need(refused && CloudFiles160.Registered(root, identityText), "unregistered");
            });
            check("engine_streaming_cycle", () =>
            {
                // The pair folder lives inside the registered root and is marked by a file holding
                // the pair id.
                string pair = at("pair");
                Directory.CreateDirectory(pair);
                var pairState = new SyncPair171
                {
                    PairId = Guid.NewGuid().ToString("N"),
                    Account = "a", Workspace = "w", RemoteRoot = "root", RemoteName = "Cloud", LocalRoot = pair,
                    Enabled = true, ComputerFolder87 = true, Streaming160 = true, Registered160 = true
                };
                File.WriteAllText(Path.Combine(pair, ".galrilor-pair171"), pairState.PairId);
                // Three cloud files seeded with the payload. The supply callback serves their
                // bytes from Cloud.Data.
                for (int i = 0; i < 3; i++) cloud.Add("cloud" + i, "cloud" + i + ".bin", payload);
                int before = supplied;
                var holders = new NativePlaceholders160(() => connection.Connected);
                // Each cycle builds a new engine over the same pair state and Cloud and blocks
                // until Cycle finishes.
                Func<SyncReport171> cycle = () => new SyncEngine171(pairState, cloud, () => { }, () => false, _ => { },
                    relative => LocalIdentity182.Read(relative)) { Reconcile99 = true, Placeholders160 = holders }.Cycle().GetAwaiter().GetResult();
                SyncReport171 first = cycle();
                // The first cycle must create three online placeholders without any Pull or
                // supply.
                Need(first.Online160 == 3 && first.Downloaded == 0 && cloud.Pulls == 0 && supplied == before, "first " + first.Online160 + "/" + first.Downloaded + "/" + cloud.Pulls + "/" + first.Attention + " " + string.Join(" | ", first.Notes));
                for (int i = 0; i < 3; i++) Need(CloudFiles160.OnlineState(Path.Combine(pair, "cloud" + i + ".bin")) != null, "not online " + i);
                SyncReport171 second = cycle();
                // A repeated cycle must change nothing: no uploads, no downloads, and every cloud
                // file stays at version 1.
                Need(second.Online160 == 3 && second.Uploaded == 0 && second.Downloaded == 0 && supplied == before && cloud.Items.Where(x => !x.Folder).All(x => x.Version == 1), "second");
                File.WriteAllText(Path.Combine(pair, "baru.txt"), "dibuat di komputer");
                SyncReport171 third = cycle();
                Need(third.Uploaded == 1, "upload");
                // The free list is set and a pause follows before the fourth cycle, which must
                // free exactly baru.txt without any supply.
                pairState.Free160 = new List<string> { "" };
                Thread.Sleep(3500);
                SyncReport171 fourth = cycle();
                Need(fourth.Freed160 == 1 && CloudFiles160.OnlineState(Path.Combine(pair, "baru.txt")) != null && supplied == before, "free " + fourth.Freed160 + " " + string.Join(" | ", fourth.Notes));
                // Deleting an online placeholder locally must trash exactly one cloud item.
                File.Delete(Path.Combine(pair, "cloud0.bin"));
                SyncReport171 fifth = cycle();
                Need(fifth.DeletedCloud99 == 1 && cloud.Trashed == 1, "delete");
                // cloud1.bin is hydrated before streaming is turned off. The files still online at
                // that point are cloud2.bin and baru.txt, so the sixth cycle must download at
                // least two files and leave nothing online.
                CloudFiles160.Hydrate(Path.Combine(pair, "cloud1.bin"));
                pairState.Streaming160 = false;
                SyncReport171 sixth = cycle();
                Need(sixth.Online160 == 0 && sixth.Downloaded >= 2 && Directory.GetFiles(pair).Where(p => !p.EndsWith(".galrilor-pair171")).All(p => CloudFiles160.OnlineState(p) == null), "mirror again " + sixth.Downloaded);
            });
        }
        catch (Exception exception)
        {
            // Catches failures outside any check and records them as a separate test entry.
            failed++;
            tests.Add(new { name = "fixture_execution", status = "FAIL", error = exception.GetType().Name + ": " + exception.Message });
        }
        finally
        {
            // Cleanup runs as a check, so its own failure also turns the report to FAIL.
            check("fixture_cleanup", () =>
            {
                if (connection != null)
                {
                    // While the connection exists, online files under the root are removed first,
                    // ignoring IOException. The connection is then disposed and the registration
                    // dropped.
                    foreach (string created in Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : new string[0])
                        if (CloudFiles160.OnlineState(created) != null)
                        {
                            try { CloudFiles160.Remove(created, null); } catch (IOException) { }
                        }
                    connection.Dispose();
                }
                if (registered) CloudFiles160.UnregisterFixture(root, identityText);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            });
        }
        // The final report replaces the RUNNING one. Cleanup counts as complete only if the
        // fixture folder is gone.
        File.WriteAllText(target, new JavaScriptSerializer().Serialize(new
        {
            schema = "galrilor-stream161-native", status = failed == 0 ? "PASS" : "FAIL", tests,
            fixture_only = true, network_used = false, user_files_read = false, fixture_directory = folder,
            fixture_cleanup_complete = !Directory.Exists(folder), diagnostics = notes.Take(40).ToArray()
        }), Encoding.UTF8);
        return failed == 0 ? 0 : 1;
    }
    /// <summary>
    /// In-memory remote side for the engine cycles. Its Data also feeds the supply callback.
    /// </summary>
    sealed class Cloud : ISyncTransport171, ISyncMutations99
    {
        /// <summary>
        /// Starts with just the root folder "root", which Add uses as the parent.
        /// </summary>
        public List<SyncItem171> Items = new List<SyncItem171> { new SyncItem171 { Id = "root", Name = "Cloud", Folder = true, State = "ready" } };
        public Dictionary<string, byte[]> Data = new Dictionary<string, byte[]>();
        public int Pulls;
        public int Trashed;
        /// <summary>
        /// Returned items are always fresh copies, so changes made by the engine never touch the
        /// stored Items.
        /// </summary>
        static SyncItem171 Copy(SyncItem171 n) { return new SyncItem171 { Id = n.Id, Parent = n.Parent, Name = n.Name, Folder = n.Folder, State = n.State, Hash = n.Hash, Version = n.Version, Size = n.Size }; }
        public Task<List<SyncItem171>> Fetch() { return Task.FromResult(Items.Select(Copy).ToList()); }
        public Task<SyncItem171> MakeFolder(string parent, string name) { var n = new SyncItem171 { Id = Guid.NewGuid().ToString("N"), Parent = parent, Name = name, Folder = true, State = "ready" }; Items.Add(n); return Task.FromResult(Copy(n)); }
        public Task<SyncItem171> Push(string source, string parent, string name, SyncItem171 previous)
        {
            byte[] data = File.ReadAllBytes(source);
            // A new item gets a GUID and version 1. A replacement keeps the previous id and adds
            // one to its version, for example 1 becomes 2, and the stored entry is replaced.
            var n = new SyncItem171 { Id = previous == null ? Guid.NewGuid().ToString("N") : previous.Id, Parent = parent, Name = name, Hash = Sha(data), Size = data.Length, Version = previous == null ? 1 : previous.Version + 1, State = "ready" };
            Items.RemoveAll(x => x.Id == n.Id); Items.Add(n); Data[n.Id] = data;
            return Task.FromResult(Copy(n));
        }
        /// <summary>
        /// Counts downloads. The first engine cycle requires this count to stay 0.
        /// </summary>
        public Task Pull(SyncItem171 n, string destination) { Pulls++; File.WriteAllBytes(destination, Data[n.Id]); return Task.FromResult(0); }
        /// <summary>
        /// Marks the item as trash instead of removing it. Single throws if the id is absent or
        /// appears twice.
        /// </summary>
        public Task TrashUnchanged99(SyncItem171 expected) { var n = Items.Single(x => x.Id == expected.Id); n.State = "trash"; Trashed++; return Task.FromResult(0); }
        public Task<SyncItem171> MoveUnchanged99(SyncItem171 expected, string parent, string name)
        {
            var n = Items.Single(x => x.Id == expected.Id);
            n.Parent = parent; n.Name = name;
            return Task.FromResult(Copy(n));
        }
        public SyncItem171 Add(string id, string name, byte[] bytes)
        {
            // Seeds a ready version 1 file under the root with the hash of its bytes.
            var n = new SyncItem171 { Id = id, Parent = "root", Name = name, State = "ready", Version = 1, Size = bytes.Length, Hash = Sha(bytes) };
            Items.Add(n); Data[id] = bytes; return n;
        }
    }
    /// <summary>
    /// Each drive open gets its own instance, so per-handle state set by the drive stays separate.
    /// </summary>
    sealed class Info161 : IDokanFileInfo
    {
        public object Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache { get; set; }
        public bool PagingIo { get; set; }
        public int ProcessId { get; set; }
        public bool SynchronousIo { get; set; }
        public bool WriteToEndOfFile { get; set; }
        /// <summary>
        /// Reports no requesting user and always accepts a timeout reset.
        /// </summary>
        public WindowsIdentity GetRequestor() { return null; }
        public bool TryResetTimeout(int milliseconds) { return true; }
    }
}
