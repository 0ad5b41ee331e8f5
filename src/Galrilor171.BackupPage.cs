/*
 * Fetches the server manifest for syncing and refreshes the backup page's scheduled-backup and
 * local-copy status. The page-shown and timer handlers both lead to RefreshBackup32, which first
 * refreshes the local copies without hashing and then reads the backup state off the UI thread.
 * Busy flags stop overlapping runs, and IsDisposed checks after each await keep a closed form from
 * being updated.
 */
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DokanNet;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
  public async Task<List<SyncItem171>> FreshManifest171(string space)
  {
    // The delay callback waits 250 ms times the attempt number, so attempt 3 waits 750 ms.
    return await Network175.Read<List<SyncItem171>>(async () =>
    {
      HttpResponseMessage response = await Request("/api/v1/manifest/", "GET", null, true, null, 0L, default(CancellationToken));
      using (response)
      {
        string text = await response.Content.ReadAsStringAsync();
        // Parsing runs on the thread pool, off the UI thread.
        return await Task.Run(() => SyncManifest165.Parse(text, space));
      }
    }, attempt => Task.Delay(250 * attempt), (ex, attempt) => AppendLocalLog131(ex, "network-hotfix"));
  }

  private async void BackupPageShown32()
  {
    if (previewMode182 || pages181.ActivePage.Name != "backup") return;
    await RefreshBackup32("status");
  }

  private async void BackupTimerTick32()
  {
    if (!Visible || pages181.ActivePage.Name != "backup") return;
    await RefreshBackup32("status");
  }

  private async Task RefreshBackup32(string action)
  {
    // The timer and page-shown handlers can overlap, so backupBusy32 turns away a second refresh
    // while one is running.
    if (previewMode182 || backupBusy32 || IsDisposed) return;
    backupBusy32 = true;
    SetBackupButtons32();
    backupNotice32.Text = action == "status" ? "Memperbarui status…" : "Memproses permintaan…";
    try
    {
      try
      {
        // RefreshPhysical41 has its own busy flag, so it returns at once if a hash check is
        // already running.
        await RefreshPhysical41(false);
        BackupState32 state = await Task.Run(() => BackupBridge32.Read(action));
        if (IsDisposed) return;
        backupState32 = state;
        PresentBackup32(state);
      }
      catch
      {
        if (IsDisposed) return;
        backupState32 = null;
        backupTitle32.Text = "Backup otomatis ke PC · status belum tersedia";
        backupDetail32.Text = "Status terbaru belum dapat dibaca.";
        backupSchedule32.Text = "Muat ulang untuk memeriksa kembali.";
        backupNotice32.Text = "Task Scheduler Windows belum merespons. Jadwal dan salinan yang ada tetap tersimpan.";
      }
    }
    finally
    {
      // The finally block also runs after the early return on disposal, so the flag is always
      // cleared.
      backupBusy32 = false;
      if (!IsDisposed) SetBackupButtons32();
    }
  }

  private async Task RefreshPhysical41(bool verify)
  {
    if (previewMode182 || physicalBusy41 || IsDisposed) return;
    physicalBusy41 = true;
    physicalHash41.Enabled = false;
    try
    {
      if (verify) physicalNotice41.Text = "Memeriksa SHA256 salinan di PC…";
      PhysicalState41 state = await Task.Run(() => PhysicalBackup41.Read(PhysicalBackup41.Folder, verify));
      if (!IsDisposed) PresentPhysical41(state);
    }
    finally
    {
      physicalBusy41 = false;
      if (!IsDisposed) physicalHash41.Enabled = true;
    }
  }
}
