/*
 * Holds upload and download speed caps in KiB per second, where 0 means no cap, and keeps them in
 * a small JSON file. Load returns no caps when the file is absent, and otherwise passes its text
 * to Parse. Save writes a temporary file that then takes the target's place. UploadChunkSize turns
 * an upload cap into a chunk length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public sealed class BandwidthSettings75 {
    public const int MinimumKib = 32, MaximumKib = 1048576;
    public readonly int UploadKib, DownloadKib;
    public BandwidthSettings75(int upload, int download) { Validate(upload); Validate(download); UploadKib=upload; DownloadKib=download; }
    private static void Validate(int value) { if (value != 0 && (value < MinimumKib || value > MaximumKib)) throw new IOException("Isi 0 untuk tanpa batas, atau 32 sampai 1048576 KiB/detik."); }
    public static int UploadChunkSize(long remaining, int rateKib) {
        Validate(rateKib); if (remaining <= 0) throw new ArgumentOutOfRangeException("remaining");
        // This gives eight seconds of the rate, rounded down to a multiple of 256 KiB and held
        // between 256 KiB and 4 MiB. For example, 100 KiB/s gives 819200 bytes, which rounds down
        // to 786432, so remaining 100000 returns 100000. A rate of 0 uses the 4 MiB ceiling.
        long limit = rateKib == 0 ? 4L << 20 : Math.Min(4L << 20, Math.Max(256L << 10, rateKib * 1024L * 8L / (256L << 10) * (256L << 10)));
        return (int)Math.Min(remaining, limit);
    }
}
public static class BandwidthStore75 {
    private static int Integer(Dictionary<string, object> data, string key) {
        // Only a boxed int or long passes, so a string or fractional number in the JSON fails
        // here.
        object raw; if (!data.TryGetValue(key, out raw) || (!(raw is int) && !(raw is long))) throw new IOException("Pengaturan kecepatan tidak lengkap atau bukan bilangan bulat.");
        // The range check runs before the cast. Values from 1 to 31 pass here and are then
        // rejected by the constructor.
        long value=Convert.ToInt64(raw); if (value<0 || value>1048576) throw new IOException("Nilai kecepatan di luar batas."); return (int)value;
    }
    public static BandwidthSettings75 Parse(string text) {
        // ArgumentException and InvalidOperationException from deserializing are rewrapped, so
        // callers only handle IOException.
        try {
            if (text == null || text.Length > 4096) throw new IOException("Ukuran pengaturan kecepatan tidak valid.");
            var data=new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            // Exactly three keys are allowed, so any extra field rejects the file.
            if (data == null || data.Count != 3 || !data.ContainsKey("schema") || !Object.Equals(data["schema"], "galrilor-bandwidth75")) throw new IOException("Format pengaturan kecepatan tidak dikenali.");
            return new BandwidthSettings75(Integer(data,"upload_kib"), Integer(data,"download_kib"));
        } catch (ArgumentException e) { throw new IOException("Pengaturan kecepatan tidak dapat dibaca.",e); }
        catch(InvalidOperationException e) { throw new IOException("Pengaturan kecepatan tidak dapat dibaca.",e); }
    }
    public static BandwidthSettings75 Load(string path) {
        SyncEngine171.NoLinks(path); if (Directory.Exists(path)) throw new IOException("Lokasi pengaturan kecepatan bukan file.");
        if (!File.Exists(path)) return new BandwidthSettings75(0,0);
        using (var input=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        { if(input.Length>4096) throw new IOException("Pengaturan kecepatan terlalu besar."); using(var reader=new StreamReader(input, Encoding.UTF8, true)) return Parse(reader.ReadToEnd()); }
    }
    public static void Save(string path, BandwidthSettings75 settings) {
        if (settings == null) throw new ArgumentNullException("settings"); SyncEngine171.NoLinks(path);
        var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { schema="galrilor-bandwidth75", upload_kib=settings.UploadKib, download_kib=settings.DownloadKib }));
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            // CreateNew fails if the temporary name already exists, and Flush(true) pushes the
            // bytes to disk before the swap.
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { output.Write(data,0,data.Length); output.Flush(true); }
            // After a successful Replace or Move the temporary file is gone, so the finally block
            // only deletes it when writing or swapping failed.
            SyncEngine171.NoLinks(path); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
        } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
}
