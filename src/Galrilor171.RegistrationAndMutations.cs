/*
 * Registers the computer's backup folders with the server, checks which conditional sync
 * operations the server supports, and sends trash and move requests whose replies must echo every
 * field before they count. RegisterComputerIfNeeded118 runs at most once per five minutes unless
 * forced and posts each eligible pair through RegisterComputerMetadata118, remembering the last
 * accepted state per pair. ReadFeatures99 sets serverSync99, which TrashUnchanged99 and MoveUnchanged99 require
 * before calling the server. QueueUi99 holds one UI action while a sync transfer runs, and Pump99
 * later runs that held action.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Reads the reply in 4096-byte chunks and disposes the response in finally, so it is released
    /// even when reading or parsing throws.
    /// </summary>
    async Task<Dictionary<string, object>> RegisterComputerMetadata118(object body, CancellationToken cancellation)
    {
        var response = await Request("/api/v1/desktop/computers118/", "POST", body, true, null, 0, cancellation);
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var data = new MemoryStream();
            var chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellation)) > 0)
            {
                // The limit is checked before writing, so an oversized reply is never fully
                // buffered: 63,000 bytes held plus 4,096 read is 67,096, which is over 65536 and
                // throws.
                if (data.Length + read > 65536) throw new IOException("Respons pendaftaran terlalu besar.");
                data.Write(chunk, 0, read);
            }
            return Obj(json.DeserializeObject(Encoding.UTF8.GetString(data.ToArray())));
        }
        finally
        {
            if (response != null) response.Dispose();
        }
    }
    async Task RegisterComputerIfNeeded118(bool force)
    {
        if (previewMode182 || pairsFault77 || tokens == null || string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(workspace)) return;
        // The next allowed time is set before any work, so a failed run also waits five minutes
        // unless forced.
        if (!force && DateTime.UtcNow < computerNext118) return;
        computerNext118 = DateTime.UtcNow.AddMinutes(5);
        // Account and workspace are captured so the loop can stop if the user switches either
        // while requests are in flight.
        var account = identity;
        var space = workspace;
        try
        {
            var device = ComputerId118();
            var known = KnownComputer118();
            var failed = new List<string>();
            // One 15-second deadline covers all pairs, and the loop stops once it expires.
            using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                foreach (var pair in pairs77.Pairs.Where(p => p.ComputerFolder87 && !p.Drive87 && !p.Workspace99 && PairStore77.Bound(p, account, space)).ToArray())
                {
                    if (identity != account || workspace != space || tokens == null || deadline.IsCancellationRequested) break;
                    try
                    {
                        ComputerScan87.CheckRoot(pair.LocalRoot); SyncEngine171.ValidateRoot(pair);
                        Guid remote;
                        // A pair whose remote root is not a GUID is skipped without being reported
                        // as failed.
                        if (!Guid.TryParse(pair.RemoteRoot, out remote)) continue;
                        var label = ComputerIdentity118.Label(pair.LocalRoot, known);
                        var state = account + "|" + space + "|" + remote.ToString("D") + "|" + device + "|" + label;
                        string previous;
                        // An unforced run skips a pair whose account, workspace, node, device and
                        // label all match its last accepted registration.
                        if (!force && computerRegistered118.TryGetValue(pair.PairId, out previous) && previous == state) continue;
                        var answer = await RegisterComputerMetadata118(new { schema = "galrilor-computer118", device = device, name = Environment.MachineName, roots = new[] { new { node = remote.ToString("D"), pair = pair.PairId, label } } }, deadline.Token);
                        if (identity != account || workspace != space) break;
                        // A reply that does not echo the schema and this device id is treated as a
                        // failure, so the state is not stored and the pair is retried later.
                        if (T(answer, "schema") != "galrilor-computer118" || T(answer, "device") != device) throw new IOException("Pendaftaran komputer belum terverifikasi.");
                        computerRegistered118[pair.PairId] = state;
                    }
                    catch (Exception exception) { failed.Add(ComputerIdentity118.Label(pair.LocalRoot, known) + ": " + exception.Message); }
                }
            // At most six failure messages are kept, and the text is empty when every pair
            // succeeded.
            computerIssue118 = string.Join("\n", failed.Take(6));
        }
        catch (Exception exception) { computerIssue118 = exception.Message; }
    }
    async Task ReadFeatures99()
    {
        var binding = DriveBinding84;
        if (featureBinding99 == binding && DateTime.UtcNow < featureDue99) return;
        // serverSync99 is cleared before the probe, so trash and move are refused until a probe
        // succeeds.
        featureDue99 = DateTime.UtcNow.AddSeconds(60); serverSync99 = false;
        try
        {
            var answer = await Api("/api/v1/desktop/sync99/", "GET", null, true);
            // If the binding changed during the request, the result is dropped and
            // featureBinding99 stays unset, so the next call probes again.
            if (binding != DriveBinding84) return;
            serverSync99 = T(answer, "schema") == "galrilor-sync99" && T(answer, "workspace") == workspace && B(answer, "conditional_trash") && B(answer, "conditional_move") && B(answer, "zero_byte_upload");
            featureBinding99 = binding;
        }
        // Server rollback compatibility: keep old clients non-destructive.
        catch (ApiFailure173 exception) { if (exception.Status != 404) throw; featureBinding99 = binding; }
    }
    async Task ISyncMutations99.TrashUnchanged99(SyncItem171 item)
    {
        if (!serverSync99) throw new IOException("Server belum mendukung sinkronisasi penghapusan.");
        var answer = await Api("/api/v1/desktop/sync99/" + Uri.EscapeDataString(item.Id) + "/", "POST", RevisionBody99(item, "trash", null, null), true);
        // The server must report the item in the trash with name, parent, folder flag, version and
        // hash unchanged; a null local parent or hash is compared as an empty string.
        if (T(answer, "schema") != "galrilor-sync99-result" || T(answer, "id") != item.Id || T(answer, "state") != "trash" || T(answer, "name") != item.Name || T(answer, "parent") != (item.Parent ?? "") || B(answer, "folder") != item.Folder || N(answer, "version") != item.Version || T(answer, "sha256") != (item.Hash ?? "")) throw new IOException("Penghapusan belum dikonfirmasi oleh server.");
    }
    async Task<SyncItem171> ISyncMutations99.MoveUnchanged99(SyncItem171 item, string parent, string name)
    {
        if (!serverSync99) throw new IOException("Server belum mendukung pemindahan bersyarat.");
        var answer = await Api("/api/v1/desktop/sync99/" + Uri.EscapeDataString(item.Id) + "/", "POST", RevisionBody99(item, "move", parent, name), true);
        // A move counts only when the reply shows the new name and parent while the folder flag,
        // version and hash are unchanged.
        if (T(answer, "schema") != "galrilor-sync99-result" || T(answer, "id") != item.Id || T(answer, "state") != "ready" || B(answer, "folder") != item.Folder || T(answer, "name") != name || T(answer, "parent") != (parent ?? "") || N(answer, "version") != item.Version || T(answer, "sha256") != (item.Hash ?? "")) throw new IOException("Pemindahan belum dikonfirmasi oleh server.");
        // The returned item is built from the requested values and the old item, not from the
        // reply.
        return new SyncItem171 { Id = item.Id, Name = name, Parent = parent ?? "", Folder = item.Folder, State = "ready", Size = item.Size, Version = item.Version, Hash = item.Hash };
    }
    async Task Pump99()
    {
        var action = queuedUi100;
        // The slot and yield flag are cleared before the action runs, so a new action can be
        // queued meanwhile.
        queuedUi100 = null; syncYield100 = false;
        if (action == null || IsDisposed) return;
        await Run(action);
        // Setting nextSync to now makes a sync due as soon as the held action finishes.
        nextSync = DateTime.UtcNow;
    }
    EventHandler QueueUi99(Func<Task> action)
    {
        return async (s, e) =>
        {
            if (previewMode182 || exitRequested107) return;
            if (busy)
            {
                // Only one action is held, and only while a sync transfer is executing; a click
                // while busy otherwise is dropped.
                if (syncExecuting && queuedUi100 == null) { queuedUi100 = action; syncYield100 = true; if (homeSync93 != null) homeSync93.Text = "Membuka pengaturan setelah transfer saat ini…"; }
                return;
            }
            await Run(action);
        };
    }
    async void EnsureFolders99()
    {
        if (previewMode182) return;
        try
        {
            var mirror = ConfiguredMirror87();
            // A configured mirror opens even while busy, but the home folder opens only when
            // nothing is running.
            if (mirror != null) { await OpenMirror87(); return; }
            if (busy) { Note("Folder GalriLor sedang disiapkan. Coba lagi setelah persiapan selesai."); return; }
            await Run(() => OpenHomeFolder93());
        }
        catch (Exception exception) { Note(exception.Message); }
    }
}
