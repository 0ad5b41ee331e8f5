/*
 * Machine facts sent when this computer registers: the Windows machine id (the MachineGuid value
 * under HKLM\SOFTWARE\Microsoft\Cryptography, read from the 64-bit view) and the computer name.
 * Off Windows, or when the value cannot be read, the id is empty.
 */
using System;
using Microsoft.Win32;

public static class SyncStore171 {
    public static string MachineId() {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "";
        try {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key == null ? "" : Convert.ToString(key.GetValue("MachineGuid", ""));
        } catch (Exception) { return ""; }
    }
    public static string MachineName() { return Environment.MachineName; }
}
