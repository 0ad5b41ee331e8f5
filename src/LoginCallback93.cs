/*
 * Awaits a session save, then writes a raw HTTP/1.1 reply to the browser through a caller-supplied
 * delegate: 303 on success, 500 when the save throws. Response builds the headers and UTF-8 body
 * for a status.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;

public static class LoginCallback93 {
    public const string Destination = "https://my.galrilor.example/";
    public static byte[] Response(int status) {
        // Only these three statuses have a phrase and message below.
        if (status != 303 && status != 400 && status != 500) throw new ArgumentException("Invalid callback response.");
        var phrase = status == 400 ? "Bad Request" : status == 303 ? "See Other" : "Internal Server Error";
        var message = status == 400 ? "Permintaan login tidak cocok. Lanjutkan dari aplikasi GalriLor." : status == 303 ? "Login GalriLor berhasil. Membuka my.galrilor.example." : "Login belum selesai. Kembali ke aplikasi GalriLor untuk mencoba lagi.";
        var body = Encoding.UTF8.GetBytes(message);
        // Content-Length counts encoded body bytes, not characters, so non-ASCII text stays
        // correctly framed.
        var header = "HTTP/1.1 " + status + " " + phrase + "\r\n" + (status == 303 ? "Location: https://my.galrilor.example/\r\n" : "") + "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store, max-age=0\r\nPragma: no-cache\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        var response = new byte[headerBytes.Length + body.Length];
        Buffer.BlockCopy(headerBytes, 0, response, 0, headerBytes.Length);
        Buffer.BlockCopy(body, 0, response, headerBytes.Length, body.Length);
        return response;
    }
    public static async Task Send(int status, Func<byte[], Task> send) {
        // A broken connection while writing is ignored, so the sign-in outcome does not depend on
        // it.
        try { await send(Response(status)); } catch (System.IO.IOException) { }
    }
    public static async Task Complete(Func<Task> saveSession, Func<byte[], Task> send) {
        ExceptionDispatchInfo e = null;
        try { await saveSession(); } catch (Exception ex) { e = ExceptionDispatchInfo.Capture(ex); }
        // The browser still sees the error page; the save exception is then rethrown with its
        // original stack trace, and a send failure cannot replace it.
        if (e != null) { try { await Send(500, send); } catch { } e.Throw(); }
        await Send(303, send);
    }
}
