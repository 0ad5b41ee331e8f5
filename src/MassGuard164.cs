/*
 * Rate-limits changes per folder-pair key with a sliding window. Note records each change and
 * returns false once more than Limit164 changes fall within Window164. Allow exempts a pair and
 * clears its history, Rearm ends the exemption, and Forget drops both. All state is shared statics
 * guarded by one lock.
 */
using System;
using System.Collections.Generic;

public static class MassGuard164 {
  public static int Limit164 = 200;
  public static TimeSpan Window164 = TimeSpan.FromMinutes(10d);
  private static readonly object gate = new object();
  private static readonly Dictionary<string, Queue<DateTime>> seen = new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);
  private static readonly HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal);

  public static bool Note(string pair, DateTime now) {
    lock (gate) {
      // Exempt pairs record nothing, so counting starts again from zero after Rearm.
      if (allowed.Contains(pair)) return true;
      Queue<DateTime> times;
      if (!seen.TryGetValue(pair, out times)) seen[pair] = times = new Queue<DateTime>();
      while (times.Count > 0 && now - times.Peek() > Window164) times.Dequeue();
      times.Enqueue(now);
      return times.Count <= Limit164;
    }
  }

  public static void Allow(string pair) {
    lock (gate) {
      allowed.Add(pair);
      seen.Remove(pair);
    }
  }

  public static void Rearm(string pair) {
    lock (gate) {
      allowed.Remove(pair);
    }
  }

  public static void Forget(string pair) {
    lock (gate) {
      allowed.Remove(pair);
      seen.Remove(pair);
    }
  }
}
