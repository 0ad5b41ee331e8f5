/*
 * STAND-IN for the hosted GalriLor cloud API server and its device-approval web page.
 * It replaces the service the desktop client talks to, for local runs and tests, and implements the
 * /api/v1 and /api/desktop contract the client calls for real: every answer is computed from the state kept
 * under --data.
 *
 *   galrilor-stub-server --port N --data DIR [--email E] [--workspace-name NAME] [--quota BYTES]
 *                        [--upload-max BYTES] [--approve manual|auto] [--token-ttl SECONDS] [--sync99 on|off]
 *
 * Listens on http://127.0.0.1:N/ only. DIR holds state.json (workspace, nodes with numbered versions, upload
 * sessions, device sign-in requests, token grants, computers), blobs/<sha256> (file contents, one per hash) and
 * parts/<upload id>.part (the bytes received so far), so a restart keeps everything. Options given on a later
 * start override the stored email, workspace name, quota and upload_max; the workspace id stays.
 *
 * Device sign-in: POST /api/desktop/start/ answers url=http://127.0.0.1:N/auth/?device and a 6-digit code.
 * The query is fixed (not per request) so that a pre-installed opener path can exist for it (stubs/install-browser.sh);
 * GET /auth/ (any query; the client may replace it with ?mode=…) shows the newest pending request with an
 * approve/deny form. POST /auth/ approves (303 to redirect_uri?state=…&code=<43 chars>) or denies (303 to
 * redirect_uri?state=…&error=access_denied). With --approve auto, GET /auth/ approves at once. The token call
 * checks S256(code_verifier) and redirect_uri; codes are single-use and live 5 minutes.
 * Refresh rotates both tokens; replaying the previous refresh token within 25 minutes returns the same answer
 * (the client's RefreshGuard173 replay), more than 20 refreshes a minute answer 429.
 *
 * Scan check: a new version of a file whose name contains ".unscanned" is stored as not yet scanned, so its
 * download answers 409 and ?check=1 answers {unscanned:true, scan:"PENDING"}. Test hook (loopback only):
 * POST /stub/scan/{id}/?result=OK|pending[&version=n] changes that state for one version (default the newest).
 * Errors are JSON objects {"error": code, "detail": text} with the status the client checks.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace GalrilorStub;

public sealed class Ver { public long number, size; public string sha256 = "", scan = "OK"; public DateTime created; }
public sealed class Node { public string id = "", parent = "", name = "", state = "ready"; public bool folder; public DateTime created, modified; public List<Ver> versions = new(); }
public sealed class Up { public string id = "", request_id = "", parent = "", name = "", sha256 = "", state = "open", error = "", node = "", replace = "", transport = ""; public long size, offset, replace_version; public bool photo; public DateTime created, updated; }
public sealed class Dev { public string id = "", user_code = "", challenge = "", state = "", redirect_uri = "", status = "pending", auth_code = "", grant = ""; public DateTime created, approved; }
public sealed class Grant { public string id = "", access = "", prev_access = "", refresh = "", prev_refresh = "", prev_response = ""; public DateTime created, access_expires, prev_access_expires, prev_at; public bool revoked; public List<DateTime> refreshes = new(); }
public sealed class Db { public string workspace = "", workspace_name = "", email = ""; public long quota, upload_max; public List<Node> nodes = new(); public List<Up> uploads = new(); public List<Dev> devices = new(); public List<Grant> grants = new(); public Dictionary<string, JsonObject> computers = new(); }

public sealed class Fail : Exception
{
    public readonly int Status; public readonly string Code; public JsonObject Extra;
    public Fail(int status, string code, string detail, JsonObject extra = null) : base(detail) { Status = status; Code = code; Extra = extra; }
}

public static class Program
{
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Store = new() { IncludeFields = true, WriteIndented = true };
    static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static Db db = new();
    static string dataDir = "", approve = "manual";
    static int port;
    static long tokenTtl = 3600;
    static bool sync99 = true;
    static DateTime Now => DateTime.UtcNow;

    public static int Main(string[] args)
    {
        var o = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--") || i + 1 >= args.Length) return Usage("Argumen tidak dikenal: " + args[i]);
            o[args[i][2..]] = args[i + 1];
        }
        string bad = o.Keys.FirstOrDefault(k => !new[] { "port", "data", "email", "workspace-name", "quota", "upload-max", "approve", "token-ttl", "sync99" }.Contains(k));
        if (bad != null) return Usage("Opsi tidak dikenal: --" + bad);
        if (!o.TryGetValue("port", out var p) || !int.TryParse(p, out port) || port < 1 || port > 65535) return Usage("--port N wajib (1-65535).");
        if (!o.TryGetValue("data", out dataDir)) return Usage("--data DIR wajib.");
        dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(Path.Combine(dataDir, "blobs")); Directory.CreateDirectory(Path.Combine(dataDir, "parts"));
        string file = Path.Combine(dataDir, "state.json");
        if (File.Exists(file)) db = JsonSerializer.Deserialize<Db>(File.ReadAllText(file), Store);
        if (db.workspace == "") { db.workspace = Guid.NewGuid().ToString("D"); db.workspace_name = "Workspace Demo"; db.email = "demo@galrilor.example"; db.quota = 16L << 30; db.upload_max = 5L << 30; }
        if (o.TryGetValue("email", out var e)) db.email = e;
        if (o.TryGetValue("workspace-name", out var wn)) db.workspace_name = wn;
        if (o.TryGetValue("quota", out var q) && (!long.TryParse(q, out db.quota) || db.quota < 0)) return Usage("--quota harus bilangan bulat >= 0.");
        if (o.TryGetValue("upload-max", out var um) && (!long.TryParse(um, out db.upload_max) || db.upload_max < 1 || db.upload_max > 9007199254740991L)) return Usage("--upload-max harus 1..9007199254740991.");
        approve = o.GetValueOrDefault("approve", "manual");
        if (approve != "manual" && approve != "auto") return Usage("--approve harus manual atau auto.");
        if (o.TryGetValue("token-ttl", out var tt) && (!long.TryParse(tt, out tokenTtl) || tokenTtl < 60)) return Usage("--token-ttl harus >= 60 detik.");
        string s9 = o.GetValueOrDefault("sync99", "on");
        if (s9 != "on" && s9 != "off") return Usage("--sync99 harus on atau off.");
        sync99 = s9 == "on";
        lock (Gate) Save();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"GalriLor stand-in server on http://127.0.0.1:{port}/ data={dataDir} workspace={db.workspace} email={db.email} approve={approve}");
        while (true)
        {
            var c = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(c));
        }
    }

    static int Usage(string why)
    {
        Console.Error.WriteLine(why + "\nPemakaian: galrilor-stub-server --port N --data DIR [--email E] [--workspace-name NAMA] [--quota BYTE] [--upload-max BYTE] [--approve manual|auto] [--token-ttl DETIK] [--sync99 on|off]");
        return 2;
    }

    // ---------------------------------------------------------------- transport helpers
    static void Serve(HttpListenerContext c)
    {
        int status = 500;
        try { status = Route(c); }
        catch (Fail f)
        {
            status = f.Status;
            var j = new JsonObject { ["error"] = f.Code, ["detail"] = f.Message };
            if (f.Extra != null) foreach (var kv in f.Extra.ToList()) { f.Extra.Remove(kv.Key); j[kv.Key] = kv.Value; }
            if (status == 401) c.Response.AddHeader("WWW-Authenticate", "Bearer");
            if (status == 429) c.Response.AddHeader("Retry-After", "60");
            try { Send(c, status, j); } catch { }
        }
        catch (Exception x) { try { Send(c, 500, new JsonObject { ["error"] = "internal", ["detail"] = x.Message }); } catch { } }
        finally { try { c.Response.Close(); } catch { } }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.HttpMethod} {c.Request.RawUrl} -> {status}");
    }

    static int Send(HttpListenerContext c, int status, JsonNode body)
    {
        return Write(c, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString(Wire)));
    }

    static int Html(HttpListenerContext c, int status, string title, string inner)
    {
        return Write(c, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!doctype html><html lang=\"id\"><head><meta charset=\"utf-8\"><title>" + H(title) + "</title></head><body><h1>" + H(title) + "</h1>" + inner + "</body></html>"));
    }

    static int Write(HttpListenerContext c, int status, string contentType, byte[] b)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = contentType;
        c.Response.AddHeader("Cache-Control", "no-store");
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b);
        return status;
    }

    static string H(string s) => WebUtility.HtmlEncode(s);

    static byte[] Raw(HttpListenerContext c, long limit)
    {
        using var m = new MemoryStream();
        var buf = new byte[81920]; int n;
        while ((n = c.Request.InputStream.Read(buf, 0, buf.Length)) > 0) { if (m.Length + n > limit) throw new Fail(413, "too_large", "Isi permintaan terlalu besar."); m.Write(buf, 0, n); }
        return m.ToArray();
    }

    static JsonObject Body(HttpListenerContext c)
    {
        string t = Encoding.UTF8.GetString(Raw(c, 1 << 20));
        if (t.Trim() == "") return new JsonObject();
        try { return JsonNode.Parse(t) as JsonObject ?? throw new Fail(400, "invalid_json", "Isi permintaan harus objek JSON."); }
        catch (JsonException) { throw new Fail(400, "invalid_json", "Isi permintaan bukan JSON yang sah."); }
    }

    static string S(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static long? L(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        return v.TryGetValue<string>(out var s) && long.TryParse(s, out l) ? l : null;
    }

    /// <summary>A parent reference: null, "" or missing is the workspace root; otherwise a GUID, normalised.</summary>
    static string Par(JsonNode p)
    {
        if (p == null) return "";
        if (p is not JsonValue v || !v.TryGetValue<string>(out var s)) throw new Fail(400, "invalid_parent", "parent harus id folder atau null.");
        if (s == "") return "";
        return Guid.TryParse(s, out var g) ? g.ToString("D") : throw new Fail(404, "parent_not_found", "Folder induk tidak ditemukan.");
    }

    static string Rand43() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
    static bool Hex64(string s) => s != null && Regex.IsMatch(s, "^[a-f0-9]{64}$");
    static string Blob(string sha) => Path.Combine(dataDir, "blobs", sha);
    static string Part(string id) => Path.Combine(dataDir, "parts", id + ".part");

    static void Save()
    {
        string file = Path.Combine(dataDir, "state.json"), tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(db, Store));
        File.Move(tmp, file, true);
    }

    // ---------------------------------------------------------------- routing
    static int Route(HttpListenerContext c)
    {
        string m = c.Request.HttpMethod;
        var seg = c.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string path = "/" + string.Join("/", seg) + (seg.Length > 0 ? "/" : "");
        if (path == "/auth/") return m == "GET" ? AuthPage(c) : m == "POST" ? AuthDecision(c) : throw NotAllowed();
        if (path == "/api/desktop/start/") return m == "POST" ? Start(c) : throw NotAllowed();
        if (path == "/api/desktop/token/") return m == "POST" ? Token(c) : throw NotAllowed();
        if (path == "/api/desktop/refresh/") return m == "POST" ? Refresh(c) : throw NotAllowed();
        if (seg.Length == 3 && seg[0] == "stub" && seg[1] == "scan") return m == "POST" ? Scan(c, seg[2]) : throw NotAllowed();
        if (seg.Length < 3 || seg[0] != "api" || seg[1] != "v1") throw new Fail(404, "not_found", "Jalur tidak dikenal: " + path);
        var grant = Authenticate(c);
        string id = null;
        var parts = seg.Skip(2).ToArray();
        for (int i = 0; i < parts.Length; i++) if (Guid.TryParse(parts[i], out var g)) { id = g.ToString("D"); parts[i] = "{id}"; }
        string key = string.Join("/", parts);
        switch (key)
        {
            case "desktop/session": return m == "GET" ? Session(c) : m == "POST" ? SessionPost(c, grant) : throw NotAllowed();
            case "desktop/sync99": return m == "GET" ? Sync99(c) : throw NotAllowed();
            case "desktop/sync99/{id}": return m == "POST" ? Sync99Post(c, id) : throw NotAllowed();
            case "desktop/computers118": return m == "POST" ? Computer(c) : m == "GET" ? Computers(c) : throw NotAllowed();
            case "files": return m == "GET" ? List(c) : throw NotAllowed();
            case "files/{id}": return m == "GET" ? Detail(c, id) : m == "POST" ? Rename(c, id) : throw NotAllowed();
            case "files/{id}/download": return m == "GET" ? Download(c, id) : throw NotAllowed();
            case "manifest": return m == "GET" ? Manifest(c) : throw NotAllowed();
            case "folders": return m == "POST" ? CreateFolder(c) : throw NotAllowed();
            case "uploads": return m == "POST" ? CreateUpload(c, false) : throw NotAllowed();
            case "photos/uploads": return m == "POST" ? CreateUpload(c, true) : throw NotAllowed();
            case "uploads/{id}":
                return m switch { "GET" => GetUpload(c, id), "PUT" or "PATCH" => Chunk(c, id), "POST" => Finish(c, id), "DELETE" => Cancel(c, id), _ => throw NotAllowed() };
        }
        throw new Fail(404, "not_found", "Jalur tidak dikenal: " + path);
    }

    static Fail NotAllowed() => new(405, "method_not_allowed", "Metode ini tidak didukung pada jalur ini.");

    static Grant Authenticate(HttpListenerContext c)
    {
        string h = c.Request.Headers["Authorization"] ?? "";
        if (!h.StartsWith("Bearer sk_", StringComparison.Ordinal)) throw new Fail(401, "unauthorized", "Header Authorization: Bearer sk_… diperlukan.");
        string t = h[7..].Trim();
        lock (Gate)
        {
            var g = db.grants.FirstOrDefault(x => x.access == t || x.prev_access == t);
            if (g == null || g.revoked) throw new Fail(401, "invalid_token", "Token tidak dikenal atau sesi perangkat sudah dicabut.");
            if ((g.access == t ? g.access_expires : g.prev_access_expires) <= Now) throw new Fail(401, "token_expired", "Token kedaluwarsa; perbarui sesi.");
            string w = c.Request.Headers["X-Workspace"] ?? "";
            if (w != "" && w != db.workspace) throw new Fail(403, "workspace_mismatch", "X-Workspace tidak cocok dengan workspace sesi ini.");
            return g;
        }
    }

    // ---------------------------------------------------------------- device sign-in (no bearer)
    static int Start(HttpListenerContext c)
    {
        var b = Body(c);
        string ch = S(b, "code_challenge") ?? "", st = S(b, "state") ?? "", ru = S(b, "redirect_uri") ?? "";
        if (S(b, "code_challenge_method") != "S256") throw new Fail(400, "invalid_request", "code_challenge_method harus S256.");
        if (!Regex.IsMatch(ch, "^[A-Za-z0-9_-]{43}$")) throw new Fail(400, "invalid_request", "code_challenge harus base64url SHA-256 tanpa padding (43 karakter).");
        if (st.Length < 1 || st.Length > 512) throw new Fail(400, "invalid_request", "state wajib (1-512 karakter).");
        if (!Uri.TryCreate(ru, UriKind.Absolute, out var u) || u.Scheme != "http" || !(u.Host == "127.0.0.1" || u.Host == "localhost" || u.Host == "[::1]") || u.IsDefaultPort || u.Query != "" || u.Fragment != "")
            throw new Fail(400, "invalid_redirect_uri", "redirect_uri harus alamat loopback http://127.0.0.1:<port>/… tanpa query.");
        var d = new Dev { id = Guid.NewGuid().ToString("N"), user_code = RandomNumberGenerator.GetInt32(1000000).ToString("000000").Insert(3, "-"), challenge = ch, state = st, redirect_uri = ru, created = Now };
        lock (Gate) { db.devices.RemoveAll(x => Now - x.created > TimeSpan.FromDays(1)); db.devices.Add(d); Save(); }
        return Send(c, 200, new JsonObject { ["url"] = $"http://127.0.0.1:{port}/auth/?device", ["code"] = d.user_code, ["expires_in"] = 600 });
    }

    static Dev Pending(string id) => db.devices.Where(d => d.status == "pending" && Now - d.created < TimeSpan.FromMinutes(10) && (id == null || d.id == id)).OrderByDescending(d => d.created).FirstOrDefault();

    static int AuthPage(HttpListenerContext c)
    {
        string mode = c.Request.QueryString["mode"] ?? "";
        lock (Gate)
        {
            var d = Pending(c.Request.QueryString["request"]);
            if (d == null) return Html(c, 404, "Tidak ada permintaan", "<p>Tidak ada permintaan persetujuan perangkat yang menunggu. Klik Masuk lagi di aplikasi.</p>");
            if (approve == "auto") return Decide(c, d, true);
            return Html(c, 200, "Hubungkan perangkat ke GalriLor",
                "<p>Kode persetujuan: <b id=\"code\">" + H(d.user_code) + "</b></p><p>Cocokkan kode ini dengan yang tampil di aplikasi.</p>" +
                "<p>Akun: " + H(db.email) + " &middot; Workspace: " + H(db.workspace_name) + (mode == "" ? "" : " &middot; Mode: " + H(mode)) + "</p>" +
                "<form method=\"post\" action=\"/auth/\"><input type=\"hidden\" name=\"request\" value=\"" + H(d.id) + "\">" +
                "<button type=\"submit\" name=\"decision\" value=\"approve\">Setujui</button> <button type=\"submit\" name=\"decision\" value=\"deny\">Tolak</button></form>");
        }
    }

    static int AuthDecision(HttpListenerContext c)
    {
        var f = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Raw(c, 65536)));
        string decision = f["decision"];
        if (decision != "approve" && decision != "deny") return Html(c, 400, "Permintaan tidak sah", "<p>Pilih Setujui atau Tolak.</p>");
        lock (Gate)
        {
            var d = f["request"] is string r && r != "" ? Pending(r) : null;
            if (d == null) return Html(c, 410, "Permintaan berakhir", "<p>Permintaan ini sudah diputuskan atau kedaluwarsa. Klik Masuk lagi di aplikasi.</p>");
            return Decide(c, d, decision == "approve");
        }
    }

    /// <summary>Approves or denies one pending request and sends the browser (303) to the client's loopback callback.</summary>
    static int Decide(HttpListenerContext c, Dev d, bool ok)
    {
        d.status = ok ? "approved" : "denied"; d.approved = Now;
        if (ok) d.auth_code = Rand43();
        Save();
        string loc = d.redirect_uri + "?state=" + Uri.EscapeDataString(d.state) + (ok ? "&code=" + d.auth_code : "&error=access_denied");
        c.Response.AddHeader("Location", loc);
        return Html(c, 303, ok ? "Perangkat disetujui" : "Permintaan ditolak", "<p>Kembali ke aplikasi: <a href=\"" + H(loc) + "\">lanjutkan</a>.</p>");
    }

    static int Token(HttpListenerContext c)
    {
        var b = Body(c);
        string code = S(b, "code") ?? "", verifier = S(b, "code_verifier") ?? "", ru = S(b, "redirect_uri") ?? "";
        lock (Gate)
        {
            var d = code.Length == 43 ? db.devices.FirstOrDefault(x => x.auth_code == code) : null;
            if (d == null) throw new Fail(400, "invalid_grant", "Kode persetujuan tidak dikenal.");
            if (d.status == "used")
            {
                // A second use of one code revokes the session the first use created.
                foreach (var g0 in db.grants.Where(g => g.id == d.grant)) g0.revoked = true;
                Save();
                throw new Fail(400, "invalid_grant", "Kode persetujuan sudah dipakai; sesi dari kode itu dicabut.");
            }
            if (Now - d.approved > TimeSpan.FromMinutes(5)) throw new Fail(400, "invalid_grant", "Kode persetujuan kedaluwarsa.");
            if (ru != d.redirect_uri) throw new Fail(400, "invalid_grant", "redirect_uri berbeda dari permintaan awal.");
            if (!Regex.IsMatch(verifier, "^[A-Za-z0-9._~-]{43,128}$")) throw new Fail(400, "invalid_request", "code_verifier harus 43-128 karakter tanpa cadangan.");
            string s256 = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (s256 != d.challenge) throw new Fail(400, "invalid_grant", "code_verifier tidak cocok dengan code_challenge (S256).");
            var grant = new Grant { id = Guid.NewGuid().ToString("D"), created = Now };
            Issue(grant);
            d.status = "used"; d.grant = grant.id;
            db.grants.Add(grant);
            Save();
            return Send(c, 200, TokenJson(grant));
        }
    }

    static void Issue(Grant g)
    {
        g.prev_access = g.access; g.prev_access_expires = g.access_expires;
        g.access = "sk_" + Rand43(); g.access_expires = Now.AddSeconds(tokenTtl); g.refresh = Rand43();
    }

    static JsonObject TokenJson(Grant g) => new()
    {
        ["token"] = g.access, ["refresh_token"] = g.refresh, ["expires_in"] = tokenTtl, ["token_type"] = "Bearer",
        ["workspace"] = db.workspace, ["workspace_name"] = db.workspace_name, ["email"] = db.email,
    };

    static int Refresh(HttpListenerContext c)
    {
        string rt = S(Body(c), "refresh_token") ?? "";
        lock (Gate)
        {
            var g = rt.Length == 43 ? db.grants.FirstOrDefault(x => !x.revoked && (x.refresh == rt || x.prev_refresh == rt)) : null;
            if (g == null) throw new Fail(401, "invalid_grant", "Refresh token tidak dikenal atau sesi sudah dicabut.");
            g.refreshes.RemoveAll(t => Now - t > TimeSpan.FromMinutes(1));
            if (g.refreshes.Count >= 20) throw new Fail(429, "rate_limited", "Sesi terlalu sering diperbarui; coba lagi sebentar lagi.");
            g.refreshes.Add(Now);
            if (g.refresh != rt)
            {
                // Replay of the refresh token just rotated: the same answer again, within 25 minutes.
                if (Now - g.prev_at > TimeSpan.FromMinutes(25)) throw new Fail(401, "invalid_grant", "Refresh token lama sudah diganti.");
                Save();
                return Send(c, 200, JsonNode.Parse(g.prev_response));
            }
            g.prev_refresh = rt; g.prev_at = Now;
            Issue(g);
            var j = TokenJson(g);
            g.prev_response = j.ToJsonString(Wire);
            Save();
            return Send(c, 200, j);
        }
    }

    // ---------------------------------------------------------------- session
    static long Used() => db.nodes.Where(n => n.state != "deleted").Sum(n => n.versions.Sum(v => v.size));

    static int Session(HttpListenerContext c)
    {
        lock (Gate)
        {
            long used = Used();
            return Send(c, 200, new JsonObject
            {
                ["workspace"] = db.workspace, ["workspace_name"] = db.workspace_name, ["email"] = db.email,
                ["quota"] = db.quota, ["used"] = used, ["free"] = Math.Max(0, db.quota - used), ["upload_max"] = db.upload_max,
            });
        }
    }

    static int SessionPost(HttpListenerContext c, Grant g)
    {
        if (S(Body(c), "mode") != "logout") throw new Fail(400, "invalid_request", "mode harus \"logout\".");
        lock (Gate) { g.revoked = true; Save(); }
        return Send(c, 200, new JsonObject { ["mode"] = "logout", ["revoked"] = true });
    }

    // ---------------------------------------------------------------- nodes
    static Node Find(string id) => id == null ? null : db.nodes.FirstOrDefault(n => n.id == id && n.state != "deleted");
    static long Top(Node n) => n.versions.Count == 0 ? 0 : n.versions.Max(v => v.number);
    static Ver TopVer(Node n) => n.versions.OrderByDescending(v => v.number).FirstOrDefault();
    static string TopSha(Node n) => TopVer(n)?.sha256 ?? "";

    /// <summary>True when the node is ready and no ancestor is in the trash.</summary>
    static bool Live(Node n)
    {
        for (int depth = 0; n != null && depth < 10000; depth++)
        {
            if (n.state != "ready") return false;
            if (n.parent == "") return true;
            n = Find(n.parent);
        }
        return false;
    }

    /// <summary>Checks that parent ("" = root) is a live folder.</summary>
    static void LiveFolder(string parent)
    {
        if (parent == "") return;
        var p = Find(parent);
        if (p == null || !p.folder || !Live(p)) throw new Fail(404, "parent_not_found", "Folder induk tidak ditemukan atau ada di sampah.");
    }

    /// <summary>A live sibling with the same name, ignoring case (as the client's sibling-collision rule does).</summary>
    static Node Clash(string parent, string name, string except) =>
        db.nodes.FirstOrDefault(n => n.parent == parent && n.id != except && (n.state == "ready" || n.state == "held") && string.Equals(n.name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The client's SyncEngine171.SafeName rule, so the server never stores a name the client refuses.</summary>
    static bool SafeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160 || name == "." || name == "..") return false;
        if (name.EndsWith('.') || name.EndsWith(' ') || name.StartsWith(".galrilor-", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Any(ch => ch < 32 || "<>:\"/\\|?*".Contains(ch))) return false;
        string stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (new[] { "CON", "PRN", "AUX", "NUL", "CLOCK$", "CONIN$", "CONOUT$" }.Contains(stem)) return false;
        return !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "123456789¹²³".Contains(stem[3]));
    }

    static void CheckName(string name) { if (!SafeName(name)) throw new Fail(400, "invalid_name", "Nama tidak sah (1-160 karakter, tanpa <>:\"/\\|?*, nama perangkat Windows atau titik/spasi di akhir)."); }

    static JsonObject NodeJson(Node n)
    {
        var top = TopVer(n);
        var vs = new JsonArray();
        foreach (var v in n.versions.OrderBy(v => v.number))
            vs.Add(new JsonObject { ["number"] = v.number, ["size"] = v.size, ["sha256"] = v.sha256, ["created"] = v.created.ToString("o"), ["scan"] = v.scan == "OK" ? "OK" : "PENDING" });
        return new JsonObject
        {
            ["id"] = n.id, ["parent"] = n.parent, ["name"] = n.name, ["folder"] = n.folder, ["state"] = n.state,
            ["size"] = top?.size ?? 0, ["version"] = top?.number ?? 0, ["sha256"] = top?.sha256 ?? "",
            ["created"] = n.created.ToString("o"), ["modified"] = n.modified.ToString("o"), ["versions"] = vs,
        };
    }

    /// <summary>The conditional-mutation guard: the item must still be ready with the name, parent, version and hash the client saw.</summary>
    static void Expect(Node n, string name, string parent, long? version, string sha)
    {
        if (n.state != "ready" || n.name != name || n.parent != (parent ?? "") || version != Top(n) || (sha ?? "") != TopSha(n))
            throw new Fail(409, "changed", "Item sudah berubah di server (nama, induk, versi, hash atau status); muat ulang lalu coba lagi.", new JsonObject { ["current"] = NodeJson(n) });
    }

    static int List(HttpListenerContext c)
    {
        var q = c.Request.QueryString;
        if (!long.TryParse(q["offset"] ?? "0", out long offset) || offset < 0) throw new Fail(400, "invalid_offset", "offset harus bilangan bulat >= 0.");
        if (!int.TryParse(q["limit"] ?? "100", out int limit) || limit < 1 || limit > 1000) throw new Fail(400, "invalid_limit", "limit harus 1-1000.");
        string parent = Par(q["parent"]), text = q["q"] ?? "";
        lock (Gate)
        {
            LiveFolder(parent);
            // With q the whole workspace is searched by name; otherwise the live children of parent are listed.
            var all = db.nodes.Where(n => text != "" ? n.name.Contains(text, StringComparison.OrdinalIgnoreCase) && Live(n) : n.parent == parent && n.state == "ready")
                .OrderBy(n => n.folder ? 0 : 1).ThenBy(n => n.name, StringComparer.OrdinalIgnoreCase).ThenBy(n => n.id, StringComparer.Ordinal).ToList();
            var items = new JsonArray();
            foreach (var n in all.Skip((int)Math.Min(offset, int.MaxValue)).Take(limit)) items.Add(NodeJson(n));
            long next = offset + limit;
            return Send(c, 200, new JsonObject { ["parent"] = parent, ["offset"] = offset, ["total"] = all.Count, ["items"] = items, ["next_offset"] = next < all.Count ? next : null });
        }
    }

    static int Manifest(HttpListenerContext c)
    {
        lock (Gate)
        {
            var files = new JsonArray();
            foreach (var n in db.nodes.Where(n => n.state != "deleted")) files.Add(NodeJson(n));
            return Send(c, 200, new JsonObject { ["workspace"] = db.workspace, ["generated"] = Now.ToString("o"), ["files"] = files });
        }
    }

    static int Detail(HttpListenerContext c, string id)
    {
        lock (Gate) return Send(c, 200, NodeJson(Find(id) ?? throw new Fail(404, "not_found", "File atau folder tidak ditemukan.")));
    }

    static int Rename(HttpListenerContext c, string id)
    {
        var b = Body(c);
        if (S(b, "action") != "rename_if_unchanged182") throw new Fail(400, "unknown_action", "action harus rename_if_unchanged182.");
        string name = S(b, "name") ?? "";
        lock (Gate)
        {
            var n = Find(id) ?? throw new Fail(404, "not_found", "File atau folder tidak ditemukan.");
            Expect(n, S(b, "expected_name"), S(b, "expected_parent"), L(b, "expected_version"), S(b, "expected_sha256"));
            CheckName(name);
            if (Clash(n.parent, name, n.id) is Node x) throw new Fail(409, "name_exists", "Nama sudah dipakai di folder ini.", new JsonObject { ["existing_id"] = x.id });
            n.name = name; n.modified = Now;
            Save();
            var j = NodeJson(n);
            j["rename_guard182"] = 1; j["rename_sha256"] = TopSha(n);
            return Send(c, 200, j);
        }
    }

    static int CreateFolder(HttpListenerContext c)
    {
        var b = Body(c);
        string name = S(b, "name") ?? "", parent = Par(b["parent"]);
        CheckName(name);
        lock (Gate)
        {
            LiveFolder(parent);
            if (Clash(parent, name, null) is Node x) throw new Fail(409, "name_exists", "Nama sudah dipakai di folder ini.", new JsonObject { ["existing_id"] = x.id, ["existing_folder"] = x.folder });
            var n = new Node { id = Guid.NewGuid().ToString("D"), parent = parent, name = name, folder = true, created = Now, modified = Now };
            db.nodes.Add(n);
            Save();
            return Send(c, 201, NodeJson(n));
        }
    }

    // ---------------------------------------------------------------- downloads and scan state
    static int Download(HttpListenerContext c, string id)
    {
        string qv = c.Request.QueryString["version"];
        bool check = c.Request.QueryString["check"] is "1" or "true";
        Node n; Ver v;
        lock (Gate)
        {
            n = Find(id) ?? throw new Fail(404, "not_found", "File tidak ditemukan.");
            if (n.folder) throw new Fail(400, "is_folder", "Folder tidak dapat diunduh.");
            if (!Live(n)) throw new Fail(404, "not_ready", "File ada di sampah atau belum siap.");
            if (qv == null) v = TopVer(n);
            else if (!long.TryParse(qv, out long num)) throw new Fail(400, "invalid_version", "version harus bilangan bulat.");
            else v = n.versions.FirstOrDefault(x => x.number == num);
            if (v == null) throw new Fail(404, "version_not_found", "Versi tidak ditemukan.");
            if (check) return Send(c, 200, new JsonObject { ["id"] = n.id, ["version"] = v.number, ["size"] = v.size, ["sha256"] = v.sha256, ["unscanned"] = v.scan != "OK", ["scan"] = v.scan == "OK" ? "OK" : "PENDING" });
            if (v.scan != "OK") throw new Fail(409, "unscanned", "File belum dipindai; unduhan ditahan.");
        }
        using var f = File.OpenRead(Blob(v.sha256));
        c.Response.StatusCode = 200;
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = f.Length;
        c.Response.AddHeader("ETag", "\"" + v.sha256 + "\"");
        c.Response.AddHeader("X-Content-SHA256", v.sha256);
        c.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(n.name));
        f.CopyTo(c.Response.OutputStream);
        return 200;
    }

    static int Scan(HttpListenerContext c, string id)
    {
        if (!IPAddress.IsLoopback(c.Request.RemoteEndPoint.Address)) throw new Fail(403, "forbidden", "Hanya dari loopback.");
        string result = c.Request.QueryString["result"] ?? "OK", qv = c.Request.QueryString["version"];
        if (result != "OK" && result != "pending") throw new Fail(400, "invalid_result", "result harus OK atau pending.");
        lock (Gate)
        {
            var n = (Guid.TryParse(id, out var g) ? Find(g.ToString("D")) : null) ?? throw new Fail(404, "not_found", "File tidak ditemukan.");
            var v = qv == null ? TopVer(n) : n.versions.FirstOrDefault(x => x.number.ToString() == qv);
            if (v == null) throw new Fail(404, "version_not_found", "Versi tidak ditemukan.");
            v.scan = result;
            Save();
            return Send(c, 200, NodeJson(n));
        }
    }

    // ---------------------------------------------------------------- resumable uploads
    static JsonObject UpJson(Up u)
    {
        var j = new JsonObject
        {
            ["id"] = u.id, ["workspace"] = db.workspace, ["parent"] = u.parent, ["name"] = u.name, ["size"] = u.size, ["sha256"] = u.sha256,
            ["offset"] = u.offset, ["state"] = u.state, ["error"] = u.error, ["node"] = u.node, ["request_id"] = u.request_id,
            ["photo"] = u.photo, ["transport"] = u.transport, ["created"] = u.created.ToString("o"), ["updated"] = u.updated.ToString("o"),
        };
        if (u.replace != "") { j["replace"] = u.replace; j["replace_version"] = u.replace_version; }
        return j;
    }

    static Up FindUp(string id)
    {
        var u = db.uploads.FirstOrDefault(x => x.id == id) ?? throw new Fail(404, "upload_not_found", "Sesi unggahan tidak ditemukan.");
        if (u.state == "open" && Now - u.updated > TimeSpan.FromHours(24)) { u.state = "expired"; u.error = "expired"; File.Delete(Part(u.id)); Save(); }
        return u;
    }

    static int CreateUpload(HttpListenerContext c, bool photo)
    {
        var b = Body(c);
        string name = S(b, "name") ?? "", sha = S(b, "sha256") ?? "", rid = S(b, "request_id") ?? "", parent = Par(b["parent"]), rep = S(b, "replace") ?? "";
        long? size = L(b, "size"), rv = L(b, "replace_version");
        if (!Guid.TryParse(rid, out _)) throw new Fail(400, "invalid_request_id", "request_id harus GUID.");
        if (rep != "") rep = Guid.TryParse(rep, out var rg) ? rg.ToString("D") : throw new Fail(404, "not_found", "File yang diganti tidak ditemukan.");
        lock (Gate)
        {
            // request_id is the idempotency key: the same request answers the same session.
            if (db.uploads.FirstOrDefault(x => x.request_id == rid) is Up old)
            {
                if (old.name != name || old.size != size || old.sha256 != sha || old.parent != parent || old.photo != photo || old.replace != rep)
                    throw new Fail(409, "request_id_conflict", "request_id ini sudah dipakai untuk unggahan lain.");
                return Send(c, 200, UpJson(FindUp(old.id)));
            }
            CheckName(name);
            if (size == null || size < 0) throw new Fail(400, "invalid_size", "size harus bilangan bulat >= 0.");
            if (size > db.upload_max) throw new Fail(413, "too_large", "Ukuran melebihi upload_max.", new JsonObject { ["upload_max"] = db.upload_max });
            if (!Hex64(sha)) throw new Fail(400, "invalid_sha256", "sha256 harus 64 karakter heksadesimal kecil.");
            LiveFolder(parent);
            if (rep != "")
            {
                var n = Find(rep);
                if (n == null || n.folder) throw new Fail(404, "not_found", "File yang diganti tidak ditemukan.");
                if (n.state != "ready") throw new Fail(409, "not_ready", "File yang diganti tidak dalam status ready.");
                if (rv != Top(n)) throw new Fail(409, "version_conflict", "Versi server sudah berubah.", new JsonObject { ["current_version"] = Top(n), ["current_sha256"] = TopSha(n) });
            }
            else if (Clash(parent, name, null) is Node x && !(photo && !x.folder))
                throw new Fail(409, "name_exists", "Nama sudah dipakai di folder ini.", new JsonObject { ["existing_id"] = x.id, ["existing_folder"] = x.folder });
            if (Used() + size > db.quota) throw new Fail(507, "quota_exceeded", "Kapasitas workspace tidak cukup.");
            var u = new Up
            {
                id = Guid.NewGuid().ToString("D"), request_id = rid, parent = parent, name = name, size = size.Value, sha256 = sha, photo = photo,
                replace = rep, replace_version = rep == "" ? 0 : rv.Value, transport = S(b, "transport") ?? "", created = Now, updated = Now,
            };
            db.uploads.Add(u);
            Save();
            return Send(c, 201, UpJson(u));
        }
    }

    static int GetUpload(HttpListenerContext c, string id) { lock (Gate) return Send(c, 200, UpJson(FindUp(id))); }

    static int Chunk(HttpListenerContext c, string id)
    {
        byte[] data = Raw(c, 64L << 20);
        string ho = c.Request.Headers["Upload-Offset"], hc = c.Request.Headers["Upload-Checksum"];
        long off = 0;
        if (ho != null && !long.TryParse(ho, out off)) throw new Fail(400, "invalid_offset", "Upload-Offset harus bilangan bulat.");
        lock (Gate)
        {
            var u = FindUp(id);
            if (u.state != "open") throw new Fail(409, "upload_not_open", "Sesi unggahan tidak terbuka (" + u.state + ").", new JsonObject { ["upload"] = UpJson(u) });
            if (off != u.offset) throw new Fail(409, "offset_mismatch", "Upload-Offset berbeda dengan offset server.", new JsonObject { ["offset"] = u.offset });
            if (u.offset + data.Length > u.size) throw new Fail(400, "chunk_too_large", "Potongan melewati ukuran file.");
            if (hc != null)
            {
                string want = hc.Trim();
                if (want.StartsWith("sha256 ", StringComparison.OrdinalIgnoreCase)) want = want[7..].Trim();
                if (!string.Equals(want, Hex(SHA256.HashData(data)), StringComparison.OrdinalIgnoreCase)) throw new Fail(400, "checksum_mismatch", "Upload-Checksum tidak cocok dengan isi potongan.");
            }
            using (var fs = new FileStream(Part(u.id), FileMode.OpenOrCreate, FileAccess.Write))
            {
                fs.SetLength(u.offset); // drops bytes written before a crash that the state never recorded
                fs.Position = u.offset;
                fs.Write(data);
                fs.Flush(true);
            }
            u.offset += data.Length; u.updated = Now;
            Save();
            return Send(c, 200, new JsonObject { ["id"] = u.id, ["offset"] = u.offset, ["size"] = u.size, ["state"] = u.state });
        }
    }

    /// <summary>Marks the session held or failed with an error the client shows, and answers with that state.</summary>
    static Fail Hold(Up u, string state, string error, int status, string detail)
    {
        u.state = state; u.error = error; u.updated = Now;
        Save();
        return new Fail(status, error, detail, new JsonObject { ["upload"] = UpJson(u) });
    }

    static int Finish(HttpListenerContext c, string id)
    {
        Body(c);
        lock (Gate)
        {
            var u = FindUp(id);
            if (u.state == "complete") return Send(c, 200, UpJson(u));
            if (u.state != "open") throw new Fail(409, "upload_not_open", "Sesi unggahan tidak terbuka (" + u.state + ").", new JsonObject { ["upload"] = UpJson(u) });
            if (u.offset != u.size) throw new Fail(409, "upload_incomplete", "Belum semua byte diterima.", new JsonObject { ["upload"] = UpJson(u) });
            string part = Part(u.id);
            if (!File.Exists(part)) File.WriteAllBytes(part, Array.Empty<byte>());
            string got;
            using (var f = File.OpenRead(part)) got = Hex(SHA256.HashData(f));
            if (got != u.sha256) throw Hold(u, "failed", "checksum_mismatch", 409, "Isi unggahan tidak cocok dengan sha256.");
            Node n = null;
            if (u.replace != "")
            {
                n = Find(u.replace);
                if (n == null || n.folder || n.state != "ready") throw Hold(u, "held", "target_missing", 409, "File yang diganti sudah tidak ada.");
                if (Top(n) != u.replace_version) throw Hold(u, "held", "version_conflict", 409, "Versi server berubah sebelum finalisasi.");
            }
            else if (Clash(u.parent, u.name, null) is Node x)
            {
                // A photo upload onto a file of the same name becomes its next version; others are refused.
                if (u.photo && !x.folder && x.state == "ready") n = x;
                else throw Hold(u, "held", "name_exists", 409, "Nama sudah dipakai di folder tujuan.");
            }
            if (u.parent != "" && !(Find(u.parent) is Node p && p.folder && Live(p))) throw Hold(u, "held", "parent_missing", 409, "Folder tujuan sudah tidak ada.");
            if (Used() + u.size > db.quota) throw Hold(u, "held", "quota_exceeded", 507, "Kapasitas workspace tidak cukup.");
            if (File.Exists(Blob(u.sha256))) File.Delete(part); else File.Move(part, Blob(u.sha256));
            if (n == null) { n = new Node { id = Guid.NewGuid().ToString("D"), parent = u.parent, name = u.name, created = Now }; db.nodes.Add(n); }
            n.versions.Add(new Ver { number = Top(n) + 1, size = u.size, sha256 = u.sha256, created = Now, scan = n.name.Contains(".unscanned", StringComparison.OrdinalIgnoreCase) ? "pending" : "OK" });
            n.modified = Now;
            u.state = "complete"; u.node = n.id; u.error = ""; u.updated = Now;
            Save();
            return Send(c, 200, UpJson(u));
        }
    }

    static int Cancel(HttpListenerContext c, string id)
    {
        lock (Gate)
        {
            var u = FindUp(id);
            if (u.state == "complete") throw new Fail(409, "upload_complete", "Unggahan sudah selesai.", new JsonObject { ["upload"] = UpJson(u) });
            u.state = "cancelled"; u.updated = Now;
            File.Delete(Part(u.id));
            Save();
            return Send(c, 200, UpJson(u));
        }
    }

    // ---------------------------------------------------------------- sync99 conditional trash/move
    static int Sync99(HttpListenerContext c)
    {
        if (!sync99) throw new Fail(404, "not_found", "Fitur sync99 nonaktif di server ini.");
        return Send(c, 200, new JsonObject { ["schema"] = "galrilor-sync99", ["workspace"] = db.workspace, ["conditional_trash"] = true, ["conditional_move"] = true, ["zero_byte_upload"] = true });
    }

    static int Sync99Post(HttpListenerContext c, string id)
    {
        if (!sync99) throw new Fail(404, "not_found", "Fitur sync99 nonaktif di server ini.");
        var b = Body(c);
        string action = S(b, "action");
        lock (Gate)
        {
            var n = Find(id) ?? throw new Fail(404, "not_found", "File atau folder tidak ditemukan.");
            Expect(n, S(b, "name"), S(b, "parent"), L(b, "version"), S(b, "sha256"));
            if (action == "trash") n.state = "trash";
            else if (action == "move")
            {
                string np = Par(b["new_parent"]), nn = S(b, "new_name") is string s && s != "" ? s : n.name;
                CheckName(nn);
                LiveFolder(np);
                for (var a = Find(np); a != null; a = a.parent == "" ? null : Find(a.parent))
                    if (a.id == n.id) throw new Fail(409, "cycle", "Folder tidak dapat dipindah ke dalam dirinya sendiri.");
                if (Clash(np, nn, n.id) is Node x) throw new Fail(409, "name_exists", "Nama sudah dipakai di folder tujuan.", new JsonObject { ["existing_id"] = x.id });
                n.parent = np; n.name = nn;
            }
            else throw new Fail(400, "unknown_action", "action harus trash atau move.");
            n.modified = Now;
            Save();
            return Send(c, 200, new JsonObject
            {
                ["schema"] = "galrilor-sync99-result", ["id"] = n.id, ["folder"] = n.folder, ["state"] = n.state, ["name"] = n.name,
                ["parent"] = n.parent, ["version"] = Top(n), ["sha256"] = TopSha(n),
            });
        }
    }

    // ---------------------------------------------------------------- computer registration
    static int Computer(HttpListenerContext c)
    {
        var b = Body(c);
        // The sync pairs post {schema:"galrilor-computer118", device, name, roots:[{node, pair, label}]};
        // other bodies (ComputerIdentity118.RegisterBody) are stored as given under their device or id.
        string dev = S(b, "device") ?? S(b, "id") ?? "";
        if (!Guid.TryParse(dev, out var gd)) throw new Fail(400, "invalid_device", "device harus GUID.");
        dev = gd.ToString("D");
        lock (Gate)
        {
            var rec = db.computers.TryGetValue(dev, out var r) ? r : new JsonObject { ["device"] = dev, ["created"] = Now.ToString("o") };
            var roots = (rec["roots"] as JsonArray ?? new JsonArray()).Select(x => (JsonObject)x.DeepClone()).ToList();
            if (b["roots"] is JsonArray ra)
                foreach (var item in ra)
                {
                    if (item is not JsonObject ro || !Guid.TryParse(S(ro, "node"), out var gn)) throw new Fail(400, "invalid_root", "Setiap root perlu node GUID.");
                    string node = gn.ToString("D"), pair = S(ro, "pair") ?? "";
                    if (!(Find(node) is Node f && f.folder)) throw new Fail(404, "root_not_found", "Folder root " + node + " tidak ditemukan.");
                    roots.RemoveAll(x => S(x, "node") == node || (pair != "" && S(x, "pair") == pair));
                    roots.Add(new JsonObject { ["node"] = node, ["pair"] = pair, ["label"] = S(ro, "label") ?? "" });
                }
            rec["name"] = S(b, "name") ?? S(rec, "name") ?? "";
            rec["roots"] = new JsonArray(roots.ToArray<JsonNode>());
            rec["last_body"] = b.DeepClone();
            rec["updated"] = Now.ToString("o");
            db.computers[dev] = rec;
            Save();
            var j = (JsonObject)rec.DeepClone();
            j.Remove("last_body");
            j["schema"] = "galrilor-computer118"; j["workspace"] = db.workspace; j["registered"] = true;
            return Send(c, 200, j);
        }
    }

    static int Computers(HttpListenerContext c)
    {
        lock (Gate) return Send(c, 200, new JsonObject { ["computers"] = new JsonArray(db.computers.Values.Select(x => x.DeepClone()).ToArray()) });
    }
}
