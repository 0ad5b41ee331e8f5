/*
 * Opens one selected cloud file from a verified local cache copy, either in the system's handler
 * for its type or in an in-app text editor, and manages the list of cached copies. Both open paths
 * follow the same order: capture the current identity and workspace, refresh the session, stop if
 * either changed, refetch the file's metadata and confirm its id, then ask the cache for a copy
 * with authorize, download and binding-check callbacks. The binding is checked once more after the
 * copy is ready and before anything is shown. The nested scope classes hold the state that these
 * callbacks and the editor's event handlers share. The editor writes edits only through
 * TextExport79.SaveCopy to a path the user picks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {

    /// <summary>
    /// Requires exactly one selected list item that is not a folder, and throws IOException
    /// otherwise.
    /// </summary>
    async Task OpenCloudFile78() {
        if (list.SelectedItems.Count != 1)
            throw new IOException("Pilih satu file pada File saya.");
        var selected = (Dictionary<string, object>)list.SelectedItems[0].Tag;
        if (B(selected, "folder")) throw new IOException("Pilih file, bukan folder.");
        var id = T(selected, "id");
        // Identity and workspace are captured before Session() so that an account switch during
        // the refresh is caught below, rather than opening a file from the old account under the
        // new one.
        var identity = this.identity;
        var workspace = this.workspace;
        await Session();
        if (this.identity != identity || this.workspace != workspace)
            throw new IOException("Akun berubah. Muat ulang daftar dan pilih file kembali.");
        // Metadata is fetched again instead of trusting the list row's Tag, and its id must equal
        // the selected id.
        Dictionary<string, object> d = await Api("/api/v1/files/" + Uri.EscapeDataString(id) + "/", "GET", null, true);
        SyncItem171 item = Node171(d);
        if (item.Id != id)
            throw new IOException("Identitas file cloud berbeda.");

        CloudFile78 file = CloudDescriptor78(item, identity, workspace);
        Note("Menyiapkan salinan untuk dibuka: " + file.Name);
        // The download callback passes the descriptor's version, SHA-256 and size, so the copy is
        // fetched against the expected content.
        CloudCopy78 copy = await Cache78().Get(file,
            () => AuthorizeCloud78(file),
            path => Download(file.Id, file.Version, path, file.Sha256, file.Size),
            () => CheckCloudBinding78(file));
        // Checked again after the cache returns, because the await may span a change of binding.
        CheckCloudBinding78(file);
        SyncEngine171.NoLinks(copy.Path);
        var start = new ProcessStartInfo(copy.Path);
        // Shell execute lets the system choose the program for the file's type; the working
        // directory is the copy's own folder.
        start.UseShellExecute = true; start.Verb = "open";
        start.WorkingDirectory = Path.GetDirectoryName(copy.Path);
        Process.Start(start);
        // copy.Reused chooses between the reused-copy message and the fresh-download message.
        Note((copy.Reused ? "Salinan terverifikasi digunakan kembali: " : "File diunduh dan diverifikasi: ") + file.Name +
            ". Gunakan Simpan sebagai untuk menyimpan perubahan; salinan ini tidak diunggah otomatis.");
    }

    /// <summary>
    /// Holds the cache list box, its dialog and the owning form for the cache view's handlers.
    /// </summary>
    private sealed class CacheViewScope {
        public ListBox box;
        public Form form;
        public Galrilor171 owner;

        public Task Refresh() => owner.ShowTask29(RefreshView);

        public async Task ReleaseSelected() {
            var choice = box.SelectedItem as CacheChoice78;
            if (choice == null) throw new IOException("Pilih satu salinan lokal.");
            if (MessageBox.Show("Hapus hanya salinan lokal ini?\n" + choice.File.Name +
                "\n\nFile cloud tetap tersimpan. Salinan yang telah berubah tidak akan dihapus.",
                "Hapus salinan lokal", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // Uses the owner's current identity and workspace; false means the copy was already
            // gone, and the view is refreshed in both cases.
            bool released = await owner.Cache78().Release(choice.File, owner.identity, owner.workspace);
            owner.Note(released ? "Salinan lokal dihapus. File cloud tetap tersimpan."
                : "Salinan lokal sudah tidak tersedia.");
            owner.RefreshCloudView78(form);
        }

        public void RefreshView() {
            owner.RefreshCloudView78(form);
        }
    }

    /// <summary>
    /// Provides the open callbacks as bound methods; copy must be set before ReadDocument is
    /// called.
    /// </summary>
    private sealed class TextOpenScope {
        public Galrilor171 owner;
        public CloudFile78 file;
        public CloudCopy78 copy;

        public Task Authorize() => owner.AuthorizeCloud78(file);
        public Task Download(string path) => owner.Download(file.Id, file.Version, path, file.Sha256, file.Size);
        public void CheckBinding() => owner.CheckCloudBinding78(file);

        public TextDocument79 ReadDocument() => TextDocument79.ReadVerified(copy);
    }

    /// <summary>
    /// Same checks as OpenCloudFile78, but the text is read into a document and shown in a modal
    /// editor that is disposed when it closes.
    /// </summary>
    async Task OpenCloudTextEditor80() {
        var scope = new TextOpenScope();
        scope.owner = this;
        if (list.SelectedItems.Count != 1) throw new IOException("Pilih satu file teks pada File saya.");
        var item = list.SelectedItems[0];
        var d = (Dictionary<string, object>)item.Tag;
        if (B(d, "folder")) throw new IOException("Pilih file teks, bukan folder.");
        var id = T(d,"id"); var identity = this.identity; var workspace = this.workspace;
        await Session();
        if (this.identity != identity || this.workspace != workspace) throw new IOException("Akun berubah. Pilih kembali file dari akun aktif.");
        var initial = await Api("/api/v1/files/" + Uri.EscapeDataString(id) + "/", "GET", null, true);
        var node = Node171(initial);
        if (node.Id != id) throw new IOException("Identitas file cloud berbeda.");
        scope.file = CloudDescriptor78(node, identity, workspace);
        // Runs before the cache request, so an unsuitable file is rejected before any download.
        TextDocument79.CheckSource(scope.file);
        Note("Menyiapkan teks terverifikasi: " + scope.file.Name);
        scope.copy = await Cache78().Get(scope.file,
            scope.Authorize,
            scope.Download,
            scope.CheckBinding);
        TextDocument79 document;
        // Reading runs on a pool thread to keep the UI responsive; the binding is checked again
        // afterwards.
        document = await Task.Run(scope.ReadDocument);
        CheckCloudBinding78(scope.file);
        using (var editor = TextEditorView79(document, false)) { ApplyTheme29(editor); editor.ShowDialog(this); }
        Note("Editor ditutup. Salinan yang disimpan ke PC tidak diunggah oleh editor.");
    }

    /// <summary>
    /// Shared state for one editor window; saving blocks a second save and closing while a save is
    /// running, and fixture turns the undo, close, save and closing handlers into no-ops.
    /// </summary>
    private sealed class TextEditorScope {
        public TextEditState79 state;
        public Form form;
        public bool saving;
        public TableLayoutPanel shell;
        public Label heading;
        public Label hint;
        public TextBox field;
        public Label status;
        public Button save;
        public Button undo;
        public Button close;
        public Action update;
        public Galrilor171 owner;
        public TextDocument79 document;
        public bool fixture;

        public void UpdateView() {
            // Copies the field into state first, because Dirty in the title and status depends on
            // it.
            state.Text = field.Text;
            form.Text = (state.Dirty ? "* " : "") + "Editor teks GalriLor · " + document.Name;
            status.Text = document.FormatLabel + " · " + field.TextLength.ToString("N0") +
                " karakter · " + (state.Dirty ? "Perubahan belum disimpan" : "Tidak ada perubahan yang belum disimpan") + " · Batas hasil 1 MiB";
            undo.Enabled = !saving && field.CanUndo;
        }

        /// <summary>
        /// Handlers call the update delegate rather than UpdateView directly.
        /// </summary>
        public void TextChanged(object s, EventArgs e) => update();

        public void KeyDown(object s, KeyEventArgs e) {
            // Ctrl+S goes through the save button's click, so the same guards apply;
            // SuppressKeyPress stops the key from reaching the text box.
            if (e.Control && e.KeyCode == Keys.S) { e.SuppressKeyPress = true; save.PerformClick(); }
        }

        public void UndoClick(object s, EventArgs e) {
            if (!fixture && field.CanUndo) { field.Undo(); update(); }
        }

        public void CloseClick(object s, EventArgs e) {
            if (!fixture) form.Close();
        }

        public async void SaveClick(object s, EventArgs e) {
            if (fixture || saving) return;
            // Default name example: "notes.md" becomes "notes-edit.md", with "md" as the default
            // extension.
            var picker = new SaveFileDialog { Title = "Simpan salinan teks baru",
                FileName = Path.GetFileNameWithoutExtension(document.Name) + "-edit" + Path.GetExtension(document.Name),
                Filter = "File teks (*.txt;*.md;*.csv;*.json;*.log)|*.txt;*.md;*.csv;*.json;*.log",
                DefaultExt = Path.GetExtension(document.Name).TrimStart('.'), AddExtension = true, OverwritePrompt = false, CheckPathExists = true };
            using (picker) {
                if (picker.ShowDialog(form) != DialogResult.OK) return;
                // The field is made read-only before the snapshot, so the saved text cannot change
                // during the write.
                saving = true; field.ReadOnly = true; save.Enabled = close.Enabled = false; update();
                var snapshot = field.Text;
                try {
                    // A pair-list fault stops the save before the excluded folders are built from
                    // that list.
                    if (owner.pairsFault77) throw new IOException("Daftar pasangan sinkronisasi perlu diperiksa sebelum memilih lokasi salinan.");
                    // Every sync pair's local root, Root and the photo folder are passed to
                    // SaveCopy as excluded locations.
                    var excluded = owner.pairs77.Pairs.Select(p => p.LocalRoot).Concat(new[] { Root, owner.photos182.Folder }).ToArray();
                    await Task.Run(() => TextExport79.SaveCopy(picker.FileName, document, snapshot, excluded));
                    // Only a successful write marks the snapshot as saved; on failure Dirty stays
                    // unchanged.
                    state.Saved(snapshot);
                    MessageBox.Show(form, "Salinan baru tersimpan:\n" + picker.FileName + "\n\nEditor tidak mengunggah salinan ini ke cloud.",
                        "Salinan teks tersimpan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception exception) {
                    MessageBox.Show(form, exception.Message + "\n\nIsi edit tetap tersedia di jendela ini.",
                        "Salinan belum tersimpan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } finally {
                    // Runs after success or failure, so the field and buttons are always unlocked
                    // again.
                    saving = false; field.ReadOnly = false; save.Enabled = close.Enabled = true; update();
                }
            }
        }

        public void Closing(object s, FormClosingEventArgs e) {
            // Closing is refused while saving; with unsaved edits it needs OK, and Cancel is the
            // default button.
            if (fixture) return; if (saving) { e.Cancel = true; return; }
            if (state.Dirty && MessageBox.Show(form, "Perubahan belum disimpan ke PC. Tutup editor dan buang perubahan ini?", "Perubahan belum disimpan",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) e.Cancel = true;
        }

        public void LayoutChanged(object s, LayoutEventArgs e) {
            // With Px29 returning its argument, a 600-pixel client with 24 pixels of padding gives
            // 568; the floor is 180. A maximum height of 0 leaves the height unlimited so labels
            // wrap.
            var width = Math.Max(owner.Px29(180), shell.ClientSize.Width - shell.Padding.Horizontal - owner.Px29(8));
            foreach (var label in new[] { heading, hint, status })
                if (label.MaximumSize.Width != width) label.MaximumSize = new Size(width, 0);
        }

        public void Shown(object s, EventArgs e) {
            // ClearUndo keeps the initially loaded text out of the undo history.
            field.Select(0, 0); field.ClearUndo(); field.Focus(); update();
        }
    }

    /// <summary>
    /// Same callbacks as TextOpenScope; ReadState wraps the verified photo document in a new
    /// PhotoState80.
    /// </summary>
    private sealed class PhotoOpenScope {
        public CloudFile78 file;
        public CloudCopy78 copy;
        public Galrilor171 owner;

        public Task Authorize() => owner.AuthorizeCloud78(file);
        public Task Download(string path) => owner.Download(file.Id, file.Version, path, file.Sha256, file.Size);
        public void CheckBinding() => owner.CheckCloudBinding78(file);
        public PhotoState80 ReadState() => new PhotoState80(PhotoDocument80.ReadVerified(copy));
    }

}
