/*
 * Throttles transfers to a byte rate shared through one pacer. Uploads write a byte array and
 * downloads copy a stream, both in 16 KiB chunks, and each chunk reserves time on the pacer before
 * it is written. The pacer keeps a running due time behind a one-slot semaphore, so concurrent
 * callers take turns. Downloads also time out stalled reads and enforce the expected length.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public sealed class BandwidthPacer75
{
    private readonly long bytesPerSecond;
    private readonly Func<double> milliseconds;
    private readonly Func<int, CancellationToken, Task> delay;
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Clock time in milliseconds when the last reserved byte is due to finish.
    /// </summary>
    private double next;

    public BandwidthPacer75(int rateKib)
        : this(rateKib, Clock(), delegate(int ms, CancellationToken token) { return Task.Delay(ms, token); })
    {
    }

    internal BandwidthPacer75(int rateKib, Func<double> clock, Func<int, CancellationToken, Task> wait)
    {
        new BandwidthSettings75(rateKib, 0);
        // Multiplying by a long keeps large rates from overflowing int; for example, 64 KiB
        // becomes 65536 bytes per second.
        bytesPerSecond = rateKib * 1024L;
        milliseconds = clock;
        delay = wait;
    }

    private static Func<double> Clock()
    {
        var watch = Stopwatch.StartNew();
        return delegate { return watch.Elapsed.TotalMilliseconds; };
    }

    public async Task WaitAsync(int count, CancellationToken token)
    {
        if (count < 0) throw new ArgumentOutOfRangeException("count");
        token.ThrowIfCancellationRequested();
        // A zero rate skips pacing entirely.
        if (count == 0 || bytesPerSecond == 0) return;
        // Only one caller may extend next at a time, so concurrent reservations line up back to
        // back.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Taking the later of next and now stops idle time from building credit for a burst. A
            // 16384-byte chunk at 65536 bytes per second adds 250 ms.
            next = Math.Max(next, milliseconds()) + count * 1000.0 / bytesPerSecond;
            for (; ; )
            {
                token.ThrowIfCancellationRequested();
                var wait = next - milliseconds();
                if (wait <= 0) break;
                // Jeda kecil membuat pembatalan responsif tanpa menggandakan throughput.
                await delay((int)Math.Min(250, Math.Max(1, Math.Ceiling(wait))), token).ConfigureAwait(false);
            }
        }
        catch
        {
            // Resetting the schedule to now drops the failed reservation, so later callers aren't
            // delayed by time that was never used.
            next = milliseconds();
            throw;
        }
        finally { gate.Release(); }
    }
}

public sealed class PacedUploadContent75 : HttpContent
{
    private readonly byte[] bytes;
    private readonly BandwidthPacer75 pacer;
    private readonly CancellationToken token;

    public PacedUploadContent75(byte[] content, BandwidthPacer75 limit, CancellationToken cancellation)
    {
        if (content == null || limit == null) throw new ArgumentNullException();
        bytes = content; pacer = limit; token = cancellation;
    }

    protected override bool TryComputeLength(out long length)
    {
        length = bytes.Length;
        return true;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        for (var offset = 0; offset < bytes.Length; )
        {
            var count = Math.Min(16 * 1024, bytes.Length - offset);
            // Every chunk waits for its slot before writing, so the pace holds across the whole
            // body.
            await pacer.WaitAsync(count, token).ConfigureAwait(false);
            await stream.WriteAsync(bytes, offset, count, token).ConfigureAwait(false);
            offset += count;
        }
    }
}

public static class DownloadStream75
{
    public static async Task Copy(Stream input, Stream output, long expected, BandwidthPacer75 pacer, CancellationToken token, Action transferGuard = null)
    {
        if (expected < 0) throw new ArgumentOutOfRangeException("expected");
        var bytes = new byte[16 * 1024];
        long actual = 0;
        for (; ; )
        {
            if (transferGuard != null) transferGuard();
            int count;
            using (var guard = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The timer restarts for every read, so only a single read that stalls for 90
                // seconds is cancelled. The caller's token can still cancel the read at any time.
                guard.CancelAfter(TimeSpan.FromSeconds(90));
                count = await input.ReadAsync(bytes, 0, bytes.Length, guard.Token).ConfigureAwait(false);
            }
            if (transferGuard != null) transferGuard();
            if (count == 0) break;
            // This check runs before pacing and writing, so bytes past the expected length never
            // reach output.
            if (count > expected - actual) throw new IOException("Unduhan lebih besar dari metadata.");
            await pacer.WaitAsync(count, token).ConfigureAwait(false);
            if (transferGuard != null) transferGuard();
            await output.WriteAsync(bytes, 0, count, token).ConfigureAwait(false);
            actual += count;
        }
        // A stream that ends early is rejected here.
        if (actual != expected) throw new IOException("Ukuran unduhan tidak lengkap.");
    }
}
