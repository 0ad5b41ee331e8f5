/*
 * Mounts one account folder as a virtual drive on the first usable letter from D to Z. Before the
 * volume is created, it writes a JSON receipt under drives88, so an interrupted mount leaves a
 * file that Recover can use later to unbrand the letter. Mount runs Recover, picks a letter,
 * writes the receipt and creates the volume through the caller's factory. It then checks that the
 * volume is the letter's only target and brands it. IsCurrent compares live state with the kept
 * receipt, and Stop detaches the volume and cleans up on a background task.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Resep volume. Tidak ada izin lengkap atau kunci akun di dalamnya.
/// </summary>
public sealed class VirtualReceipt88
{
    /// <summary>
    /// Validate requires this exact value.
    /// </summary>
    public string Schema = "galrilor-volume88-v1";
    public string Target;
    public DriveState84 Brand;
}

/// <summary>
/// Mengelola siklus volume virtual. Pemasangan dilakukan satu per satu,
/// lalu huruf ditandai jika volume berhasil berjalan.
/// </summary>
public sealed class VirtualDrive88
{
    readonly string root;
    readonly string records;
    readonly IDriveHost84 host;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    IVolume88 volume;
    VirtualReceipt88 receipt;
    /// <summary>
    /// Volatile because Stop and a failed Mount set it, while Guard may read it from other threads.
    /// </summary>
    volatile bool stopped;
    readonly object gate = new object();

    public VirtualDrive88(string directory, IDriveHost84 native)
    {
        root = Path.GetFullPath(directory);
        records = Path.Combine(root, "drives88");
        host = native;
    }

    public static VirtualDrive88 ForUser()
    {
        return new VirtualDrive88(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor170"),
            new WindowsDriveHost84());
    }

    /// <summary>
    /// One file per mount attempt, named after Owner, a 32-hex-digit GUID.
    /// </summary>
    string Record(VirtualReceipt88 r) { return Path.Combine(records, r.Brand.Owner + ".json"); }

    /// <summary>
    /// Checks, in order, that Owner is 32 lowercase hex digits and that Letter is one uppercase
    /// character from D to Z, so "e" fails. It also checks that Binding is 64 lowercase hex digits,
    /// that Icon is not blank, and that the directory passes DriveMount84. Any failure throws an
    /// IOException.
    /// </summary>
    void Validate(VirtualReceipt88 r)
    {
        if (r == null || r.Schema != "galrilor-volume88-v1" || r.Brand == null)
            throw new IOException("Catatan volume tidak valid.");
        var d = r.Brand;
        if (d.Owner == null || !System.Text.RegularExpressions.Regex.IsMatch(d.Owner, @"\A[0-9a-f]{32}\z") ||
            d.Letter == null || d.Letter.Length != 1 || !"DEFGHIJKLMNOPQRSTUVWXYZ".Contains(d.Letter) ||
            d.Binding == null || !System.Text.RegularExpressions.Regex.IsMatch(d.Binding, @"\A[0-9a-f]{64}\z") ||
            string.IsNullOrWhiteSpace(d.Icon)) throw new IOException("Identitas volume tidak valid.");
        new DriveMount84(root, host).ValidateDirectory(d.Directory);
    }

    void Write(VirtualReceipt88 r)
    {
        Validate(r);
        DriveMount84.NoLinks(records);
        Directory.CreateDirectory(records);
        var path = Record(r);
        DriveMount84.NoLinks(path);
        // CreateNew throws if the file already exists, so a receipt is never overwritten.
        // Flush(true) writes it to disk before the volume is created.
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var raw = System.Text.Encoding.UTF8.GetBytes(json.Serialize(r));
            stream.Write(raw, 0, raw.Length);
            stream.Flush(true);
        }
    }

    /// <summary>
    /// Any oversized, invalid or renamed receipt throws and ends the scan, so later receipts stay
    /// unprocessed. A receipt is cleaned only when its letter has no target and is available.
    /// </summary>
    public void Recover()
    {
        lock (gate)
        {
            DriveMount84.NoLinks(records);
            if (!Directory.Exists(records)) return;
            foreach (var path in Directory.GetFiles(records, "*.json"))
            {
                DriveMount84.NoLinks(path);
                // Caps each receipt at 16 KiB before it is parsed.
                if (new FileInfo(path).Length > 16 * 1024) throw new IOException("Catatan volume terlalu besar.");
                var r = json.Deserialize<VirtualReceipt88>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                Validate(r);
                // Nama file harus terprediksi agar dua orang tidak berebut
                // huruf yang sama melalui catatan yang tersalin manual.
                if (!string.Equals(path, Record(r), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Nama catatan volume berubah.");
                if (host.Targets(r.Brand.Letter).Length == 0 && host.Available(r.Brand.Letter)) Clean(r);
            }
        }
    }

    /// <summary>
    /// Accepts null because Stop may pass a receipt that was never set.
    /// </summary>
    void Clean(VirtualReceipt88 r)
    {
        if (r == null) return;
        lock (gate)
        {
            Validate(r);
            // Jangan lenyapkan penanda bila huruf sudah kembali dipakai.
            if (host.Targets(r.Brand.Letter).Length != 0 || !host.Available(r.Brand.Letter)) return;
            // Unbranding comes before deletion, so if Unbrand throws, the receipt stays for a later
            // Recover.
            host.Unbrand(r.Brand);
            var path = Record(r);
            DriveMount84.NoLinks(path);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Throws once Stop has run or a Mount attempt has failed, until the next Mount resets the
    /// flag.
    /// </summary>
    public void Guard()
    {
        if (stopped) throw new IOException("Volume akun ini sudah dilepas.");
    }

    /// <summary>
    /// Allows one volume per instance. create receives the letter and must return an active volume.
    /// </summary>
    public string Mount(string directory, string binding, string icon, Func<string, IVolume88> create)
    {
        if (volume != null) throw new IOException("Volume sudah aktif.");
        new DriveMount84(root, host).ValidateDirectory(directory);
        // stopped is cleared only after leftover receipts have been recovered.
        Recover(); stopped = false;
        foreach (var c in "DEFGHIJKLMNOPQRSTUVWXYZ")
        {
            var letter = c.ToString();
            // Observasi dan pemesanan bukan operasi atomik. Urutan ini
            // menolak pemasangan begitu penandaan OS yang menang balapan;
            // pemilik juga harus memiliki kewenangan ubah huruf itu.
            if (!host.Available(letter) || host.Targets(letter).Length != 0 || !host.CanBrand(letter)) continue;
            var r = new VirtualReceipt88 { Brand = new DriveState84
            {
                Owner = Guid.NewGuid().ToString("N"), Letter = letter, Directory = directory,
                Binding = binding, Icon = icon } };
            Write(r);
            IVolume88 mounted = null;
            try
            {
                // Rechecks after the receipt is on disk. If the letter was taken in between, its
                // receipt is cleaned and the next letter is tried.
                if (!host.Available(letter) || host.Targets(letter).Length != 0)
                { Clean(r); continue; }
                mounted = create(letter);
                if (mounted == null || !mounted.Active) throw new IOException("Volume belum aktif.");
                var targets = host.Targets(letter);
                // The single target is stored so IsCurrent can later spot a replaced mount.
                if (targets.Length != 1) throw new IOException("Identitas volume tidak tunggal.");
                r.Target = targets[0];
                // Branding happens only after the volume is confirmed active and unique.
                host.Brand(r.Brand); receipt = r; volume = mounted;
                return letter + ":\\";
            }
            catch
            {
                // A failure marks the drive stopped and rethrows without trying further letters. A
                // created volume is disposed in the background before Clean, so the letter is free
                // by the time it is rechecked.
                stopped = true;
                if (mounted != null) Task.Run(() => { try { mounted.Dispose(); Clean(r); } catch { } });
                else Clean(r);
                throw;
            }
        }
        // Reached when every letter was skipped.
        throw new IOException("Tidak ada huruf drive yang tersedia.");
    }

    public bool IsCurrent(string path, string directory, string binding)
    {
        // path must be exactly the "E:\" form and binding must match exactly, while directory is
        // compared ignoring case.
        if (stopped || volume == null || receipt == null || !volume.Active) return false;
        var d = receipt.Brand;
        if (path != d.Letter + ":\\" || !string.Equals(directory, d.Directory, StringComparison.OrdinalIgnoreCase) ||
            binding != d.Binding) return false;
        var targets = host.Targets(d.Letter);
        return targets.Length == 1 && targets[0] == receipt.Target;
    }

    /// <summary>
    /// volume is cleared at once so Mount can run again, while disposal and cleanup run on the
    /// task. Their errors are logged rather than thrown.
    /// </summary>
    public Task Stop(Action<string> log)
    {
        stopped = true;
        var current = volume; volume = null;
        var old = receipt;
        return Task.Run(() =>
        {
            try { if (current != null) current.Dispose(); Clean(old); }
            catch (Exception ex) { log("Pelepasan volume belum selesai: " + ex.Message); }
        });
    }
}
