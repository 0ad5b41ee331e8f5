/*
 * Rebuilds the main window's chrome and replaces the home, activity and notifications pages with
 * new layouts, then supplies the rows those pages show. Restyle153 hides old sidebar items,
 * inserts a logo row and a folder card, and reshapes the navigation buttons. It then wraps the
 * page host in a surface and calls the three Build methods, so it must run after the original
 * controls exist. The builders keep cards, lists, chips and buttons in fields that other refresh
 * code fills later. ReadConflicts153 caches open conflicts from the bound folder pairs.
 * ActivityRows153 merges live progress, transfers and those conflicts into one sorted list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// 153.3.66: Beranda, Aktivitas sinkron, dan Notifikasi memakai model pengguna
// yang sama di Windows. Model berasal dari status nyata antrean, transfer,
// konflik, dan saldo; bukan jumlah etiket. Data operasional sinkron tetap milik
// agen asli, sedangkan setup idempoten hanya status/lokasi/token di DPAPI.
public sealed partial class Galrilor171
{
    void Restyle153()
    {
        // Single() throws unless exactly one control named Sidebar182 exists anywhere below the
        // form. The root and content tables are then reached through the sidebar's parent, with
        // content expected at column 1, row 0.
        var shell = (FlowLayoutPanel)Controls.Find("Sidebar182", true).Single();
        var root = (TableLayoutPanel)shell.Parent!;
        var content = (TableLayoutPanel)root.GetControlFromPosition(1, 0)!;
        BackColor = Chrome153;
        Tag = "chrome153"; root.Tag = "chrome153"; shell.Tag = "chrome153"; content.Tag = "chrome153";
        root.ColumnStyles[0].Width = 248F;
        shell.Padding = new Padding(12, 0, 12, 12);
        shell.AutoScroll = false;
        content.Padding = new Padding(0);
        // Old sidebar elements are hidden, not removed, so they stay in the control tree and in
        // any fields that still reference them.
        foreach (var extra in shell.Controls.Cast<Control>().ToArray())
            if (extra.Name == "GalrilorWordmark93" || extra.Name == "quota88" ||
                extra == homeQuota93 || extra is Label && extra.Text == "GalriLor Desktop · Windows")
                extra.Visible = false;
        if (nav181.TryGetValue("files", out var trusted)) trusted.Visible = false;
        var wordmark = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, Width = 224, Height = 68,
            Margin = new Padding(6, 0, 0, 0), Tag = "chrome153"
        };
        wordmark.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        wordmark.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wordmark.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var symbol = new PictureBox
        {
            Image = Asset29("galrilor-symbol.png"), SizeMode = PictureBoxSizeMode.Zoom,
            Width = 30, Height = 30, Anchor = AnchorStyles.Left, Margin = new Padding(0),
            AccessibleName = "Logo GalriLor"
        };
        // The image from Asset29 is disposed together with the picture box, because PictureBox
        // does not dispose its Image itself.
        symbol.Disposed += (_, _) => symbol.Image?.Dispose();
        var label = new Label
        {
            Text = "GalriLor", AutoSize = true, Font = Fonts126.Make(14.25F, FontStyle.Bold),
            Anchor = AnchorStyles.Left, Margin = new Padding(0), UseMnemonic = false,
            Tag = "chrome153"
        };
        wordmark.Controls.Add(symbol, 0, 0); wordmark.Controls.Add(label, 1, 0);
        // SetChildIndex moves the wordmark to the top of the flow panel; the folder card is then
        // placed at index 1, directly below it.
        shell.Controls.Add(wordmark); shell.Controls.SetChildIndex(wordmark, 0);
        // The original folder button is looked up by accessible name before the new card takes
        // that same name, and is afterwards hidden rather than removed.
        var folderOriginal = shell.Controls.OfType<Button>().FirstOrDefault(b => b.AccessibleName == "Buka folder GalriLor");
        var folder = new FolderCard153(this)
        {
            Text = "Buka folder", AccessibleName = "Buka folder GalriLor",
            Width = 170, Height = 66, Margin = new Padding(0, 8, 0, 14)
        };
        // An async event handler has no caller to receive exceptions, so setup failures are caught
        // here. Refresh and restyle run only when setup completes without throwing.
        folder.Click += async (_, _) =>
        {
            try { await Setup145.Run(2); Refresh153(true); ApplyTheme29(this); }
            catch (Exception ex) { StatusBubble29(pair => pair.Synchronizing ? pair.Phase : Message29(ex)); }
        };
        shell.Controls.Add(folder); shell.Controls.SetChildIndex(folder, 1);
        if (folderOriginal != null) folderOriginal.Visible = false;
        // The files entry was hidden above and is skipped here. Only DesignButton83 items are
        // resized, to 224 by 44, which matches the 224-wide wordmark row.
        foreach (var pair in nav181)
            if (pair.Value is DesignButton83 item && pair.Key != "files")
            {
                item.Width = 224; item.Height = 44; item.Radius99 = 22;
                item.Margin = new Padding(0, 0, 0, 4); item.Padding = new Padding(4, 0, 0, 0);
                if (pair.Key == "activity") { item.Text = "Aktivitas sinkron"; item.AccessibleName = "Aktivitas sinkron"; }
                if (pair.Key == "notifications")
                {
                    item.Glyph83 = "bell";
                    noticeBadge153 = new Badge153(this)
                    {
                        Width = 30, Height = 22, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                        Visible = false, AccessibleName = "Notifikasi belum dibaca"
                    };
                    // Example: on the 224 by 44 button the badge sits at x = 224 - 46 = 178 and y
                    // = (44 - 22) / 2 = 11, so it is centred vertically near the right edge. The
                    // Top|Right anchor keeps it there if the button is resized.
                    noticeBadge153.Location = new Point(item.Width - 46, (item.Height - 22) / 2);
                    item.Controls.Add(noticeBadge153);
                }
            }
        var stateControl = content.GetControlFromPosition(0, 0);
        if (stateControl != null) { stateControl.Tag = "chrome153"; stateControl.Margin = new Padding(0, 0, 16, 0); }
        var iconButtons = new List<Control>();
        if (headerPause95 != null) iconButtons.Add(headerPause95);
        if (stateControl != null) iconButtons.AddRange(stateControl.Controls.OfType<Button>());
        // Distinct prevents styling headerPause95 twice if it also sits inside the state control.
        // The account button is excluded and keeps its border.
        foreach (var button in iconButtons.Distinct().OfType<DesignButton83>())
            if (button != headerAccount93)
            { button.FlatAppearance.BorderSize = 0; button.Tag = "chromeIcon153"; button.Radius99 = 20; }
        var surface = new Surface153 { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 16), Padding = new Padding(30, 20, 30, 12) };
        // The existing page host is moved, not recreated, into the padded surface at row 2 of the
        // content table. It must already exist, because the null-forgiving operator is used on it.
        content.Controls.Remove(pages181!);
        surface.Controls.Add(pages181!); content.Controls.Add(surface, 0, 2);
        if (activity181 != null) { activity181.Tag = "chromeMuted153"; activity181.Margin = new Padding(0, 0, 16, 8); }
        // The pages are built after the page host has been re-parented. Each builder returns early
        // if its page is missing.
        BuildHome153(); BuildActivity153(); BuildNotifications153();
    }

    void BuildHome153()
    {
        var home = pages181!.Pages["home"]; if (home == null) return;
        // Existing home controls are only hidden. The new scroll panel is added last and brought
        // to the front so it covers them.
        foreach (Control control in home.Controls) control.Visible = false;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty, Padding = Padding.Empty };
        var title = new Label { Text = "Selamat datang di GalriLor", AutoSize = true,
            Font = Fonts126.Make(19.5F, FontStyle.Bold), Margin = Padding.Empty,
            UseMnemonic = false, Location = new Point(0, 0) };
        syncCard153 = new SyncCard153(this) { AccessibleName = "Status sinkronisasi" };
        syncCard153.Open = () => SelectPage181("activity");
        attentionCard153 = new AttentionCard153(this) { AccessibleName = "Perlu perhatian saya" };
        var links = new Label { Text = "Tautan cepat", AutoSize = true,
            Font = Fonts126.Make(11.25F, FontStyle.Bold), Margin = Padding.Empty,
            UseMnemonic = false };
        var tiles = new[] {
            new QuickTile153(this) { Text = "File yang dibagikan dengan Anda", Detail153 = "Dibuka di web", Glyph153 = "users", AccessibleName = "File yang dibagikan dengan Anda" },
            new QuickTile153(this) { Text = "Tambah folder untuk disinkronkan", Detail153 = "Pilih folder di komputer ini", Glyph153 = "folderplus", AccessibleName = "Tambah folder untuk disinkronkan" },
            new QuickTile153(this) { Text = "Buka GalriLor di web", Detail153 = "my.galrilor.example", Glyph153 = "web", AccessibleName = "Buka GalriLor di web" },
            new QuickTile153(this) { Text = "Penyimpanan", Detail153 = "Kelola paket", Glyph153 = "cloud", AccessibleName = "Penyimpanan dan paket" }
        };
        // Every tile handler catches its own exceptions because these async lambdas are event
        // handlers. Tiles 0 and 3 bring the window back with Show171 after opening the page.
        tiles[0].Click += async (_, _) => { try { await Open145.Open("/dashboard"); Show171(); } catch (Exception ex) { StatusBubble29(p => p.Synchronizing ? p.Phase : Message29(ex)); } };
        // Refresh and restyle run only when Setup145.Run reports success, not merely when it
        // finishes.
        tiles[1].Click += async (_, _) => { try { if (await Setup145.Run(2)) { Refresh153(true); ApplyTheme29(this); } } catch (Exception ex) { StatusBubble29(p => p.Synchronizing ? p.Phase : Message29(ex)); } };
        tiles[2].Click += async (_, _) => { try { await Open145.Open("/dashboard"); } catch (Exception ex) { OperationalLog97.Write(ex); StatusBubble29(p => p.Synchronizing ? p.Phase : Message29(ex)); } };
        tiles[3].Click += async (_, _) => { try { await Open145.Open("/settings/billing"); Show171(); } catch (Exception ex) { StatusBubble29(p => p.Synchronizing ? p.Phase : Message29(ex)); } };
        // The storage tile is kept in a field for use outside this method.
        storageTile153 = tiles[3];
        scroll.Controls.Add(title);
        scroll.Controls.Add(syncCard153); scroll.Controls.Add(attentionCard153); scroll.Controls.Add(links);
        foreach (var tile in tiles) scroll.Controls.Add(tile);
        // Lays out a two-column grid whose minimum width is Px29(420). Example, where Px29 returns
        // its input: a client width of 861 with no vertical scrollbar gives width 859 and gap 16.
        // That makes cardWidth (859 - 16) / 2 = 421, so the right column starts at x = 437 and is
        // 422 wide. Odd leftover pixels therefore go to the right column.
        Action arrange = () =>
        {
            var width = Math.Max(Px29(420), scroll.ClientSize.Width - (scroll.VerticalScroll.Visible ? 0 : 2));
            var gap = Px29(16);
            var cardWidth = (width - gap) / 2;
            var y = title.Bottom + Px29(22);
            syncCard153.SetBounds(0, y, cardWidth, syncCard153.Height);
            attentionCard153.SetBounds(cardWidth + gap, y, width - cardWidth - gap, attentionCard153.Height);
            // Arrange runs after the width is set, and the next y is taken from the cards' Bottom
            // afterwards, so any height a card takes during Arrange pushes the links heading down.
            syncCard153.Arrange(); attentionCard153.Arrange();
            y = Math.Max(syncCard153.Bottom, attentionCard153.Bottom) + Px29(24);
            links.Location = new Point(0, y);
            y = links.Bottom + Px29(14);
            var tileHeight = Px29(68);
            // Tiles fill two per row: even indexes go left and odd indexes go right. Tile i sits i
            // / 2 rows down, each row 68 high plus a 12 gap.
            for (var i = 0; i < tiles.Length; i++)
                tiles[i].SetBounds(i % 2 == 0 ? 0 : cardWidth + gap,
                    y + i / 2 * (tileHeight + Px29(12)),
                    i % 2 == 0 ? cardWidth : width - cardWidth - gap, tileHeight);
        };
        scroll.Resize += (_, _) => arrange();
        // Storing the delegate in Tag lets ArrangeHome153 find it and rerun the same layout
        // through the sync card's parent.
        scroll.Tag = arrange; // dipakai ArrangeHome153
        home.Controls.Add(scroll);
        scroll.BringToFront();
        arrange();
    }

    void ArrangeHome153()
    {
        // Does nothing until BuildHome153 has created the sync card; after that it reruns the
        // layout stored on the card's parent panel.
        if (syncCard153 == null) return;
        var host = syncCard153.Parent;
        if (host != null && host.Tag is Action arrange) arrange();
    }

    void BuildActivity153()
    {
        var page = pages181!.Pages["activity"]; if (page == null) return;
        foreach (Control control in page.Controls) control.Visible = false;
        // Four rows: a 64-pixel header, a 52-pixel filter strip, the list taking the remaining
        // space, and an auto-sized action row.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
            Margin = Padding.Empty, Padding = Padding.Empty };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(64)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(52)));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var title = new Label { Text = "Aktivitas sinkron", AutoSize = true,
            Font = Fonts126.Make(19.5F, FontStyle.Bold), Anchor = AnchorStyles.Left,
            Margin = Padding.Empty, UseMnemonic = false };
        header.Controls.Add(title, 0, 0);
        // The cast assumes SafeAction100 returns a DesignButton83. Turning off AutoSize lets the
        // fixed 168 by 44 size below take effect.
        activityPause153 = SafeAction100("Jeda sinkron", Toggle171);
        ((DesignButton83)activityPause153).Glyph83 = "pause";
        activityPause153.AutoSize = false;
        activityPause153.Size = new Size(Px29(168), Px29(44));
        activityPause153.Anchor = AnchorStyles.Right; activityPause153.Margin = Padding.Empty;
        activityPause153.AccessibleName = "Jeda sinkron";
        header.Controls.Add(activityPause153, 1, 0);
        root.Controls.Add(header, 0, 0);
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false,
            Margin = Padding.Empty, Padding = new Padding(0, 6, 0, 6) };
        foreach (var item in new[] { "Semua", "Sedang berjalan", "Perlu tindakan", "Selesai" })
        {
            // Each chip captures its own index, which is the panel's count before the chip is
            // added. The four chips get 0 to 3 in the order shown, and only the first starts
            // selected.
            var index = filters.Controls.Count;
            var chip = new Chip153(this) { Text = item, AccessibleName = item,
                Height = Px29(36), Margin = new Padding(0, 0, Px29(8), 0), Selected153 = index == 0 };
            chip.Width = chip.Fit();
            // A click stores the chosen filter index, selects only this chip, repaints every chip
            // and refreshes the list. Selection is reset only across chips153, so every chip must
            // be in that list.
            chip.Click += (_, _) =>
            {
                chip153 = index;
                foreach (var other in chips153) other.Selected153 = other == chip;
                foreach (var other in chips153) other.Invalidate();
                Refresh153(true);
            };
            chips153.Add(chip); filters.Controls.Add(chip);
        }
        root.Controls.Add(filters, 0, 1);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = new Padding(0, 6, 0, 0) };
        activityList153 = new RowList153(this) { Kind = "activity", Empty = "Belum ada aktivitas sinkron pada sesi ini.",
            Location = new Point(0, 0), AccessibleName = "Daftar aktivitas sinkron" };
        scroll.Controls.Add(activityList153);
        // The list follows the panel's client width, with a minimum of 1. Its height is left to
        // the list, so vertical scrolling comes from AutoScroll.
        scroll.Resize += (_, _) => activityList153.Width = Math.Max(1, scroll.ClientSize.Width);
        root.Controls.Add(scroll, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
            Margin = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(SafeAction100("Rincian teknis", () => SelectPage181("details")));
        root.Controls.Add(actions, 0, 3);
        page.Controls.Add(root);
        root.BringToFront();
    }

    void BuildNotifications153()
    {
        var page = pages181!.Pages["notifications"]; if (page == null) return;
        // Buttons in the page's first flow panel are collected before that panel is hidden. They
        // are later moved into the new action row after the "Alat lain" label.
        var oldActions = page.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
        var movedActions = oldActions == null ? new Button[0] : oldActions.Controls.OfType<Button>().ToArray();
        if (oldActions != null) oldActions.Visible = false;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            Margin = Padding.Empty, Padding = Padding.Empty };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px29(64)));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
            RowCount = 1, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        header.Controls.Add(new Label { Text = "Notifikasi", AutoSize = true,
            Font = Fonts126.Make(19.5F, FontStyle.Bold), Anchor = AnchorStyles.Left,
            Margin = Padding.Empty, UseMnemonic = false }, 0, 0);
        markRead153 = new LinkLabel { Text = "Tandai semua sudah dibaca", AutoSize = true,
            Font = Fonts126.Make(10.5F, FontStyle.Bold), Anchor = AnchorStyles.Right,
            Margin = Padding.Empty, LinkBehavior = LinkBehavior.HoverUnderline,
            UseMnemonic = false, Name = "markRead153", LinkColor = Accent83,
            ActiveLinkColor = Accent83, VisitedLinkColor = Accent83 };
        // Mark-all-read is ignored in preview mode.
        markRead153.LinkClicked += (_, _) => { if (!previewMode182) MarkAllRead153(); };
        header.Controls.Add(markRead153, 1, 0);
        root.Controls.Add(header, 0, 0);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        noticeList153 = new RowList153(this) { Kind = "notice",
            Empty = "Belum ada notifikasi. Konflik, file yang ditahan, dan gangguan sinkron akan muncul di sini.",
            Location = new Point(0, 0), AccessibleName = "Daftar notifikasi" };
        scroll.Controls.Add(noticeList153);
        scroll.Resize += (_, _) => noticeList153.Width = Math.Max(1, scroll.ClientSize.Width);
        root.Controls.Add(scroll, 0, 1);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
            WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(new Label { Text = "Alat lain", AutoSize = true,
            Font = Fonts126.Make(9.75F, FontStyle.Bold), Tag = "muted83",
            Margin = new Padding(0, 10, 12, 0), UseMnemonic = false });
        // oldActions is non-null whenever movedActions has items, because an empty array is used
        // when no old panel exists.
        foreach (var button in movedActions)
        { oldActions!.Controls.Remove(button); button.Margin = new Padding(0, 0, 8, 8); actions.Controls.Add(button); }
        root.Controls.Add(actions, 0, 2);
        page.Controls.Add(root);
        root.BringToFront();
    }

    void ReadConflicts153()
    {
        // Returns without change when called within 10 seconds of the previous read, so
        // conflicts153 keeps its earlier contents. Preview mode never reads.
        if (previewMode182 || (DateTime.UtcNow - conflictsRead153).TotalSeconds < 10) return;
        conflictsRead153 = DateTime.UtcNow;
        // The timestamp is taken and the list is cleared before the checks below. A pairs fault or
        // an empty workspace therefore leaves the list empty until the next read.
        conflicts153.Clear();
        if (pairsFault77 || string.IsNullOrEmpty(workspace)) return;
        // Only pairs bound to this identity and workspace are read, and they are copied with
        // ToArray before the loop.
        foreach (var pair in pairs77!.Pairs.Where(p =>
            PairStore77.Bound(p, identity, workspace)).ToArray())
            try
            {
                // Adds at most 50 open records per pair. A pair whose store throws one of the
                // listed exceptions is skipped, and the remaining pairs still load.
                foreach (var record in ConflictStore41.Read(pair).Records
                    .Where(r => r.Status == "OPEN").Take(50))
                    conflicts153.Add(Tuple.Create(pair, record));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
    }

    /// <summary>
    /// Parses with the invariant culture, treats text without a zone as UTC, and returns the result
    /// in UTC. Null or unparsable text gives DateTime.MinValue, the earliest possible time.
    /// </summary>
    static DateTime Utc153(string iso)
    {
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value : DateTime.MinValue;
    }

    /// <summary>
    /// Builds an action row with tone 2 whose action opens the conflict view for this pair. Its
    /// group comes from the creation time compared with now.
    /// </summary>
    MainRow153 ConflictRow153(SyncPair171 pair, ConflictRecord41 record, DateTime now)
    {
        var created = Utc153(record.CreatedUtc);
        return new MainRow153 { Key = "conflict:" + record.Id,
            Name = MainState153.Leaf(record.Original),
            Sub = MainState153.Arrow(true) + pair.RemoteName + " · diubah di dua tempat",
            Status = "Konflik", StatusGlyph = "alert", Tone = 2, Glyph = "alert",
            NeedsAction = true, Action = "Pilih versi", When = created,
            Group = MainState153.Group(created, now), Act = () => OpenConflict153(pair) };
    }

    List<MainRow153> ActivityRows153()
    {
        var now = DateTime.Now; var rows = new List<MainRow153>();
        // The live progress row is added only while a sync is executing and FromProgress returns a
        // row.
        if (syncExecuting)
        {
            var running = MainState153.FromProgress(progress100);
            if (running != null) rows.Add(running);
        }
        // Takes at most 200 transfers. Rows that need action are given an action that opens the
        // details page.
        foreach (var item in transfers98.Take(200))
        {
            var row = MainState153.FromTransfer(item, now);
            if (row.NeedsAction)
                row.Act = () => SelectPage181("details");
            rows.Add(row);
        }
        foreach (var item in conflicts153)
            rows.Add(ConflictRow153(item.Item1, item.Item2, now));
        // Sorts by group, then puts rows needing action first, then shows the newest first within
        // each group.
        return rows.OrderBy(r => r.Group).ThenBy(r => r.NeedsAction ? 0 : 1)
            .ThenByDescending(r => r.When).ToList();
    }

    /// <summary>
    /// Maps a notice key to a glyph name, falling back to alert for unknown keys. Example: "quota"
    /// gives cloud and "cycle100" gives wifi.
    /// </summary>
    string NoticeGlyph153(string key)
    {
        return key == "account" ? "user" : key == "drive" || key == "server99" ? "info"
            : key == "quota" ? "cloud" : key == "cycle100" ? "wifi" : key == "resume107" ? "folder" : "alert";
    }

    /// <summary>
    /// Tone 4 for account, quota and server99, tone 0 for drive, and tone 2 for everything else,
    /// the same tone conflict rows use.
    /// </summary>
    int NoticeTone153(string key) { return key == "account" || key == "quota" || key == "server99" ? 4 : key == "drive" ? 0 : 2; }
}
