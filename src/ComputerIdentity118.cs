/*
 * Checks a stored computer identity record, picks a display label for a sync folder, and maps a
 * pair's enabled flag and latest report onto one status text; the three helpers share no state.
 * ShouldPublish, RegisterBody and Published serve PublishComputer118: an enabled mirror pair is
 * published once (or again when forced), the body carries the computers118 schema, the device id
 * and name plus the machine facts, and the published copy is flagged so it is not sent again.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class ComputerIdentity118 {
  public const string Schema = "galrilor-computer118-identity";

  public static string Parse(Dictionary<string, object> data) {
    object schema, device;
    Guid id;
    // Null data, a foreign schema, or a device that is absent, not a string, not in hyphenated
    // GUID form or all zeros all end in the same IOException, and no new identity is made.
    if (data == null || !data.TryGetValue("schema", out schema) || !Equals(schema, Schema) ||
        !data.TryGetValue("device", out device) || !(device is string) ||
        !Guid.TryParseExact((string)device, "D", out id) || id == Guid.Empty) {
      throw new IOException("Identitas komputer perlu diperiksa.");
    }
    return id.ToString("D");
  }

  public static string Label(string path, IEnumerable<KeyValuePair<string, string>> known) {
    // Both sides become full paths without trailing separators and are compared ignoring case, so
    // the first known entry with a matching path wins.
    string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    foreach (KeyValuePair<string, string> item in known) {
      if (!string.IsNullOrEmpty(item.Value) &&
          string.Equals(full, Path.GetFullPath(item.Value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase)) {
        return item.Key;
      }
    }
    // Never let a user-supplied folder display path masquerade as a Windows
    // known folder (for example a project folder under OneDrive\Documents).
    string name = Path.GetFileName(full);
    return name.Length > 160 ? name.Substring(0, 160) : name;
  }

  public static bool ShouldPublish(SyncPair171 pair, bool force) { return pair != null && pair.Enabled && (force || !pair.Published118); }

  public static SyncPair171 Published(SyncPair171 pair) { var copy = pair.Copy159(); copy.Published118 = true; return copy; }

  public static object RegisterBody(string machineId, string machineName, string driveKind, string client, string desktopVersion, string os, bool syncing, bool cloudFiles, string id) {
    return new { schema = "galrilor-computer118", device = Parse(new Dictionary<string, object> { { "schema", Schema }, { "device", id } }), name = machineName, roots = new object[0],
      machine = machineId, drive = driveKind, client = client, desktop = desktopVersion, os = os, syncing = syncing, cloud_files = cloudFiles };
  }

  public static string Status(bool enabled, SyncReport171 r) {
    if (!enabled) return "Dijeda";
    if (r == null) return "Menunggu pemeriksaan";
    if (r.Status == "RUNNING") return "Menyinkronkan";
    // SYNC_OK counts as checked only with zero attention; with Attention 1 it falls through to the
    // last line and reads as needing attention, while ROOT_UNAVAILABLE is named even when
    // attention is set.
    if (r.Status == "SYNC_OK" && r.Attention == 0) return "Sudah diperiksa";
    if (r.Status == "ROOT_UNAVAILABLE") return "Folder pasangan tidak tersedia";
    return r.Attention > 0 || r.Status == "RETRY_PENDING" ? "Perlu perhatian" : "Menunggu pemeriksaan";
  }
}
