/*
 * The Windows side of the GalriLor drive letter. IDriveHost84 is what DriveMount84 and VirtualDrive88
 * need from the system: the DOS-device targets of a letter (QueryDosDevice), adding and removing one
 * exact mapping (DefineDosDevice), and the Explorer name and icon of the letter under
 * HKCU\...\Explorer\DriveIcons\<L>, stamped with the owner id so only that owner removes it.
 * WindowsDriveHost84 is the real host; a leftover Dokan volume (\Device\Volume{GUID} that no longer
 * answers) does not hold its letter. DriveStatus91 reads and writes the drive-status91.txt marker that
 * records a Dokan driver blocked by Windows (1275), and NativeDokan88 checks that dokan2.dll and its
 * driver are present before a volume is built.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public interface IDriveHost84 {
    string[] Targets(string letter);
    bool Available(string letter);
    bool CanBrand(string letter);
    void Add(string letter, string nativeTarget);
    void RemoveExact(string letter, string nativeTarget);
    void Brand(DriveState84 state);
    void Unbrand(DriveState84 state);
}

public interface IVolume88 : IDisposable { bool Active { get; } }

public sealed class WindowsDriveHost84 : IDriveHost84 {
    const uint RawTarget = 1, RemoveDefinition = 2, ExactMatch = 4;
    const string Icons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern uint QueryDosDeviceW(string device, [Out] char[] target, uint max);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool DefineDosDeviceW(uint flags, string device, string target);
    [DllImport("kernel32.dll")] static extern uint GetLogicalDrives();
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

    /// <summary>
    /// Raw QueryDosDevice answer for "X:" as UTF-16 bytes, or null when the letter has no device.
    /// </summary>
    static byte[] Query(string letter) {
        var buffer = new char[32768]; var length = QueryDosDeviceW(letter + ":", buffer, (uint)buffer.Length);
        if (length == 0) { var error = Marshal.GetLastWin32Error(); if (error == 2) return null; throw new IOException("Huruf drive belum terbaca.", new Win32Exception(error)); }
        return Encoding.Unicode.GetBytes(buffer, 0, (int)length);
    }
    /// <summary>
    /// A \Device\Volume{GUID} target whose root no longer answers is a volume Dokan left behind.
    /// </summary>
    static bool Leftover(string letter, string target) { return LeftoverVolume155(Encoding.Unicode.GetBytes(target)) && !Directory.Exists(letter + @":\"); }
    public string[] Targets(string letter) {
        var raw = Query(letter); if (raw == null) return new string[0];
        return Encoding.Unicode.GetString(raw).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !Leftover(letter, x)).ToArray();
    }
    public bool Available(string letter) { return (GetLogicalDrives() & (1u << (char.ToUpperInvariant(letter[0]) - 'A'))) == 0 || Targets(letter).Length == 0; }
    public bool CanBrand(string letter) { using (var key = Registry.CurrentUser.OpenSubKey(Icons + "\\" + letter)) return key == null; }
    public void Add(string letter, string nativeTarget) { if (!DefineDosDeviceW(RawTarget, letter + ":", nativeTarget)) throw new IOException("Huruf drive belum dapat dipasang.", new Win32Exception(Marshal.GetLastWin32Error())); Notify(letter); }
    public void RemoveExact(string letter, string nativeTarget) { if (!DefineDosDeviceW(RawTarget | RemoveDefinition | ExactMatch, letter + ":", nativeTarget)) throw new IOException("Huruf drive belum dapat dilepas.", new Win32Exception(Marshal.GetLastWin32Error())); Notify(letter); }
    /// <summary>
    /// Throws when the letter already carries a name and icon, so a brand is never overwritten.
    /// </summary>
    public void Brand(DriveState84 state) {
        if (!CanBrand(state.Letter)) throw new IOException("Huruf drive sudah memiliki penanda lain.");
        using (var key = Registry.CurrentUser.CreateSubKey(Icons + "\\" + state.Letter)) {
            key.SetValue("GalriLorOwner84", state.Owner);
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", state.Icon);
            using (var label = key.CreateSubKey("DefaultLabel")) label.SetValue("", "GalriLor");
        }
        Notify(state.Letter);
    }
    public void Unbrand(DriveState84 state) {
        using (var key = Registry.CurrentUser.OpenSubKey(Icons + "\\" + state.Letter)) if (key == null || (key.GetValue("GalriLorOwner84") as string) != state.Owner) return;
        Registry.CurrentUser.DeleteSubKeyTree(Icons + "\\" + state.Letter, false); Notify(state.Letter);
    }
    /// <summary>
    /// Asks Explorer to re-read the drive root, its name, icon and free space (SHCNE_UPDATEDIR and
    /// SHCNE_FREESPACE with SHCNF_PATHW).
    /// </summary>
    public static void Notify(string letter) { var root = letter.Substring(0, 1) + @":\"; SHChangeNotify(0x00001000, 0x0005, root, IntPtr.Zero); SHChangeNotify(0x00040000, 0x0005, root, IntPtr.Zero); }
    /// <summary>
    /// True only for a UTF-16 target naming \Device\Volume{GUID}; anything else, garbage or null is
    /// false, and it never throws.
    /// </summary>
    public static bool LeftoverVolume155(byte[] utf16Target) {
        try {
            if (utf16Target == null) return false;
            var text = Encoding.Unicode.GetString(utf16Target).Split('\0')[0];
            return Regex.IsMatch(text, @"\A\\Device\\Volume\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}\z");
        } catch { return false; }
    }
}

/// <summary>
/// drive-status91.txt: first line galrilor-drive-status91, then the app version; Save(dir, true) adds
/// the line status=DRIVER_BLOCKED_1275. The older third line DRIVER_BLOCKED_1275 only marks ownership.
/// </summary>
public static class DriveStatus91 {
    const string Head = "galrilor-drive-status91", Blocked = "status=DRIVER_BLOCKED_1275";
    static string[] Lines(string dir) { var path = Path.Combine(dir, "drive-status91.txt"); return File.Exists(path) ? File.ReadAllLines(path) : new string[0]; }
    public static bool IsOwned(string dir) { var lines = Lines(dir); return lines.Length > 0 && lines[0] == Head; }
    public static bool IsBlocked(string dir) { return IsOwned(dir) && Lines(dir).Skip(1).Contains(Blocked); }
    public static void Save(string dir, bool blocked) {
        var path = Path.Combine(dir, "drive-status91.txt"); var temp = path + ".new";
        File.WriteAllText(temp, Head + "\n" + typeof(DriveStatus91).Assembly.GetName().Version + "\n" + (blocked ? Blocked + "\n" : ""), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
}

/// <summary>
/// Require throws unless this is Windows with dokan2.dll loadable from System32 and its driver
/// answering with a version.
/// </summary>
public static class NativeDokan88 {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryExW(string name, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)] static extern IntPtr GetProcAddress(IntPtr module, string name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint DriverVersion();
    public static void Require() {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new IOException("Drive GalriLor memerlukan Windows dengan driver Dokan 2.");
        var module = LoadLibraryExW("dokan2.dll", IntPtr.Zero, 0x00000800);
        if (module == IntPtr.Zero) { var error = Marshal.GetLastWin32Error(); throw new IOException(error == 1275 ? "Windows memblokir komponen drive (kode 1275)." : "Komponen drive Dokan 2 belum terpasang.", new Win32Exception(error)); }
        var proc = GetProcAddress(module, "DokanDriverVersion");
        if (proc == IntPtr.Zero || ((DriverVersion)Marshal.GetDelegateForFunctionPointer(proc, typeof(DriverVersion)))() == 0) throw new IOException("Driver Dokan 2 belum berjalan.");
    }
}
