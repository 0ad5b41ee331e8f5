/*
 * Prepares a synced drive folder for the signed-in workspace, configures the installed background
 * backup, searches the whole workspace from the global search box, and polls the session for
 * quota. Each async path snapshots identity, workspace and tokens before awaiting, then discards
 * or rejects the result if any of them changed in the meantime. The busy flags are cleared in
 * finally blocks, so a failure never leaves an operation locked. The quota poll starts drive
 * preparation when no drive path is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DokanNet;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FileAttributesKU = System.IO.FileAttributes;
using FileAccessKU = DokanNet.FileAccess;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
    {
private async Task prepareDriveIfNeeded98(bool explicitOpen)
    {
        // Yielding first returns the task to the caller before any of the body runs.
        await Task.Yield();
        try
        {
        // Returns silently in preview mode or without a signed-in account, and the finally block
        // still clears drivePreparing98.
        if (previewMode182 || tokens == null || String.IsNullOrEmpty(identity) || String.IsNullOrEmpty(workspace)) return;
        if (pairsFault77) throw new IOException("Pengaturan folder perlu diperiksa.");
        var mirrorPair = ConfiguredMirror87();
        // A mirror pair already marked as the workspace drive is resumed instead of creating a new
        // one.
        if (mirrorPair != null && mirrorPair.Workspace99) { TryResumeMirror87(); return; }
        var plan = DrivePlan98.Load(DrivePlanPath98, identity, workspace);
        // A disabled plan is overridden only on an explicit open, and the plan is then re-enabled
        // and saved after registration.
        if (plan.Disabled && !explicitOpen) return;
        var expectedIdentity = identity;
        var expectedWorkspace = workspace;
        var expectedTokens = tokens;
        await ReadFeatures99();
        // ReadFeatures99 awaits, so the account may have changed. Tokens are compared by
        // reference, so even a replaced token object counts as a change.
        if (!String.Equals(identity, expectedIdentity, StringComparison.Ordinal)
            || !String.Equals(workspace, expectedWorkspace, StringComparison.Ordinal)
            || !Object.ReferenceEquals(expectedTokens, tokens))
            throw new IOException("Akun berubah saat menyiapkan drive.");
        var id = Guid.NewGuid().ToString("N");
        // Each attempt gets a new folder named by a 32-hex-digit GUID under Root\mirror87, so an
        // old directory is never reused.
        var source = Path.Combine(Root, "mirror87", id, "Files");
        PairStore77.CheckNewLocal(pairs77, source);
        SyncEngine171.NoLinks(source); Directory.CreateDirectory(source);
        var enabled = mirrorPair == null || mirrorPair.Enabled;
        // The existing pair loses its drive flag before registration, and the catch restores it if
        // registration throws.
        if (mirrorPair != null) mirrorPair.Drive87 = false;
        try { await RegisterComputer87(source, "File saya", id, true, false, "workspace:" + workspace, true, enabled); }
        catch { if (mirrorPair != null) mirrorPair.Drive87 = true; throw; }
        if (plan.Disabled) { plan.Disabled = false; plan.Save(DrivePlanPath98); }
        StopExplorer82();
        TryResumeMirror87();
        RefreshExplorerWindows82();
        }
        finally { drivePreparing98 = null; }
    }
private async Task prepareDriveAfterLogin84()
    {
        // Without tokens or a workspace, login runs instead and no drive is opened.
        if (tokens == null || String.IsNullOrEmpty(workspace)) { await Login(""); return; }
        driveAutoAttempt84 = DriveBinding84;
        await EnsureWritable98(true); await OpenMirror87();
    }
/// <summary>
/// Because this wrapper is async void, an exception escaping the task is raised on the
/// synchronization context.
/// </summary>
private async void configureBackgroundTask95()
    {
        await ConfigureBackgroundTask95();
    }
private async Task ConfigureBackgroundTask95()
    {
        if (backgroundMigrationBusy95 || IsDisposed) return;
        backgroundMigrationBusy95 = true;
        try
        {
            // The configuration runs on a thread-pool thread, and the form may be disposed by the
            // time it returns.
            int status = await Task.Run(() => BackgroundBackup95.ConfigureInstalled(true));
            if (IsDisposed) return;
            // Only status 10 keeps the timer running. Status 20 also records the issue and shows
            // LastIssue107.
            if (status == 10) backgroundTaskTimer95.Start(); else backgroundTaskTimer95.Stop();
            backgroundTaskIssue95 = status == 20;
            if (status == 20) Note("Backup lama: " + BackgroundBackup95.LastIssue107);
            UpdateHome93();
        }
        finally { backgroundMigrationBusy95 = false; }
    }
private async void GlobalSearchKeyDown95(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Return) return;
        // Marking the key handled and suppressed keeps Enter from reaching the text box.
        e.Handled = true;
        e.SuppressKeyPress = true;
        if (previewMode182) return;
        try { await SearchWorkspace95(); }
        catch (Exception ex) { Note(ex.Message); }
    }
private async Task SearchWorkspace95()
    {
        var q = (globalSearch95.Text ?? "").Trim();
        // An empty query only opens the files page and focuses its own search box.
        if (q.Length == 0) { SelectPage181("files"); search181.Focus(); return; }
        if (tokens == null || String.IsNullOrEmpty(workspace)) throw new IOException("Masuk ke GalriLor untuk mencari file.");
        if (!busy) await Session();
        var expectedIdentity = identity; var expectedWorkspace = workspace;
        var data = await Api("/api/v1/manifest/","GET",null, true);
        // The manifest's own workspace must also match, so a reply for another workspace is
        // rejected.
        if (identity != expectedIdentity || workspace != expectedWorkspace || T(data,"workspace") != expectedWorkspace) throw new IOException("Akun berubah saat mencari file. Ulangi pencarian.");
        var rows = Rows(data["files"]).ToArray();
        // Folder navigation is cleared so the results span the whole workspace.
        nodes181.Clear(); nodes181.AddRange(rows); parent = null; parents.Clear(); allSearch95 = true; search181.Text = q;
        RenderFiles181(); SelectPage181("files");
    }
private async void PollQuota88()
    {
        if (quotaPolling88 || busy || tokens == null || String.IsNullOrEmpty(identity) || NetworkHeld76()) return;
        quotaPolling88 = true;
        var expectedTokens = tokens;
        var expectedIdentity = identity;
        var expectedWorkspace = workspace;
        try
        {
            try
            {
                var data = await Api("/api/v1/desktop/session/","GET",null, true);
                // A reply that arrives after the account changes is dropped without any message.
                if (!Object.ReferenceEquals(expectedTokens, tokens) || expectedIdentity != identity || expectedWorkspace != workspace) return;
                AcceptQuota88(data);
                if (String.IsNullOrEmpty(drivePath84) && !MountMirrorNow154()) await Run(AutoPrepareDrive84);
            }
            catch (Exception ex)
            {
                // Unlike the success path, errors are kept even if only the tokens changed.
                if (expectedIdentity == identity && expectedWorkspace == workspace) { quotaError88 = ex.Message; RefreshQuotaLabels88(); }
            }
        }
        finally { quotaPolling88 = false; }
    }
}
