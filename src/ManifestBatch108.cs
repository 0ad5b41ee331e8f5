/*
 * Holds one copied manifest list for a bound key and credential object and hands out fresh copies,
 * refetching through the caller's delegate once the snapshot expires or the binding changes. Begin
 * and End bracket a cycle, and every Begin, End or Invalidate bumps a generation counter so that a
 * fetch already in flight cannot store its result afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Caches one authenticated manifest view for up to 30 seconds.
/// A changed credential or workspace invalidates it.
/// </summary>
public sealed class ManifestBatch108 {
  private bool active;
  private string binding;
  private object session;
  private int generation;
  private List<SyncItem171> snapshot;
  private DateTime expires;
  private readonly Func<DateTime> clock;

  public ManifestBatch108() : this(() => DateTime.UtcNow) { }
  public ManifestBatch108(Func<DateTime> now) { clock = now; }
  public void Begin(string key, object credential) { Invalidate(); active = true; binding = key; session = credential; }
  public void End() { active = false; binding = null; session = null; Invalidate(); }
  public void Invalidate() { generation++; snapshot = null; expires = DateTime.MinValue; }

  /// <summary>
  /// Each item is rebuilt field by field, so editing or clearing a returned list cannot reach the
  /// stored snapshot.
  /// </summary>
  private static List<SyncItem171> Copy(IEnumerable<SyncItem171> source) {
    return source.Select(n => new SyncItem171 {
      Id=n.Id, Parent=n.Parent, Name=n.Name, Path=n.Path, Hash=n.Hash,
      State=n.State, Version=n.Version, Size=n.Size, Folder=n.Folder
    }).ToList();
  }
  private bool Bound(string key, object credential) {
    // The credential must be the very object given to Begin; an equal but different object, or
    // null, never matches.
    return active && !string.IsNullOrEmpty(key) && key == binding && credential != null && object.ReferenceEquals(credential, session);
  }

  public async Task<List<SyncItem171>> Get(string key, object credential, Func<Task<List<SyncItem171>>> fetch) {
    // Expiry is strict: a snapshot stored at T is served before T+30 s and refetched at exactly
    // T+30 s.
    if (Bound(key, credential) && snapshot != null && clock() < expires) return Copy(snapshot);
    int ticket = generation;
    List<SyncItem171> remote = await fetch();
    // A fetch that throws leaves the snapshot untouched; one that finishes after an invalidation,
    // or for another key, is returned but not stored.
    if (ticket == generation && Bound(key, credential)) {
      snapshot = Copy(remote);
      expires = clock().AddSeconds(30);
    }
    return Copy(remote);
  }
}

/// <summary>
/// One adaptive interval for polling.  Changes wake it promptly;
/// repeated failures back off sharply.
/// </summary>
public static class SyncPacing108 {
  /// <summary>
  /// Four failing cycles without progress give streak 1 to 4 and delays of 60, 120, 240, then
  /// min(300, 480) = 300 seconds; further failures stay at 300.
  /// </summary>
  public static int Next(bool changed, bool issue, bool progressed, double elapsed, ref int streak) {
    streak = issue && !progressed ? Math.Min(4, streak + 1) : 0;
    if (changed) { streak = 0; return 3; }
    // The healthy delay is twice the elapsed time clamped to 30..120: 45 gives 90, and 600 gives
    // 1200, which clamps to 120.
    int healthy = Math.Max(30, Math.Min(120, (int)Math.Ceiling(elapsed * 2)));
    if (issue) return Math.Max(healthy, Math.Min(300, 60 * (1 << Math.Max(0, streak - 1))));
    return healthy;
  }
}
