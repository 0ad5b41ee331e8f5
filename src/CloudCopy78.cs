/*
 * Tags a local copy as internet-origin by writing the Zone.Identifier alternate data stream, and
 * defines plain metadata holders for cloud files and copies. Mark reads the current stream through
 * ReadZone and writes ZoneId=3 only when no ZoneId=3 or 4 line exists. It then rereads the stream
 * and throws unless the tag is there.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public sealed class CloudFile78
{
    public string Origin, Account, Workspace, Id, Name, Sha256;
    public long Version, Size;
}

public sealed class CloudRecord78
{
    public string Schema = "galrilor-cloud-copy78", Key;
    public CloudFile78 File;
}

public sealed class CloudCopy78
{
    public CloudFile78 File;
    public string Path;
    public bool Reused;
}

public static class CloudOrigin78
{
    const uint Generic=0x80000000, Write=0x40000000, CreateAlways=2, OpenExisting=3;
    const uint Share=7, Normal=128;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);

    /// <summary>
    /// Returns the stream's ASCII text, or an empty string on non-Windows platforms or when the
    /// stream is absent (error 2); other open failures throw with the Windows code.
    /// </summary>
    public static string ReadZone(string path)
    {
        if (Environment.OSVersion.Platform!=PlatformID.Win32NT) return "";
        using (var handle=CreateFileW(path+":Zone.Identifier",Generic,Share,IntPtr.Zero,OpenExisting,Normal,IntPtr.Zero))
        {
            if (handle.IsInvalid)
            {
                int error=Marshal.GetLastWin32Error();
                if (error==2) return "";
                throw new IOException("Penanda asal internet belum dapat dibaca. Kode Windows: "+error);
            }
            using (var stream=new FileStream(handle,FileAccess.Read))
            {
                // Streams longer than 512 bytes are rejected rather than read.
                if (stream.Length>512) throw new IOException("Penanda asal internet tidak valid.");
                using (var reader=new StreamReader(stream,Encoding.ASCII)) return reader.ReadToEnd();
            }
        }
    }

    public static void Mark(string path)
    {
        if (Environment.OSVersion.Platform!=PlatformID.Win32NT) return;
        SyncEngine171.NoLinks(path);
        string text=ReadZone(path);
        // Trimming lets a CRLF line such as "ZoneId=4\r" match, so an existing zone 3 or 4 is kept
        // as it is.
        if (text.Split('\n').Any(x=>x.Trim()=="ZoneId=3"||x.Trim()=="ZoneId=4")) return;
        var attributes=File.GetAttributes(path);
        try
        {
            // The finally block restores the original attributes, including read-only, even when
            // the write throws.
            if ((attributes&FileAttributes.ReadOnly)!=0) File.SetAttributes(path,attributes&~FileAttributes.ReadOnly);
            using (var handle=CreateFileW(path+":Zone.Identifier",Write,0,IntPtr.Zero,CreateAlways,Normal,IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new IOException("Penanda asal internet belum dapat disimpan. File tidak dibuka. Kode Windows: "+Marshal.GetLastWin32Error());
                using (var stream=new FileStream(handle,FileAccess.Write))
                {
                    byte[] data=Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    stream.Write(data,0,data.Length);
                    // Flush(true) forces the bytes to disk before the verification read.
                    stream.Flush(true);
                }
            }
        }
        finally { File.SetAttributes(path,attributes); }
        // Verification uses Contains, so any text holding "ZoneId=3" passes.
        if (!ReadZone(path).Contains("ZoneId=3")) throw new IOException("Penanda asal internet belum terverifikasi. File tidak dibuka.");
    }
}
