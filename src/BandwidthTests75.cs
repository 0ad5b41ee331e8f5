/*
 * Runs a self-check suite for bandwidth limiting and writes a JSON pass/fail report. Each test
 * goes through the record delegate in Run, which turns any exception into a FAIL entry, so one
 * failing check never stops the rest. Settings tests each get a throwaway temp directory. Pacer
 * tests inject a simulated clock whose Delay only advances a counter, so rate arithmetic is
 * checked exactly and instantly; one test uses real time to check that parallel uploads share a
 * limit. Rejection tests accept only IOException, so any other exception type counts as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class BandwidthTests75
{
    /// <summary>
    /// Simulated time source: the pacer reads Now through a delegate and sleeps through Delay, so
    /// waits cost no wall time and elapsed budgets can be compared exactly.
    /// </summary>
    private sealed class Clock
    {
        public double Now;
        public int Delays;
        /// <summary>
        /// Checks cancellation before advancing, so a cancelled wait never adds time; then moves
        /// Now forward by the requested milliseconds, counts the call and returns an
        /// already-completed task.
        /// </summary>
        public Task Delay(int ms, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Now += ms;
            Delays++;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Builds a pacer at the given KiB/s rate bound to this clock; pacer tests compare Now
        /// against bytes * 1000 / (rate * 1024), e.g. 16384 bytes at 32 KiB/s is 500 ms.
        /// </summary>
        public BandwidthPacer75 Pacer(int rate)
        {
            return new BandwidthPacer75(rate, () => Now, Delay);
        }
    }

    /// <summary>
    /// Gives each settings test its own temp directory with a GUID suffix, so tests never see each
    /// other's files; Dispose deletes it recursively, including any directory a test creates at the
    /// settings path.
    /// </summary>
    private sealed class Fixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galrilor-bandwidth75-" + Guid.NewGuid().ToString("N"));
        public string FileName { get { return Path.Combine(Root, "bandwidth75.json"); } }
        public Fixture()
        {
            Directory.CreateDirectory(Root);
        }
        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Assertion helper; record catches the thrown exception and reports only its type name.
    /// </summary>
    private static void Need(bool ok)
    {
        if (!ok) throw new Exception("ASSERTION_FAILED");
    }

    /// <summary>
    /// Passes only when the action throws IOException; any other exception propagates and fails the
    /// test as an unexpected error, and no exception at all fails it through Need.
    /// </summary>
    private static void Reject(Action action)
    {
        var rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Need(rejected);
    }

    /// <summary>
    /// Input stream that returns at most 7 bytes per ReadAsync, forcing short reads; 103 bytes need
    /// at least 15 reads (14 of 7 and one of 5).
    /// </summary>
    private sealed class Fragments : MemoryStream
    {
        public Fragments(byte[] bytes) : base(bytes) { }

        public override Task<int> ReadAsync(byte[] b, int at, int count, CancellationToken token)
        {
            return base.ReadAsync(b, at, Math.Min(7, count), token);
        }
    }

    /// <summary>
    /// Output whose every asynchronous write throws IOException, used to see what upload content
    /// does after its first write fails.
    /// </summary>
    private sealed class FailedOutput : MemoryStream
    {
        public override Task WriteAsync(byte[] b, int at, int count, CancellationToken token)
        {
            throw new IOException("SYNTHETIC_WRITE_FAILURE");
        }
    }

    /// <summary>
    /// Hex SHA-256 of a byte array, used to compare payloads by content.
    /// </summary>
    private static string Hash(byte[] value)
    {
        using (SHA256 algorithm = SHA256.Create())
        {
            return BitConverter.ToString(algorithm.ComputeHash(value));
        }
    }
    /// <summary>
    /// Deterministic payload whose bytes cycle through 0..250, so a dropped, repeated or reordered
    /// block changes the hash.
    /// </summary>
    private static byte[] Payload(int size)
    {
        return Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray();
    }

    /// <summary>
    /// Passes only when the action throws OperationCanceledException or a subclass of it.
    /// </summary>
    private static void Cancelled(Action action)
    {
        var ok = false;
        try { action(); }
        catch (OperationCanceledException) { ok = true; }
        Need(ok);
    }

    /// <summary>
    /// Runs every test in order, writes the report to destination and returns 0 when all passed and
    /// 1 otherwise, usable as a process exit code.
    /// </summary>
    public static int Run(string destination)
    {
        var tests = new List<object>();
        var passed = true;
        // Wraps one test: PASS on normal return, otherwise FAIL with only the exception type name;
        // any failure clears passed for the whole run.
        Action<string, Action> record = (name, body) =>
        {
            try { body(); tests.Add(new { name = name, status = "PASS" }); }
            catch (Exception exception) { passed = false; tests.Add(new { name = name, status = "FAIL", error = exception.GetType().Name }); }
        };
        // A missing settings file must load as 0/0, meaning no limit in either direction.
        record("missing_settings_defaults_unlimited", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                var loaded = BandwidthStore75.Load(fixture.FileName);
                Need(
                    loaded.UploadKib == 0 &&
                    loaded.DownloadKib == 0
                );
            }
        });
        record("settings_persist_both_directions", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                BandwidthStore75.Save(
                    fixture.FileName,
                    new BandwidthSettings75(512, 1024)
                );
                var loaded = BandwidthStore75.Load(fixture.FileName);
                Need(
                    loaded.UploadKib == 512 &&
                    loaded.DownloadKib == 1024
                );
            }
        });
        // Saving twice to the same path must keep the second value and leave exactly one file in
        // the directory, so Save may not leave temporary or backup files behind.
        record("settings_atomic_replace_and_no_temp_left", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                BandwidthStore75.Save(
                    fixture.FileName,
                    new BandwidthSettings75(32, 64)
                );
                BandwidthStore75.Save(
                    fixture.FileName,
                    new BandwidthSettings75(0, 2048)
                );
                Need(BandwidthStore75.Load(fixture.FileName).DownloadKib == 2048 &&
                    Directory.GetFiles(fixture.Root).Length == 1);
            }
        });
        record("settings_reject_negative", () => Reject(() =>
            new BandwidthSettings75(-1, 0)));
        // 31 KiB/s is one below the accepted minimum; at that rate a single 256 KiB aligned chunk
        // would take about 8258 ms, over the 8000 ms bound checked in
        // chunk_duration_bounded_for_low_limit.
        record("settings_reject_unsafe_slow_chunk_rate", () => Reject(() =>
            new BandwidthSettings75(31, 0)));
        // 32 is the lowest and 1048576 the highest accepted KiB/s value; 0 means unlimited, as the
        // defaults test shows.
        record("settings_accept_minimum_and_maximum", () =>
            Need(new BandwidthSettings75(32, 1048576).DownloadKib ==
                1048576));
        record("settings_reject_above_maximum", () => Reject(() =>
            new BandwidthSettings75(0, 1048577)));
        // The Parse tests require strict JSON: both directions present, integer numbers only (no
        // strings or fractions) and the exact schema name; each violation must fail with
        // IOException.
        record("settings_reject_missing_direction", () => Reject(() =>
            BandwidthStore75.Parse(
                "{\"schema\":\"galrilor-bandwidth75\",\"upload_kib\":128}"
            )));
        record("settings_reject_string_instead_of_number", () => Reject(() =>
            BandwidthStore75.Parse(
                "{\"schema\":\"galrilor-bandwidth75\"," +
                "\"upload_kib\":\"128\",\"download_kib\":0}"
            )));
        record("settings_reject_fractional_value", () => Reject(() =>
            BandwidthStore75.Parse(
                "{\"schema\":\"galrilor-bandwidth75\"," +
                "\"upload_kib\":128.5,\"download_kib\":0}"
            )));
        record("settings_reject_unknown_schema", () => Reject(() =>
            BandwidthStore75.Parse(
                "{\"schema\":\"future\",\"upload_kib\":128," +
                "\"download_kib\":0}"
            )));
        // A corrupt file must raise IOException rather than fall back to unlimited, and Load must
        // neither overwrite nor repair it.
        record("settings_corruption_not_silently_unlimited", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                File.WriteAllText(fixture.FileName, "broken");
                Reject(() => BandwidthStore75.Load(fixture.FileName));
                Need(File.ReadAllText(fixture.FileName) == "broken");
            }
        });
        // 4097 ASCII characters make a 4097-byte file, which Load must refuse.
        record("settings_reject_oversized_file", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                File.WriteAllText(
                    fixture.FileName,
                    new string('x', 4097)
                );
                Reject(() =>
                    BandwidthStore75.Load(fixture.FileName));
            }
        });
        // A directory sitting at the settings path must surface as IOException, not as some other
        // exception type.
        record("settings_reject_directory_at_file_path", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                Directory.CreateDirectory(fixture.FileName);
                Reject(() =>
                    BandwidthStore75.Load(fixture.FileName));
            }
        });
        // 7340051 bytes is 7 MiB plus 19. For each rate, walking the file with UploadChunkSize
        // must give positive chunks of at most 4 MiB, every chunk but the last a multiple of 256
        // KiB, summing exactly to the total.
        record("chunk_alignment_preserves_relay_and_final_remainder", () =>
        {
            foreach (var rate in new[] { 0, 32, 48, 96, 512, 1048576 })
            {
                var remaining = 7340051L;
                var offset = 0L;
                while (offset < remaining)
                {
                    var next = BandwidthSettings75.UploadChunkSize(
                        remaining - offset,
                        rate
                    );
                    Need(
                        next > 0 &&
                        next <= 4194304 &&
                        (offset + next == remaining || next % (256 * 1024) == 0)
                    );
                    offset += next;
                }
                Need(offset == remaining);
            }
        });
        // Bounds the time one chunk takes at the configured rate to 8 seconds. At 32 KiB/s, 256
        // KiB takes exactly 8000 ms, so together with the 256 KiB alignment the chunk must be
        // exactly 262144 bytes.
        record("chunk_duration_bounded_for_low_limit", () =>
        {
            foreach (var rate in new[] { 32, 48, 64, 96, 512 })
            {
                var size = BandwidthSettings75.UploadChunkSize(
                    100 * 1000 * 1000,
                    rate
                );
                Need(size * 1000.0 / (rate * 1024) <= 8000);
            }
        });
        // With no limit (rate 0), a 9 MiB remainder still gets the full 4194304-byte chunk.
        record("unlimited_keeps_original_four_mib_chunks", () =>
            Need(BandwidthSettings75.UploadChunkSize(9 * 1024 * 1024, 0) ==
                4194304));
        // An unlimited pacer must return without calling Delay at all.
        record("pacer_unlimited_does_not_delay", () =>
        {
            var clock = new Clock();
            clock.Pacer(0).WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            Need(clock.Delays == 0);
        });
        // Four 16384-byte waits total 65536 bytes, which at 32768 bytes per second is 2000 ms; the
        // window under 2004 ms allows only rounding, not an extra wait.
        record("pacer_exact_elapsed_budget", () =>
        {
            var clock = new Clock();
            var pacer = clock.Pacer(32);
            for (var i = 0; i < 4; i++)
                pacer.WaitAsync(16384, CancellationToken.None)
                    .GetAwaiter().GetResult();
            Need(clock.Now >= 2000 && clock.Now < 2004);
        });
        // After 60 s of idle time, the next 16384-byte wait must still take at least 500 ms, so
        // idle time is not banked as burst credit.
        record("pacer_idle_does_not_accumulate_burst", () =>
        {
            var clock = new Clock();
            var pacer = clock.Pacer(32);
            pacer.WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            clock.Now += 60000;
            var before = clock.Now;
            pacer.WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            Need(clock.Now - before >= 500);
        });
        // The first part cancels the token inside the first Delay call, so cancellation lands
        // mid-wait; the second part cancels before the call. In both cases a later uncancelled
        // 16384-byte wait must still complete and be delayed by at least 500 ms.
        record("pacer_cancelled_wait_releases_queue", () =>
        {
            using (var stop = new CancellationTokenSource())
            {
                var cancelledClock = 0.0;
                var cancelledDelayCalls = 0;
                Func<int, CancellationToken, Task> advancingDelay =
                    (ms, ct) =>
                    {
                        // Cancels only on the first call; every call then checks the token it was
                        // given.
                        if (cancelledDelayCalls++ == 0) stop.Cancel();
                        ct.ThrowIfCancellationRequested();
                        cancelledClock += ms;
                        return Task.FromResult(0);
                    };
                var cancelledPacer = new BandwidthPacer75(
                    32,
                    () => cancelledClock,
                    advancingDelay
                );
                Cancelled(() => cancelledPacer.WaitAsync(
                    16384,
                    stop.Token
                ).GetAwaiter().GetResult());
                cancelledPacer.WaitAsync(16384, CancellationToken.None)
                    .GetAwaiter().GetResult();
                Need(cancelledClock >= 500);
            }
            var clock = new Clock();
            var pacer = clock.Pacer(32);
            using (var stop = new CancellationTokenSource())
            {
                stop.Cancel();
                Cancelled(() => pacer.WaitAsync(
                    16384,
                    stop.Token
                ).GetAwaiter().GetResult());
            }
            pacer.WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            Need(clock.Now >= 500);
        });
        // 262151 bytes is 256 KiB plus 7. The content must report that exact length, copy the
        // bytes unchanged, and advance simulated time by at least bytes * 1000 / 32768, about
        // 8000.2 ms.
        record("upload_content_preserves_length_and_checksum", () =>
        {
            var bytes = Payload(262151);
            var clock = new Clock();
            using (var content = new PacedUploadContent75(
                bytes,
                clock.Pacer(32),
                CancellationToken.None
            ))
            using (var output = new MemoryStream())
            {
                Need(content.Headers.ContentLength == bytes.Length);
                content.CopyToAsync(output).GetAwaiter().GetResult();
                Need(
                    Hash(output.ToArray()) == Hash(bytes) &&
                    clock.Now >= bytes.Length * 1000.0 / (32 * 1024)
                );
            }
        });
        // Pacing all 32768 bytes at 32 KiB/s would cost 1000 ms. The failure must propagate from
        // CopyToAsync, and staying under 1000 ms shows the content does not go on pacing the rest
        // of the payload after the write throws.
        record("upload_write_failure_is_not_replayed", () =>
        {
            var clock = new Clock();
            using (var content = new PacedUploadContent75(
                Payload(32768),
                clock.Pacer(32),
                CancellationToken.None
            ))
            using (var output = new FailedOutput())
            {
                var failed = false;
                try { content.CopyToAsync(output).GetAwaiter().GetResult(); }
                catch (Exception) { failed = true; }
                Need(failed && clock.Now < 1000);
            }
        });
        // 65539 bytes at 32 KiB/s must cost at least about 2000.1 ms of simulated time, and the
        // copy must match the source by hash.
        record("download_preserves_bytes_and_checksum", () =>
        {
            var bytes = Payload(65539);
            var clock = new Clock();
            using (var input = new MemoryStream(bytes))
            using (var output = new MemoryStream())
            {
                DownloadStream75.Copy(
                    input,
                    output,
                    bytes.Length,
                    clock.Pacer(32),
                    CancellationToken.None,
                    null
                ).GetAwaiter().GetResult();
                Need(Hash(bytes) == Hash(output.ToArray()) &&
                    clock.Now >= bytes.Length * 1000.0 / (32 * 1024));
            }
        });
        // With reads capped at 7 bytes, 103 bytes cost about 3.1 ms at 32 KiB/s, so a clock under
        // 100 ms shows the pacer is charged for the bytes actually read.
        record("download_counts_actual_short_reads", () =>
        {
            var bytes = Payload(103);
            var clock = new Clock();
            using (var input = new Fragments(bytes))
            using (var output = new MemoryStream())
            {
                DownloadStream75.Copy(
                    input,
                    output,
                    bytes.Length,
                    clock.Pacer(32),
                    CancellationToken.None,
                    null
                ).GetAwaiter().GetResult();
                Need(
                    output.ToArray().SequenceEqual(bytes) &&
                    clock.Now < 100
                );
            }
        });
        // Expected length is 11 but the body has 10 bytes, so Copy must throw IOException when
        // input ends early.
        record("download_rejects_truncated_body", () =>
        {
            using (var input = new MemoryStream(new byte[10]))
            using (var output = new MemoryStream())
                Reject(() => DownloadStream75.Copy(
                    input,
                    output,
                    11,
                    new BandwidthPacer75(0),
                    CancellationToken.None,
                    null
                ).GetAwaiter().GetResult());
        });
        // A body longer than the expected 10 bytes must be rejected with nothing written, so the
        // excess must be caught before any output.
        record("download_rejects_excess_body_before_write", () =>
        {
            using (var input = new MemoryStream(new byte[11]))
            using (var output = new MemoryStream())
            {
                Reject(() => DownloadStream75.Copy(
                    input,
                    output,
                    10,
                    new BandwidthPacer75(0),
                    CancellationToken.None,
                    null
                ).GetAwaiter().GetResult());
                Need(output.Length == 0);
            }
        });
        // A token cancelled before the call must raise OperationCanceledException and leave the
        // output untouched.
        record("download_cancellation_leaves_output_empty", () =>
        {
            using (var stop = new CancellationTokenSource())
            using (var input = new MemoryStream(new byte[10]))
            using (var output = new MemoryStream())
            {
                stop.Cancel();
                Cancelled(() => DownloadStream75.Copy(
                    input,
                    output,
                    10,
                    new BandwidthPacer75(32),
                    stop.Token,
                    null
                ).GetAwaiter().GetResult());
                Need(output.Length == 0);
            }
        });
        // Each direction has its own pacer: 16384 bytes costs exactly 500 ms at 32 KiB/s and 250
        // ms at 64 KiB/s, and neither affects the other.
        record("separate_direction_budgets", () =>
        {
            var upload = new Clock();
            var download = new Clock();
            upload.Pacer(32).WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            download.Pacer(64).WaitAsync(16384, CancellationToken.None)
                .GetAwaiter().GetResult();
            Need(upload.Now == 500 && download.Now == 250);
        });
        // Uses real time. Two 32768-byte uploads through one shared 32 KiB/s pacer total 65536
        // bytes, about 2000 ms; the 1950 ms floor leaves room for timer slack, and both outputs
        // must still match the payload. The test takes about two seconds of wall time.
        record("parallel_uploads_share_one_real_time_limit", () =>
        {
            var limit = new BandwidthPacer75(32);
            var bytes = Payload(32768);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using (var one = new PacedUploadContent75(
                bytes,
                limit,
                CancellationToken.None
            ))
            using (var two = new PacedUploadContent75(
                bytes,
                limit,
                CancellationToken.None
            ))
            using (var outputOne = new MemoryStream())
            using (var outputTwo = new MemoryStream())
            {
                Task.WhenAll(
                    one.CopyToAsync(outputOne),
                    two.CopyToAsync(outputTwo)
                ).GetAwaiter().GetResult();
                Need(
                    watch.Elapsed.TotalMilliseconds >= 1950 &&
                    outputOne.ToArray().SequenceEqual(bytes) &&
                    outputTwo.ToArray().SequenceEqual(bytes)
                );
            }
        });
        // The report is UTF-8 without a byte order mark; fixture_mode and network_enabled are
        // fixed flags, and tests keeps run order.
        File.WriteAllText(destination, new JavaScriptSerializer().Serialize(new
        {
            schema = "galrilor-bandwidth75-tests",
            revision = "R75",
            status = passed ? "PASS" : "FAIL",
            fixture_mode = true,
            network_enabled = false,
            tests = tests
        }), new UTF8Encoding(false));
        return passed ? 0 : 1;
    }
}
