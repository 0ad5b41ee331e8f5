/*
 * An in-memory ISyncTransport171 and a temporary-folder fixture let tests run full sync cycles
 * without a server. MassalFixture41.Conflict builds a conflict by syncing a new remote file, then
 * changing it both locally and remotely before a second cycle. It returns the single journal
 * record that results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

public sealed class MassalRemote41 : ISyncTransport171 {
    public bool FailPull; public Action BeforePush;
    /// <summary>
    /// Produces lowercase hex SHA-256, the form ConflictStore41's 64-character hash check accepts.
    /// </summary>
    static string Digest(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    public SyncItem171 Add(string name, string text) { var item = new SyncItem171 { Id = Guid.NewGuid().ToString("N"), Name = name, Parent = "root", State = "ready" }; Items.Add(item); Edit(item, text); return item; }
    /// <summary>
    /// Version rises by one per edit, so Add leaves a new item at version 1.
    /// </summary>
    public void Edit(SyncItem171 item, string text) { var data = Encoding.UTF8.GetBytes(text); bytes[item.Id] = data; item.Version++; item.Size = data.Length; item.Hash = Digest(data); }
    public Task<List<SyncItem171>> Fetch() { return Task.FromResult(Items.Select(x => new SyncItem171 { Id = x.Id, Name = x.Name, Parent = x.Parent, State = x.State, Folder = x.Folder, Hash = x.Hash, Size = x.Size, Version = x.Version }).ToList()); }
    public Task<SyncItem171> MakeFolder(string parent, string name) { throw new IOException("UNEXPECTED_FOLDER"); }
    public Task<SyncItem171> Push(string snapshot, string parent, string name, SyncItem171 previous) {
        // BeforePush runs once and is cleared before it is invoked, so a test can make one change
        // to the remote just before the next upload reaches it.
        if (BeforePush != null) { var action = BeforePush; BeforePush = null; action(); }
        if (previous == null) return Task.FromResult(Add(name, File.ReadAllText(snapshot)));
        // Throws when the stored version differs from the one the caller passed, which lets tests
        // exercise a remote edit made during an upload.
        var item = Items.Single(x => x.Id == previous.Id); if (item.Version != previous.Version) throw new IOException("VERSION_CHANGED"); Edit(item, File.ReadAllText(snapshot)); return Task.FromResult(item);
    }
    /// <summary>
    /// With FailPull set, every download throws, as if the server were unreachable.
    /// </summary>
    public Task Pull(SyncItem171 item, string destination) { if (FailPull) throw new IOException("SIMULATED_OFFLINE"); File.WriteAllBytes(destination, bytes[item.Id]); return Task.FromResult(0); }
    public string Text(SyncItem171 item) { return Encoding.UTF8.GetString(bytes[item.Id]); }
    public List<SyncItem171> Items = new List<SyncItem171> { new SyncItem171 { Id = "root", Name = "sync", Folder = true, State = "ready" } };
    /// <summary>
    /// Content is kept by item id, apart from the item metadata that Fetch copies out.
    /// </summary>
    readonly Dictionary<string, byte[]> bytes = new Dictionary<string, byte[]>();
}

public sealed class MassalFixture41 : IDisposable {
    public string Root = Path.Combine(Path.GetTempPath(), "sk41-" + Guid.NewGuid().ToString("N"));
    public SyncPair171 Pair; public MassalRemote41 Remote; public SyncItem171 Item;
    /// <summary>
    /// Writes the pair id into a marker file in the new root before any cycle runs.
    /// </summary>
    public MassalFixture41(MassalRemote41 remote = null) { Directory.CreateDirectory(Root); Remote = remote ?? new MassalRemote41(); Pair = new SyncPair171 { PairId = Guid.NewGuid().ToString("N"), Account = "fixture@example.invalid", Workspace = "fixture", RemoteRoot = "root", LocalRoot = Root, Enabled = true }; File.WriteAllText(Path.Combine(Root, ".galrilor-pair171"), Pair.PairId); }
    public string PathFor(string name) { return Path.Combine(Root, name); }
    /// <summary>
    /// Each call builds a new SyncEngine171 and blocks on its Cycle; the stop check turns true once
    /// Pair.Enabled is false.
    /// </summary>
    public SyncReport171 Cycle() { return new SyncEngine171(Pair, Remote, () => { }, () => !Pair.Enabled, (s) => { }, (p) => null).Cycle().GetAwaiter().GetResult(); }
    public ConflictRecord41 Conflict() { Item = Remote.Add("laporan.txt", "versi awal"); Cycle(); File.WriteAllText(PathFor("laporan.txt"), "catatan dari PC"); Remote.Edit(Item, "catatan dari server"); Cycle(); return ConflictStore41.Read(Pair).Records.Single(); }
    /// <summary>
    /// Deletes the whole temporary root recursively, including any conflict copies and the journal.
    /// </summary>
    public void Dispose() { Directory.Delete(Root, true); }
}
