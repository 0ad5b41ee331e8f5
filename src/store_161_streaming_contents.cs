/*
 * Connects a sync folder to the Windows cloud files API and manages the files in it. Identity160
 * packs an item's id, version, hash and size into the identity bytes stored with each placeholder,
 * and parses them back. CloudFiles160 uses those bytes to register a root and to create, check,
 * free, fetch and delete placeholders. NativePlaceholders160 passes calls through to it, but only
 * while its connection delegate returns true. FileStamp159 is separate: it builds a stamp string
 * for a file whose metadata has stopped changing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

public static class FileStamp159
{
    /// <summary>
    /// How long a file must go unmodified before Read will stamp it. The check uses the later of
    /// its write and change times.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError=true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out Basic info, uint size);

    [DllImport("kernel32.dll", SetLastError=true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out Info info);

    struct Basic { public long Created, Accessed, Written, Changed; public uint Attributes; }
    struct Info
    {
        public uint Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    // Returns a stamp only when the open handle refers to one settled
    // regular file, not a directory or a hard-linked file.
    public static string Read(string path, DateTime nowUtc)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
        try
        {
            // Both information queries use this one handle, so the size, times and file index all
            // describe the same file even if the path is swapped between calls.
            using (SafeFileHandle h=CreateFileW(
                path,0x00000080,0x00000007,IntPtr.Zero,3,0,IntPtr.Zero))
            {
                if (h.IsInvalid) return null;
                Basic b; Info i;
                if (!GetFileInformationByHandleEx(h,0,out b,(uint)Marshal.SizeOf(typeof(Basic))) ||
                    !GetFileInformationByHandle(h,out i)) return null;
                if ((i.Attributes & 0x10)!=0 || i.Links!=1) return null;
                long modified=Math.Max(b.Written,b.Changed);
                // Example: if the latest of Written and Changed is one second before nowUtc, then
                // 1s < 3s and no stamp is returned; the caller must retry later. A zero or
                // negative time also yields null.
                if (modified<=0 || nowUtc-DateTime.FromFileTimeUtc(modified)<Settle)
                    return null;
                // The stamp joins size, write time, change time, volume serial and file index, all
                // in hex. Example: SizeHigh 0 and SizeLow 0x1A give "00000001a" as the first part,
                // because the low word is padded to eight digits.
                return i.SizeHigh.ToString("x")+i.SizeLow.ToString("x8")+":"+
                    b.Written.ToString("x")+":"+b.Changed.ToString("x")+":"+
                    i.Volume.ToString("x8")+":"+i.IndexHigh.ToString("x8")+i.IndexLow.ToString("x8");
            }
        }
        catch (ArgumentException) { return null; }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

// Identity stored with each streaming placeholder.
public sealed class Identity160
{
    const string Prefix="sk160|";
    public string Id;
    public string Hash;
    public long Version;
    public long Size;

    /// <summary>
    /// Validates before building, so an invalid item throws here and no native call is made.
    /// Example: ("abc",2,hash,10) gives prefix+"abc|2|"+hash+"|10". The id may not contain '|',
    /// because Parse splits on it.
    /// </summary>
    public static string Text(string id,long version,string hash,long size)
    {
        if (string.IsNullOrEmpty(id) || id.IndexOf('|')>=0 || id.Length>128 ||
            version<1 || size<0 || hash==null || hash.Length!=64)
            throw new System.IO.IOException("Identitas file streaming tidak valid.");
        return Prefix+id+"|"+version.ToString(System.Globalization.CultureInfo.InvariantCulture)+"|"+
            hash+"|"+size.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null on any malformed input rather than throwing. Callers treat null as "not our
    /// identity".
    /// </summary>
    public static Identity160 Parse(string text)
    {
        if (text==null || !text.StartsWith(Prefix,StringComparison.Ordinal)) return null;
        string[] p=text.Substring(Prefix.Length).Split('|');
        if (p.Length!=4) return null;
        long version, size;
        // NumberStyles.None rejects signs, spaces and separators, so "+2" or " 2" fail and only
        // plain digits are accepted.
        if (!long.TryParse(p[1],System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,out version) || version<1)
            return null;
        if (!long.TryParse(p[3],System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,out size) || size<0)
            return null;
        string hash=p[2];
        // Only lowercase hex is accepted, so a hash written with uppercase letters parses as null.
        if (hash.Length!=64 || System.Linq.Enumerable.Any(hash,
            c=>(c<'0'||c>'9')&&(c<'a'||c>'f'))) return null;
        if (p[0].Length==0 || p[0].Length>128) return null;
        return new Identity160 { Id=p[0], Version=version, Hash=hash, Size=size };
    }
}

// Native Cloud Files backend.
public static class CloudFiles160
{
    public static readonly Guid ProviderId=new Guid(
        "5c1e2a60-7b3d-4f0e-9d61-160a5b7c0d60");

    /// <summary>
    /// A non-null marker that OnlineState returns when a file is flagged offline but its identity
    /// cannot be read or parsed.
    /// </summary>
    static readonly Identity160 Unknown=new Identity160 {
        Id="?",Hash=new string('0',64),Version=1,Size=0 };

    const uint RecallOnDataAccess=0x00400000, Offline=0x00001000;
    const int StandardInfo=1, DispositionInfo=4;

    [DllImport("CldApi.dll", ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfHydratePlaceholder(
        SafeFileHandle file,long offset,long length,uint flags,IntPtr overlapped);

    [DllImport("CldApi.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfRegisterSyncRoot(string path,
        ref ExplorerNative82.Registration registration,
        ref ExplorerNative82.Policies policies,uint flags);

    [DllImport("CldApi.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfUnregisterSyncRoot(string path);

    [DllImport("CldApi.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfCreatePlaceholders(string root,
        [In, Out] ExplorerNative82.Placeholder[] entries,uint count,uint flags,out uint processed);

    [DllImport("CldApi.dll", ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfConvertToPlaceholder(SafeFileHandle file,
        byte[] identity,uint identityLength,uint flags,IntPtr usn,IntPtr overlapped);

    [DllImport("CldApi.dll", ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfUpdatePlaceholder(SafeFileHandle file,IntPtr metadata,
        byte[] identity,uint identityLength,IntPtr ranges,uint rangeCount,uint flags,
        IntPtr usn,IntPtr overlapped);

    [DllImport("CldApi.dll", ExactSpelling=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CfGetPlaceholderInfo(SafeFileHandle file,int kind,
        IntPtr buffer,uint length,out uint returned);

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern SafeFileHandle CreateFileW(string path,uint access,uint share,
        IntPtr security,uint disposition,uint flags,IntPtr template);

    [DllImport("kernel32.dll", SetLastError=true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool SetFileInformationByHandle(SafeFileHandle file,int kind,
        ref byte deleteFile,uint size);

    /// <summary>
    /// Negative values are failure HRESULTs. Example: -2147024891 is cast to uint and shown as
    /// "80070005" in the exception text.
    /// </summary>
    static void Hr(int value,string action)
    {
        if (value<0) throw new System.IO.IOException(
            action+" (Windows 0x"+((uint)value).ToString("X8")+").");
    }

    public static string RootIdentity(SyncPair171 pair)
    {
        return "sk160-root|"+pair.PairId;
    }

    /// <summary>
    /// Converts a platform check into a bool plus a reason. A missing DLL or missing entry point
    /// gets a fixed message; any other failure passes its own message on.
    /// </summary>
    public static bool Supported(string root,out string reason)
    {
        reason=null;
        try
        {
            ExplorerNative82.RequirePlatform(root);
            return true;
        }
        catch (Exception e)
        {
            reason=e is DllNotFoundException || e is EntryPointNotFoundException ?
                "Streaming memerlukan Windows 10/11 64-bit dengan Cloud Files API." :
                e.Message;
            return false;
        }
    }

    /// <summary>
    /// Supported for the per-user data folder, without the reason.
    /// </summary>
    public static bool Supported()
    {
        string reason;
        return Supported(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),out reason);
    }

    /// <summary>
    /// Register as a try: true with the registered root, or false with the reason.
    /// </summary>
    public static bool Register(string root,string identity,out string registered,out string reason)
    {
        try { Register(root,identity); registered=root; reason=null; return true; }
        catch (Exception e) { registered=null; reason=e.Message; return false; }
    }

    /// <summary>
    /// Unregisters root whatever identity holds it and returns once Windows has finished; without
    /// the Cloud Files API nothing can be registered, so there is nothing to do.
    /// </summary>
    public static void UnregisterBlocking(string root)
    {
        string reason;
        if (!Supported(root,out reason)) return;
        SyncEngine171.NoLinks(root);
        Hr(CfUnregisterSyncRoot(root),"Pelepasan folder streaming gagal");
    }

    /// <summary>
    /// The full local path for a folder shown under This PC.
    /// </summary>
    public static string LocalPath(string path) { return System.IO.Path.GetFullPath(path); }

    public sealed class Platform160 { public bool POSIXDeleteMode, IntegrityStreams; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder fileSystem, int fileSystemSize);

    /// <summary>
    /// What the data folder's volume offers: POSIX delete semantics (NTFS on Windows 10 1809,
    /// build 17763, or later) and integrity streams (FILE_SUPPORTS_INTEGRITY_STREAMS); all false off
    /// Windows.
    /// </summary>
    public static Platform160 PlatformReport()
    {
        var report=new Platform160();
        if (Environment.OSVersion.Platform!=PlatformID.Win32NT) return report;
        string root=System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        uint serial, max, flags; var fs=new StringBuilder(64);
        if (!GetVolumeInformationW(root,null,0,out serial,out max,out flags,fs,fs.Capacity)) return report;
        report.POSIXDeleteMode=fs.ToString()=="NTFS" && Environment.OSVersion.Version.Build>=17763;
        report.IntegrityStreams=(flags&0x04000000)!=0;
        return report;
    }

    public static bool Registered(string root,string identity)
    {
        // OwnedRoot signals "not ours" with an IOException. Only that exception becomes false;
        // anything else still propagates.
        try { ExplorerNative82.OwnedRoot(root,identity); return true; }
        catch (System.IO.IOException) { return false; }
    }

    /// <summary>
    /// Does nothing if the root is already registered to this identity. Afterwards OwnedRoot is
    /// called again, so a registration call that reports success but leaves the root unowned still
    /// throws.
    /// </summary>
    public static void Register(string root,string identity)
    {
        ExplorerNative82.RequirePlatform(root);
        SyncEngine171.NoLinks(root);
        if (Registered(root,identity)) return;
        byte[] raw=Encoding.UTF8.GetBytes(identity);
        // The identity bytes are pinned because the registration struct holds a raw pointer that
        // the native call reads. They are unpinned only after the call returns.
        GCHandle gch=GCHandle.Alloc(raw,GCHandleType.Pinned);
        try
        {
            ExplorerNative82.Registration reg=new ExplorerNative82.Registration {
                Size=(uint)Marshal.SizeOf(typeof(ExplorerNative82.Registration)),
                Name="GalriLor", Version="182.3.66",
                RootIdentity=gch.AddrOfPinnedObject(),RootLength=(uint)raw.Length,
                Provider=ProviderId };
            ExplorerNative82.Policies pol=new ExplorerNative82.Policies {
                Size=24, Hydration=new ExplorerNative82.Policy { Primary=2 },
                Population=new ExplorerNative82.Policy { Primary=3 } };
            uint flags=2|4;
            Hr(CfRegisterSyncRoot(root,ref reg,ref pol,flags),
                "Pendaftaran folder streaming gagal");
        }
        finally { gch.Free(); }
        ExplorerNative82.OwnedRoot(root,identity);
    }

    /// <summary>
    /// Ownership is checked first. The whole tree is then walked, stopping at the first file that
    /// OnlineState still reports as online; if one exists, the root stays registered.
    /// </summary>
    public static void Unregister(string root,string identity)
    {
        ExplorerNative82.OwnedRoot(root,identity);
        string locked=System.Linq.Enumerable.FirstOrDefault(System.IO.Directory.EnumerateFiles(
            root,"*",System.IO.SearchOption.AllDirectories),p=>OnlineState(p)!=null);
        if (locked!=null)
            throw new System.IO.IOException("Masih ada file yang hanya online; folder streaming belum dilepas.");
        Hr(CfUnregisterSyncRoot(root),"Pelepasan folder streaming gagal");
    }

    // Test-only. Fixture roots live under temp; real roots are never touched.
    public static void UnregisterFixture(string root,string identity)
    {
        // Only roots whose full path starts with the fixed prefix under the temp directory pass.
        // Any other root throws before anything is unregistered.
        string prefix=System.IO.Path.Combine(System.IO.Path.GetFullPath(
            System.IO.Path.GetTempPath()),"Galrilor-stream161-");
        if (!System.IO.Path.GetFullPath(root).StartsWith(prefix,
            StringComparison.OrdinalIgnoreCase))
            throw new System.IO.IOException("Hanya untuk fixture streaming.");
        ExplorerNative82.OwnedRoot(root,identity);
        Hr(CfUnregisterSyncRoot(root),"Pelepasan fixture streaming gagal");
    }

    // True for a placeholder whose cloud file is not local. It is
    // independent of a provider process being active.
    public static bool IsPlaceholder(string path)
    {
        try
        {
            System.IO.FileAttributes a=System.IO.File.GetAttributes(path);
            // A file without a reparse point can still count, through its offline flags. A reparse
            // point counts as long as CloudPaths121.Check returns without throwing.
            if ((a&System.IO.FileAttributes.ReparsePoint)==0)
                return OnlineState(path)!=null;
            CloudPaths121.Check(path,a);
            return true;
        }
        catch (System.IO.IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // Online means the path is either its own reparse placeholder or an offline
    // regular file. An ordinary hydrated file is local, not an online stub.
    public static Identity160 OnlineState(string path)
    {
        System.IO.FileAttributes a;
        try { a=System.IO.File.GetAttributes(path); }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        // Directories never count. Neither do regular files with no reparse point and no offline
        // flag, and these are dismissed without any native query.
        if ((a&System.IO.FileAttributes.Directory)!=0 ||
            ((a&System.IO.FileAttributes.ReparsePoint)==0 && !OfflineAttribute(a)))
            return null;
        ExplorerNative82.FileState state;
        try
        {
            state=ExplorerNative82.State(path);
        }
        catch (System.IO.IOException)
        {
            return OfflineAttribute(a) ? Unknown : null;
        }
        catch (UnauthorizedAccessException) { return null; }
        // A missing or foreign identity counts as online only if an offline flag is set; in that
        // case Unknown is returned.
        Identity160 id=Identity160.Parse(state.Identity);
        if (id==null)
        {
            if (!OfflineAttribute(a)) return null;
            return Unknown;
        }
        long size=new System.IO.FileInfo(path).Length;
        // Example: length 1000 with OnDisk 1000 and no offline flag means a fully local file, so
        // null. OnDisk 0 returns the parsed identity. An offline flag always keeps the identity.
        if (state.OnDisk>=size && !OfflineAttribute(a)) return null;
        return id;
    }

    static bool OfflineAttribute(System.IO.FileAttributes a)
    {
        return (a&(System.IO.FileAttributes)(Offline|RecallOnDataAccess))!=0;
    }

    /// <summary>
    /// The parent directory is used as the creation root and the file name as the entry. The call
    /// fails if anything already exists at the path.
    /// </summary>
    public static void Create(string path,SyncItem171 item)
    {
        string root=System.IO.Path.GetDirectoryName(path);
        string name=System.IO.Path.GetFileName(path);
        if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path))
            throw new System.IO.IOException("File sudah ada; placeholder tidak dibuat.");
        byte[] raw=Encoding.UTF8.GetBytes(Identity160.Text(
            item.Id,item.Version,item.Hash,item.Size));
        GCHandle gch=GCHandle.Alloc(raw,GCHandleType.Pinned);
        try
        {
            long now=DateTime.UtcNow.ToFileTimeUtc();
            ExplorerNative82.Placeholder ph=new ExplorerNative82.Placeholder {
                Name=name, Flags=2,
                Metadata=new ExplorerNative82.Metadata {
                    Basic=new ExplorerNative82.Basic { Created=now,Accessed=now,
                        Written=now,Changed=now,Attributes=0x80 },
                    Size=item.Size },
                Identity=gch.AddrOfPinnedObject(),IdentityLength=(uint)raw.Length };
            var arr=new[] { ph };
            uint ok;
            // Success needs three things: the call's HRESULT, the entry's own Result, and a
            // processed count of exactly one. Any of them failing throws.
            Hr(CfCreatePlaceholders(
                root,arr,1,1,out ok),
                "Placeholder streaming belum dibuat");
            Hr(arr[0].Result,"Placeholder streaming belum dibuat");
            if (ok!=1)
                throw new System.IO.IOException("Placeholder streaming belum dibuat.");
        }
        finally { gch.Free(); }
    }

    /// <summary>
    /// Returns true only when the file ends up online. It returns false, without throwing, for
    /// folders, read-only files, empty files, files in use and hash mismatches. An exception from
    /// GetAttributes is not caught.
    /// </summary>
    public static bool Dehydrate(string path,SyncEntry171 entry)
    {
        if (entry==null || entry.Folder || string.IsNullOrEmpty(entry.Hash))
            return false;
        System.IO.FileAttributes a=System.IO.File.GetAttributes(path);
        if ((a&(System.IO.FileAttributes.ReadOnly|
            System.IO.FileAttributes.Directory))!=0) return false;
        bool placeholder;
        try { ExplorerNative82.State(path); placeholder=true; }
        catch (System.IO.IOException) { placeholder=false; }
        // An existing placeholder that is already online needs no hashing, so the call succeeds at
        // once.
        if (placeholder && OnlineState(path)!=null) return true;
        System.IO.FileStream opened;
        try
        {
            // The file is opened with no sharing, so nothing else can write between hashing and
            // conversion. If another process holds it, the method returns false.
            opened=new System.IO.FileStream(path,
                System.IO.FileMode.Open,System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.None,65536);
        }
        catch (System.IO.IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        using (System.IO.FileStream fs=opened)
        {
            if (fs.Length==0) return false;
            string actual;
            using (System.Security.Cryptography.SHA256 h=
                System.Security.Cryptography.SHA256.Create())
                actual=BitConverter.ToString(h.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
            if (actual!=entry.Hash) return false;
            byte[] raw=Encoding.UTF8.GetBytes(Identity160.Text(
                entry.Id,entry.Version,entry.Hash,fs.Length));
            // An existing placeholder is updated with the new identity; a plain file is converted
            // instead. In both cases the identity records the length that was actually hashed.
            if (placeholder)
                Hr(CfUpdatePlaceholder(fs.SafeFileHandle,
                    IntPtr.Zero,raw,(uint)raw.Length,IntPtr.Zero,0,2|4,
                    IntPtr.Zero,IntPtr.Zero),"Ruang file belum dikosongkan");
            else
                Hr(CfConvertToPlaceholder(fs.SafeFileHandle,
                    raw,(uint)raw.Length,1|2,IntPtr.Zero,IntPtr.Zero),
                    "Ruang file belum dikosongkan");
        }
        // Re-checked afterwards, because a successful call alone is not taken as proof the space
        // was freed.
        return OnlineState(path)!=null;
    }

    public static void Remove(string path,string hash)
    {
        // Opened with no sharing, so a placeholder that any other process has open fails here and
        // is not deleted.
        using (SafeFileHandle file=CreateFileW(path,0x00010080,0,IntPtr.Zero,3,
            0x00200000,IntPtr.Zero))
        {
            if (file.IsInvalid) throw new System.IO.IOException("Placeholder sedang dipakai (Windows " +
                Marshal.GetLastWin32Error()+").");
            IntPtr q=Marshal.AllocHGlobal(512);
            try
            {
                uint n, needed;
                Hr(CfGetPlaceholderInfo(file,
                    StandardInfo,q,512,out n),
                    "Metadata placeholder belum tersedia");
                // The code reads a 32-bit identity length at offset 56, with the identity bytes
                // from offset 60. Example: if n is 130, a length of 70 fits, but 71 throws. Any
                // length over 256 throws too.
                if (n<60) throw new System.IO.IOException("Metadata placeholder tidak lengkap.");
                needed=(uint)Marshal.ReadInt32(q,56);
                if (needed>n-60 || needed>256)
                    throw new System.IO.IOException("Identitas placeholder tidak lengkap.");
                byte[] raw=new byte[needed];
                Marshal.Copy(IntPtr.Add(q,60),raw,0,raw.Length);
                Identity160 id=Identity160.Parse(Encoding.UTF8.GetString(raw));
                // The first 64-bit value is treated as the bytes held locally. Any nonzero amount
                // blocks deletion, so partly fetched files are kept.
                long on=Marshal.ReadInt64(q);
                if (on!=0)
                    throw new System.IO.IOException("Isi file sudah ada di komputer; placeholder tidak dihapus.");
                // The hash is compared only when both the stored identity parses and a hash is
                // given. A null hash or a foreign identity skips the check.
                if (id!=null && hash!=null && id.Hash!=hash)
                    throw new System.IO.IOException("Placeholder berubah; tidak dihapus.");
            }
            finally { Marshal.FreeHGlobal(q); }
            // Marks the file for delete through the open handle, so what gets deleted is the file
            // just checked. The delete takes effect when the handle is closed at the end of the
            // using block.
            byte mark=1;
            if (!SetFileInformationByHandle(file,
                DispositionInfo,ref mark,1))
                throw new System.IO.IOException("Placeholder belum dihapus (Windows "+
                    Marshal.GetLastWin32Error()+").");
        }
    }

    // Opens the file and asks the provider to fetch its whole contents.
    public static void Hydrate(string path)
    {
        using (SafeFileHandle h=CreateFileW(path,
            0x00000080,7,IntPtr.Zero,3,0,IntPtr.Zero))
        {
            if (h.IsInvalid)
                throw new System.IO.IOException("File online belum dapat dibuka (Windows "+
                    Marshal.GetLastWin32Error()+").");
            Hr(CfHydratePlaceholder(h,0,-1,0,IntPtr.Zero),
                "File online belum dapat diunduh");
        }
    }

    // The bytes held locally; online-only files are skipped.
    public static long LocalBytes(string folder)
    {
        long n=0;
        foreach (string p in System.IO.Directory.EnumerateFiles(folder,"*",
            System.IO.SearchOption.AllDirectories))
        {
            // Paths containing the app's marker segment are skipped wherever it appears, including
            // inside subfolders.
            if (p.IndexOf("\\.galrilor-",
                StringComparison.OrdinalIgnoreCase)>=0) continue;
            try
            {
                System.IO.FileAttributes a=System.IO.File.GetAttributes(p);
                if ((a&(System.IO.FileAttributes)(Offline|RecallOnDataAccess))!=0) continue;
                n+=new System.IO.FileInfo(p).Length;
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return n;
    }
}

/// <summary>
/// The connection delegate is called again on every use of Active, so its state is never cached.
/// Create throws and Dehydrate returns false while it is not active; Online and Remove work
/// regardless.
/// </summary>
public sealed class NativePlaceholders160 : IPlaceholders160
{
    readonly Func<bool> active;
    public NativePlaceholders160(Func<bool> connected){ active=connected; }
    public bool Active { get { return active(); } }
    public string Online(string path)
    {
        Identity160 id=CloudFiles160.OnlineState(path);
        // Only the hash goes back to callers, and null means the path is not online.
        return id==null ? null : id.Hash;
    }
    public void Create(string path,SyncItem171 item)
    {
        if (!Active) throw new System.IO.IOException("Folder streaming belum tersambung.");
        CloudFiles160.Create(path,item);
    }
    public bool Dehydrate(string path,SyncEntry171 entry)
    {
        if (!Active) return false;
        return CloudFiles160.Dehydrate(path,entry);
    }
    public void Remove(string path,string hash)
    {
        CloudFiles160.Remove(path,hash);
    }
}
