/*
 * Partial form members that confirm the signed-in session, list the current folder page by page,
 * go up a folder, open the portal and sign out. Session compares the session's workspace and
 * email with the stored values, and on a change it clears per-account state before adopting the
 * new identity and restarting watchers and sync. Refresh follows next_offset across pages and
 * fills nodes181 only once every page has arrived. Logout disables syncing and writes a
 * stop marker, then hands a server revoke and a local reset to DesktopReliability73.Logout and
 * reports its result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    async Task Session() {
        Dictionary<string, object> data = await Api("/api/v1/desktop/session/", "GET", null, true);
        uploadMax73 = DesktopReliability73.UploadLimit(data);
        // This must run before the assignments below overwrite workspace and identity, or it would
        // always be false. For example, stored workspace "a" and a session returning "b" gives
        // true.
        bool identityChanged = workspace != T(data, "workspace") || identity != T(data, "email");
        if (identityChanged) {
            // Clear the previous account before adopting its replacement.
            ClearHomeSession93();
            driveRetry98 = DateTime.MinValue;
            driveAutoAttempt84 = "";
            quota88.Clear();
            StopExplorer82();
            explorerSaved82 = null;
            explorerAttempt82 = "";
            explorerMessage82 = "Belum disiapkan.";
        }
        workspace = T(data, "workspace");
        identity = T(data, "email");
        workspaceName = T(data, "workspace_name");
        AcceptQuota88(data);
        UpdatePageSelection96();
        // This reuses the flag computed before the overwrite, so watchers restart and an immediate
        // sync is scheduled only when the account actually changed.
        if (identityChanged) {
            WatchPairs77();
            nextSync = DateTime.UtcNow;
            nodes181.Clear();
            RenderFiles181();
            Note("Akun aktif: " + identity + " | Workspace: " + workspaceName);
        }
        UpdateAccount171(); AuthState173("SESSION_ACTIVE");
        SessionReady29();
        ScheduleExplorer85();
        await PublishComputer118(false);
    }

    async Task RefreshFiles() {
        await Session();
        // The old rows are cleared and rendered empty before any request, so rows from the
        // previous folder never stay visible while pages load.
        allSearch95 = false; nodes181.Clear(); search181.Text=""; RenderFiles181();
        // Pages collect here and reach nodes181 only after the loop ends, so a failing page leaves
        // an empty list rather than a partial one.
        List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
        long offset = 0;
        while (true) {
            string pageUrl = "/api/v1/files/?offset=" + offset + (parent == null ? "" : "&parent=" + Uri.EscapeDataString(parent));
            Dictionary<string, object> data = await Api(pageUrl, "GET", null, true);
            all.AddRange(Rows(data["items"]));
            if (data["next_offset"] == null) break;
            long next = N(data, "next_offset");
            // The offset must strictly increase, or the loop would never end. For example, offset
            // 0 with next 50 continues, but a next of 0 or 1000001 throws.
            if (next <= offset || next > 1000000) throw new Exception("Daftar file terlalu besar atau halaman tidak valid.");
            offset = next;
        }
        nodes181.AddRange(all); RenderFiles181();
    }

    /// <summary>
    /// An empty parents stack yields null, which Refresh treats as the root because it then omits
    /// the parent query.
    /// </summary>
    async Task Up() { parent = parents.Count > 0 ? parents.Pop() : null; await RefreshFiles(); }

    async Task OpenWeb() {
        ProcessStartInfo start = new ProcessStartInfo("https://my.galrilor.com/");
        start.UseShellExecute = true;
        Process.Start(start);
        // This completes at once. It only gives the method an await, and Process.Start has already
        // returned.
        await Task.FromResult(0);
    }

    async Task Logout() {
        // Report a server failure even though this client still switches to
        // login. The user must be able to distinguish a revoked device from
        // a connection problem.
        foreach (SyncPair171 pair in pairs77.Pairs) pair.Enabled=false;
        photos182.Enabled=false;
        // Persist stopping first so an emergency close or crash during the
        // network result cannot resume syncing an old account on next launch.
        bool markedStopped=false;
        // markedStopped becomes true only if the write succeeds. A failed write is tolerated here
        // but changes how file-deletion errors are handled below.
        try { Atomic(LogoutMarker73, Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("o"))); markedStopped=true; }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        bool serverOk=await DesktopReliability73.Logout(
            async () => { if (tokens != null) await Api("/api/v1/desktop/session/","POST",new { mode="logout" },true); },
            () => {
                ClearHomeSession93();
                quota88.Clear();
                StopExplorer82();
                explorerSaved82 = null;
                explorerAttempt82 = "";
                tokens=null; workspace=""; identity=""; workspaceName=""; DisposeWatchers77(); uploadMax73=0; expires=DateTime.MinValue; parent=null; parents.Clear(); nodes181.Clear();
                RenderFiles181(); UpdateAccount171(); UpdatePhotos182(); AuthState173("LOGGED_OUT");
                // Deletion errors are swallowed with a note only when the stop marker was written.
                // Otherwise they propagate, because nothing else would block the old session.
                try { ForgetSession164(); File.Delete(RefreshGuardFile173); }
                catch (IOException) { if (!markedStopped) throw; Note("Sesi lama diblokir; file sesi belum dapat dihapus."); }
                catch (UnauthorizedAccessException) { if (!markedStopped) throw; Note("Sesi lama diblokir; izin penghapusan perlu diperiksa."); }
            });
        // This runs after the reset so the disabled pairs and photos settings persist. A save
        // failure only adds a note, and sign-out still completes.
        try { SavePair171(); SavePhotos182(); }
        catch (IOException) { Note("Pengaturan jeda belum tersimpan; login tetap diperlukan."); }
        catch (UnauthorizedAccessException) { Note("Izin pengaturan jeda perlu diperiksa."); }
        Note(serverOk ? "Anda sudah keluar. Sesi perangkat dicabut." : "Anda sudah keluar dari aplikasi ini. Pencabutan sesi di server belum terkonfirmasi; periksa menu perangkat di website saat tersambung.");
    }
}
