/*
 * List suite for ResumePlanner175, run by CombinedSelfTest: a resume plan keeps files whose
 * restored versions still form an unbroken prefix and leaves missing ones to be created, while a
 * report from another workspace, a proof with a wrong checksum, a changed server version and a
 * verified file that has since vanished are all refused. Everything is in memory: a one-file
 * backup with two versions and a server manifest holding the restore folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Each test builds its own Fixture, so the GUIDs and lists are fresh and no state leaks between
/// cases. Run collects a PASS or FAIL record per case into the caller's list and keeps going after
/// a failure. Require raises the message of a broken expectation, and Reject turns a missing
/// rejection into a failure.
/// </summary>
public static class ResumeTests175 {
    static void Require(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Only an IOException counts as a refusal. Any other exception escapes to the test wrapper and
    /// fails the case with its own message.
    /// </summary>
    static void Reject(Action action) { bool rejected = false; try { action(); } catch (IOException) { rejected = true; } Require(rejected, "Invalid resume accepted"); }

    public static bool Run(List<object> cases) {
        bool all = true;
        // A failing body sets all to false and stores the exception message, and the remaining
        // cases still run.
        Action<string, Action> test = (name, body) => {
            try { body(); cases.Add(new { name = name, status = "PASS" }); }
            catch (Exception error) { all = false; cases.Add(new { name = name, status = "FAIL", error = error.Message }); }
        };
        // The server copy holds only version 1 and one proof covers it, so the plan should reuse
        // that node and resume from a prefix of 1.
        test("resume_plan_keeps_verified_prefix", () => {
            var f = new Fixture(); f.Server.Add(f.Restored(1));
            f.Report.versions.Add(f.Proof(1)); f.Report.verified_versions = 1;
            var plan = ResumePlanner175.Plan(f.Backup, f.Report, f.Server);
            Require(plan.Count == 1 && plan[0].Existing != null && plan[0].Destination == f.Folder.Id && ResumePlanner175.Prefix(f.File, plan[0].Existing) == 1, "one file resumes after its first version");
        });
        // With no proofs and only the restore folder on the server, nothing can be reused.
        test("resume_plan_creates_missing_file", () => {
            var f = new Fixture();
            var plan = ResumePlanner175.Plan(f.Backup, f.Report, f.Server);
            Require(plan.Count == 1 && plan[0].Existing == null, "unverified missing file is created");
        });
        test("resume_rejects_other_workspace", () => {
            var f = new Fixture(); f.Report.workspace = "other";
            Reject(() => ResumePlanner175.Report(f.Backup, f.Report));
        });
        test("resume_rejects_wrong_checksum_proof", () => {
            // Sixty-four '0' characters never equal the source hash of version 1, which is 64 'b'
            // characters.
            var f = new Fixture(); var proof = f.Proof(1); proof.sha256 = new string('0', 64);
            f.Report.versions.Add(proof); f.Report.verified_versions = 1;
            Reject(() => ResumePlanner175.Report(f.Backup, f.Report));
        });
        test("resume_rejects_changed_server_version", () => {
            // The server version keeps number 1 but its hash no longer matches the source's 'b'
            // string.
            var f = new Fixture(); var changed = f.Restored(1); changed.Versions[0].Sha256 = new string('1', 64); f.Server.Add(changed);
            Reject(() => ResumePlanner175.Plan(f.Backup, f.Report, f.Server));
        });
        test("resume_rejects_vanished_verified_file", () => {
            // The report claims version 1 is verified, but Server holds only the folder and not
            // the restored node.
            var f = new Fixture(); f.Report.versions.Add(f.Proof(1)); f.Report.verified_versions = 1;
            Reject(() => ResumePlanner175.Plan(f.Backup, f.Report, f.Server));
        });
        return all;
    }

    sealed class Fixture {
        /// <summary>
        /// Complete, with 2 expected and 2 copied versions; the two-version loop below matches
        /// these counts.
        /// </summary>
        public ArchiveManifest173 Backup = new ArchiveManifest173 { Workspace = "test", Complete = true, ExpectedVersions = 2, CopiedVersions = 2 };
        public ArchiveNode173 File = new ArchiveNode173 { Id = Guid.NewGuid().ToString("D"), Name = "a.txt", State = "ready" };
        public ArchiveNode173 Folder = new ArchiveNode173 { Id = Guid.NewGuid().ToString("D"), Name = "Pemulihan semua versi 20260101 000000", Folder = true, State = "ready" };
        public RestoreReport175 Report;
        public List<ArchiveNode173> Server;
        public string RestoredId = Guid.NewGuid().ToString("D");
        public Fixture() {
            for (int number = 1; number <= 2; number++)
                File.Versions.Add(new ArchiveVersion173 { Number = number, Size = 8, File = File.Id + "-" + number + ".bin", Sha256 = new string((char)('a' + number), 64) });
            Backup.Nodes.Add(File);
            Report = new RestoreReport175 { schema = "galrilor-restore-resume175", status = "PARTIAL", workspace = "test", folder = Folder.Id, expected_versions = 2, verified_versions = 0 };
            Server = new List<ArchiveNode173> { Folder };
        }
        /// <summary>The server copy of the file holding the first count source versions.</summary>
        public ArchiveNode173 Restored(int count) {
            var node = new ArchiveNode173 { Id = RestoredId, Parent = Folder.Id, Name = "a.txt", State = "ready" };
            // Only Number, Size and Sha256 are copied, and the File name is left unset, as in a
            // server listing.
            foreach (var v in File.Versions.Take(count)) node.Versions.Add(new ArchiveVersion173 { Number = v.Number, Size = v.Size, Sha256 = v.Sha256 });
            return node;
        }
        public RestoreProof175 Proof(int number) {
            // number is 1-based, so Proof(1) takes the hash of File.Versions[0].
            return new RestoreProof175 { source = File.Id, source_version = number, restored = RestoredId, restored_version = number, sha256 = File.Versions[number - 1].Sha256, status = "PASS_ROUNDTRIP" };
        }
    }
}
