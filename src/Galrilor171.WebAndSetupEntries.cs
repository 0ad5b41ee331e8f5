/*
 * Entry points for opening the service's web pages and folders and for starting setup actions. The
 * async void handlers catch any exception and show its message through Note, so nothing escapes
 * the UI event. Setup work goes through Run. While busy, RunSetup149 parks an action in a single
 * queued slot instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    async void OpenSharedWeb()
    {
        try { await OpenWebPage149("shared"); }
        catch (Exception ex) { Note(ex.Message); }
    }

    async void OpenWebClicked()
    {
        if (previewMode182) return;
        try { await OpenWeb(); }
        catch (Exception ex) { Note(ex.Message); }
    }

    async Task<bool> RunSetup149(Func<Task> action)
    {
        // Returns false without queuing, so callers can tell the action was dropped.
        if (previewMode182 || exitRequested107) return false;
        if (busy)
        {
            // Only one deferred action is held; a second request while one waits is refused, not
            // swapped in.
            if (queuedUi100 != null)
            {
                Note("Masih menunggu tindakan sebelumnya selesai.");
                return false;
            }
            queuedUi100 = action;
            // Asks a running sync to give way so the queued action starts sooner; true here means
            // accepted, not finished.
            if (syncExecuting) syncYield100 = true;
            Note("Dijalankan setelah proses saat ini selesai…");
            return true;
        }
        await Run(action);
        return true;
    }

    async void OpenBilling()
    {
        try { await OpenWebPage149("billing"); }
        catch (Exception ex) { Note(ex.Message); }
    }

    async Task CreateFolderAtCloud()
    {
        if (previewMode182) return;
        // A configured mirror takes precedence over creating the home folder, and is opened even
        // while busy.
        if (ConfiguredMirror87() != null)
        {
            await OpenMirror87();
            return;
        }
        if (busy)
        {
            Note("Folder GalriLor sedang disiapkan. Coba lagi setelah persiapan selesai.");
            return;
        }
        await Run(OpenHomeFolder93);
    }

    async Task AddComputerFolder()
    {
        // The folder is added before the computer is published, so the publish sees it.
        await AddComputerFolder87();
        await PublishComputer118(true);
    }

    async void StartSetup153()
    {
        try { await RunSetup153(AddComputerFolder); }
        catch (Exception ex) { Note(ex.Message); }
    }

    async Task RunGuarded153()
    {
        try { await Run(SyncNow171); }
        catch (Exception ex) { Note(ex.Message); }
    }

    async void OpenFolder()
    {
        try { await OpenHomeFolder93(); }
        catch (Exception ex) { Note(ex.Message); }
    }
}
