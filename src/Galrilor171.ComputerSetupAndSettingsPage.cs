/*
 * Drives the computer-folder setup flow and the handlers behind the settings page. AddComputer131
 * checks a chosen folder, scans it off the UI thread, builds a unique display name and asks the
 * user to review it, then registers, refreshes and publishes. SettingsPage holds the controls and
 * callbacks that one settings view shares; FolderBox and ComputerToggle each wrap a single
 * checkbox or switch and call back into that page and the form. Most handlers return at once in
 * preview mode, and call the page's later action to resync the view after a change, failure or
 * cancel. Reverting and changing flags stop a handler from running again when it resets its own
 * control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    async System.Threading.Tasks.Task AddComputer131(string folder) {
        // Refuses to add anything while the pair settings are faulted, before any session or disk
        // work starts.
        if (pairsFault77) throw new System.IO.IOException("Pengaturan pasangan perlu diperiksa.");
        await Session();
        var local = PairStore77.Canonical(folder);
        ComputerScan87.CheckRoot(local);
        PairStore77.CheckNewLocal(pairs77, local);
        // A marker file in the folder root means the folder is already tied to a sync, so it is
        // rejected rather than paired twice.
        if (System.IO.File.Exists(System.IO.Path.Combine(local, ".galrilor-pair171")))
            throw new System.IO.IOException("Folder sudah memiliki penanda sinkronisasi.");
        Note("Memeriksa isi folder yang dipilih...");
        // The snapshot runs on the thread pool so the window stays responsive; it has no progress
        // callback and cannot be cancelled.
        var inspected = await System.Threading.Tasks.Task.Run(() => ComputerScan87.Snapshot(local, null, CancellationToken.None));
        var scan = inspected;
        string name = System.IO.Path.GetFileName(local);
        // Caps the folder part of the display name at 70 characters; a 100-character folder name
        // keeps only its first 70.
        if (name.Length > 70) name = name.Substring(0, 70);
        // A timestamp to the second plus four hex characters of a new GUID keep names distinct,
        // even when the same folder is added twice within one second.
        var display = "Laptop - " + name + " - " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
        bool editable;
        // When the user backs out of the review, nothing is registered and nothing is refreshed.
        if (!ReviewComputer87(local, display, scan, false, out editable)) return;
        await RegisterComputer87(local, display, Guid.NewGuid().ToString("N"), false, editable, null, false, true);
        await RefreshFiles();
        await PublishComputer118(true);
    }

    sealed class SettingsPage {
        /// <summary>
        /// inner is the content width; it caps label widths and sets the width of the rules between
        /// cards.
        /// </summary>
        public int inner;
        public FlowLayoutPanel right;
        public Func<string, Label> head;
        public Action later;
        public SyncPair171 mirror;
        public bool streamOn161;
        public List<Tuple<string, Label>> sizes;
        public Switch126 cellular;
        public Switch126 startup;
        /// <summary>
        /// changing is set while ChangeStartup resets the switch, so that reset does not call
        /// SetStartup171 again.
        /// </summary>
        public bool changing;
        public Switch126 notify;
        public Galrilor171 form;
        public FlowLayoutPanel host;
        public Action refresh;

        public Label Head(string text) {
            Label h = form.Label29(text, 12.5f, true);
            h.Margin = form.Pad29(0, 14, 0, 10);
            // A zero height in MaximumSize lets the label wrap at inner width while still growing
            // downward.
            h.MaximumSize = new Size(inner, 0);
            return h;
        }
        public Label Hint(string text) {
            Label h = form.Hint83(text);
            h.MaximumSize = new Size(inner, 0);
            h.Margin = form.Pad29(0, 4, 0, 8);
            return h;
        }
        public void Reload() {
            // BeginInvoke queues refresh on the host's UI thread; the InvalidOperationException
            // raised when the host has no handle is swallowed, so a late reload does nothing.
            try { host.BeginInvoke(refresh); }
            catch (InvalidOperationException) { }
        }
        public async void ToggleStream161(bool isStream) {
            if (form.previewMode182) return;
            // With no pair, or with the mode already as requested, later only puts the view back
            // to the current state.
            if (mirror == null || isStream == mirror.Streaming160) { later(); return; }
            string text = isStream
                ? "Aktifkan Streaming?\n\nFile yang sudah tersinkron dikosongkan dari disk komputer ini dan tetap aman di GalriLor. File tetap tampil di drive GalriLor dan diunduh saat dibuka, selama GalriLor berjalan. File yang belum tersinkron tetap disimpan."
                : "Kembali ke Cerminan?\n\nSemua file di File saya diunduh lagi ke komputer ini" + form.NeedText161() + ". File di cloud tidak berubah.";
            if (MessageBox.Show(host.FindForm(), text, "GalriLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { later(); return; }
            await form.SwitchMode162(mirror, isStream, host.FindForm(), later);
        }
        public Task ShowFreeNow() {
            return form.ShowTask29(FreeNow);
        }
        public void LoadSizes(System.Threading.Tasks.Task<long[]> task) {
            if (task.IsFaulted || host.IsDisposed) return;
            try {
                host.BeginInvoke((Action)delegate {
                    for (int i = 0; i < sizes.Count; i++)
                        if (!sizes[i].Item2.IsDisposed)
                            sizes[i].Item2.Text = task.Result[i] < 0 ? "—" : (streamOn161 && task.Result[i] == 0 ? "Online saja" : Size137(task.Result[i]));
                });
            } catch (InvalidOperationException) { }
        }
        public long[] MeasureSizes() {
            // In streaming mode only locally held bytes are counted; otherwise the whole folder is
            // measured.
            return sizes.Select(x => streamOn161 ? LocalBytes161(x.Item1) : FolderBytes152(x.Item1)).ToArray();
        }
        public void Card(string text, bool first) {
            Label h = head(text);
            // The first card gets a smaller top margin than the one set by head.
            if (first) h.Margin = form.Pad29(0, 6, 0, 10);
            right.Controls.Add(h);
            right.Controls.Add(form.Rule152(inner));
        }
        public async void ChangeCellular(object s, EventArgs e) {
            if (form.previewMode182) return;
            try {
                // Saves first, then reconfigures the gate and polls; a failure is only reported,
                // and the switch keeps its new position.
                NetworkSettings76.Save(NetworkFile76, cellular.Checked);
                form.networkGate76.Configure(cellular.Checked);
                form.UpdateNetwork76();
                await form.PollNetwork76();
            } catch (Exception ex) { form.Note(ex.Message); }
        }
        public void ChangeStartup(object s, EventArgs e) {
            if (form.previewMode182 || changing) return;
            try { form.SetStartup171(startup.Checked); }
            catch (Exception ex) { changing = true; startup.Checked = System.IO.File.Exists(StartupFile); changing = false; form.Note(ex.Message); }
        }
        public void ChangeNotify(object s, EventArgs e) {
            if (form.previewMode182) return;
            DesktopSettings157 old = form.Settings157();
            bool before = old.Notifications;
            // The shared settings object is changed in place and rolled back if saving fails; the
            // switch itself is not reset.
            old.Notifications = notify.Checked;
            try { form.SaveSettings157(); }
            catch (Exception ex) { old.Notifications = before; form.Note(ex.Message); }
        }
        public void FreeNow() {
            form.FreeNow160(mirror);
        }
    }

    sealed class FolderBox {
        public SettingsPage page;
        public string folderName;
        public bool reverting;
        public CheckBox box;

        public async void ChangeBox161(object s, EventArgs e) {
            if (page.form.previewMode182 || reverting) return;
            // In streaming mode the box means pinned; unchecking it asks before the local copy is
            // freed.
            if (page.streamOn161) {
                if (!box.Checked && MessageBox.Show(page.host.FindForm(), "Kosongkan salinan lokal \"" + folderName + "\"?\n\nFile tetap ada di GalriLor dan diunduh lagi saat dibuka. File yang belum tersinkron tetap disimpan.", "GalriLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                    // reverting stops this reset from running the handler again.
                    reverting = true; box.Checked = true; reverting = false; return;
                }
                try { page.form.Pin160(page.mirror, folderName, box.Checked); } catch (Exception ex) { page.form.Note(ex.Message); }
                page.later(); return;
            }
            if (box.Checked) {
                // In mirror mode, checking includes the folder; a failure unchecks the box again.
                try { page.form.IncludeFolder157(page.mirror, folderName); }
                catch (Exception ex) { page.form.Note(ex.Message); reverting = true; box.Checked = false; reverting = false; }
                page.later(); return;
            }
            DialogResult ask = MessageBox.Show(page.host.FindForm(), "Hapus salinan \"" + folderName + "\" dari komputer ini?\n\nFile di GalriLor tetap aman. Folder ini tidak disinkronkan lagi di komputer ini sampai dicentang kembali. Bila masih ada file yang belum tersinkron, penghapusan dibatalkan.", "GalriLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (ask != DialogResult.OK) { reverting = true; box.Checked = true; reverting = false; return; }
            // The box stays disabled while RunSetup153 runs FreeTask; FreeTask's finally already
            // calls later, and it is called here again when the run reports it did not finish.
            box.Enabled = false;
            bool done = await page.form.RunSetup153(FreeTask);
            if (!done) page.later();
        }

        public async Task FreeTask() {
            try { await page.form.RemoveLocalCopy157(page.mirror, folderName); }
            finally { page.later(); }
        }
    }

    sealed class ComputerToggle {
        public SettingsPage page;
        public string folder;
        public Switch126 toggle;
        public string folderTitle157;

        public bool SameFolder(SyncPair171 x) {
            return SamePath152(x.LocalRoot, folder);
        }
        public async void ChangeToggle(object s, EventArgs e) {
            if (page.form.previewMode182) return;
            bool enable = toggle.Checked;
            SyncPair171 item = page.form.pairs77.Pairs.FirstOrDefault(IsComputerPair);
            if (item != null) {
                try {
                    if (item.Enabled != enable) {
                        // The root is checked only when resuming, before the new state is stored.
                        if (enable) SyncEngine171.ValidateRoot(item);
                        bool old = item.Enabled;
                        item.Enabled = enable;
                        // The in-memory flag is rolled back if saving fails, then the error is
                        // rethrown to the outer catch for reporting.
                        try { page.form.SavePairs77(); }
                        catch { item.Enabled = old; throw; }
                        page.form.WatchPairs77();
                        // Setting nextSync to now makes the paused or resumed state take effect on
                        // the next sync pass.
                        page.form.nextSync = DateTime.UtcNow;
                        page.form.UpdateSync171();
                        page.form.Note(folderTitle157 + (enable ? " kembali dicadangkan." : " dijeda."));
                    }
                } catch (Exception ex) { page.form.Note(ex.Message); }
                page.later(); return;
            }
            // With no existing pair, turning the switch off has nothing to undo.
            if (!enable) { page.later(); return; }
            // The switch is locked and shows a progress note while AddTask runs.
            toggle.Enabled = false;
            toggle.Detail126 = "Menyiapkan…";
            toggle.Invalidate();
            bool done = await page.form.RunSetup153(AddTask);
            if (!done) page.later();
        }
        public bool IsComputerPair(SyncPair171 x) {
            // A match must be a computer folder that is neither a drive nor a workspace pair, must
            // be bound to the current identity and workspace, and must share this folder's path.
            return x.ComputerFolder87 && !x.Drive87 && !x.Workspace99 && PairStore77.Bound(x, page.form.identity, page.form.workspace) && SamePath152(x.LocalRoot, folder);
        }
        public async Task AddTask() {
            try { await page.form.AddComputer131(folder); }
            finally { page.later(); }
        }
    }
}
