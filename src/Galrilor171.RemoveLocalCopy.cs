/*
 * Removes a workspace folder's local copy only after confirming nothing in it is unsynced, and
 * excludes the folder from sync so the cloud files remain. The folder is first renamed to a parked
 * directory. Then the exclusion is saved, and only after that is the parked copy deleted. If
 * excluding or saving fails, the exclusion and journal entries are put back and the parked folder
 * is moved back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    async Task RemoveLocalCopy157(SyncPair171 pair, string name)
    {
        if (pair == null || !pair.Workspace99)
            throw new IOException("Pilihan folder hanya untuk File saya di komputer ini.");
        if (!SyncEngine171.SafeName(name) || name.IndexOf('/') >= 0)
            throw new IOException("Nama folder tidak didukung.");
        SyncEngine171.ValidateRoot(pair);
        string local = SyncEngine171.LocalPath(pair.LocalRoot, name);
        Note("Memeriksa " + name + " sebelum salinan lokal dihapus…");
        // Scans on a worker thread and stops at 20 hits, so exactly 20 is reported as at least 20.
        List<string> unsynced = await Task.Run(delegate { return SyncEngine171.Unsynced157(pair, name, 20); });
        if (unsynced.Count > 0)
        {
            string count = unsynced.Count < 20 ? unsynced.Count.ToString(CultureInfo.InvariantCulture) : "Setidaknya 20";
            throw new IOException(count + " file di " + name + " belum tersinkron, misalnya " + unsynced[0] + ". Salinan lokal tidak dihapus; tunggu sinkron selesai lalu coba lagi.");
        }
        // Parked folders left behind by an earlier removal are deleted before a new one is made.
        foreach (string old in Directory.GetDirectories(pair.LocalRoot, ".galrilor-lepas157-*"))
        {
            string leftover = old;
            await Task.Run(delegate { DeleteParked157(leftover); });
        }
        string parked = null;
        if (Directory.Exists(local))
        {
            parked = Path.Combine(pair.LocalRoot, ".galrilor-lepas157-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.Move(local, parked);
        }
        SyncPair171 before = pair.Copy159();
        try
        {
            SyncEngine171.Exclude157(pair, name);
            SavePairs77();
        }
        catch
        {
            pair.Excluded157 = before.Excluded157; pair.Entries.Clear(); pair.Entries.AddRange(before.Entries);
            // Moves back only if nothing has appeared at the original path, so the restore cannot
            // collide.
            if (parked != null && !Directory.Exists(local)) Directory.Move(parked, local);
            throw;
        }
        if (parked != null) await Task.Run(delegate { DeleteParked157(parked); });
        Note("Salinan lokal " + name + " dihapus dari komputer ini. File di GalriLor tetap aman.");
    }
}
