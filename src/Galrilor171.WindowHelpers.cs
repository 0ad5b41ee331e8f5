/*
 * Window members that the pages and settings call: the glyph names DrawGlyph153 draws, the search
 * box hint, the busy switch, error display for dialogs and status bubbles, the steps a Button29
 * click passes before its action runs, the palette of the folder dialog, the setup marker of the
 * workspace profile folder and the preview session's timer handlers (which drive CaptureStep).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 {
    // Exactly the names DrawGlyph153 has a path for; DrawGlyph83 hands these over and draws the rest.
    private static readonly HashSet<string> Glyphs153 = new HashSet<string> { "bell", "shield", "check", "alert", "info", "sync", "file", "users", "folderplus", "cloud", "ban", "download", "wifi", "pause", "play", "settings" };

    // EM_SETCUEBANNER (0x1501) through SendMessageW: the grey hint of an empty text box.
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
    private static extern IntPtr SearchCue99(IntPtr window, int message, IntPtr showFocused, string text);

    void SetBusy(bool on) { busy = on; foreach (var b in buttons) b.Enabled = !on; Update29(); }

    /// <summary>Notes the failure and shows it over the dialog in front, since a modal dialog hides the log.</summary>
    void Problem(Exception error) {
        Note(error.Message);
        if (!previewMode182) MessageBox.Show(Form.ActiveForm ?? this, error.Message, "GalriLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    async Task TrackMutation(Func<Task> action) {
        try { await action(); } catch (Exception error) { Problem(error); } finally { Update29(); }
    }

    /// <summary>What a status bubble may show instead of its message: the running sync's phase.</summary>
    private sealed class Bubble29 { public bool Synchronizing; public string Phase; }

    /// <summary>Shows a short status as a tray balloon and in the activity line and log.</summary>
    void StatusBubble29(Func<Bubble29, string> text) {
        string message = text(new Bubble29 { Synchronizing = syncExecuting && progress100 != null, Phase = progress100 == null ? "" : progress100.Phase });
        if (string.IsNullOrEmpty(message)) return;
        Note(message);
        if (previewMode182 || tray == null) return;
        try { tray.ShowBalloonTip(5000, "GalriLor", message, ToolTipIcon.None); } catch (InvalidOperationException) { } catch (ArgumentException) { }
    }

    string Message29(Exception error) { return string.IsNullOrEmpty(error.Message) ? "Tindakan belum berhasil. Coba lagi." : error.Message; }

    /// <summary>Callback of a quota refresh, which may come from any thread: redraws quota and home.</summary>
    void RefreshHome() {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(RefreshHome)); return; }
        RefreshQuota126(); Refresh153(true);
    }

    // The Button29 click pipeline, with the same gates as ActionHandler: a preview ignores the click,
    // a busy window parks it in Queue157, a running sync gets it only after yielding, then it runs.
    Task<bool> Step12(string caption, Func<Task> action) { return Task.FromResult(!previewMode182); }
    Task<bool> Step23(string caption, Func<Task> action) { if (busy) { Queue157(action); return Task.FromResult(false); } return Task.FromResult(true); }
    Task<bool> Step56(string caption, Func<Task> action) { if (syncExecuting) { Queue157(action); return Task.FromResult(false); } return Task.FromResult(true); }
    async Task Step1(string caption, Func<Task> action) { try { await Run(action); } finally { Update29(); } }

    /// <summary>The two colours of the folder dialog's list, from the current theme.</summary>
    private sealed class Palette177 { public Color Surface, PrimaryText; }
    Palette177 palette177 { get { return new Palette177 { Surface = Panel29, PrimaryText = Text29 }; } }

    // The locked-down profile folder of this account and workspace, below Root.
    string WorkspacePath { get { return Path.Combine(Root, "workspace153", DriveBinding84); } }

    /// <summary>Writes the setup marker (Desktop.json) that tells a later run setup is in place for the workspace.</summary>
    private sealed class Core97 {
        public Galrilor171 app;
        public bool SetupInstalled(string file, string workspace) {
            if (string.IsNullOrEmpty(workspace)) return false;
            SyncEngine171.NoLinks(file);
            Atomic(file, Encoding.UTF8.GetBytes(app.json.Serialize(new { schema = "galrilor-desktop153", workspace = workspace, installed_utc = DateTime.UtcNow.ToString("o") })));
            return File.Exists(file);
        }
    }
    Core97 core97 { get { return new Core97 { app = this }; } }

    /// <summary>
    /// Preview171's handlers: Shown starts the timer and each tick runs one CaptureStep over this
    /// session's pages, copying the step's progress and outcome back into the session.
    /// </summary>
    private sealed partial class PreviewSession182 {
        private CaptureStep step;
        public void OnShown(object sender, EventArgs e) { Timer.Start(); }
        public void OnTick(object sender, EventArgs e) {
            if (step == null) {
                var owner = new CaptureOwner { form = Form };
                var run = new CaptureRun { captures = Captures, destination = Destination, error = Error };
                step = new CaptureStep { timerState = new CaptureTimer { owner = owner, run = run, timer = Timer }, owner = owner, run = run, pages = Pages, current = Current, wideWidth = WideWidth };
            }
            step.Tick(sender, e);
            Current = step.current; WideWidth = step.wideWidth; Complete = step.run.complete; Error = step.run.error;
        }
    }
}
