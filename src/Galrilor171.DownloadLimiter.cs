/*
 * Sliding-window limiter for download starts, holding recent start times in a queue guarded by
 * downloadGate157.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    // At most 110 downloads start within any 60 seconds.
    async Task WaitForDownloadSlot157()
    {
        while (true)
        {
            TimeSpan wait;
            lock (downloadGate157)
            {
                DateTime now = DateTime.UtcNow;
                while (downloadWindow157.Count > 0 && (now - downloadWindow157.Peek()).TotalSeconds >= 60d)
                    downloadWindow157.Dequeue();
                if (downloadWindow157.Count < 110)
                {
                    downloadWindow157.Enqueue(now);
                    return;
                }
                // Sleep until the oldest start leaves the window, plus 50 ms; an oldest start 45 s
                // ago gives 15.05 s.
                wait = TimeSpan.FromSeconds(60d) - (now - downloadWindow157.Peek()) + TimeSpan.FromMilliseconds(50d);
            }
            RequireSyncActive100();
            // The delay runs outside the lock, and the loop re-checks because another caller may
            // take the freed slot.
            await Task.Delay(wait);
        }
    }
}
