/*
 * Builds and refreshes the main form's home page, transfer lists and tray activity popover from
 * shared sync state. UpdateProgress100 turns syncExecuting, progress100, homeReports93,
 * cycleIssue100 and exitRequested107 into two status lines, copies them to the activity label and
 * drives the tray progress rows. Completed transfers and mutations go to the front of transfers98,
 * which is capped at 200. Every ListView registered in transferViews98 is refilled from that list.
 * Customer activity lines are kept in a 24-entry list and copied into every registered ListBox.
 * Views register themselves when built and are dropped from their lists once disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;
using DokanStatus = DokanNet.NtStatus;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// The status checks run in a fixed order and later ones overwrite earlier text: running
    /// progress, then waiting for the server, then the retry message, then the exit notice. If no
    /// branch matches, both labels keep their previous text. The tray rows are updated before the
    /// null check, so they refresh even before BuildHome93 has created the home labels.
    /// </summary>
    void UpdateProgress100()
    {
        UpdateTray151();
        if (homeSync93 == null) return;
        if (syncExecuting && progress100 != null)
        {
            // While the running pair has been disabled, this shows the pausing text instead of the
            // current phase.
            homeSync93.Text = runningPair77 != null && !runningPair77.Enabled ?
                "Menjeda sinkronisasi…" : progress100.Phase + "…";
            homeFolders93.Text = progress100.Detail();
        }
        else if (!syncExecuting && tokens != null && !pairsFault77 &&
                 !NetworkHeld76() && AnyEligible77() && pairs77.Pairs.Any(p => p.Enabled &&
                 PairStore77.Bound(p, identity, workspace) && homeReports93.ContainsKey(p.PairId) &&
                 homeReports93[p.PairId].Pending100 > 0))
        {
            // This branch runs only when no sync is running, tokens exist, pairs have no fault,
            // the network is not held, some pair is eligible and an enabled, bound pair has a
            // report with Pending100 above zero. Example: bound pairs reporting 3 and 2 pending
            // show "5 file menunggu konfirmasi…".
            homeSync93.Text = "Menunggu pemeriksaan server";
            homeFolders93.Text = pairs77.Pairs.Where(p => p.Enabled &&
                PairStore77.Bound(p, identity, workspace) && homeReports93.ContainsKey(p.PairId))
                .Sum(p => homeReports93[p.PairId].Pending100) +
                " file menunggu konfirmasi. File lain tetap diperiksa otomatis.";
        }
        // This is a separate if rather than an else, so a recorded cycle issue replaces the
        // waiting-for-server text.
        if (!syncExecuting && AnyEligible77() && !string.IsNullOrEmpty(cycleIssue100) && tokens != null)
        {
            homeSync93.Text = "Sinkronisasi akan dicoba lagi";
            homeFolders93.Text = cycleIssue100 + "\nAkan dicoba kembali otomatis. File tetap disimpan.";
        }
        // Coming last, the exit notice takes precedence over every other status.
        if (exitRequested107)
        {
            homeSync93.Text = "Menutup setelah transfer saat ini selesai…";
            homeFolders93.Text = "Backup otomatis dilanjutkan saat GalriLor dibuka kembali.";
        }
        // The activity label shows both home lines joined by a newline.
        if (activityProgress100 != null)
            activityProgress100.Text = homeSync93.Text + "\n" + homeFolders93.Text;
        Refresh153(false);
    }

    /// <summary>
    /// This does nothing while no sync is running. During a sync it throws
    /// OperationCanceledException when a yield is requested, there is no running pair, the pair is
    /// disabled, the pair is no longer bound to the current identity and workspace, or pairs are
    /// faulted.
    /// </summary>
    void RequireSyncActive100()
    {
        if (syncExecuting && (syncYield100 || runningPair77 == null || !runningPair77.Enabled ||
            !PairStore77.Bound(runningPair77, identity, workspace) || pairsFault77))
            throw new OperationCanceledException("Sinkronisasi dijeda; transfer dapat dilanjutkan otomatis.");
    }

    /// <summary>
    /// This keeps the form busy and refreshes progress every 150 ms for as long as exitRequested107
    /// stays true. It returns only after other code clears that flag.
    /// </summary>
    async Task DrainUi100()
    {
        SetBusy(true);
        while (exitRequested107)
        {
            UpdateProgress100();
            await Task.Delay(150);
        }
        SetBusy(false);
    }

    /// <summary>
    /// The async handler awaits the action directly. Unlike SafeAction100, it has no preview-mode
    /// check and no exception handling here.
    /// </summary>
    Button SetupAction100(string text, Func<Task> action, bool primary = false)
    {
        var b = new DesignButton83 { Text = text };
        StyleButton181(b, primary);
        b.Click += async delegate { await action(); };
        return b;
    }

    Button SafeAction100(string text, Action action)
    {
        var b = new DesignButton83 { Text = text };
        StyleButton181(b, false);
        // In preview mode a click does nothing. Exceptions from the action are reported through
        // Note with their message instead of propagating.
        b.Click += delegate { if (!previewMode182) try { action(); } catch (Exception e) { Note(e.Message); } };
        return b;
    }

    Button SafeIcon100(string glyph, string accessible, Action action)
    {
        // The cast holds because SafeAction100 always creates a DesignButton83.
        var b = (DesignButton83)SafeAction100("", action);
        b.Glyph83 = glyph;
        b.AccessibleName = accessible;
        b.AutoSize = false;
        b.Size = Size29(42, 42);
        b.Margin = Pad29(2);
        return b;
    }

    /// <summary>
    /// The click behaviour depends on the number of explorer roots. With none, the user chooses a
    /// drive; with one, it opens directly; with several, a menu opens at this button.
    /// </summary>
    Button FolderAction100()
    {
        var b = new DesignButton83 { Text = "Buka folder GalriLor" };
        StyleButton181(b, false);
        b.Click += async delegate
        {
            var locations = ExplorerRoots78();
            if (locations.Length == 0) await ChooseDrive79();
            else if (locations.Length == 1) await OpenLocation78(locations[0]);
            else ExplorerMenu78(b);
        };
        return b;
    }

    /// <summary>
    /// The per-account drive plan file lives under Root in a drive98 folder and is named after
    /// DriveBinding84.
    /// </summary>
    string DrivePlanPath98
    {
        get { return Path.Combine(Root, "drive98", "account-" + DriveBinding84 + ".json"); }
    }

    /// <summary>
    /// The first task is stored in drivePreparing98, so repeated calls share one preparation.
    /// Nothing here resets the field, so the explicitOpen value of the first call decides the
    /// outcome for all later callers.
    /// </summary>
    Task EnsureWritable98(bool explicitOpen)
    {
        if (drivePreparing98 != null) return drivePreparing98;
        return drivePreparing98 = PrepareWritable98(explicitOpen);
    }

    /// <summary>
    /// On an explicit open with a blocked drive, it only sets driveBlocked91 and shows the pairs
    /// page. Otherwise it applies drive access.
    /// </summary>
    async Task PrepareWritable98(bool explicitOpen)
    {
        if (explicitOpen && AnyDriveBlocked91()) { driveBlocked91 = true; ShowWindow29("pairs", PairsView77); }
        else await ApplyDriveAccess91(false);
    }

    /// <summary>
    /// The file name comes from ExplorerCatalog82.Digest of the pair's account and workspace joined
    /// by a newline. The plan is loaded for that pair, marked Disabled and written back to the same
    /// path.
    /// </summary>
    void DisableDrivePlan98(SyncPair171 pair)
    {
        var path = Path.Combine(Root, "drive98", "account-" + ExplorerCatalog82.Digest(
            pair.Account + "\n" + pair.Workspace) + ".json");
        var plan = DrivePlan98.Load(path, pair.Account, pair.Workspace);
        plan.Disabled = true;
        plan.Save(path);
    }

    /// <summary>
    /// The Tag string is what marks a list as compact or full; FillTransfers98 reads it back to
    /// choose the row limit. Registration in transferViews98 lets later transfer changes refill
    /// this list.
    /// </summary>
    ListView TransferList98(bool compact)
    {
        var view = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            BorderStyle = BorderStyle.None,
            Height = 166,
            AccessibleName = "File yang berhasil disinkronkan",
            ShowItemToolTips = true,
            Tag = compact ? "transfer-compact98" : "transfer-full98",
            MultiSelect = false
        };
        var icons = Icons181();
        icons.ImageSize = new Size(32, 32);
        view.SmallImageList = icons;
        // The image list is disposed together with the view, because the ListView only references
        // it.
        view.Disposed += delegate { icons.Dispose(); };
        view.Columns.Add("Nama file");
        view.Columns.Add("Ukuran");
        view.Columns.Add("Status");
        view.Columns.Add("Waktu");
        // Column widths are recalculated for the current DPI. The size, status and time columns
        // are fixed, and the name column takes whatever remains. Example: with scaled widths of
        // 82, 145 and 64 and a client width of 600, the name column gets 600 − 82 − 145 − 64 =
        // 309.
        Action resize = () =>
        {
            int dpi = UiMetrics107.Dpi(view);
            int client = Math.Max(1, view.ClientSize.Width - 1);
            int size = UiMetrics107.Px(82, dpi), status = UiMetrics107.Px(145, dpi);
            int time = compact ? 0 : UiMetrics107.Px(64, dpi);
            // Below a scaled 400 pixels, size and time collapse to zero and status narrows to 130,
            // so the file name keeps most of the space.
            if (client < UiMetrics107.Px(400, dpi)) { size = 0; time = 0; status = UiMetrics107.Px(130, dpi); }
            view.Columns[0].Width = Math.Max(1, client - size - status - time);
            view.Columns[1].Width = size;
            view.Columns[2].Width = status;
            view.Columns[3].Width = time;
        };
        view.Resize += delegate { resize(); };
        view.FontChanged += delegate { resize(); };
        // Resizing on handle creation applies the widths once a real client size exists, not only
        // on later resizes.
        view.HandleCreated += delegate { resize(); };
        transferViews98.Add(view);
        FillTransfers98(view);
        return view;
    }

    /// <summary>
    /// Rows appear newest first because records are always inserted at index 0. Compact lists show
    /// the first 3 entries, full lists up to 200. An empty history shows a single placeholder row.
    /// </summary>
    void FillTransfers98(ListView view)
    {
        view.BeginUpdate();
        try
        {
            view.Items.Clear();
            var compact = object.Equals(view.Tag, "transfer-compact98");
            int limit = compact ? 3 : 200;
            if (transfers98.Count == 0)
            {
                var empty = new ListViewItem("Belum ada transfer") { ToolTipText = "Belum ada transfer pada sesi ini" };
                view.Items.Add(empty);
            }
            foreach (var item in transfers98.Take(limit))
            {
                var row = new ListViewItem(item.Path, 1) { ToolTipText = item.Folder + "\n" + item.Path + "\n" + item.Status };
                // A negative size, used by RecordMutation99, is shown as a dash instead of a
                // formatted size.
                row.SubItems.Add(item.Size < 0 ? "—" : QuotaSnapshot88.Display(item.Size));
                row.SubItems.Add(item.Status);
                // Without turning this off, the per-subitem ForeColor below would be ignored in
                // favour of the row style.
                row.UseItemStyleForSubItems = false;
                // Attention takes priority over Pending, and anything else gets the success
                // colour. Each colour has a separate dark-theme variant.
                row.SubItems[2].ForeColor = item.Attention100 ? (dark29 ? Color.FromArgb(253, 214, 99) : Color.FromArgb(132, 66, 0)) :
                    item.Pending100 ? (dark29 ? Color.FromArgb(138, 180, 248) : Color.FromArgb(25, 103, 210)) :
                    (dark29 ? Color.FromArgb(129, 201, 149) : Color.FromArgb(19, 115, 51));
                // Completion times are stored in UTC and shown as local HH:mm.
                row.SubItems.Add(item.Completed.ToLocalTime().ToString("HH:mm"));
                view.Items.Add(row);
            }
        }
        finally { view.EndUpdate(); }
    }

    /// <summary>
    /// Transfers for pairs not bound to the current identity and workspace are ignored. Only one
    /// item is inserted per call, so removing index 200 drops the single oldest entry and keeps the
    /// list at no more than 200.
    /// </summary>
    void RecordTransfer98(SyncPair171 pair, string path, long size, bool upload)
    {
        if (!PairStore77.Bound(pair, identity, workspace)) return;
        transfers98.Insert(0, new TransferItem98
        {
            Path = path,
            Folder = pair.RemoteName,
            Size = size,
            Completed = DateTime.UtcNow,
            Status = upload ? "Berhasil diunggah" : "Berhasil diunduh"
        });
        if (transfers98.Count > 200) transfers98.RemoveAt(200);
        TransfersSoon159();
    }

    /// <summary>
    /// Mutations follow the same rules as transfers but store a size of -1 and use the caller's
    /// status text.
    /// </summary>
    void RecordMutation99(SyncPair171 pair, string path, string status)
    {
        if (!PairStore77.Bound(pair, identity, workspace)) return;
        transfers98.Insert(0, new TransferItem98 { Path = path, Folder = pair.RemoteName,
            Size = -1, Completed = DateTime.UtcNow, Status = status });
        if (transfers98.Count > 200) transfers98.RemoveAt(200);
        TransfersSoon159();
    }

    /// <summary>
    /// Disposed views are pruned before refilling, so only live lists are touched. Each live list
    /// then shows the empty placeholder.
    /// </summary>
    void ClearTransfers98()
    {
        transfers98.Clear();
        transferViews98.RemoveAll(v => v.IsDisposed);
        foreach (var view in transferViews98) FillTransfers98(view);
    }

    /// <summary>
    /// The loop runs over a copy, because disposed entries are removed from trayProgress151 during
    /// iteration. The label and bar are shown only while a sync runs with a positive Total, which
    /// also avoids dividing by zero. Example: item 3 of 12 gives a value of 0.25, and the value is
    /// clamped to 1.
    /// </summary>
    void UpdateTray151()
    {
        foreach (var item in trayProgress151.ToArray())
        {
            if (item.Item1.IsDisposed) { trayProgress151.Remove(item); continue; }
            bool show = syncExecuting && progress100 != null && progress100.Total > 0;
            item.Item1.Visible = item.Item2.Visible = show;
            if (!show) continue;
            item.Item1.Text = "Menyinkronkan " + progress100.Index + " dari " + progress100.Total +
                " item · " + progress100.Folder;
            item.Item2.Value = System.Math.Min(1f, (float)progress100.Index / progress100.Total);
            item.Item2.Invalidate();
        }
    }

    /// <summary>
    /// The table has one full-width column and starts with no rows, which Row93 appends. A card
    /// uses TableCard93 with 12 padding and the card83 tag.
    /// </summary>
    TableLayoutPanel Table93(bool card = false)
    {
        var table = card ? (TableLayoutPanel)new TableCard93() : new TableLayoutPanel();
        table.ColumnCount = 1;
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowCount = 0;
        table.AutoSize = false;
        table.Margin = Pad29(0);
        table.Padding = card ? Pad29(12) : Pad29(0);
        if (card) table.Tag = "card83";
        return table;
    }

    /// <summary>
    /// This builds a compact navigation icon, fixed at 38×38 and tagged nav126, with the glyph and
    /// accessible name in place of text.
    /// </summary>
    Button Icon149(string glyph, string name, Func<Task> action)
    {
        var button = (DesignButton83)Button29("", action, false, true);
        button.Glyph83 = glyph;
        button.AccessibleName = name;
        button.AutoSize = false;
        button.Size = Size29(38, 38);
        button.MinimumSize = Size29(38, 38);
        button.Margin = Pad29(0, 1, 0, 0);
        button.Compact126 = true;
        button.Tag = "nav126";
        return button;
    }

    /// <summary>
    /// In preview mode no browser is launched. In either case an already completed task is
    /// returned.
    /// </summary>
    Task OpenWebPage149(string page)
    {
        if (!previewMode182) Process.Start(new ProcessStartInfo("https://my.cloudvault.example/?page=" + page)
        {
            UseShellExecute = true
        });
        return Task.FromResult(0);
    }

    /// <summary>
    /// The post-increment returns the old RowCount, which is the index of the new row. Each row is
    /// auto-sized and its control fills the cell.
    /// </summary>
    void Row93(TableLayoutPanel table, Control control)
    {
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Dock = DockStyle.Fill;
        table.Controls.Add(control, 0, row);
    }

    /// <summary>
    /// The popover contains a header with identity and icon buttons and a status card. The card's
    /// progress label and bar are registered in trayProgress151 for UpdateTray151. Below come an
    /// optional drive notice, the activity list and a footer with usage and two actions.
    /// ActivitySurface93 calls the width callback to recompute label widths and the action grid.
    /// </summary>
    Form Tray93()
    {
        var form = Popover126("GalriLor · Aktivitas", new Size(400, 663));
        var header = Table93();
        header.Name = "ActivityHeader93";
        var top = new TableLayoutPanel
        {
            ColumnCount = 5,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Pad29(0, 0, 0, 12)
        };
        // Column 0 absorbs the remaining width. Four fixed 40-pixel columns hold the three icons
        // and the avatar.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 4; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px29(40)));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var who = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Pad29(0),
            Dock = DockStyle.Fill
        };
        who.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px29(40)));
        who.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        who.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var logo = Logo29("galrilor-symbol.png", 32, 32);
        logo.AccessibleName = "Logo GalriLor";
        logo.Margin = Pad29(0, 2, 8, 0);
        logo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        who.Controls.Add(logo, 0, 0);
        var labels = Table93();
        labels.AutoSize = true;
        labels.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        labels.Dock = DockStyle.Fill;
        var product = Label29("GalriLor", 12f, true);
        product.Margin = Pad29(0);
        Row93(labels, product);
        // An empty identity shows the not-connected text instead of an account name.
        var account = Hint83(string.IsNullOrEmpty(identity) ? "Belum terhubung" : identity);
        account.Margin = Pad29(0);
        Row93(labels, account);
        who.Controls.Add(labels, 1, 0);
        var avatar = Avatar126(delegate { return ShowTask29(delegate { ShowWindow29("profile", ProfileView29); }); });
        avatar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        top.Controls.Add(who, 0, 0);
        var buttons = new[]
        {
            Icon149("folder", "Buka folder GalriLor", OpenHomeFolder93),
            Icon149("web", "Buka GalriLor di web", OpenWeb),
            Icon149("settings", "Pengaturan", delegate { return ShowTask29(delegate { ShowWindow29("settings", SettingsView29); }); })
        };
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].Anchor = AnchorStyles.Top | AnchorStyles.Right;
            top.Controls.Add(buttons[i], 1 + i, 0);
        }
        top.Controls.Add(avatar, 4, 0);
        Row93(header, top);
        var status = Table93(true);
        status.Tag = "cardActive126";
        status.AutoSize = true;
        status.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        status.Padding = Pad29(14);
        status.Margin = Pad29(0, 0, 0, 12);
        var state = Status29();
        state.Margin = Pad29(0);
        Row93(status, state);
        var progressText = Hint83("");
        progressText.Name = "progress151";
        progressText.Margin = Pad29(0, 6, 0, 6);
        progressText.Visible = false;
        Row93(status, progressText);
        var progress = new ProgressBar151
        {
            Height = Px29(6),
            Margin = Pad29(0),
            Visible = false,
            Track = dark29 ? Color.FromArgb(17, 27, 38) : Color.White,
            Fill = Accent83
        };
        Row93(status, progress);
        // This registration lets UpdateTray151 show, hide and fill this popover's progress row,
        // and drop it once disposed.
        trayProgress151.Add(System.Tuple.Create(progressText, progress));
        Row93(header, status);
        Label blocked = null;
        // The drive notice is added only if driveBlocked91 is set when the popover is built.
        if (driveBlocked91)
        {
            blocked = Hint83("Mode folder · drive belum aktif (Windows 1275)");
            blocked.Margin = Pad29(0, 0, 0, 8);
            Row93(header, blocked);
        }
        var title = Label29("AKTIVITAS", 9.75f, true);
        title.Tag = "muted83";
        title.Margin = Pad29(0);
        Row93(header, title);
        var list = ActivityList126();
        activities83.Add(list);
        var footer = (TableCard93)Table93(true);
        footer.Name = "ActivityFooter93";
        footer.Square126 = true;
        footer.Padding = Pad29(16, 14, 16, 16);
        Row93(footer, Usage126());
        Row93(footer, Bar126());
        var actions = new TableLayoutPanel { Name = "ActivityActions93", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Pad29(0) };
        var buttons93 = new[]
        {
            Button29("Jeda sinkron", delegate { return ShowTask29(Toggle171); }, false, false),
            Button29("Buka GalriLor", delegate { return ShowTask29(PresentMain93); }, true, true)
        };
        ((DesignButton83)buttons93[0]).Glyph83 = "pause";
        // The pause button is also kept in trayPause153.
        trayPause153.Add(buttons93[0]);
        foreach (var action in buttons93)
        {
            action.Dock = DockStyle.Fill;
            action.Margin = Pad29(0);
            actions.Controls.Add(action);
        }
        Row93(footer, actions);
        // This starts at zero, so the first layout callback always builds the action grid. Later
        // callbacks rebuild it only when the column count changes.
        int actionColumns = 0;
        var surface = new ActivitySurface93(
            header, list, footer, Px29(16), Px29(12), Px29(96), delegate(int width)
            {
                // The product and account labels leave a scaled 200 pixels for the icon buttons
                // and avatar.
                int nameWidth = Math.Max(1, width - Px29(200));
                product.MaximumSize = account.MaximumSize = new Size(nameWidth, 0);
                state.MaximumSize = new Size(Math.Max(1, width - status.Padding.Horizontal), 0);
                progressText.MaximumSize = state.MaximumSize;
                if (blocked != null) blocked.MaximumSize = new Size(width, 0);
                title.MaximumSize = new Size(width, 0);
                // Each button needs its text width, plus 36 when it has a glyph, plus 28 padding.
                // The widest of them becomes the column requirement.
                int longest = buttons93.Max(b => TextRenderer.MeasureText(b.Text, b.Font,
                    Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width +
                    (((DesignButton83)b).Glyph83.Length > 0 ? Px29(36) : 0)) + Px29(28);
                var columns = ActivityLayout93.Columns(width, longest, Px29(8));
                if (actionColumns != columns)
                {
                    actions.SuspendLayout();
                    actions.ColumnStyles.Clear();
                    actions.RowStyles.Clear();
                    actions.ColumnCount = columns;
                    // Two buttons give one row when there are two columns and two rows when there
                    // is one column.
                    actions.RowCount = 2 / columns;
                    for (int i = 0; i < columns; i++)
                        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
                    for (int i = 0; i < actions.RowCount; i++)
                        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(42)));
                    for (int i = 0; i < buttons93.Length; i++)
                    {
                        // Buttons fill the grid left to right, then top to bottom. Two columns get
                        // a 4-pixel gap on each side of the split. One column puts 8 pixels under
                        // the first button.
                        actions.SetCellPosition(buttons93[i], new TableLayoutPanelCellPosition(i % columns, i / columns));
                        buttons93[i].Margin = Pad29(i % columns == 0 ? 0 : 4, 0,
                            columns == 2 && i % columns == 0 ? 4 : 0, columns == 1 && i == 0 ? 8 : 0);
                    }
                    actionColumns = columns;
                    actions.ResumeLayout(true);
                }
            });
        surface.Name = "ActivitySurface93";
        surface.FullFooter126 = true;
        form.Controls.Add(surface);
        // Layout runs again when the popover is shown, so the width callback sees the final size.
        form.Shown += delegate
        {
            surface.PerformLayout();
        };
        return form;
    }

    /// <summary>
    /// High-contrast mode uses system colours; otherwise ThemePalette93 supplies the colours.
    /// Selected buttons keep their own background on hover and press, so they do not change
    /// appearance. Both nav fonts are created once and shared, and only buttons stored in nav181
    /// switch between regular and bold.
    /// </summary>
    void ThemeMainNavigation93(Button button, bool selected)
    {
        button.BackColor = SystemInformation.HighContrast ? selected ? SystemColors.Highlight : SystemColors.Control :
            ThemePalette93.Background(dark29, selected);
        button.ForeColor = SystemInformation.HighContrast ? selected ? SystemColors.HighlightText : SystemColors.ControlText :
            ThemePalette93.Foreground(dark29, selected);
        button.FlatAppearance.BorderColor = selected ? button.BackColor : Line83;
        button.FlatAppearance.MouseOverBackColor = selected ? button.BackColor : Soft83;
        button.FlatAppearance.MouseDownBackColor = selected ? button.BackColor : Soft83;
        if (navFont153 == null)
        {
            navFont153 = Fonts126.Make(11.25f, FontStyle.Regular);
            navBold153 = Fonts126.Make(11.25f, FontStyle.Bold);
        }
        if (nav181.ContainsValue(button)) button.Font = selected ? navBold153 : navFont153;
        button.Invalidate();
    }

    /// <summary>
    /// The card gets a bold title label as its first child, and further rows are added after it.
    /// </summary>
    HomeCard100 HomeCard93(string title)
    {
        var card = new HomeCard100
        {
            Tag = "card83",
            Padding = new Padding(16),
            Margin = new Padding(0, 0, 0, 16)
        };
        HomeRow93(card, new Label
        {
            Text = title,
            AutoSize = true,
            Font = Fonts126.Make(11f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12),
            UseMnemonic = false
        });
        return card;
    }

    /// <summary>
    /// Docking is cleared before adding, so placement is left to HomeCard100.
    /// </summary>
    void HomeRow93(HomeCard100 card, Control control)
    {
        control.Dock = DockStyle.None;
        card.Controls.Add(control);
    }

    /// <summary>
    /// A strong label is 16-point bold and untagged. Any other label is 10-point regular and tagged
    /// muted83.
    /// </summary>
    Label HomeLabel93(string text, bool strong = false)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            Font = Fonts126.Make(strong ? 16 : 10, strong ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 12),
            Tag = strong ? null : "muted83"
        };
    }

    Button HomeAction93(string text, Func<Task> action, bool primary = false)
    {
        var button = Action181(text, action);
        StyleButton181(button, primary);
        button.Margin = new Padding(0, 4, 0, 0);
        return button;
    }

    /// <summary>
    /// The list is registered in customerLists93 and starts with the stored entries, or with a
    /// placeholder when there are none. The first AppendCustomerActivity93 call replaces that placeholder.
    /// </summary>
    ListBox CustomerList93()
    {
        var list = new ListBox
        {
            IntegralHeight = false,
            HorizontalScrollbar = true,
            BorderStyle = BorderStyle.None,
            Height = 144,
            AccessibleName = "Aktivitas GalriLor"
        };
        customerLists93.Add(list);
        if (customerActivity93.Count == 0) list.Items.Add("Belum ada transfer file pada sesi ini.");
        else list.Items.AddRange(customerActivity93.ToArray());
        return list;
    }

    /// <summary>
    /// The home page is inserted as the first page. This method assigns homeSync93, homeFolders93,
    /// homeResume107 and homeAttention95; until then UpdateProgress100 returns early. The sync and
    /// attention cards are passed to HomeSurface93 as one group and the quick-actions card
    /// separately.
    /// </summary>
    void BuildHome93()
    {
        var home = new DesktopPage96("Beranda") { Name = "home", Padding = Padding.Empty };
        pages181.Pages.Insert(0, home);
        var syncCard = HomeCard93("Status sinkronisasi");
        homeSync93 = HomeLabel93("Masuk untuk menghubungkan akun", true);
        HomeRow93(syncCard, homeSync93);
        homeFolders93 = HomeLabel93("Pilih folder sekali. File baru dan perubahan diperiksa otomatis selama aplikasi berjalan.", false);
        HomeRow93(syncCard, homeFolders93);
        homeResume107 = SafeAction100("Lanjutkan sinkronisasi", Toggle171);
        StyleButton181(homeResume107, true);
        HomeRow93(syncCard, homeResume107);
        HomeRow93(syncCard, TransferList98(true));
        HomeRow93(syncCard, SafeAction100("Lihat semua aktivitas", delegate { SelectPage181("activity"); }));

        var attentionCard = HomeCard93("Perlu perhatian");
        homeAttention95 = HomeLabel93("", false);
        HomeRow93(attentionCard, homeAttention95);
        HomeRow93(attentionCard, SafeAction100("Lihat notifikasi", delegate
        {
            SelectPage181("notifications");
        }));

        var actionsCard = HomeCard93("Akses cepat");
        HomeRow93(actionsCard, HomeLabel93("Pilih semua folder utama sekali. Seluruh isinya dan perubahan berikutnya dibackup otomatis.", false));
        HomeRow93(actionsCard, HomeAction93("Preferensi folder laptop", delegate { return ShowTask29(delegate { ShowWindow29("settings", SettingsView29); }); }, true));
        HomeRow93(actionsCard, SetupAction100("Pilih folder lain", AddComputerFolder87));
        HomeRow93(actionsCard, HomeAction93("Kelola folder backup", delegate { return ShowTask29(delegate { ShowWindow29("settings", SettingsView29); }); }));
        HomeRow93(actionsCard, HomeAction93("Buka GalriLor web", OpenWeb));
        home.Controls.Add(new HomeSurface93(new Control[] { syncCard, attentionCard }, actionsCard));
    }

    /// <summary>
    /// HomeState93.Activity returning null means the entry is dropped and nothing is recorded.
    /// </summary>
    void RecordCustomerActivity93(string text)
    {
        var safe = HomeState93.Activity(text);
        if (safe != null) AppendCustomerActivity93(safe);
    }

    void AppendCustomerActivity93(string item)
    {
        // Entries get a local HH:mm prefix and go to the front. Past 24 entries, the oldest at the
        // end is removed. Each live list is then replaced completely, inside BeginUpdate and
        // EndUpdate.
        customerActivity93.Insert(0, DateTime.Now.ToString("HH:mm") + "  " + item);
        if (customerActivity93.Count > 24) customerActivity93.RemoveAt(customerActivity93.Count - 1);
        customerLists93.RemoveAll(x => x.IsDisposed);
        foreach (var list in customerLists93)
        {
            list.BeginUpdate();
            try { list.Items.Clear(); list.Items.AddRange(customerActivity93.ToArray()); }
            finally { list.EndUpdate(); }
        }
    }
}
