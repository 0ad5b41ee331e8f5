/*
 * Account and startup members of the form. Open85 is the interactive start that GalrilorEntry85
 * calls (single instance, data folder, message loop) and Entry85 reaches the form's private self-
 * tests and previews. Origin is the API base address: the service's own origin unless the
 * environment variable GALRILOR_ORIGIN names another (a local stand-in server), and the approval
 * page check in Login follows it. Authorize runs Login and hands back its approval code and page as
 * soon as the browser step opens, with the rest of the sign-in as a task. The remaining members are
 * the small window, dialog and session helpers the sign-in, profile and refresh code calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171 {
    const string DefaultOrigin85 = "https://my.galrilor.example";
    static string Origin { get { string origin = Environment.GetEnvironmentVariable("GALRILOR_ORIGIN"); return string.IsNullOrEmpty(origin) ? DefaultOrigin85 : origin.TrimEnd('/'); } }
    internal static string DataRoot85 { get { return Root; } }
    bool startupQueued85;
    TaskCompletionSource<Uri> approval85;
    SavedChoices86 save86 = new SavedChoices86(Path.Combine(Root, "choices86.json"));

    /// <summary>
    /// A second launch only signals the running window and exits. A background start is never
    /// shown, so Shown cannot queue the startup: the handle is created and the startup queued here.
    /// </summary>
    internal static int Open85() {
        if (SignalExisting85()) return 0;
        Directory.CreateDirectory(Root);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var form = new Galrilor171(false)) {
            if (GalrilorEntry85.Background95) { IntPtr handle = form.Handle; form.QueueStartup85(); }
            Application.Run(form);
        }
        return 0;
    }
    /// <summary>Runs a private static self-test or preview by name; -1 when the name is not one of them.</summary>
    internal static int Entry85(string name, string path) {
        switch (name) {
            case "SelfTest": return SelfTest(path);
            case "CombinedSelfTest": return CombinedSelfTest(path);
            case "Preview171": return Preview171(path);
            case "Preview29": return Preview29(path);
            case "Preview41": return Preview41(path);
            case "PreviewBackup32": return PreviewBackup32(path);
            default: return -1;
        }
    }
    /// <summary>Runs once per process window; previews never restore a session or listen for activation.</summary>
    void QueueStartup85() {
        if (previewMode182 || startupQueued85) return;
        startupQueued85 = true;
        ListenForActivation85();
        BeginInvoke(new Action(StartupSequence85));
    }
    /// <summary>Showing the window on request ends the hidden background mode for this run.</summary>
    void PresentHome85() {
        GalrilorEntry85.Background95 = false; PresentMain93();
        // Signed in on a computer whose sync mode is not chosen yet: the folder setup opens over home.
        if (!previewMode182 && !string.IsNullOrEmpty(workspace) && save86["sync-mode"] == null) ShowWindow29("setup", Setup83);
    }
    void BringForward85(Form form) {
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show(); form.BringToFront(); form.Activate();
    }
    /// <summary>
    /// With a stand-in Origin, an approval page on that same scheme, host and port under /auth/ is
    /// the one accepted.
    /// </summary>
    static bool LocalApproval85(Uri uri) { return uri.GetLeftPart(UriPartial.Authority) == new Uri(Origin).GetLeftPart(UriPartial.Authority) && uri.AbsolutePath.StartsWith("/auth/", StringComparison.Ordinal); }
    /// <summary>
    /// Starts Login and returns when it opens the approval page (BrowserOpened83 completes
    /// approval85), or rethrows when Login fails before that. Task is the rest of the sign-in.
    /// </summary>
    async Task<LoginSession> Authorize(string mode = null) {
        var opened = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        approval85 = opened;
        Task login = Login(mode ?? "");
        try { await Task.WhenAny(opened.Task, login); }
        finally { approval85 = null; }
        if (!opened.Task.IsCompleted) { await login; throw new Exception("Persetujuan belum diterima."); }
        return new LoginSession { Email = identity, ApprovalCode = pendingApproval95, VerificationUri = opened.Task.Result, Task = login };
    }
    /// <summary>The status labels show the text and get one turn to paint before the action runs.</summary>
    async Task Run29(string status, Action action) {
        foreach (Label label in status29) if (!label.IsDisposed) label.Text = status;
        await Task.Yield();
        action();
    }
    /// <summary>The setup window's start: a mirror is activated when none is configured yet, then SetupCompletion finishes the setup.</summary>
    async Task StartSync(bool manual) { if (ConfiguredMirror87() == null) await ActivateMirror87(); await new SetupCompletion { form = windows29["setup"], owner = this }.Finish(); }
    Task Alert29(string title, string message) { MessageBox.Show(ActiveForm ?? this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return Task.FromResult(0); }
    Task<bool> ConfirmDialog29(string title, string message) { return Task.FromResult(MessageBox.Show(ActiveForm ?? this, message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK); }
    /// <summary>The text goes through Note, so Update29 shows it as the busy status.</summary>
    void SetBusy151(bool on, string text = null) { busy = on; if (text != null) Note(text); Update29(); }
    async void RunLogin153() { await Run(() => Login("")); }
    /// <summary>
    /// A 401 on a session the app still holds means the token was refused before its local expiry:
    /// the expiry is cleared so Access refreshes, and the call is made once more.
    /// </summary>
    async Task<Dictionary<string, object>> Session175(string operation, Func<Task<Dictionary<string, object>>> call) {
        try { return await call(); }
        catch (ApiFailure173 refused) when (refused.Status == 401 && tokens != null) {
            Note("Sesi ditolak pada " + operation + "; sesi diperbarui lalu dicoba sekali lagi.");
            expires = DateTime.MinValue;
            return await call();
        }
    }
    /// <summary>API paths are named by their operation; other paths (a local file) only by the method.</summary>
    void LogRetry(string path, string method, Exception error, int attempt) { NetworkNote175(path.StartsWith("/api/") ? Operation175(path, method) : method, error, attempt); }
    static void ClearFile71(string path) { if (File.Exists(path)) File.Delete(path); }
}

/// <summary>A browser sign-in in progress: the code to compare, the approval page and the remaining task.</summary>
public sealed class LoginSession {
    public string Email, ApprovalCode;
    public Uri VerificationUri;
    public Task Task;
}

/// <summary>
/// Choices the setup window saves (such as sync-mode), merged into one JSON file under the data
/// folder on Save.
/// </summary>
public sealed class SavedChoices86 {
    readonly string path;
    readonly Dictionary<string, string> changed = new Dictionary<string, string>(StringComparer.Ordinal);
    public SavedChoices86(string path) { this.path = path; }
    /// <summary>A saved or changed choice; null when there is none.</summary>
    public string this[string key] { get { string value; return changed.TryGetValue(key, out value) || Saved().TryGetValue(key, out value) ? value : null; } set { changed[key] = value; } }
    Dictionary<string, string> Saved() { return File.Exists(path) ? new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>(StringComparer.Ordinal); }
    public void Save() {
        var json = new JavaScriptSerializer();
        var all = Saved();
        foreach (var pair in changed) all[pair.Key] = pair.Value;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Galrilor171.Atomic(path, Encoding.UTF8.GetBytes(json.Serialize(all)));
    }
}

/// <summary>Turns a failure into text for the user: network-layer errors become a short Indonesian line with the technical chain.</summary>
public static class Message135 {
    public static string Safe(Exception error) {
        if (error is AggregateException && error.InnerException != null) error = error.InnerException;
        if (error is System.Net.Http.HttpRequestException || error is System.Net.WebException || error is System.Net.Sockets.SocketException || error is TaskCanceledException) return "Koneksi ke GalriLor belum berhasil (" + Network175.Detail(error) + ").";
        return error.Message;
    }
}

/// <summary>Appends one completed account event, with its time, to audit129.log under the data folder.</summary>
public static class AuditRecord129 {
    public static void Complete(string eventName) {
        Directory.CreateDirectory(Galrilor171.DataRoot85);
        File.AppendAllText(Path.Combine(Galrilor171.DataRoot85, "audit129.log"), new JavaScriptSerializer().Serialize(new { @event = eventName, at = DateTime.UtcNow.ToString("o") }) + Environment.NewLine);
    }
}
