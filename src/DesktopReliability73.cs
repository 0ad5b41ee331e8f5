/*
 * Upload, sign-in and sign-out checks that throw IOException rather than guess. UploadLimit reads
 * the server maximum from a session map, and CheckLength tests a file size against that limit.
 * CallbackCode takes an authorization code from one raw HTTP request line. CheckUploadIdentity
 * matches a saved upload record to its target before passing the record's state to
 * CheckUploadState. Logout runs revocation and a local wipe, and reports only whether revocation
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class DesktopReliability73 {
    public static long UploadLimit(Dictionary<string, object> session) {
        object value;
        long limit;
        // The value is converted to text first, so a boxed 256L and the string "256" both parse. A
        // missing key, "invalid", zero or anything above the fixed upper bound all throw.
        if (!session.TryGetValue("upload_max", out value) || value == null || !long.TryParse(Convert.ToString(value), out limit) || limit < 1 || limit > 9007199254740991L) {
            throw new IOException("Batas unggahan belum dapat dibaca. Muat ulang sesi sebelum mengunggah.");
        }
        return limit;
    }
    public static void CheckLength(long length, long limit) {
        if (limit < 1) throw new IOException("Muat ulang sesi untuk membaca batas unggahan.");
        if (length < 1 || length > limit) throw new IOException("Ukuran file harus 1 byte sampai " + DesktopDisplay181.Size(limit) + " (" + limit + " byte), sesuai batas server saat ini.");
    }
    public static string CallbackCode(string line, string expectedState) {
        // The line must keep its CRLF terminator, which rejects a read that was cut short.
        if (string.IsNullOrEmpty(line) || !line.EndsWith("\r\n", StringComparison.Ordinal) || line.Length > 4096) return null;
        string[] parts = line.Substring(0, line.Length - 2).Split(' ');
        // Splitting on single spaces and requiring exactly three parts rejects doubled spaces, any
        // other method and any other path.
        if (parts.Length != 3 || parts[0] != "GET" || (parts[2] != "HTTP/1.1" && parts[2] != "HTTP/1.0") || !parts[1].StartsWith("/galrilor/callback?", StringComparison.Ordinal)) return null;
        try {
            // A loopback host is prefixed so Uri can parse the path and query. A '#' suffix
            // arrives as a fragment and is refused.
            var uri = new Uri("http://127.0.0.1" + parts[1]);
            if (uri.AbsolutePath != "/galrilor/callback" || uri.Fragment != "") return null;
            var query = HttpUtility.ParseQueryString(uri.Query);
            string[] states = query.GetValues("state"), codes = query.GetValues("code");
            // Requiring exactly one state and one code stops a repeated parameter from deciding
            // which value wins.
            if (states == null || states.Length != 1 || states[0] != expectedState || codes == null || codes.Length != 1) return null;
            string code = codes[0];
            return code.Length == 43 && code.All(c => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_' || c == '-') ? code : null;
        } catch (UriFormatException) { return null; }
    }
    public static void CheckUploadState(string state) {
        if (state == "open" || state == "queued" || state == "processing" || state == "complete") return;
        if (state == "expired" || state == "cancelled") throw new IOException("Sesi unggahan sudah berakhir. Tinjau Pusat transfer sebelum memulai kembali.");
        if (state == "held" || state == "failed") throw new IOException("Unggahan perlu diperiksa di Pusat transfer. File lokal tetap disimpan.");
        // Any state not listed above fails, so an unrecognised server state stops the upload
        // instead of counting as progress.
        throw new IOException("Status unggahan tidak dikenal. Muat ulang Pusat transfer; unggahan tidak diulang otomatis.");
    }
    public static void CheckUploadIdentity(Dictionary<string, object> state, string id, string workspace, string parent, long size, string sha) {
        Func<string, string> read = k => state.ContainsKey(k) && state[k] != null ? Convert.ToString(state[k]) : "";
        long status, offset;
        Guid ignored;
        if (!Guid.TryParse(id, out ignored) || read("id") != id || read("workspace") != workspace || read("parent") != (parent ?? "") || read("sha256") != sha || !long.TryParse(read("size"), out status) || status != size || !long.TryParse(read("offset"), out offset) || offset < 0 || offset > size) throw new IOException("Identitas atau tujuan unggahan berbeda; jurnal dipertahankan.");
        // For example, size 3 with offset 2 and state complete throws here. The identity checks
        // run first, so a wrong target is reported before any state message.
        if ((read("state") == "complete" || read("state") == "queued" || read("state") == "processing") && offset != size) throw new IOException("Bukti transfer belum lengkap; status tersimpan belum dapat diterima.");
        CheckUploadState(read("state"));
    }
    // A network/server failure must never be labelled as a successful sign-out.
    // Local removal still runs after the attempt; the result tells
    // whether the server acknowledged revocation.
    public static async Task<bool> Logout(Func<Task> revoke, Action clearLocal) {
        bool complete = false;
        // revoke() is called inside the try, so a synchronous throw and a faulted task both leave
        // complete false. An exception from clearLocal in finally is not caught and replaces the
        // result.
        try { await revoke(); complete = true; }
        catch (Exception) { }
        finally { clearLocal(); }
        return complete;
    }
}
