/*
 * Links this device to an account and sends API requests. Login opens a loopback listener on a
 * free port and starts a device session with a SHA-256 code challenge and a random state. It then
 * opens the approval page and waits up to 60 seconds for a callback that passes the state check,
 * after which it trades the code and verifier for tokens. Api builds every request, adding a
 * bearer token from Access and the workspace header when auth is set. The body is either a paced
 * binary chunk with offset and checksum headers or a JSON body. Access holds tokenLock so only one
 * caller refreshes at a time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;

// Windows client for the Galrilor cloud API.
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    private async Task Login(string mode)
    {
        var redirect = default(string);
        var verifier = default(string);
        this.AuthState173("LOGIN_IN_PROGRESS");
        // Port 0 lets the system choose a free port, which is read back to build the redirect;
        // that same string must go to both the start and the token calls.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        redirect = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/galrilor/callback";
        verifier = Random();
        string challenge;
        // The challenge is unpadded base64url of the SHA-256 of the verifier's ASCII bytes, as the
        // S256 method expects: '+' becomes '-', '/' becomes '_' and trailing '=' is dropped.
        using (var sha = SHA256.Create()) challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string state = Random();
        try
        {
            // Sent without auth because no tokens exist yet.
            var session = await Api("/api/desktop/start/", "POST", new { code_challenge = challenge, code_challenge_method = "S256", state, redirect_uri = redirect }, false);
            var uri = new Uri(T(session, "url"));
            // With the default Origin the returned address is accepted only with https, the one
            // expected host, the default port and this exact path; with another Origin only the
            // /auth/ page on that same address passes. Anything else aborts before a browser opens.
            if (Origin == DefaultOrigin85 ? (uri.Scheme != "https" || uri.Host != "auth.cloudfiles.example" || !uri.IsDefaultPort || uri.AbsolutePath != "/auth/") : !LocalApproval85(uri)) throw new Exception("Alamat persetujuan perangkat tidak valid.");
            // Only these three modes add a query, and the builder replaces any query the server
            // returned; other modes keep the address as given.
            if (mode == "google" || mode == "email" || mode == "register-email") { var b = new UriBuilder(uri); b.Query = "mode=" + mode; uri = b.Uri; }
            this.pendingApproval95 = T(session, "code");
            Note("Kode persetujuan perangkat: " + T(session, "code") + ". Cocokkan kode di browser; berlaku 60 detik.");
            this.BrowserOpened83(uri);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // One deadline covers every connection; each accept waits only the time left, at least
            // 1 ms, so a browser that never calls back ends in the expiry exception.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            string received = null;
            while (DateTime.UtcNow < deadline)
            {
                var acceptTask = listener.AcceptTcpClientAsync();
                int remainingMilliseconds = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
                if (!ReferenceEquals(await Task.WhenAny(acceptTask, Task.Delay(remainingMilliseconds)), acceptTask)) throw new Exception("Persetujuan kedaluwarsa; klik Masuk lagi.");
                using (var client = await acceptTask)
                using (var stream = client.GetStream())
                {
                    Func<byte[], Task> send = null; send = async bytes => await stream.WriteAsync(bytes, 0, bytes.Length);
                    var data = new List<byte>();
                    // Reading stops at the first LF byte, at 4096 bytes, after 3 seconds for this
                    // connection or at the overall deadline, so only the request line reaches
                    // CallbackCode.
                    var bytesRead = new byte[1];
                    var readDeadline = DateTime.UtcNow.AddSeconds(3);
                    while (data.Count < 4096 && DateTime.UtcNow < readDeadline && DateTime.UtcNow < deadline)
                    {
                        var readTask = stream.ReadAsync(bytesRead, 0, 1);
                        // The wait is the smaller of the two remaining times, floored at 1 ms;
                        // with 2.5 s of read budget and 40 s overall it is 2500.
                        int timeout = (int)Math.Max(1, Math.Min((readDeadline - DateTime.UtcNow).TotalMilliseconds, (deadline - DateTime.UtcNow).TotalMilliseconds));
                        if (!ReferenceEquals(await Task.WhenAny(readTask, Task.Delay(timeout)), readTask)) break;
                        if (await readTask == 0) break;
                        data.Add(bytesRead[0]);
                        if (bytesRead[0] == 10) break;
                    }
                    // A null result means the request was rejected, so the client gets a 400 and
                    // the loop accepts another connection instead of ending the login.
                    received = DesktopReliability73.CallbackCode(Encoding.ASCII.GetString(data.ToArray()), state);
                    if (received == null) await LoginCallback93.Send(400, send);
                    else await LoginCallback93.Complete(async () =>
                    {
                        SaveTokens(await Api("/api/desktop/token/", "POST", new { code = received, code_verifier = verifier, redirect_uri = redirect }, false));
                        // Removing the guard file keeps Access from refreshing the freshly saved
                        // session on its next call.
                        File.Delete(RefreshGuardFile173); File.Delete(LogoutMarker73);
                        this.AuthState173("SESSION_SAVED");
                    }, send);
                    if (received != null) break;
                }
            }
            if (received == null) throw new Exception("Persetujuan belum diterima.");
            // Clearing the workspace makes Api send no X-Workspace header until one is chosen, and
            // navigation restarts at the root.
            workspace = "";
            parent = null;
            parents.Clear();
            await RefreshFiles();
            Note("Perangkat berhasil terhubung ke workspace.");
            this.PresentHome85();
        }
        catch
        {
            // The original exception is rethrown; finally always stops the listener and calls
            // BrowserFinished83, on success or failure.
            this.AuthState173("LOGIN_FAILED_SEE_ACTIVITY");
            throw;
        }
        finally { listener.Stop(); this.BrowserFinished83(); }
    }

    // Serialize token access so that only one caller refreshes the session at a time.
    private async Task<string> Access()
    {
        await tokenLock.WaitAsync();
        try
        {
            if (tokens == null) throw new Exception("Klik Masuk melalui browser untuk menghubungkan perangkat.");
            // The refresh runs inside the lock, so callers that queued behind it then read the new
            // token instead of refreshing again.
            if (expires <= DateTime.UtcNow || File.Exists(RefreshGuardFile173)) await RefreshGuardedAsync();
            return T(tokens, "token");
        }
        finally { tokenLock.Release(); }
    }

    private async Task<HttpResponseMessage> Request(string path, string method, object body, bool auth, byte[] bytes = null, long offset = 0, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken))
    {
        if (this.previewMode182) throw new InvalidOperationException("Pratinjau tidak mengakses jaringan.");
        if (this.syncExecuting && this.runningPair77 != null && !this.runningPair77.Enabled) throw new OperationCanceledException("Sinkronisasi dijeda.");
        // For example, "/api/files/" passes, while "/api/a:b" or "//host/api/" throws, keeping
        // every request on Origin.
        if (!path.StartsWith("/api/") || path.Contains(":") || path.Contains("\\") || path.StartsWith("//")) throw new Exception("Jalur API tidak valid.");
        this.networkGate76.RequireRequest(path, bytes != null);
        using (var request = new HttpRequestMessage(new HttpMethod(method), Origin + path))
        using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            request.Headers.UserAgent.ParseAdd("GalrilorDesktop/182.3.66");
            if (auth)
            {
                // Access may wait for a refresh, so the token is fetched for each request.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await Access());
                if (workspace != "") request.Headers.Add("X-Workspace", workspace);
            }
            if (bytes != null)
            {
                this.RequireBandwidth75();
                // An UploadKib of 0 sends the bytes unpaced; otherwise the pacer receives the
                // linked token, so cancelling also stops the pacing.
                request.Content = this.bandwidth75.UploadKib == 0 ? new ByteArrayContent(bytes) : (HttpContent)new PacedUploadContent75(bytes, this.uploadPacer75, linked.Token);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Add("Upload-Offset", offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The checksum is the SHA-256 of exactly the bytes sent, formatted by Hex.
                using (var sha = SHA256.Create()) request.Headers.Add("Upload-Checksum", Hex(sha.ComputeHash(bytes)));
            }
            else if (body != null)
            {
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            }
            this.networkGate76.RequireRequest(path, bytes != null);
            // The four-minute limit combines with the caller's token and covers sending through to
            // the headers arriving.
            linked.CancelAfter(TimeSpan.FromMinutes(4));
            HttpResponseMessage response;
            try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token); }
            catch (Exception exception) { linked.Cancel(); if (method != "GET") NetworkNote175(Operation175(path, method), exception, 1); throw; }
            // Callers only ever receive a successful response, which they must dispose; failures
            // carry the status code in ApiFailure173.
            if (!response.IsSuccessStatusCode) { int status = (int)response.StatusCode; response.Dispose(); throw new ApiFailure173(status); }
            return response;
        }
    }
}
