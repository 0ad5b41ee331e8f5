/*
 * Answers whether a path's drive is formatted NTFS, caching each root's answer for 60 seconds in a
 * map keyed case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class LocalVolume163 {
  private static readonly Dictionary<string, Tuple<bool, DateTime>> ntfs = new Dictionary<string, Tuple<bool, DateTime>>(StringComparer.OrdinalIgnoreCase);

  public static bool Ntfs(string path) {
    string root = Path.GetPathRoot(path) ?? "";
    DateTime now = DateTime.UtcNow;
    Tuple<bool, DateTime> cached;
    lock (ntfs) {
      if (ntfs.TryGetValue(root, out cached) && (now - cached.Item2).TotalSeconds < 60d) return cached.Item1;
    }
    // The drive is queried outside the lock so a slow drive doesn't block lookups for other roots;
    // two concurrent misses may both query, and the later write wins.
    bool result = new DriveInfo(root).DriveFormat == "NTFS";
    lock (ntfs) {
      ntfs[root] = Tuple.Create(result, now);
    }
    return result;
  }
}
