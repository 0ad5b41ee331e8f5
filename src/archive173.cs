/*
 * Checks a backup manifest and an earlier restore report, then plans, for each backed-up file,
 * whether an interrupted restore can resume into what the server already holds. ArchiveTests173
 * runs named cases against ArchiveValidator173, each in a fresh fixture holding one file node with
 * two hashed versions, and records pass or fail. ResumePlanner175.Report checks the report against
 * the backup. Plan calls Report, maps backup folders onto the server's folders under the report's
 * destination folder, and then uses Prefix to check each file that already exists there. Every
 * planner check throws IOException through Need, so the tests and callers catch a single exception
 * type as rejection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

public static class ArchiveTests173 {
    /// <summary>
    /// Passes only when the action throws IOException. If the action returns normally, a plain
    /// Exception is thrown, and any other exception type escapes unchanged, so both cases count as
    /// failure in Run.
    /// </summary>
    static void Reject(Action action) {
        bool rejected = false;
        try {
            action();
        } catch (IOException) {
            rejected = true;
        }
        if (!rejected) {
            throw new Exception("Invalid archive accepted");
        }
    }
    /// <summary>
    /// Runs every case even after an earlier one fails, appending an anonymous name/status record
    /// to the caller's list, with the message when the case fails; returns true only if no case
    /// threw.
    /// </summary>
    public static bool Run(List<object> cases) {
        bool all = true;
        Action<string, Action> test = (name, body) => {
            try {
                body();
                cases.Add(new { name = name, status = "PASS" });
            } catch (Exception error) {
                // all is captured by the lambda, so this assignment is what the final return sees.
                all = false;
                cases.Add(new { name = name, status = "FAIL", error = error.Message });
            }
        };
        test("all_versions_checks_every_saved_content", () => {
            using (Fixture fixture = new Fixture()) {
                ArchiveValidator173.ValidateFiles(fixture.M, fixture.Root);
            }
        });
        test("all_versions_rejects_corrupt_older_version", () => {
            using (Fixture fixture = new Fixture()) {
                // "corrupt!" has the same eight characters as "version1", so the recorded size
                // still matches and only the hash check can catch the change.
                File.WriteAllText(Path.Combine(fixture.Root, fixture.M.Nodes[0].Versions[0].File), "corrupt!");
                Reject(() => ArchiveValidator173.ValidateFiles(fixture.M, fixture.Root));
            }
        });
        test("all_versions_rejects_missing_older_version", () => {
            using (Fixture fixture = new Fixture()) {
                File.Delete(Path.Combine(fixture.Root, fixture.M.Nodes[0].Versions[0].File));
                Reject(() => ArchiveValidator173.ValidateFiles(fixture.M, fixture.Root));
            }
        });
        test("all_versions_rejects_traversal", () => {
            using (Fixture fixture = new Fixture()) {
                // A relative name that climbs out of Root must be refused rather than read.
                fixture.M.Nodes[0].Versions[0].File = "../escape";
                Reject(() => ArchiveValidator173.ValidateFiles(fixture.M, fixture.Root));
            }
        });
        test("all_versions_rejects_duplicate_version", () => {
            using (Fixture fixture = new Fixture()) {
                // Both list slots now hold the same version object, so version number 1 appears
                // twice.
                fixture.M.Nodes[0].Versions[1] = fixture.M.Nodes[0].Versions[0];
                Reject(() => ArchiveValidator173.Validate(fixture.M));
            }
        });
        test("all_versions_rejects_parent_cycle", () => {
            using (Fixture fixture = new Fixture()) {
                // A folder whose Parent is its own Id forms a one-node cycle.
                ArchiveNode173 cycle = new ArchiveNode173 { Id = Guid.NewGuid().ToString(), Name = "cycle", Folder = true };
                cycle.Parent = cycle.Id;
                fixture.M.Nodes.Add(cycle);
                Reject(() => ArchiveValidator173.Validate(fixture.M));
            }
        });
        test("all_versions_rejects_missing_parent", () => {
            using (Fixture fixture = new Fixture()) {
                fixture.M.Nodes[0].Parent = Guid.NewGuid().ToString();
                Reject(() => ArchiveValidator173.Validate(fixture.M));
            }
        });
        test("all_versions_rejects_partial_manifest", () => {
            using (Fixture fixture = new Fixture()) {
                fixture.M.Complete = false;
                Reject(() => ArchiveValidator173.ValidateFiles(fixture.M, fixture.Root));
            }
        });
        test("all_versions_rejects_empty_manifest", () => {
            using (Fixture fixture = new Fixture()) {
                fixture.M.Nodes.Clear();
                // ExpectedVersions is zeroed along with the cleared node list, so the case targets
                // an empty manifest rather than a count of 2 with no versions.
                fixture.M.ExpectedVersions = 0;
                Reject(() => ArchiveValidator173.Validate(fixture.M));
            }
        });
        return all;
    }

    /// <summary>
    /// Each Fixture owns a uniquely named temp directory that Dispose deletes recursively, so a
    /// case can change files and the manifest without affecting other cases.
    /// </summary>
    sealed class Fixture : IDisposable {
        public string Root = Path.Combine(Path.GetTempPath(), "archive173-" + Guid.NewGuid().ToString("N"));
        public ArchiveManifest173 M = new ArchiveManifest173 { Workspace = "test", Complete = true, ExpectedVersions = 2, CopiedVersions = 2 };

        public Fixture() {
            Directory.CreateDirectory(Root);
            ArchiveNode173 node = new ArchiveNode173 { Id = Guid.NewGuid().ToString(), Name = "a.txt", State = "ready" };
            for (int number = 1; number <= 2; number++) {
                // Version files are named after the node Id plus "-1.bin" or "-2.bin", hold
                // "version1" or "version2", and take their Size and Sha256 from the file just
                // written.
                string file = node.Id + "-" + number + ".bin";
                string path = Path.Combine(Root, file);
                File.WriteAllText(path, "version" + number);
                node.Versions.Add(new ArchiveVersion173 {
                    Number = number,
                    File = file,
                    Size = new FileInfo(path).Length,
                    Sha256 = ArchiveValidator173.Hash(path)
                });
            }
            M.Nodes.Add(node);
        }
        public void Dispose() {
            Directory.Delete(Root, true);
        }
    }
}

/// <summary>
/// One planned file: the backup source node, the matching server node (or null when none exists
/// yet), and the Id of the server folder it belongs in.
/// </summary>
public sealed class ResumeItem175 {
    public ArchiveNode173 Source;
    public ArchiveNode173 Existing;
    public string Destination;
    public ResumeItem175() {
    }
}
/// <summary>
/// Links one saved source version to the version number it received in the restored node, together
/// with the content hash both must share.
/// </summary>
public sealed class RestoreProof175 {
    public string source;
    public long source_version;
    public string restored;
    public long restored_version;
    public string sha256;
    public string status;
    public RestoreProof175() {
    }
}
public sealed class RestoreReport175 {
    public string schema;
    public string status;
    public string workspace;
    public string folder;
    public int expected_versions;
    public int verified_versions;
    public List<RestoreProof175> versions = new List<RestoreProof175>();
    public RestoreReport175() {
    }
}
public static class ResumePlanner175 {
    /// <summary>
    /// Every planner rule fails through this IOException, carrying the message shown to the user.
    /// </summary>
    static void Need(bool value, string message) {
        if (!value) {
            throw new IOException(message);
        }
    }
    public static void Report(ArchiveManifest173 backup, RestoreReport175 report) {
        // The backup is validated first, so an invalid backup is rejected before the report is
        // examined.
        ArchiveValidator173.Validate(backup);
        Need(report != null && (report.schema == "galrilor-restore-all-versions173" || report.schema == "galrilor-restore-resume175"), "Format laporan pemulihan tidak dikenali.");
        // Only these four statuses can be resumed from; the report must also name the same
        // workspace and a folder Id in the hyphenated "D" GUID form.
        Need(new string[] { "RUNNING", "PARTIAL_INTERRUPTED", "PARTIAL", "PASS_SAVED_VERSIONS_ROUNDTRIP" }.Contains(report.status), "Status laporan tidak cocok.");
        Guid id;
        Need(report.workspace == backup.Workspace && Guid.TryParseExact(report.folder, "D", out id), "Workspace/folder pemulihan tidak cocok.");
        // The destination folder must not be one of the backup's own nodes, so a restore never
        // writes into the source tree.
        Need(!backup.Nodes.Any(n => n.Id == report.folder), "Folder tujuan adalah objek sumber backup.");
        // expected_versions must match the backup, and verified_versions must equal the number of
        // proofs actually listed.
        Need(report.expected_versions == backup.ExpectedVersions && report.versions != null && report.verified_versions == report.versions.Count, "Jumlah bukti pemulihan berbeda.");
        HashSet<string> sources = new HashSet<string>();
        // map ties each source node to one restored node, and inverse ties each restored node back
        // to one source, which keeps the mapping one-to-one across all proofs.
        Dictionary<string, string> map = new Dictionary<string, string>(), inverse = new Dictionary<string, string>();
        foreach (var proof in report.versions) {
            Need(proof != null && proof.status == "PASS_ROUNDTRIP" && Guid.TryParseExact(proof.restored, "D", out id), "Bukti versi tidak valid.");
            Need(!backup.Nodes.Any(n => n.Id == proof.restored), "Node hasil adalah objek sumber backup.");
            ArchiveNode173 node = backup.Nodes.SingleOrDefault(n => n.Id == proof.source && !n.Folder);
            Need(node != null, "Node bukti tidak ada pada backup.");
            // restored_version is the position in number order, not the source number: if a node's
            // versions are numbered 2 and 5, a proof for source_version 5 must have
            // restored_version 2.
            ArchiveVersion173[] versions = node.Versions.OrderBy(v => v.Number).ToArray();
            int index = Array.FindIndex(versions, v => v.Number == proof.source_version);
            // sources.Add fails for a repeated source:version pair, so each saved version can be
            // proven only once.
            Need(index >= 0 && proof.restored_version == index + 1 && proof.sha256 == versions[index].Sha256 && sources.Add(proof.source + ":" + proof.source_version), "Mapping/checksum bukti tidak cocok.");
            Need(!map.ContainsKey(proof.source) || map[proof.source] == proof.restored, "Satu file mengarah ke node berbeda.");
            Need(!inverse.ContainsKey(proof.restored) || inverse[proof.restored] == proof.source, "Node hasil dipakai dua sumber.");
            map[proof.source] = proof.restored; inverse[proof.restored] = proof.source;
        }
    }
    /// <summary>
    /// Checks that the server file already holds an unbroken leading run of the source's versions
    /// and returns its length. Server versions must be numbered 1..n, with n from 1 up to the
    /// source's version count, and each must match the source version at the same sorted position
    /// in size and hash. Example: the source has three versions and the server has versions 1 and 2
    /// matching the first two, so the result is 2 and only the third is left to restore. Any
    /// mismatch throws instead of overwriting.
    /// </summary>
    public static int Prefix(ArchiveNode173 source, ArchiveNode173 remote) {
        Need(remote != null && !remote.Folder && remote.State == "ready", "File hasil belum siap. Periksa Pusat transfer/pemindaian sebelum melanjutkan.");
        ArchiveVersion173[] expected = source.Versions.OrderBy(v => v.Number).ToArray();
        ArchiveVersion173[] actual = remote.Versions.OrderBy(v => v.Number).ToArray();
        Need(actual.Length > 0 && actual.Length <= expected.Length, "Jumlah versi hasil berubah.");
        for (int i = 0; i < actual.Length; i++) {
            Need(actual[i].Number == i + 1 && actual[i].Size == expected[i].Size && actual[i].Sha256 == expected[i].Sha256, "Isi/urutan versi hasil berubah; tidak ditimpa otomatis.");
        }
        return actual.Length;
    }
    /// <summary>
    /// After Report passes, rebuilds the folder mapping on the server and returns one item per
    /// backup file. The server list is capped at 100000 non-null nodes with unique Ids, and the
    /// destination must be a root-level folder whose name starts with the fixed restore prefix.
    /// </summary>
    public static List<ResumeItem175> Plan(ArchiveManifest173 backup, RestoreReport175 report, List<ArchiveNode173> remote) {
        Report(backup, report);
        Need(remote != null && remote.Count <= 100000 && remote.All(n => n != null) && remote.Select(n => n.Id).Distinct().Count() == remote.Count, "Manifest server tidak valid.");
        ArchiveNode173 destination = remote.SingleOrDefault(n => n.Id == report.folder);
        Need(destination != null && destination.Folder && string.IsNullOrEmpty(destination.Parent) && destination.Name.StartsWith("Pemulihan semua versi "), "Folder pemulihan lama tidak cocok/tersedia.");
        Dictionary<string, string> mapped = new Dictionary<string, string>();
        // Validate runs again here for its returned list. Each entry's Parent must already be in
        // mapped when that entry is reached, or the dictionary lookup throws KeyNotFoundException
        // instead of IOException.
        List<ArchiveNode173> ordered = ArchiveValidator173.Validate(backup);
        foreach (var node in ordered) {
            string parent = string.IsNullOrEmpty(node.Parent) ? report.folder : mapped[node.Parent];
            // Names match case-insensitively, and exactly one server folder must match. A missing
            // or duplicated folder stops the plan instead of being recreated.
            ArchiveNode173[] matches = remote.Where(x => x.Parent == parent && string.Equals(x.Name, node.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(matches.Length == 1 && matches[0].Folder, "Folder hasil hilang/ambigu. Pembuatan ulang otomatis dihentikan.");
            mapped[node.Id] = matches[0].Id;
            Need(!backup.Nodes.Any(x => x.Id == matches[0].Id), "Folder hasil beririsan dengan sumber backup.");
        }
        List<ResumeItem175> plan = new List<ResumeItem175>();
        // destinations compares case-insensitively, so two backup files in the same folder whose
        // names differ only by case are rejected, because both would land on one server name.
        HashSet<string> destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in backup.Nodes.Where(n => !n.Folder)) {
            string parent = string.IsNullOrEmpty(node.Parent) ? report.folder : mapped[node.Parent];
            Need(destinations.Add(parent + "/" + node.Name), "Nama file backup ambigu pada folder yang sama.");
            ArchiveNode173[] matches = remote.Where(x => x.Parent == parent && string.Equals(x.Name, node.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(matches.Length <= 1, "Nama file hasil ganda; tinjau dahulu.");
            ArchiveNode173 existing = matches.SingleOrDefault();
            RestoreProof175[] previous = report.versions.Where(p => p.source == node.Id).ToArray();
            // A file with no server copy is allowed only if the report never verified any of its
            // versions; otherwise it was lost after being verified.
            if (existing == null) {
                Need(previous.Length == 0, "File yang pernah terverifikasi hilang; tidak dibuat ulang otomatis.");
            } else {
                Need(!backup.Nodes.Any(x => x.Id == existing.Id), "File hasil beririsan dengan sumber backup.");
                // When a server copy exists, every earlier proof must point at this same node and
                // at a version within the run Prefix confirmed.
                int count = Prefix(node, existing);
                Need(previous.All(p => p.restored == existing.Id && p.restored_version <= count), "Identitas hasil berbeda dari laporan sebelumnya.");
            }
            // Existing stays null for files that still have to be created.
            plan.Add(new ResumeItem175 { Source = node, Existing = existing, Destination = parent });
        }
        return plan;
    }
    /// <summary>
    /// The resume report's fields in file order, readable again by Report: the resumed report's
    /// workspace and destination folder, the manifest hash, the counts and, last, the proofs.
    /// </summary>
    public static Dictionary<string, object> Root(RestoreReport175 source, string manifestSha, int expected, List<RestoreProof175> proofs, int planned, string status) {
        return new Dictionary<string, object> { { "schema", "galrilor-restore-resume175" }, { "status", status }, { "workspace", source.workspace }, { "folder", source.folder }, { "manifest_sha256", manifestSha },
            { "expected_versions", expected }, { "verified_versions", proofs.Count }, { "planned_files", planned }, { "versions", proofs } };
    }
}
