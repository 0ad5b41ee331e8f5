/*
 * The choice before "Aktifkan File saya di PC": mirror the whole workspace or only the fixed
 * "File saya di PC" cloud folder, and whether syncing starts at once. ComputeId gives the 32-hex
 * folder id under Root\mirror87\<id>\Files from the account and (for a whole-workspace mirror) the
 * workspace, so the same choice always lands in the same folder.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

public static class GalriLorMirrorDialog143 {
    public const string RemoteName = "File saya di PC";
    public sealed class Choice143 { public bool WholeWorkspace, Enabled; }
    /// <summary>
    /// Null when the user cancels.
    /// </summary>
    public static Choice143 Pick(IWin32Window owner) {
        using (var form = new Form { Text = "Aktifkan File saya di PC", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16) }) {
            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            body.Controls.Add(new Label { Text = "Pilih isi drive sinkron di PC ini.", AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 12) });
            var whole = new RadioButton { Text = "Seluruh workspace", AutoSize = true, Checked = true };
            var folder = new RadioButton { Text = "Hanya folder cloud \"" + RemoteName + "\"", AutoSize = true };
            var enabled = new CheckBox { Text = "Mulai sinkronisasi sekarang", AutoSize = true, Checked = true, Margin = new Padding(0, 12, 0, 12) };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            var ok = new Button { Text = "Aktifkan", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, AutoSize = true };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            body.Controls.AddRange(new Control[] { whole, folder, enabled, buttons });
            form.Controls.Add(body); form.AcceptButton = ok; form.CancelButton = cancel;
            if (form.ShowDialog(owner) != DialogResult.OK) return null;
            return new Choice143 { WholeWorkspace = whole.Checked, Enabled = enabled.Checked };
        }
    }
    public static string ComputeId(string identity, string workspaceBinding) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("galrilor-mirror143\n" + identity + "\n" + workspaceBinding))).Replace("-", "").Substring(0, 32).ToLowerInvariant();
    }
}
