/*
 * Drives SyncEngine171 cycles against an in-memory wire to check that renames on either side carry
 * across as renames and never as uploads, and that every unclear case is held for attention
 * instead of guessed. Each test builds a Fixture, which seeds one synced file "a.txt" and runs a
 * first cycle so the pair starts with a baseline entry. The test then changes the local folder,
 * the remote item or the wire's switches, runs another cycle, and checks the report counters, the
 * file contents and the wire's counters. Run records a PASS or FAIL result per test and returns
 * false if any test failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Renaming on one wire with no new command. A copy of a file with the same bytes is not
/// taken to be the file that was renamed.
/// </summary>
public static class SyncRenameTests182
{
    /// <summary>
    /// Throwing here lets the test wrapper in Run record the case as FAIL with this message.
    /// </summary>
    static void Need(bool ok) { if (!ok) throw new Exception("RENAME_ASSERTION"); }

    /// <summary>
    /// Wire that can rename without sending bytes. RenameUnchanged checks the
    /// name, version and hash that were seen before and refuses a second file that
    /// already carries the new name.
    /// </summary>
    sealed class Wire : ISyncTransport171, IRenameTransport182
    {
        /// <summary>
        /// The server state itself: tests change these objects directly, so setting
        /// Fixture.Node.Name changes what the next Fetch reports, as a remote rename would.
        /// </summary>
        public List<SyncItem171> Items = new List<SyncItem171>
        { new SyncItem171 { Id = "root", Name = "root", Folder = true, State = "ready", Parent = "" } };

        /// <summary>
        /// Content keyed by item Id, which Pull serves; a rename never touches it.
        /// </summary>
        public Dictionary<string, byte[]> Bytes = new Dictionary<string, byte[]>();
        /// <summary>
        /// Renames counts only accepted renames. Pushes is raised before Push throws, so an upload
        /// attempt shows in the count and also fails the cycle.
        /// </summary>
        public int Renames, Pushes, Pulls;
        /// <summary>Refuse renames, to exercise the hold.</summary>
        public bool Refuse;
        /// <summary>Runs before each rename, so a concurrent change can be placed in the middle.</summary>
        public Action BeforeRename;

        /// <summary>
        /// Lowercase hex SHA-256 with no dashes, so equal bytes always give equal Hash values; two
        /// "sample" files share a hash, which the same-bytes test relies on.
        /// </summary>
        static string Hash(byte[] b)
        {
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// New remote file under root at version 1 with a fresh Id; the content defaults to
        /// "sample".
        /// </summary>
        public SyncItem171 Add(string name, string value = "sample")
        {
            var b = Encoding.UTF8.GetBytes(value);
            var n = new SyncItem171 { Id = Guid.NewGuid().ToString("N"), Parent = "root", Name = name, Hash = Hash(b), Version = 1, Size = b.Length, State = "ready" };
            Items.Add(n); Bytes[n.Id] = b; return n;
        }

        /// <summary>
        /// Returns copies, so the engine cannot change server state through the fetched list; its
        /// only way to change a name is RenameUnchanged.
        /// </summary>
        public System.Threading.Tasks.Task<List<SyncItem171>> Fetch()
        { return System.Threading.Tasks.Task.FromResult(Items.Select(n => new SyncItem171 { Id = n.Id, Parent = n.Parent, Name = n.Name, Hash = n.Hash, Version = n.Version, Size = n.Size, State = n.State, Folder = n.Folder }).ToList()); }

        /// <summary>
        /// No test expects a folder to be created, so any attempt fails the cycle.
        /// </summary>
        public System.Threading.Tasks.Task<SyncItem171> MakeFolder(string parent, string name)
        { throw new System.Exception("Unexpected folder create"); }

        /// <summary>
        /// Every test expects zero uploads, so a call counts and then fails.
        /// </summary>
        public System.Threading.Tasks.Task<SyncItem171> Push(string p, string parent, string name, SyncItem171 old)
        { Pushes++; throw new System.Exception("Unexpected content upload"); }

        /// <summary>
        /// Writes the stored bytes for the item's Id to the local path the engine gives.
        /// </summary>
        public System.Threading.Tasks.Task Pull(SyncItem171 n, string p)
        { Pulls++; File.WriteAllBytes(p, Bytes[n.Id]); return System.Threading.Tasks.Task.FromResult(0); }

        /// <summary>
        /// BeforeRename runs before the check, so a test can change the server between the engine's
        /// fetch and the rename. The live item must still match the engine's snapshot in name, hash
        /// and version, and no other item may already hold the new name, compared ignoring case.
        /// Example: the race test raises Version from 1 to 2 here, so 2 != 1 and the call throws.
        /// </summary>
        public System.Threading.Tasks.Task<SyncItem171> RenameUnchanged(SyncItem171 old, string name)
        {
            if (BeforeRename != null) BeforeRename();
            // Single throws if the engine passes an Id that the server does not have.
            var cur = Items.Single(x => x.Id == old.Id);
            if (Refuse || cur.Name != old.Name || cur.Hash != old.Hash || cur.Version != old.Version || Items.Any(x => x.Id != old.Id && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("PRECONDITION_FAILED");
            // Reached only after every check passes; the live item is renamed in place, so its Id
            // and Version stay the same.
            cur.Name = name; Renames++;
            return System.Threading.Tasks.Task.FromResult(cur);
        }
    }

    /// <summary>
    /// Each instance owns its own temp pair folder, and Dispose deletes it recursively.
    /// </summary>
    sealed class Fixture : IDisposable
    {
        /// <summary>
        /// A fresh Guid per instance keeps tests from sharing files.
        /// </summary>
        public string Root = Path.Combine(Path.GetTempPath(), "galrilor-rename182-" + Guid.NewGuid().ToString("N"));
        public SyncRenameTests182.Wire Remote = new SyncRenameTests182.Wire();
        public SyncPair171 Pair;
        /// <summary>
        /// Maps full local path to the identity string that Identity hands the engine, ignoring
        /// case. Move carries an entry to the new path, so a moved file keeps its identity and a
        /// newly written file has none unless a test sets one.
        /// </summary>
        public Dictionary<string, string> Ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The live remote object for a.txt; tests read it to see what the server holds and write
        /// to it to make remote changes.
        /// </summary>
        public SyncItem171 Node;
        /// <summary>Hide the identity, to check that a missing identity guesses nothing.</summary>
        public bool MissingIdentity;

        /// <summary>
        /// Order matters: the folder and the marker file holding the pair id exist before the first
        /// cycle, and that cycle pulls a.txt down and records the entry that later runs compare
        /// against.
        /// </summary>
        public Fixture()
        {
            Directory.CreateDirectory(Root);
            Pair = new SyncPair171 { PairId = Guid.NewGuid().ToString("N"), LocalRoot = Root, RemoteRoot = "root", Enabled = true };
            File.WriteAllText(P(".galrilor-pair171"), Pair.PairId);
            Node = Remote.Add("a.txt", "sample");
            Ids[P("a.txt")] = "stable-file-a";
            Run();
        }

        public string P(string n) { return Path.Combine(Root, n); }

        /// <summary>
        /// Gives "" for unknown paths, or for every path when MissingIdentity is set.
        /// </summary>
        public string Identity(string path)
        {
            if (MissingIdentity) return "";
            string v; return Ids.TryGetValue(path, out v) ? v : "";
        }

        /// <summary>
        /// Builds a new engine on every call but reuses the same Pair, so entries recorded by one
        /// cycle carry into the next. The cycle runs synchronously.
        /// </summary>
        public SyncReport171 Run()
        { return new SyncEngine171(Pair, Remote, () => { }, () => false, _ => { }, Identity).Cycle().GetAwaiter().GetResult(); }

        /// <summary>Rename the file on this computer, keeping its identity with it.</summary>
        public void Move(string old, string fresh)
        {
            // The file is moved before its identity entry, mirroring a rename on disk that keeps
            // the file's identity.
            File.Move(P(old), P(fresh));
            string id; Ids.TryGetValue(P(old), out id); Ids.Remove(P(old)); Ids[P(fresh)] = id;
        }

        public void Dispose() { Directory.Delete(Root, true); }
    }

    public static bool Run(List<object> output)
    {
        var all = true;
        // Catches every exception, assertion or engine failure alike, so one failing case does not
        // stop the later ones.
        Action<string, Action> test = (name, fn) =>
        {
            try { fn(); output.Add(new { name = "rename182_" + name, status = "PASS" }); }
            catch (System.Exception e) { all = false; output.Add(new { name = "rename182_" + name, status = "FAIL", error = e.Message }); }
        };

        // Remote-only rename: the local file must be moved with its content intact, and the single
        // entry must keep the same remote Id.
        test("remote_preserves_id", () =>
        {
            using (var f = new Fixture())
            {
                f.Node.Name = "b.txt"; var r = f.Run();
                Need(r.Renamed182 == 1 && !File.Exists(f.P("a.txt")) && File.ReadAllText(f.P("b.txt")) == "sample" && f.Pair.Entries.Single().Id == f.Node.Id);
            }
        });

        // Local-only rename: the server item must be renamed in place at version 1, with no
        // upload.
        test("local_preserves_version", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); var r = f.Run();
                Need(r.Renamed182 == 1 && f.Node.Name == "b.txt" && f.Node.Version == 1 && f.Remote.Pushes == 0);
            }
        });

        // Both sides renamed to the same name: counted as one rename, but with no server call,
        // because the server already has the name.
        test("both_same_reconciles", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); f.Node.Name = "b.txt"; var r = f.Run();
                Need(r.Renamed182 == 1 && f.Remote.Renames == 0 && f.Pair.Entries.Single().Path == "b.txt");
            }
        });

        // Different names on each side: both names stay as they are, local b.txt and remote c.txt,
        // with attention raised and nothing uploaded.
        test("both_different_keeps_both", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); f.Node.Name = "c.txt"; var r = f.Run();
                Need(r.Attention > 0 && f.Node.Name == "c.txt" && File.Exists(f.P("b.txt")) && !File.Exists(f.P("c.txt")) && f.Remote.Pushes == 0);
            }
        });

        test("occupied_local_no_overwrite", () =>
        {
            using (var f = new Fixture())
            {
                File.WriteAllText(f.P("b.txt"), "different"); f.Node.Name = "b.txt"; var r = f.Run();
                Need(r.Attention > 0 && File.ReadAllText(f.P("b.txt")) == "different" && File.Exists(f.P("a.txt")));
            }
        });

        // Renames counts only successes, so Renames == 0 holds whether the engine skips the call
        // or the wire refuses it; either way both remote names stay put.
        test("occupied_remote_no_overwrite", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); var second = f.Remote.Add("b.txt", "different"); var r = f.Run();
                Need(r.Attention > 0 && f.Node.Name == "a.txt" && second.Name == "b.txt" && f.Remote.Renames == 0 && f.Remote.Pushes == 0);
            }
        });

        test("local_edit_and_rename_held", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); File.WriteAllText(f.P("b.txt"), "edit"); var r = f.Run();
                Need(r.Attention > 0 && f.Node.Name == "a.txt" && File.ReadAllText(f.P("b.txt")) == "edit" && f.Remote.Pushes == 0);
            }
        });

        test("remote_edit_and_rename_held", () =>
        {
            using (var f = new Fixture())
            {
                f.Node.Name = "b.txt"; f.Node.Version++; var r = f.Run();
                Need(r.Attention > 0 && File.Exists(f.P("a.txt")) && !File.Exists(f.P("b.txt")));
            }
        });

        // Clearing the stored identity means the moved file can only be matched by hash, which
        // must not happen.
        test("missing_identity_never_guesses_hash", () =>
        {
            using (var f = new Fixture())
            {
                f.Pair.Entries.Single().LocalIdentity182 = "";
                f.Move("a.txt", "b.txt"); var r = f.Run();
                Need(r.Attention > 0 && f.Remote.Renames == 0 && f.Remote.Pushes == 0 && f.Node.Name == "a.txt");
            }
        });

        test("server_precondition_rejection", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); f.Remote.Refuse = true; var r = f.Run();
                Need(r.Attention > 0 && f.Remote.Renames == 0 && f.Pair.Entries.Single().Path == "a.txt" && File.Exists(f.P("b.txt")));
            }
        });

        // The version changes after the fetch but before the rename, so the wire's version check
        // rejects the call and the remote name must stay a.txt.
        test("race_remote_version_not_overwritten", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); f.Remote.BeforeRename = () => f.Node.Version++; var r = f.Run();
                Need(r.Attention > 0 && f.Node.Name == "a.txt" && f.Remote.Renames == 0);
            }
        });

        test("old_local_name_reused_held", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); File.WriteAllText(f.P("a.txt"), "replacement"); var r = f.Run();
                Need(r.Attention > 0 && File.ReadAllText(f.P("a.txt")) == "replacement" && f.Node.Name == "a.txt" && f.Remote.Pushes == 0);
            }
        });

        // After a successful rename, a second cycle must find nothing to do, so the wire's total
        // stays at one rename.
        test("second_cycle_no_repeat", () =>
        {
            using (var f = new Fixture())
            {
                f.Move("a.txt", "b.txt"); f.Run(); var second = f.Run();
                Need(second.Renamed182 == 0 && second.Attention == 0 && f.Remote.Renames == 1 && f.Remote.Pushes == 0);
            }
        });

        // A rename that changes only letter case is held, not applied.
        test("case_only_held", () =>
        {
            using (var f = new Fixture())
            {
                f.Node.Name = "A.txt"; var r = f.Run();
                Need(r.Attention > 0 && r.Renamed182 == 0);
            }
        });

        // The deleted a.txt and the new b.txt have the same bytes and hash but different
        // identities, so this must not be taken as a rename.
        test("same_bytes_different_identity_no_guess", () =>
        {
            using (var f = new Fixture())
            {
                File.Delete(f.P("a.txt")); File.WriteAllText(f.P("b.txt"), "sample"); f.Ids[f.P("b.txt")] = "different-file";
                var r = f.Run();
                Need(r.Attention > 0 && f.Remote.Renames == 0 && f.Remote.Pushes == 0);
            }
        });

        // Windows-only; elsewhere a NOT_RUN result is recorded without changing the return value.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // Requires the identity to survive File.Move and to differ for a byte-for-byte copy.
            test("native_ntfs_identity", () =>
            {
                using (var f = new Fixture())
                {
                    var first = LocalIdentity182.Read(f.P("a.txt"));
                    Need(!string.IsNullOrEmpty(first));
                    File.Move(f.P("a.txt"), f.P("native.txt"));
                    Need(LocalIdentity182.Read(f.P("native.txt")) == first);
                    File.Copy(f.P("native.txt"), f.P("copy.txt"));
                    Need(LocalIdentity182.Read(f.P("copy.txt")) != first);
                }
            });
        }
        else output.Add(new { name = "rename182_native_ntfs_identity", status = "NOT_RUN_NON_WINDOWS" });

        return all;
    }
}
