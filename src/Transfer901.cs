/*
 * Scheduling for transfers the user opens (Explorer placeholders). BackgroundTransferQueue901 counts
 * the opened transfers that are waiting or running, and those deferred by a changed preference.
 * TransferControl901 hands out at most two open slots at a time: BeginNormal returns a slot
 * whose WaitAsync waits for a free one (Cancelled tells that the caller's token ended the wait), and
 * EndOpen gives it back. PreferenceChanged reports that the transfer-speed settings file changed
 * since the last slot was requested, in which case the caller defers instead of cancelling.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public static class BackgroundTransferQueue901 {
    static int normal, deferred;
    public static void Normal() { Interlocked.Increment(ref normal); }
    /// <summary>
    /// Ends one opened transfer; deferred counts the ones that gave way to a changed preference.
    /// </summary>
    public static void Release(bool wasDeferred) { if (Interlocked.Decrement(ref normal) < 0) Interlocked.Exchange(ref normal, 0); if (wasDeferred) Interlocked.Increment(ref deferred); }
}

public static class TransferControl901 {
    static readonly SemaphoreSlim open = new SemaphoreSlim(2, 2);
    static DateTime preference = Stamp();
    static DateTime Stamp() { try { var path = Galrilor171.TransferPreferenceFile901; return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; } catch (Exception) { return DateTime.MinValue; } }
    public sealed class Slot {
        readonly CancellationToken begin;
        public bool Cancelled { get; private set; }
        internal Slot(CancellationToken stop) { begin = stop; }
        public async Task WaitAsync(CancellationToken stop) {
            try { await open.WaitAsync(stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { Cancelled = begin.IsCancellationRequested || stop.IsCancellationRequested; throw; }
        }
    }
    public static Slot BeginNormal(CancellationToken stop) { preference = Stamp(); return new Slot(stop); }
    public static void EndOpen(CancellationToken stop) { open.Release(); }
    public static bool PreferenceChanged() { return Stamp() != preference; }
}

public sealed class BackgroundWorkDeferred901 : IOException {
    public BackgroundWorkDeferred901() : base("Unduhan ditunda karena pengaturan transfer berubah. Buka file kembali.") { }
}

public sealed class TransferCancelledException463 : OperationCanceledException {
    public TransferCancelledException463() : base("Unduhan dibatalkan.") { }
}
