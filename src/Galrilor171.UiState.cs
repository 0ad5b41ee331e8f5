/*
 * Runs an administrative setup step inside a locked-down profile folder in the workspace, then
 * posts a refresh of the pages to the form's thread. It also opens the conflict view for one sync
 * pair. RunSetup153 rebuilds the folder's access list (on Windows) before the supplied action runs,
 * and applies it again afterwards so files the step wrote get the same rules. It returns the setup
 * result, or false if any step throws; the failure is shown through Note.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

// 153.3.66: Beranda, Aktivitas sinkron, dan Notifikasi memakai model pengguna
// yang sama di Windows. Model berasal dari status nyata antrean, transfer,
// konflik, dan saldo; bukan jumlah etiket. Data operasional sinkron tetap milik
// agen asli, sedangkan setup idempoten hanya status/lokasi/token di DPAPI.
public sealed partial class Galrilor171
{
    // Setup administratif idempoten. Jika GUI ditutup atau gagal sementara,
    // GalriLor.Desktop yang sama dipakai kembali. Profil file tetap dikunci;
    // hanya administrator yang dapat mengubah profil setup ini.
    async Task<bool> RunSetup153(Func<Task> action)
    {
        var file = Path.Combine(WorkspacePath, ".galrilor", "Desktop.json");
        try
        {
            var directory = Path.GetDirectoryName(file)!;
            Directory.CreateDirectory(directory);
            var directoryInfo = new DirectoryInfo(directory);
            DirectorySecurity security = null;
            // The access list is a Windows facility; elsewhere the step runs without it.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // A fresh descriptor with inheritance turned off and inherited rules dropped, so only
                // the two fixed SIDs and the current user added below can reach the folder.
                security = new DirectorySecurity();
                security.SetOwner(new NTAccount(WindowsIdentity.GetCurrent().Name));
                security.SetAccessRuleProtection(true, false);
                var owner = new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
                    FileSystemRights.FullControl, AccessControlType.Allow);
                foreach (var sid in new[] { "S-1-5-32-544", "S-1-5-18" })
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                        FileSystemRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(owner);
                directoryInfo.SetAccessControl(security);
                // Applied twice: first to files already in the folder, then again to whatever the
                // action and SetupInstalled wrote.
                EncryptedAppSetup149.FixExistingFiles(directoryInfo, security);
            }
            await action().ConfigureAwait(false);
            var installed = core97.SetupInstalled(file, workspace);
            if (security != null) EncryptedAppSetup149.FixExistingFiles(directoryInfo, security);
            // The refresh is posted with BeginInvoke because ConfigureAwait(false) may resume this
            // method off the UI thread. Failures inside it are only logged and do not change the
            // value returned.
            try { BeginInvoke(new Action(() =>
            {
                try
                {
                    QuotaCache88.Invalidate(workspace);
                    quota88.Refresh(workspace, false, 0, false, RefreshHome);
                    Refresh153(true);
                    Update29();
                    ApplyTheme29(this);
                }
                catch (Exception ex) { OperationalLog97.Write(ex); }
            })); } catch (InvalidOperationException ex) { OperationalLog97.Write(ex); }
            return installed;
        }
        catch (Exception ex) { OperationalLog97.Write(ex); Note(ex.Message); return false; }
    }

    void OpenConflict153(SyncPair171 pair)
    {
        Show171();
        ShowWindow29("conflicts", () => ConflictView41(pair));
    }
}
