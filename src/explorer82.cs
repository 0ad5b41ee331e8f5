/*
 * Builds and tears down a throwaway test folder under the temp directory. Its Files subfolder
 * holds a fixed catalog of sample files, and rename and delete probes run against it from a second
 * copy of the executable. A JSON ledger, fixture.json, records the Files path, a stage, a 64-hex
 * ticket and the provider process id, and every entry point re-checks the folder name, ledger and
 * catalog before acting. RunClient writes a request file and launches the client; Client performs
 * one mutation and writes a result file; the provider then reads that result back. Cleanup deletes
 * only files whose names and contents it recognizes, detaching the native registration first when
 * the stage is REGISTERED.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Recovery accepts only the exact private ledger and its Files folder, and
// detaches the native registration before deleting anything.
public sealed class ExplorerFixtureRecord82 {
    /// <summary>
    /// Directory must equal &lt;folder&gt;\Files, Stage must be CREATED, REGISTERED or DETACHED,
    /// and Ticket must be 64 lowercase hex characters; Validate rejects anything else.
    /// </summary>
    public string Directory, Stage, Ticket;
    /// <summary>
    /// Process id of the provider; clients must run under a different id and echo this one back.
    /// </summary>
    public int ProviderPid;
    public ExplorerCatalog82 Catalog;
    /// <summary>
    /// The initializer sets this default, so Read separately requires the key to be present in the
    /// JSON text.
    /// </summary>
    public string Schema = "galrilor-explorer82-fixture-v2";
}
// Native shell clients run in separate processes. These messages carry the
// exact ledger ticket; the client reports its observed rename/delete result.
public sealed class ExplorerFixtureRequest82 {
    /// <summary>
    /// Folder must equal the fully resolved fixture folder and Action must be rename or delete;
    /// Ticket and ProviderPid must match the ledger.
    /// </summary>
    public string Folder, Action, Ticket;
    public int ProviderPid;
    public string Schema = "galrilor-explorer82-client-request";
}
/// <summary>
/// Status is ALLOWED when the mutation went through, BLOCKED when it raised an IO or access error
/// (Error and ErrorCode come from that exception), or CLIENT_ERROR when a later failure hit after
/// the result was created.
/// </summary>
public sealed class ExplorerFixtureResult82 {
    public string Action, Ticket, Status, Error;
    public int ProviderPid, ClientPid, ErrorCode, CallbackDenials;
    public bool SourceExists, RenamedExists;
    public string Schema = "galrilor-explorer82-client-result";
}
public static class ExplorerFixture82 {
    /// <summary>
    /// Must stay in ordinal sort order, because Validate sorts the catalog paths ordinally and
    /// compares them item by item with this array.
    /// </summary>
    public static readonly string[] Names = new[] {
        "bad.txt", "cancelled.txt", "delete-probe.txt", "denied.txt", "empty.txt",
        "good.txt", "later.txt", "rename-probe.txt" };
    /// <summary>
    /// Each action also names its probe file, such as rename-probe.txt, and its
    /// client-&lt;action&gt;.request.json and .result.json files.
    /// </summary>
    static readonly string[] Actions = new[] { "rename", "delete" };
    /// <summary>
    /// A new serializer per call, capped at 65536 characters, matching the byte limit Read applies
    /// to files.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer() { MaxJsonLength = 1 << 16 }; }
    /// <summary>
    /// Every check in this class fails through here, so callers see an IOException carrying the
    /// detail text.
    /// </summary>
    public static void Need(bool value, string detail) { if (!value) throw new IOException(detail); }
    /// <summary>
    /// Produces 131195 bytes where byte i is i mod 251, with the low bit flipped when corrupt; for
    /// example byte 252 is 1, or 0 in the corrupt form. Cleanup expects bad.txt to hold the corrupt
    /// form and payload.txt the normal one.
    /// </summary>
    public static byte[] Payload(bool corrupt = false) {
        var data = Enumerable.Range(0, 131195).Select(
            i => unchecked((byte)((i % 251) ^ (corrupt ? 1 : 0)))).ToArray();
        return data;
    }
    /// <summary>
    /// Lowercase hex SHA-256 with dashes removed, 64 characters, the form compared with catalog
    /// Sha256 values.
    /// </summary>
    static string Hash(byte[] data) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Accepts only a folder whose parent is exactly the temp directory and whose name is the fixed
    /// prefix plus 32 lowercase hex characters, so a nested path is rejected after resolution.
    /// </summary>
    public static string Folder(string directory) {
        Need(!string.IsNullOrWhiteSpace(directory), "Lokasi fixture kosong.");
        var full = Path.GetFullPath(directory);
        // The temp path is trimmed of its trailing separator because GetDirectoryName returns the
        // parent without one; the comparison ignores case.
        Need(string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(full), @"\AGalrilor-explorer82-fixture-[0-9a-f]{32}\z"),
            "Pemulihan hanya menerima folder sementara milik fixture.");
        SyncEngine171.NoLinks(full);
        return full;
    }
    /// <summary>
    /// Files over 65536 bytes are refused before reading.
    /// </summary>
    public static T Read<T>(string file) {
        SyncEngine171.NoLinks(file);
        Need(File.Exists(file) && new FileInfo(file).Length <= 1 << 16, "Metadata fixture tidak tersedia atau terlalu besar.");
        var text = File.ReadAllText(file, Encoding.UTF8);
        // Parsing into a dictionary first proves the Schema key is really in the text, since the
        // typed pass would otherwise keep the initializer's default and pass every schema check.
        var raw = Json().Deserialize<Dictionary<string, object>>(text);
        Need(raw != null && raw.ContainsKey("Schema"), "Header metadata fixture hilang.");
        return Json().Deserialize<T>(text);
    }
    public static void Save(string file, object value) {
        SyncEngine171.NoLinks(file);
        var temp = file + ".new";
        SyncEngine171.NoLinks(temp);
        // A leftover .new from an interrupted write blocks every later save to this file until it
        // is removed.
        Need(!File.Exists(temp), "Sisa penulisan metadata fixture perlu diperiksa.");
        var data = new UTF8Encoding(false).GetBytes(Json().Serialize(value));
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            stream.Write(data, 0, data.Length); stream.Flush(true);
        }
        if (File.Exists(file)) File.Replace(temp, file, null);
        else File.Move(temp, file);
    }
    /// <summary>
    /// Resolves the folder through Folder, then checks ledger identity, stage and catalog, throwing
    /// on the first mismatch without changing anything.
    /// </summary>
    public static void Validate(ExplorerFixtureRecord82 state, string folder) {
        folder = Folder(folder);
        Need(state != null && state.Schema == "galrilor-explorer82-fixture-v2" && state.Directory == Path.Combine(folder, "Files")
            && state.ProviderPid > 0 && state.Ticket != null && Regex.IsMatch(state.Ticket, @"\A[0-9a-f]{64}\z"),
            "Identitas ledger fixture tidak cocok.");
        Need(new[] { "CREATED", "REGISTERED", "DETACHED" }.Contains(state.Stage) && state.Catalog != null,
            "Tahap atau katalog fixture tidak cocok.");
        var catalog = state.Catalog;
        catalog.Validate(state.Directory);
        // The catalog must list exactly the eight sample names, with no directories and no
        // unsupported files.
        Need(catalog.Account == "fixture@example.invalid" && catalog.Workspace == "native-fixture"
            && catalog.Directories.Count == 0 && catalog.UnsupportedFiles == 0
            && catalog.Files.Select(e => e.RelativePath).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(Names),
            "Pemulihan menolak katalog akun atau isi lain.");
        var good = Hash(Payload(false));
        // Each entry's Id plus .txt must equal its path, at version 1. empty.txt must be zero
        // bytes with the hash of no data; every other file must be 131195 bytes with the hash of
        // the normal payload.
        foreach (var entry in catalog.Files) Need(entry.File.Id + ".txt" == entry.RelativePath
            && entry.File.Version == 1 && entry.File.Size == (entry.File.Id == "empty" ? 0 : 131195)
            && entry.File.Sha256 == (entry.File.Id == "empty" ? Hash(new byte[0]) : good), "Isi katalog bukan data fixture yang diharapkan.");
    }
    /// <summary>
    /// The request must repeat the ledger's ticket and provider id, name the exact folder, and come
    /// from a process other than the provider, and it is accepted only while the stage is
    /// REGISTERED.
    /// </summary>
    public static void ValidateRequest(ExplorerFixtureRecord82 state, ExplorerFixtureRequest82 request, string folder, int clientPid) {
        Validate(state, folder);
        Need(request != null && request.Schema == "galrilor-explorer82-client-request" && request.Folder == folder
            && Actions.Contains(request.Action) && request.ProviderPid == state.ProviderPid && request.Ticket == state.Ticket
            && clientPid > 0 && clientPid != state.ProviderPid && state.Stage == "REGISTERED",
            "Klien mutasi bukan proses fixture terpisah yang diizinkan.");
    }
    /// <summary>
    /// Entry point of the separate client process. It returns 0 once a result file is written and 1
    /// on any failure; a failure before the result object and its path exist leaves no report.
    /// </summary>
    public static int Client(string requestFile) {
        ExplorerFixtureResult82 result = null;
        string resultFile = null;
        try {
            // The fixture folder is taken from the request's own location, so a request file
            // anywhere else fails Folder.
            var folder = Folder(Path.GetDirectoryName(requestFile));
            var state = Read<ExplorerFixtureRecord82>(Path.Combine(folder, "fixture.json"));
            var request = Read<ExplorerFixtureRequest82>(requestFile);
            var pid = Process.GetCurrentProcess().Id;
            ValidateRequest(state, request, folder, pid);
            // Rejects a request whose file name disagrees with the action inside it, for example a
            // rename body in client-delete.request.json.
            Need(Path.GetFileName(requestFile) == "client-" + request.Action + ".request.json",
                "Nama permintaan fixture tidak cocok.");
            result = new ExplorerFixtureResult82 { Action = request.Action, Ticket = state.Ticket,
                ProviderPid = state.ProviderPid, ClientPid = pid, Status = "ALLOWED" };
            resultFile = Path.Combine(folder, "client-" + request.Action + ".result.json");
            // Checked after the result path is set, so a non-Windows run still leaves a
            // CLIENT_ERROR report.
            Need(Environment.OSVersion.Platform == PlatformID.Win32NT, "Klien mutasi native memerlukan Windows.");
            // Before mutating, the probe's native state must belong to this fixture's root, carry
            // the catalog identity for its entry, and be unmodified and in sync; renamed-probe.txt
            // must not exist yet.
            var rootFile = ExplorerNative82.OwnedRoot(state.Directory, state.Catalog.RootIdentity);
            var source = Path.Combine(state.Directory, request.Action + "-probe.txt");
            var renamed = Path.Combine(state.Directory, "renamed-probe.txt");
            var entry = state.Catalog.Files.Single(e => e.File.Id == request.Action + "-probe");
            var before = ExplorerNative82.State(source);
            Need(before.RootFileId == rootFile && before.Identity == ExplorerCatalog82.FileIdentity(entry)
                && before.Modified == 0 && before.InSync == 1 && !File.Exists(renamed),
                "File fixture berubah sebelum permintaan mutasi.");
            // Only IO and access errors count as a blocked mutation; any other exception falls to
            // the outer handler as CLIENT_ERROR.
            try {
                if (request.Action == "rename") File.Move(source, renamed);
                else File.Delete(source);
            } catch (IOException error) { result.Status = "BLOCKED"; result.Error = error.Message; result.ErrorCode = error.HResult; }
            catch (UnauthorizedAccessException error) { result.Status = "BLOCKED"; result.Error = error.Message; result.ErrorCode = error.HResult; }
            // Both existence flags are recorded whatever the status, so the provider can compare
            // the observed outcome with the reported one.
            result.SourceExists = File.Exists(source); result.RenamedExists = File.Exists(renamed);
            Save(resultFile, result);
            return 0;
        } catch (Exception error) {
            // A report is written only once both the result and its path exist.
            if (resultFile != null && result != null) {
                result.Status = "CLIENT_ERROR"; result.Error = error.GetType().Name + ": " + error.Message;
                Save(resultFile, result);
            }
            return 1;
        }
    }
    /// <summary>
    /// Provider side of one probe. It writes the request, starts this same executable with
    /// --explorer82-client and the quoted request path, and returns the client's report after
    /// checking that it came from that child.
    /// </summary>
    public static ExplorerFixtureResult82 RunClient(string folder, ExplorerFixtureRecord82 state, string action) {
        Validate(state, folder);
        // Only the process recorded as provider may start a client.
        Need(Actions.Contains(action) && state.ProviderPid == Process.GetCurrentProcess().Id, "Aksi fixture tidak diizinkan.");
        var request = Path.Combine(folder, "client-" + action + ".request.json");
        var result = Path.Combine(folder, "client-" + action + ".result.json");
        // Each action can run once per fixture; an existing request or result file stops a second
        // run.
        Need(!File.Exists(request) && !File.Exists(result), "Hasil klien fixture sudah ada.");
        Save(request, new ExplorerFixtureRequest82 { Folder = folder, Action = action, Ticket = state.Ticket, ProviderPid = state.ProviderPid });
        using (var process = new Process {
            StartInfo = new ProcessStartInfo {
                FileName = Assembly.GetExecutingAssembly().Location, Arguments = "--explorer82-client \"" + request + "\"",
                UseShellExecute = false, CreateNoWindow = true } }) {
            Need(process.Start(), "Klien fixture belum berjalan.");
            // Waits at most 30 seconds, then kills the client, allows 5 more seconds for it to
            // exit, and throws.
            if (!process.WaitForExit(30000)) { process.Kill(); process.WaitForExit(5000); throw new TimeoutException("Klien mutasi fixture melewati batas waktu."); }
            Need(File.Exists(result), "Klien mutasi tidak menulis laporan; exit " + process.ExitCode + ".");
            var report = Read<ExplorerFixtureResult82>(result);
            // ClientPid must equal the started process id, tying the report to this launch rather
            // than to a file left by another run.
            Need(report != null && report.Schema == "galrilor-explorer82-client-result" && report.Ticket == state.Ticket
                && report.Action == action && report.ProviderPid == state.ProviderPid && report.ClientPid == process.Id
                && report.ClientPid != state.ProviderPid, "Identitas hasil klien fixture tidak cocok.");
            // A BLOCKED report is still returned; only a nonzero exit code or CLIENT_ERROR throws.
            Need(process.ExitCode == 0 && report.Status != "CLIENT_ERROR", "Klien mutasi gagal: " + report.Error);
            return report;
        }
    }
    /// <summary>
    /// Maps a name in Files to its catalog entry. renamed-probe.txt is checked against
    /// rename-probe.txt's entry because a rename keeps the content.
    /// </summary>
    static ExplorerEntry82 Entry(ExplorerFixtureRecord82 state, string name) {
        Need(Names.Contains(name) || name == "renamed-probe.txt", "File tambahan dipertahankan: " + name);
        var original = name == "renamed-probe.txt" ? "rename-probe.txt" : name;
        return state.Catalog.Files.Single(e => e.RelativePath == original);
    }
    /// <summary>
    /// A regular file passes only if its length and SyncEngine171.HashFile result equal the catalog
    /// entry's size and hash.
    /// </summary>
    static void VerifyRegular(string path, ExplorerFixtureRecord82 state) {
        SyncEngine171.NoLinks(path);
        var entry = Entry(state, Path.GetFileName(path));
        Need(new FileInfo(path).Length == entry.File.Size && SyncEngine171.HashFile(path) == entry.File.Sha256,
            "File fixture berubah; pembersihan dihentikan: " + Path.GetFileName(path));
    }
    /// <summary>
    /// Deletes the fixture only after every entry is recognized; an unknown or altered item throws
    /// and leaves the folder in place. When the stage is REGISTERED, the detach callback runs and
    /// the ledger is saved as DETACHED, which also changes the passed state. Cleanup then restarts
    /// once with no callback.
    /// </summary>
    public static void Cleanup(string folder, ExplorerFixtureRecord82 state, Action detach = null) {
        folder = Folder(folder);
        Validate(state, folder);
        Need(Directory.Exists(folder), "Folder fixture belum tersedia.");
        var root = state.Directory;
        // Allowed top-level names besides Files: the ledger, the two payload sources, and each
        // action's request and result file.
        var allowed = new HashSet<string>(new[] { "fixture.json", "payload.txt", "bad.txt" }, StringComparer.Ordinal);
        foreach (var action in Actions) { allowed.Add("client-" + action + ".request.json"); allowed.Add("client-" + action + ".result.json"); }
        // This snapshot is both checked and later deleted; anything appearing afterwards is not
        // deleted and makes the final emptiness check fail.
        var children = Directory.GetFileSystemEntries(folder);
        foreach (var child in children) {
            if (child == root) { Need(Directory.Exists(child), "Lokasi Files bukan folder."); continue; }
            SyncEngine171.NoLinks(child);
            Need(File.Exists(child) && allowed.Contains(Path.GetFileName(child)), "Isi tambahan dipertahankan: " + Path.GetFileName(child));
            var name = Path.GetFileName(child);
            // payload.txt must match the normal payload and bad.txt the corrupt one, byte for
            // byte.
            if (name == "payload.txt" || name == "bad.txt") Need(new FileInfo(child).Length == 131195L
                && File.ReadAllBytes(child).SequenceEqual(Payload(name == "bad.txt")), "Sumber fixture berubah; dipertahankan.");
            else if (name == "fixture.json") { var other = Read<ExplorerFixtureRecord82>(child); Need(other.Schema == state.Schema && other.Directory == state.Directory
                && other.Stage == state.Stage && other.Ticket == state.Ticket && other.ProviderPid == state.ProviderPid && other.Catalog != null
                && other.Catalog.Key == state.Catalog.Key, "Ledger fixture berubah; dipertahankan."); }
            else if (name.EndsWith(".request.json", StringComparison.Ordinal)) { var other = Read<ExplorerFixtureRequest82>(child);
                // Request files must carry this fixture's ticket, folder and provider id, and a
                // file name matching their action.
                Need(other.Schema == "galrilor-explorer82-client-request" && other.Ticket == state.Ticket && other.Folder == folder
                    && other.ProviderPid == state.ProviderPid && Actions.Contains(other.Action)
                    && name == "client-" + other.Action + ".request.json", "Permintaan klien tambahan dipertahankan."); }
            else if (name.EndsWith(".result.json", StringComparison.Ordinal)) { var other = Read<ExplorerFixtureResult82>(child);
                // Result files must also name a client process other than the provider.
                Need(other.Schema == "galrilor-explorer82-client-result" && other.Ticket == state.Ticket
                    && other.ProviderPid == state.ProviderPid && other.ClientPid > 0 && other.ClientPid != state.ProviderPid
                    && Actions.Contains(other.Action) && name == "client-" + other.Action + ".result.json", "Hasil klien tambahan dipertahankan."); }
        }
        if (Directory.Exists(root)) {
            // Subfolders inside Files are never removed.
            Need(Directory.GetDirectories(root).Length == 0, "Folder tambahan pada fixture dipertahankan.");
            foreach (var file in Directory.GetFiles(root)) {
                Need(Names.Contains(Path.GetFileName(file)) || Path.GetFileName(file) == "renamed-probe.txt", "File tambahan dipertahankan: " + Path.GetFileName(file));
                var attrs = File.GetAttributes(file);
                // Regular files are checked by content. Reparse points are compared through their
                // native state instead, which is allowed only before detaching.
                if ((attrs & FileAttributes.ReparsePoint) == 0) VerifyRegular(file, state);
                else {
                    Need(state.Stage == "REGISTERED", "Placeholder tersisa pada tahap yang tidak cocok.");
                    var observed = ExplorerNative82.State(file); var expected = Entry(state, Path.GetFileName(file));
                    Need(observed.Identity == ExplorerCatalog82.FileIdentity(expected) && observed.Modified == 0 && observed.InSync == 1,
                        "Identitas/isi placeholder fixture berubah; dipertahankan.");
                }
            }
            // Detach happens only after every check above passed, so a rejected folder keeps its
            // registration. Saving DETACHED before recursing means a retry will not detach again.
            if (state.Stage == "REGISTERED") {
                Need(detach != null, "Pelepasan native wajib dilakukan.");
                detach();
                state.Stage = "DETACHED";
                Save(Path.Combine(folder, "fixture.json"), state);
                // The second pass runs with stage DETACHED, so any reparse point still present
                // then fails the stage check.
                Cleanup(folder, state, null);
                return;
            }
            // A CREATED ledger with a Files folder present stops here.
            Need(state.Stage == "DETACHED", "Registrasi fixture belum dapat dipastikan; folder dipertahankan.");
            foreach (var file in Directory.GetFiles(root)) VerifyRegular(file, state);
        }
        // Read-only is cleared first because File.Delete refuses read-only files.
        if (Directory.Exists(root)) {
            foreach (var file in Directory.GetFiles(root)) { File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly); File.Delete(file); }
            Directory.Delete(root);
        }
        // fixture.json is kept until last, so a failure while deleting earlier items still leaves
        // the ledger for a retry.
        foreach (var file in children.Where(f => f != root && Path.GetFileName(f) != "fixture.json")) { SyncEngine171.NoLinks(file); File.Delete(file); }
        var fixture = Path.Combine(folder, "fixture.json"); if (File.Exists(fixture)) File.Delete(fixture);
        // Directory.Delete runs only on an empty folder, so nothing unlisted is removed with it.
        Need(Directory.GetFileSystemEntries(folder).Length == 0, "Folder fixture masih berisi data.");
        Directory.Delete(folder);
    }
}
