/*
 * Builds two screens and a headless preview harness for them. One shows the encrypted physical
 * snapshot status. The other is a conflict window where the user compares the two versions of a
 * file and picks keep both, this computer's version or the cloud version. The conflict window is
 * one method whose local closures (current, selection, refresh, expand) share the list, the radios
 * and the side cards. Refresh fills the list when the form is shown, selection fills the cards
 * from the selected record, and the apply handler passes the choice to ConflictFamilyApply141 on a
 * worker thread. Preview41 runs each screen in every theme and size combination under its own
 * message loop, checks for clipping, saves screenshots and writes a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Fills the three physical-snapshot labels from a status record; the summary and details
    /// differ for available, missing and mismatched snapshots.
    /// </summary>
    private void PresentPhysical41(PhysicalState41 state)
    {
        // Only these two status values count as available; any other value, including
        // NOT_AVAILABLE, gets the "needs checking" title.
        bool available = state.status == "RECEIPT_AND_SIZE_MATCH" || state.status == "SHA256_VERIFIED_NOW";
        physicalTitle41.Text = "Snapshot fisik terenkripsi · " + (available ? "salinan tersedia" : "perlu diperiksa");
        // Sizes here are decimal megabytes (bytes / 1,000,000), formatted with N2 in the current
        // culture, so 55,726,112 bytes shows as 55.73 MB under an English culture; NOT_AVAILABLE
        // gets its own message, and every other unavailable status shares the mismatch message.
        physicalDetail41.Text = available
            ? string.Format("{0:N2} MB · snapshot: {1}\nSHA256 terakhir dicatat: {2}",
                state.bytes / 1000000.0, BackupBridge32.Date(state.snapshot_utc), BackupBridge32.Date(state.verified_utc))
            : state.status == "NOT_AVAILABLE" ? "Salinan R40 belum ditemukan pada akun Windows ini." : "Salinan atau tanda terima belum cocok. File tetap disimpan.";
        // The rehashed prefix is checked first, so it is shown whenever rehashed_now is set, even
        // for an unavailable status; the fixed sentence about snapshot dating is appended in every
        // case.
        physicalNotice41.Text = (state.rehashed_now ? "SHA256 cocok pada pemeriksaan ini. " :
            available ? "Tanda terima dan ukuran cocok; SHA256 tidak dihitung ulang otomatis. " : "") +
            "Snapshot bertanggal tetap. Jadwal snapshot fisik dan pemulihan ke waktu tertentu belum aktif.";
    }
    /// <summary>
    /// Creates a themed full-width button that runs an async action on click; in preview mode the
    /// button is created disabled, so the action cannot run.
    /// </summary>
    private Button Action41(string text, Func<Task> action)
    {
        DesignButton83 button = new DesignButton83 { Text = text, UseMnemonic = false, AccessibleName = text, Enabled = !previewMode182, Dock = DockStyle.Fill, Height = Px29(42), FlatStyle = FlatStyle.Flat, Margin = Pad29(4), BackColor = Panel29, ForeColor = Text29, Tag = "action29", Cursor = Cursors.Hand };
        // The handler is an async void delegate, so nothing here catches an exception thrown by
        // the action; handlers such as the apply button catch their own.
        button.Click += async delegate { await action(); };
        return button;
    }

    /// <summary>
    /// Returns the FileInfo for a pair-relative path, or null when the file is absent; a null pair
    /// or any failure while resolving the path also yields null through the catch.
    /// </summary>
    private static FileInfo Info137(SyncPair171 pair, string relative)
    {
        try
        {
            string path = SyncEngine171.LocalPath(pair.LocalRoot, relative);
            return File.Exists(path) ? new FileInfo(path) : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Formats a local timestamp for Indonesian display; a timestamp from today becomes the "Hari
    /// ini" prefix plus a dot-separated time such as 14.05, and any other day also gets the date.
    /// </summary>
    private static string When137(DateTime t)
    {
        System.Globalization.CultureInfo id = new System.Globalization.CultureInfo("id-ID");
        if (t.Date == DateTime.Today) return "Hari ini, " + t.ToString("HH.mm", id);
        return t.ToString("d MMM yyyy, HH.mm", id);
    }
    /// <summary>
    /// Uses binary units with id-ID decimal commas: 1,572,864 bytes gives "1,5 MB", 5,368,709,120
    /// gives "5 GB", and 512 gives "0,5 KB"; anything below 1 MiB, including zero or negative
    /// values, is shown in KB.
    /// </summary>
    private static string Size137(long b)
    {
        System.Globalization.CultureInfo id = new System.Globalization.CultureInfo("id-ID");
        if (b >= 1048576L)
        {
            if (b >= 1073741824L) return (b / 1073741824.0).ToString("0.##", id) + " GB";
            return (b / 1048576.0).ToString("0.#", id) + " MB";
        }
        return (b / 1024.0).ToString("0.#", id) + " KB";
    }
    /// <summary>
    /// Opens one side of a conflict in the shell's associated application; local picks the conflict
    /// copy's path, otherwise the original's.
    /// </summary>
    private Task OpenConflictVersion137(SyncPair171 pair, ConflictRecord41 r, bool local)
    {
        // Preview mode, a missing pair or a missing record completes without opening anything.
        if (previewMode182 || pair == null || r == null) return Task.FromResult(0);
        try
        {
        string relative = local ? r.Copy : r.Original;
        string path = SyncEngine171.LocalPath(pair.LocalRoot, relative);
        SyncEngine171.NoLinks(path);
        // A missing file throws before any process is started; the message box shows it.
        if (!File.Exists(path)) throw new IOException("Versi ini tidak ditemukan di folder.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        return Task.FromResult(0);
    }

    /// <summary>
    /// Builds the conflict dialog. The optional pair lets the preview supply a fixture, and the
    /// list itself is filled from the Shown event. The shell's seven rows hold, in order, the
    /// header, the two side cards, the question, the three choices, the notice, the buttons and the
    /// collapsible detail area.
    /// </summary>
    private Form ConflictView41(SyncPair171 displayPair = null)
    {
        Form form = Frame29("GalriLor · Konflik file", new Size(760, 680), null);
        SyncPair171 pair = displayPair ?? syncPair;
        TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = Pad29(24, 20, 24, 12), ColumnCount = 1, RowCount = 7 };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The six content rows size to fit, and the last percent row gives all remaining height to
        // the detail area when it is visible.
        for (int i = 0; i < 6; i++) shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.Controls.Add(shell);
        // These start as null so that handlers built earlier can capture them; they are assigned
        // further down, before the form is shown.
        ListView rows = null;
        Action refresh = null, expand = null;
        // The selected list item's Tag carries its ConflictRecord41; with no list or no selection
        // this returns null, which turns open and apply into no-ops. The items are asked one by one
        // because Mono's SelectedItems stays empty while the detail area hides the list.
        Func<ConflictRecord41> current = delegate { ListViewItem chosen = rows == null ? null : rows.Items.Cast<ListViewItem>().FirstOrDefault(delegate (ListViewItem item) { return item.Selected; }); return chosen == null ? null : chosen.Tag as ConflictRecord41; };
        TableLayoutPanel head = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, AutoSize = true, Margin = Pad29(0, 0, 0, 14) };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px29(64))); head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        head.RowStyles.Add(new RowStyle(SizeType.AutoSize)); head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Panel tile = new Panel { Width = Px29(48), Height = Px29(48), Margin = Pad29(0, 2, 14, 0) };
        tile.Paint += delegate (object s, PaintEventArgs e) { Graph126.RoundRect(e.Graphics, Brushes.White, new Rectangle(4, 4, 40, 40), 12); using (Pen p = new Pen(Color.FromArgb(31, 121, 255), 2.3f)) { e.Graphics.DrawArc(p, 15.5f, 15.5f, 17f, 17f, 210f, 250f); e.Graphics.DrawArc(p, 15.5f, 15.5f, 17f, 17f, 30f, 250f); } };
        head.Controls.Add(tile, 0, 0); head.SetRowSpan(tile, 2);
        Label title = Label29("Tidak ada konflik yang menunggu", 15.75f, true); title.Name = "conflictTitle137"; title.Margin = Pad29(0, 0, 0, 4); head.Controls.Add(title, 1, 0);
        Label lead = Hint83("File yang sama diubah di komputer ini dan di GalriLor. Tidak ada yang ditimpa sampai Anda memilih."); lead.Margin = Pad29(0); head.Controls.Add(lead, 1, 1);
        shell.Controls.Add(head, 0, 0);

        TableLayoutPanel comparison = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true, Margin = Pad29(0, 0, 0, 14) };
        comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); comparison.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); comparison.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Index 0 of these arrays is the card for this computer and index 1 the cloud card;
        // selection writes to both through them.
        Label[] when = new Label[2], facts = new Label[2]; Button[] open = new Button[2];
        string[] sides = new[] { "DI KOMPUTER INI", "DI GALRILOR" };
        for (int i = 0; i < 2; i++)
        {
            // The 6-pixel margin sits only on the inner edge of each card, forming a single gutter
            // between the two.
            FlowLayoutPanel card = Card83(); card.Tag = "cardLine126"; card.Dock = DockStyle.Fill; card.Margin = Pad29(i == 0 ? 0 : 6, 0, i == 0 ? 6 : 0, 0); card.Padding = Pad29(16, 14, 16, 12);
            Label caption = Label29(sides[i], 9f, true); caption.Tag = "muted83"; caption.Margin = Pad29(0, 0, 0, 6); card.Controls.Add(caption);
            when[i] = Label29("—", 11.25f, true); when[i].Margin = Pad29(0, 0, 0, 2); card.Controls.Add(when[i]);
            facts[i] = Hint83(""); facts[i].Margin = Pad29(0, 0, 0, 8); card.Controls.Add(facts[i]);
            // A copy made per iteration so each button's closure keeps its own side; the for
            // variable itself is shared across iterations, so both closures would see its final
            // value 2.
            bool local = i == 0;
            open[i] = Action41("Buka versi ini", async delegate { await OpenConflictVersion137(pair, current(), local); }); open[i].Dock = DockStyle.None; open[i].Size = Size29(150, 40); card.Controls.Add(open[i]); comparison.Controls.Add(card, i, 0);
        }
        shell.Controls.Add(comparison, 0, 1);

        Label decision = Label29("Apa yang ingin dilakukan?", 11.25f, true); decision.Margin = Pad29(0, 0, 0, 8); shell.Controls.Add(decision, 0, 2);
        TableLayoutPanel choices = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, AutoSize = true, Margin = Pad29(0, 0, 0, 6) };
        choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        string[] labels = new[] { "Simpan keduanya", "Pakai versi komputer ini", "Pakai versi GalriLor" };
        RadioButton[] radios = new RadioButton[3]; Label[] notes = new Label[3]; FlowLayoutPanel[] cards = new FlowLayoutPanel[3];
        for (int i = 0; i < 3; i++)
        {
            // Copied for the same reason, so each card and note click checks its own radio.
            int selected = i; choices.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The first card starts with the active tag, matching the radio that starts checked.
            FlowLayoutPanel card = Card83(); card.Dock = DockStyle.Fill; card.Margin = Pad29(0, 0, 0, 8); card.Padding = Pad29(14, 10, 14, 10); card.Tag = i == 0 ? "cardActive126" : "cardLine126";
            radios[i] = new RadioButton { Text = labels[i], AutoSize = true, Checked = i == 0, Font = Fonts126.Make(11.0f, FontStyle.Bold), Margin = Pad29(0), UseMnemonic = false, Cursor = Cursors.Hand, ForeColor = Text29 };
            notes[i] = Hint83(""); notes[i].Margin = Pad29(22, 2, 0, 0);
            card.Controls.Add(radios[i]); card.Controls.Add(notes[i]); cards[i] = card;
            choices.Controls.Add(card, 0, i);
            // Clicking anywhere on the card or its note checks that card's radio, so the whole
            // card acts as the target.
            card.Click += delegate { radios[selected].Checked = true; };
            notes[i].Click += delegate { radios[selected].Checked = true; };
        }
        // Each radio sits in its own card, so checking one clears the other two here.
        foreach (RadioButton r in radios) r.CheckedChanged += delegate { if (r.Checked) foreach (RadioButton other in radios) if (other != r) other.Checked = false; RefreshFamilyState126(); };
        shell.Controls.Add(choices, 0, 3);
        Label notice = Label29("", 9.5f, false); notice.Margin = Pad29(0, 0, 0, 6); shell.Controls.Add(notice, 0, 4);
        TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, AutoSize = true, Margin = Pad29(0, 4, 0, 8) };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // expand is assigned later; by the time a click can run this handler, the closure holds
        // the assigned delegate.
        Button details = Action41("Detail", delegate { expand(); return Task.FromResult(0); });
        details.Dock = DockStyle.None; details.Size = Size29(120, 46);
        Button later = Action41("Nanti saja", delegate { form.Close(); return Task.FromResult(0); }); later.Dock = DockStyle.None; later.Size = Size29(140, 48);
        Button apply = null;
        apply = Action41("Terapkan", async delegate
        {
            ConflictRecord41 r = current();
            // Radio order maps to the choice below: 0 keep both, 1 this computer, 2 the cloud
            // version.
            int selected = Array.FindIndex(radios, delegate (RadioButton item) { return item.Checked; });
            // The checks run after selected is computed, so with no radio checked the -1 index is
            // never used.
            if (previewMode182 || pair == null || r == null || !radios.Any(delegate (RadioButton item) { return item.Checked; })) return;
            // Locks the controls that could start another apply or change the record while the
            // worker runs; finally unlocks them even after the form has closed.
            apply.Enabled = false; details.Enabled = false; rows.Enabled = false; open[0].Enabled = false; open[1].Enabled = false;
            try
            {
                ConflictChoice141 kind = selected == 0 ? ConflictChoice141.KeepBoth : selected == 1 ? ConflictChoice141.UseThisComputer : ConflictChoice141.UseGalriLor;
                // Runs on the thread pool; any failed item becomes an IOException, so its message
                // reaches the notice label through the catch, and the form closes only when
                // nothing failed.
                await Task.Run(delegate { ConflictResult141 result = ConflictFamilyApply141.Apply(pair, r.KeyId, kind, false); if (result.Failed > 0) throw new IOException(result.Message); });
                form.Close();
            }
            catch (Exception ex) { notice.Text = ex.Message; }
            finally { apply.Enabled = true; details.Enabled = true; rows.Enabled = true; open[0].Enabled = true; open[1].Enabled = true; RefreshFamilyState126(); }
        }); apply.Tag = "primary29"; apply.Dock = DockStyle.None; apply.Size = Size29(140, 48);
        actions.Controls.Add(details, 0, 0); actions.Controls.Add(later, 2, 0); actions.Controls.Add(apply, 3, 0);
        shell.Controls.Add(actions, 0, 5);

        TableLayoutPanel detail = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Visible = false, Margin = Pad29(0) };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(132))); detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); detail.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(54)));
        rows = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Panel29, ForeColor = Text29 };
        rows.Tag = "conflictColumns74"; rows.Columns.Add("File", 300); rows.Columns.Add("Konflik tercatat", 180); rows.Columns.Add("Versi server", 110);
        // Shares the visible width 48/32/20: at 96 DPI a 700-pixel client minus a 17-pixel
        // scrollbar and 8 leaves 675, giving 324, 216 and 135; the last column never drops below
        // 118, and usable never below 360.
        Action sizeColumns = delegate
        {
            int usable = Math.Max(Px29(360), rows.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Px29(8));
            int first = (int)Math.Floor(usable * 0.48);
            int second = (int)Math.Floor(usable * 0.32);
            int third = Math.Max(Px29(118), usable - first - second);
            rows.Columns[0].Width = first;
            rows.Columns[1].Width = second;
            rows.Columns[2].Width = third;
        };
        rows.Resize += delegate { sizeColumns(); };
        detail.Controls.Add(rows, 0, 0);
        TableLayoutPanel comparePair = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Pad29(0, 8, 0, 0) };
        comparePair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); comparePair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); comparePair.RowStyles.Add(new RowStyle(SizeType.AutoSize)); comparePair.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detail.Controls.Add(comparePair, 0, 1);
        Label cur = Label29("Versi sekarang", 10, true), con = Label29("Salinan konflik dari PC", 10, true);
        foreach (Label heading in new[] { cur, con }) { heading.Tag = "conflictComparisonCaption822"; heading.MaximumSize = Size.Empty; heading.Margin = Pad29(0, 0, 0, 6); heading.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; }
        comparePair.Controls.Add(cur, 0, 0); comparePair.Controls.Add(con, 1, 0);
        TextBox currentText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Panel29, ForeColor = Text29 };
        TextBox copyText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Panel29, ForeColor = Text29 };
        comparePair.Controls.Add(currentText, 0, 1); comparePair.Controls.Add(copyText, 1, 1);
        TableLayoutPanel utility = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 }; utility.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); utility.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); detail.Controls.Add(utility, 0, 2);
        // Errors from recording conflicts are swallowed, so the list is always re-read, even after
        // a failed reload.
        Button retry = Action41("Muat ulang daftar", async delegate { try { await pair.RecordConflicts(false); } catch { } refresh(); });
        Button folder = Action41("Buka folder / salinan lama", delegate { return OpenLocalFolder(false); });
        retry.MinimumSize = Size29(200, 42); folder.MinimumSize = Size29(240, 42);
        utility.Controls.Add(retry, 0, 0); utility.Controls.Add(folder, 1, 0);
        shell.Controls.Add(detail, 0, 6);

        // Shows the detail area and makes the window large enough for it. For a 1920×1040 work
        // area at 96 DPI this gives width 760, a minimum height of 392 and client height 680 (more when the detail area needs it), then
        // centers the window with its top at least 8 pixels down.
        expand = delegate
        {
            detail.Visible = true;
            // A maximized or undersized window is first resized natively to 720×680 scaled pixels,
            // before the managed size and position below are set.
            if (form.WindowState != FormWindowState.Normal || form.ClientSize.Width < Px29(720) || form.ClientSize.Height < Px29(680))
            {
                const int flags = 0x0002 | 0x0004 | 0x0010 | 0x0040;
                SetWindowPos(form.Handle, IntPtr.Zero, form.Left, form.Top, Px29(720), Px29(680), flags);
            }
            Rectangle area = Screen.FromControl(form).WorkingArea;
            int width = Math.Min(Px29(760), Math.Max(Px29(600), area.Width - Px29(64)));
            int minimum = Math.Max(Px29(600), Math.Min(Px29(680), area.Height - Px29(48)));
            int maximumHeight = Math.Max(minimum, area.Height - Px29(32));
            int minimumHeight = Math.Min(Px29(392), Math.Max(Px29(360), area.Height - Px29(32)));
            form.MinimumSize = new Size(width, minimumHeight);
            int height = Math.Min(maximumHeight, Math.Max(minimum, Math.Min(area.Height - Px29(32), Px29(680))));
            form.ClientSize = new Size(width, height);
            // The six rows above keep their natural height, so 680 can leave the detail area less
            // than its two fixed rows (132 + 54); the window then grows by what the detail lacks
            // of 340 scaled pixels, never past maximumHeight.
            shell.PerformLayout(); int lacking = Px29(340) - detail.Height; if (lacking > 0) form.ClientSize = new Size(width, Math.Min(maximumHeight, height + lacking));
            form.Location = new Point(area.Left + Math.Max(0, (area.Width - form.Width) / 2), area.Top + Math.Max(8, (area.Height - form.Height) / 2));
        };
        // Stored on the instance so the preview can open the detail area without a click.
        conflictExpand137 = expand;
        // On every shell resize the listed control types lose their explicit back color and the
        // theme is applied again.
        Action wrap = delegate
        {
            foreach (Control control in Desc41(form))
                if (control is Button || control is RadioButton || control is Label || control is TextBox || control is ListView)
                    control.ResetBackColor();
            ApplyTheme29(form);
        };
        shell.Resize += delegate { wrap(); };
        // BeginInvoke defers this until the current Shown handlers finish, including refresh,
        // which can make the detail area visible; only then is the list focused.
        form.Shown += delegate { form.BeginInvoke(new MethodInvoker(delegate { if (detail.Visible) { rows.Focus(); RefreshFamilyState126(); } })); };
        // Fills both cards from the selected record: side 0 reads the original and side 1 the
        // copy, missing files show "not found" text, and the "checked if you continue" hint goes
        // only on side 0 when the record is certain and keep-both or this-computer is checked.
        // Each open button is enabled only when the record's Side equals the column mapped to that
        // card. The second radio's label asks for a check first when the record is not certain.
        Action selection = delegate { ConflictRecord41 r = current(); bool certain = r != null && IsCertain141(pair, r); Label[][] columns = { when, facts }; for (int side = 0; side < 2; side++) { int column = side == 0 ? 1 : 0; FileInfo info = Info137(pair, r == null ? "" : side == 0 ? r.Original : r.Copy); columns[0][side].Text = info == null ? "Tidak ditemukan" : When137(info.LastWriteTime); columns[1][side].Text = info == null ? "Salinan atau versi ini sudah tidak tersedia." : Size137(info.Length) + (certain && side == 0 && (radios[0].Checked || radios[1].Checked) ? " · ini diperiksa jika dilanjutkan" : ""); open[side].Enabled = pair != null && r != null && r.Side == column && !previewMode182; } radios[1].Text = certain ? "Pakai versi komputer ini" : "Pakai versi komputer ini setelah diperiksa"; };
        refresh = delegate
        {
            // Preview mode shows the detail area with one sample row and returns before any real
            // records are read.
            if (previewMode182) { detail.Visible = true; title.Text = "“report.pdf” → “report — salinan.pdf” — tunggu satu hasil"; rows.Items.Clear(); ListViewItem p = new ListViewItem("Laporan/report.pdf"); p.SubItems.Add("14 Jul 2025, 09.14"); p.SubItems.Add("6,5 MB"); p.SubItems.Add("Safe Demo DA PC A"); rows.Items.Add(p); return; }
            if (pair == null) return;
            title.Text = "Konflik file";
            List<ConflictRecord41> records = Records41(pair); rows.BeginUpdate(); rows.Items.Clear();
            foreach (ConflictRecord41 r in records) { ListViewItem item = new ListViewItem(LeafName83(r.Original)); item.SubItems.Add(When137(r.DetectedUtc.ToLocalTime())); item.SubItems.Add(r.Side == 0 ? "Komputer ini" : "GalriLor"); item.Tag = r; rows.Items.Add(item); }
            // With an empty list the dialog shrinks to a small centered form, hides Detail, and
            // still runs selection so both cards show "not found".
            rows.EndUpdate(); if (rows.Items.Count == 0) { lead.Text = "Tidak ada konflik yang menunggu."; notice.Text = "Daftar ini sudah kosong."; details.Visible = false; form.MinimumSize = Minimum186(new Size(720, 360)); form.Size = Size29(680, 336); Center186(form, Px29(680), Px29(336)); selection(); return; }
            // Selecting the first row also raises SelectedIndexChanged; expand runs again only
            // when the details are already open in a normal window, so the layout follows the new
            // content.
            rows.Items[0].Selected = true; selection(); if (form.WindowState == FormWindowState.Normal && detail.Visible) expand();
        };
        rows.SelectedIndexChanged += delegate { selection(); RefreshFamilyState126(); };
        // The theme is applied once before showing; the list is filled only after Shown, once the
        // form is on screen.
        ApplyTheme29(form); form.Shown += delegate { refresh(); };
        return form;
    }

    /// <summary>
    /// Renders every screen in light and dark themes at normal and narrow sizes into destination
    /// and returns 0 only when all captures pass. Four conflict runs add two captures each and four
    /// physical runs add one, so a full pass is exactly 12.
    /// </summary>
    private static int Preview41(string destination)
    {
        // SetCompatibleTextRenderingDefault must run before the process creates its first window,
        // so these calls come before any form is built.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Directory.CreateDirectory(destination); List<object> captures = new List<object>(); string failure = null;
        try
        {
            // Each combination gets a fresh fixture and app instance, disposed at the end of its
            // run; the first exception ends every remaining run through the outer catch.
            foreach (bool dark in new[] { false, true })
                foreach (bool narrow in new[] { false, true })
                    foreach (string page in new[] { "conflicts", "physical" })
                        using (MassalFixture41 fixture = new MassalFixture41())
                        using (Galrilor171 app = new Galrilor171(true))
                        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 350 })
                        {
                            app.quitRequested = true;
                            app.dark29 = dark; PreviewSupport41.Progress(destination, "prepare_fixture", page, dark, narrow, captures.Count); PreviewSupport41.Prepare(fixture);
                            PreviewSupport41.Progress(destination, "create_view", page, dark, narrow, captures.Count);
                            // The conflict page is a separate form on the fixture pair; the
                            // physical page is captured from the main window itself.
                            Form form = page == "conflicts" ? app.ConflictView41(fixture.Pair) : app;
                            // Narrow runs use the form's minimum width and a height of 640 scaled
                            // pixels, raised to the minimum height but never taller than the work
                            // area less 32.
                            if (narrow) { form.Width = form.MinimumSize.Width; form.Height = Math.Min(Screen.PrimaryScreen.WorkingArea.Height - PxStatic41(32), Math.Max(form.MinimumSize.Height, PxStatic41(640))); }
                            if (page == "physical")
                            {
                                // Fixed sample states so the backup page renders the same content
                                // on every run.
                                app.PresentBackup32(new BackupState32 { status = "READY", task_valid = true, task_enabled = true, next_run_utc = "2026-10-16T02:15:00Z", pull = new BackupPull32 { verified = true, bytes = 5247303680, content_files = 76, backup_created_utc = "2026-10-15T01:24:20Z", finished_utc = "2026-10-15T05:42:24Z" } });
                                app.PresentPhysical41(new PhysicalState41 { status = "RECEIPT_AND_SIZE_MATCH", bytes = 55726112, snapshot_utc = "2026-10-15T11:23:33Z", verified_utc = "2026-10-15T13:28:53Z" });
                                app.SelectPage181("backup"); app.ApplyTheme29(app);
                            }
                            bool done = false; Exception captureFailure = null;
                            // The 350 ms timer starts only after the form is shown, giving layout
                            // time to settle before measuring.
                            form.Shown += delegate { timer.Start(); };
                            timer.Tick += delegate
                            {
                                // Stopped first so each run captures exactly once.
                                timer.Stop();
                                try
                                {
                                    PreviewSupport41.Progress(destination, "capture", page, dark, narrow, captures.Count);
                                    form.PerformLayout(); form.Refresh();
                                    if (page == "physical")
                                    {
                                        // Scrolls the notice into view and fails when any snapshot
                                        // label is narrower than 100 scaled pixels or ends past
                                        // the page's visible width.
                                        FlowLayoutPanel settingsView = (FlowLayoutPanel)app.pages181.Pages["backup"].Controls[0];
                                        settingsView.ScrollControlIntoView(app.physicalNotice41); form.Refresh();
                                        foreach (Label label in new[] { app.physicalTitle41, app.physicalDetail41, app.physicalNotice41 })
                                            if (label.Width < PxStatic41(100) || label.Right > settingsView.ClientSize.Width) throw new Exception("PHYSICAL_TEXT_CLIP");
                                    }
                                    // A button fails when its measured text plus 8 pixels exceeds
                                    // its width: 132 pixels of text fits a 140-pixel button, while
                                    // 133 does not.
                                    foreach (Button b in Desc41(form).OfType<Button>().Where(x => x.Visible && x.Text.Length > 0))
                                    {
                                        if (page == "conflicts")
                                        {
                                            Size text = TextRenderer.MeasureText(b.Text, b.Font); if (text.Width + PxStatic41(8) > b.Width) throw new Exception("CONFLICT_BUTTON_CLIP");
                                        }
                                    }
                                    string name = page + "-" + (dark ? "dark" : "light") + "-" + (narrow ? "narrow" : "normal") + ".png";
                                    FrameEvidence81 evidence = NativePreview81.Capture(form, Path.Combine(destination, name));
                                    int columnCount = 0; List<object> detailCaptions = new List<object>();
                                    if (page == "conflicts")
                                    {
                                        // The conflict board must contain exactly one title label
                                        // and three radios before the detail area is opened.
                                        if (Desc41(form).OfType<Label>().Count(x => x.Name == "conflictTitle137") != 1 ||
                                            Desc41(form).OfType<RadioButton>().Count() != 3)
                                            throw new Exception("CONFLICT_BOARD_LAYOUT_MISSING");
                                        // Opens the detail area and repeats the clipping check,
                                        // since expanding changes the layout.
                                        app.conflictExpand137();
                                        form.PerformLayout(); form.Refresh();
                                        Button[] actions = Desc41(form).OfType<Button>().Where(x => x.Visible && x.Text.Length > 0).ToArray();
                                        foreach (Button b in actions)
                                        {
                                            Size text = TextRenderer.MeasureText(b.Text, b.Font);
                                            if (text.Width + PxStatic41(8) > b.Width) throw new Exception("CONFLICT_BUTTON_CLIP");
                                        }
                                        columnCount = ValidateConflictColumns74(form);
                                        if (columnCount < 3) throw new Exception("CONFLICT_COLUMN_CHECK_MISSING");
                                        string expandedName = "conflicts-detail-" + (dark ? "dark" : "light") + "-" + (narrow ? "narrow" : "normal") + ".png";
                                        FrameEvidence81 expandedEvidence = NativePreview81.Capture(form, Path.Combine(destination, expandedName));
                                        detailCaptions = ValidateConflictCaptions822(form);
                                        // The expanded screenshot is recorded before the collapsed
                                        // one, carrying the column and caption results.
                                        captures.Add(new { file = expandedName, status = "PASS", page = "conflicts-detail", theme = dark ? "dark" : "light", size = narrow ? "narrow" : "normal", conflict_column_checks = columnCount, conflict_caption_checks = detailCaptions.Count, conflict_caption_metrics = detailCaptions, frame_checks = expandedEvidence });
                                    }
                                    captures.Add(new { file = name, status = "PASS", page = page, theme = dark ? "dark" : "light", size = narrow ? "narrow" : "normal", conflict_column_checks = columnCount, conflict_caption_checks = detailCaptions.Count, conflict_caption_metrics = detailCaptions, frame_checks = evidence });
                                    done = true;
                                }
                                catch (Exception ex) { captureFailure = ex; }
                                finally { form.Close(); }
                            };
                            PreviewSupport41.Progress(destination, "message_loop", page, dark, narrow, captures.Count);
                            Application.Run(form);
                            // The main window is disposed by its using block, so only a separate
                            // conflict form is disposed here.
                            if (!ReferenceEquals(form, app)) form.Dispose();
                            if (captureFailure != null) throw captureFailure;
                            // A form closed before the tick ran leaves done false, and that counts
                            // as a failure.
                            if (!done) throw new Exception("PREVIEW_INTERRUPTED");
                        }
        }
        catch (Exception ex) { failure = ex.Message; }
        // The report is written even after a failure and lists the captures that passed before it.
        PreviewSupport41.Progress(destination, failure == null ? "complete" : "failed", "", false, false, captures.Count);
        File.WriteAllText(Path.Combine(destination, "preview41.json"),
            new JavaScriptSerializer().Serialize(new { schema = "galrilor-preview41", status = failure == null && captures.Count == 12 ? "PASS" : "FAIL", fixture_mode = true, network_enabled = false, visual_acceptance = false, captures, error = failure }),
            Encoding.UTF8);
        // The exit code follows the same rule as the report's status: no failure and all 12
        // captures.
        return failure == null && captures.Count == 12 ? 0 : 1;
    }
    /// <summary>
    /// Scales a 96-DPI pixel value to the screen DPI reported by ScreenDpi29, so 32 becomes 48 at
    /// 144 DPI.
    /// </summary>
    private static int PxStatic41(int value) { return (int)Math.Round(value * ScreenDpi29() / 96f); }
}
