/*
 * Serves placeholder files under one registered sync root by registering fetch and cancel
 * callbacks with the Cloud Files API. Each fetch is checked against the root's file id and
 * identity, counted against a limit of eight in-flight requests, and then handed to a background
 * task. That task downloads through the supplied delegate, verifies size and hash, and writes the
 * requested range back in 1 MiB chunks. Cancel callbacks and Dispose share the pending list under
 * one lock, so they can signal the tokens of running downloads. Every failure is counted, reported
 * back to Windows with a failure status, and passed to the message callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

    public sealed class StreamConnection160 : IDisposable
    {
        private readonly string root, identity;
        private readonly Supply source;
        private readonly Action<string> note;
        private readonly Action<Identity160, long> opened;
        /// <summary>
        /// Kept in fields so the delegates stay reachable for as long as native code holds the
        /// function pointers made from them.
        /// </summary>
        private readonly ExplorerNative82.Callback fetch, cancel;
        private readonly object gate = new object();
        private readonly List<Pending> pending = new List<Pending>();
        private long key, rootId;
        private bool stopped;
        public delegate Task<string> Supply(Identity160 file, Action<long> progress, CancellationToken stop);
        private sealed class Pending { public long Transfer; public CancellationTokenSource Stop = new CancellationTokenSource(); }
        /// <summary>
        /// Public fields changed only through Interlocked, so readers may see values that are
        /// slightly stale.
        /// </summary>
        public int FetchCount, FailureCount, CompletedCount;
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32), DllImport("CldApi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfConnectSyncRoot(string path, [In] ExplorerNative82.CallbackRegistration[] callbacks, IntPtr context, uint flags, out long key);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32), DllImport("CldApi.dll", ExactSpelling = true)]
        private static extern int CfDisconnectSyncRoot(long key);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32), DllImport("CldApi.dll", ExactSpelling = true)]
        private static extern int CfExecute(ref ExplorerNative82.Operation operation, ref ExplorerNative82.TransferParams parameters);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32), DllImport("CldApi.dll", ExactSpelling = true)]
        private static extern int CfReportProviderProgress(long connection, long transfer, long total, long completed);
        /// <summary>
        /// Any negative HRESULT becomes an IOException whose message includes the hex code, e.g.
        /// -2147024891 gives 0x80070005.
        /// </summary>
        private static void Hr(int value, string action) { if (value < 0) throw new IOException(action + " (Windows 0x" + ((uint)value).ToString("X8") + ")."); }
        public StreamConnection160(string directory, string rootIdentity, Supply supply, Action<string> message,
            Action<Identity160, long> completed = null, bool implicitSelf = false)
        {
            root = directory; identity = rootIdentity; source = supply; note = message; opened = completed;
            ExplorerNative82.RequirePlatform(root);
            // Must succeed before connecting, because Fetch compares every request's root file id
            // against this value.
            rootId = ExplorerNative82.OwnedRoot(root, identity);
            fetch = Fetch; cancel = Cancel;
            // Callback types: 0 = fetch data, 2 = cancel fetch data, uint.MaxValue = end of table.
            var callbacks = new[]
            {
                new ExplorerNative82.CallbackRegistration { Type = 0, Function = Marshal.GetFunctionPointerForDelegate(fetch) },
                new ExplorerNative82.CallbackRegistration { Type = 2, Function = Marshal.GetFunctionPointerForDelegate(cancel) },
                new ExplorerNative82.CallbackRegistration { Type = uint.MaxValue }
            };
            // The out key is the connection handle that Dispose later disconnects; implicitSelf
            // only decides whether flag 8 is added to 4.
            Hr(CfConnectSyncRoot(root, callbacks, IntPtr.Zero, implicitSelf ? 4u : 4u | 8u, out key), "Koneksi folder streaming gagal");
        }
        public bool Connected { get { lock (gate) return !stopped && key != 0; } }

        private static ExplorerNative82.CallbackInfo ReadInfo(IntPtr pointer)
        {
            // Rejects a null pointer or a structure whose leading size field is under 152 bytes
            // before marshalling the whole struct.
            if (pointer == IntPtr.Zero || (uint)Marshal.ReadInt32(pointer) < 152) throw new IOException("Versi callback Cloud Files belum didukung.");
            return (ExplorerNative82.CallbackInfo)Marshal.PtrToStructure(pointer, typeof(ExplorerNative82.CallbackInfo));
        }
        private static string Blob(IntPtr value, uint size)
        {
            // Identities must be 1 to 256 bytes, and the strict UTF-8 decoder throws on malformed
            // bytes instead of substituting characters.
            if (value == IntPtr.Zero || size == 0 || size > 256) throw new IOException("Identitas Cloud Files tidak valid.");
            byte[] raw = new byte[size]; Marshal.Copy(value, raw, 0, raw.Length);
            return new UTF8Encoding(false, true).GetString(raw);
        }
        private void Execute(ExplorerNative82.CallbackInfo info, long offset, long length, IntPtr buffer, int status)
        {
            lock (gate)
            {
                // Once stopped, data transfers are refused, but nonzero failure statuses still go
                // through so Windows can finish the request.
                if (stopped && status == 0) throw new OperationCanceledException("Koneksi streaming dihentikan.");
                var operation = new ExplorerNative82.Operation
                {
                    Size = 48, Type = 0,
                    Connection = info.Connection, Transfer = info.Transfer, Request = info.Request
                };
                var parameters = new ExplorerNative82.TransferParams { Size = 40, Status = status, Buffer = buffer, Offset = offset, Length = length };
                // Holding gate serialises every CfExecute call across all background tasks and
                // against Dispose.
                Hr(CfExecute(ref operation, ref parameters), "Pengiriman isi file gagal");
            }
        }
        private void Cancel(IntPtr value, IntPtr parameters)
        {
            try
            {
                var info = ReadInfo(value);
                // Only signals the matching tokens; each background task notices at its next
                // cancellation check and then reports failure.
                lock (gate) foreach (var item in pending.Where(x => x.Transfer == info.Transfer)) item.Stop.Cancel();
            }
            catch (Exception error) { Log(error); }
        }
        private void Log(Exception error)
        {
            // Errors thrown by the message callback are swallowed, so logging can never break a
            // callback thread.
            try { note?.Invoke("File online belum terbuka: " + error.Message); } catch { }
        }
        private void Fetch(IntPtr value, IntPtr parameters)
        {
            ExplorerNative82.CallbackInfo info = new ExplorerNative82.CallbackInfo();
            long offset = 0, length = 0;
            var item = default(Pending);
            try
            {
                info = ReadInfo(value);
                // The parameters block must report at least 32 bytes, because offset and length
                // are read at byte positions 16 and 24.
                if (parameters == IntPtr.Zero || (uint)Marshal.ReadInt32(parameters) < 32) throw new IOException("Rentang callback tidak lengkap.");
                offset = Marshal.ReadInt64(parameters, 16); length = Marshal.ReadInt64(parameters, 24);
                if (info.RootFileId != rootId || Blob(info.RootIdentity, info.RootLength) != identity) throw new IOException("Permintaan bukan untuk folder streaming ini.");
                // A null parse result or a size different from the placeholder's size rejects the
                // request before any download starts.
                var file = Identity160.Parse(Blob(info.FileIdentity, info.FileLength));
                if (file == null || file.Size != info.FileSize) throw new IOException("Identitas file online tidak cocok.");
                var range = ExplorerCatalog82.AlignedRange(info.FileSize, offset, length);
                lock (gate)
                {
                    // A ninth concurrent request fails at once rather than waiting, and after
                    // Dispose every new request fails.
                    if (stopped || pending.Count >= 8) throw new IOException("GalriLor sedang membuka banyak file. Coba lagi sebentar.");
                    item = new Pending { Transfer = info.Transfer }; pending.Add(item);
                }
                Interlocked.Increment(ref FetchCount);
                // A local copy is captured so the task reports against this request's connection
                // and transfer.
                var copied = info;
                Task.Run(async () =>
                {
                    string temporary = null;
                    DateTime last = DateTime.MinValue;
                    try
                    {
                        temporary = await source(file, done =>
                        {
                            // Throttles progress to one report per 800 ms; the clamps keep the
                            // total at least 1 and completed no larger than the file size.
                            if ((DateTime.UtcNow - last).TotalMilliseconds < 800) return; last = DateTime.UtcNow;
                            try { CfReportProviderProgress(copied.Connection, copied.Transfer, Math.Max(1, file.Size), Math.Min(done, file.Size)); }
                            catch { }
                        }, item.Stop.Token).ConfigureAwait(false);
                        // Catches a cancellation that arrived after the supplier returned
                        // normally.
                        item.Stop.Token.ThrowIfCancellationRequested();
                        // Verify before reading the buffer; the finally block deletes the data either way.
                        if (new FileInfo(temporary).Length != file.Size || SyncEngine171.HashFile(temporary) != file.Hash) throw new IOException("Checksum file online berbeda; file tidak dibuka.");
                        using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (stream.Length != file.Size) throw new IOException("Ukuran unduhan berbeda.");
                            // range[0] is the start offset and range[1] the byte count, both taken
                            // from the aligned range rather than the raw request.
                            stream.Position = range[0]; long next = range[0]; long remaining = range[1];
                            // The buffer is pinned so its address stays fixed while CfExecute
                            // reads from it.
                            byte[] block = new byte[1048576]; GCHandle pinned = GCHandle.Alloc(block, GCHandleType.Pinned);
                            try
                            {
                                while (remaining > 0)
                                {
                                    item.Stop.Token.ThrowIfCancellationRequested();
                                    // Example: 2,621,440 remaining bytes are sent as 1,048,576,
                                    // then 1,048,576, then 524,288.
                                    int wanted = (int)Math.Min(block.Length, remaining), read = 0;
                                    while (read < wanted)
                                    {
                                        int part = stream.Read(block, read, wanted - read);
                                        // Read is looped because FileStream may return fewer bytes
                                        // than asked; a zero read before the chunk is full means
                                        // the file ended early.
                                        if (part == 0) throw new IOException("Isi file terputus.");
                                        read += part;
                                    }
                                    Execute(copied, next, read, pinned.AddrOfPinnedObject(), 0);
                                    next += read; remaining -= read;
                                }
                            }
                            finally { pinned.Free(); }
                        }
                        Interlocked.Increment(ref CompletedCount);
                        if (opened != null)
                            try { opened(file, range[1]); }
                            catch { }
                    }
                    catch (Exception error)
                    {
                        Interlocked.Increment(ref FailureCount);
                        // Fails the whole aligned range; if this call throws (for example after a
                        // partial transfer), it is ignored and the error is still logged.
                        try { Execute(copied, range[0], range[1], IntPtr.Zero, unchecked((int)0xC0000001)); } catch { }
                        Log(error);
                    }
                    finally
                    {
                        // Removing the item frees one of the eight slots; the token source is
                        // disposed only after it has left the list, so Cancel and Dispose cannot
                        // reach it.
                        lock (gate) { pending.Remove(item); item.Stop.Dispose(); }
                        if (temporary != null) try { File.Delete(temporary); } catch { }
                    }
                });
            }
            catch (Exception error)
            {
                Interlocked.Increment(ref FailureCount);
                if (item != null) lock (gate) { pending.Remove(item); item.Stop.Dispose(); }
                // info.Size is 0 if ReadInfo threw, so no failure is sent then; the clamps keep
                // the offset non-negative and the length at least 1.
                try { if (info.Size >= 152) Execute(info, Math.Max(0, offset), Math.Max(1, length), IntPtr.Zero, unchecked((int)0xC0000001)); } catch { }
                Log(error);
            }
        }
        public void Dispose()
        {
            long old;
            lock (gate)
            {
                // A second Dispose returns at once; taking the key under the lock stops later
                // calls from seeing a live connection.
                if (stopped) return; stopped = true;
                foreach (var item in pending) item.Stop.Cancel();
                old = key; key = 0;
            }
            if (old != 0)
            {
                int result = CfDisconnectSyncRoot(old);
                // Adding this instance to a static list keeps it, and so its callback delegates,
                // reachable after a failed disconnect.
                if (result < 0) lock (failedDisconnects) failedDisconnects.Add(this);
            }
            // Keeps the delegates alive at least until the disconnect call has returned.
            GC.KeepAlive(fetch); GC.KeepAlive(cancel);
        }
        private static readonly List<StreamConnection160> failedDisconnects = new List<StreamConnection160>();
    }
