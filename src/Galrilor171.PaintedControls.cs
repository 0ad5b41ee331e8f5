/*
 * Paints the window's custom controls by hand, scaling each size from a 96-DPI layout by the
 * graphics DPI. Most controls first clear their bounds to the parent's back color, so rounded
 * shapes blend into their container. Controls that take a Galrilor171 in their constructor read
 * theme colors and flags from it. RowList153 is the one stateful control. Set stores rows and
 * resizes from Measure, OnPaint lays out headers and rows and records clickable pill rectangles in
 * hits, and the mouse handlers use those rectangles to set the cursor and run a row's Act. Clicks
 * therefore match only what the latest paint drew.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    private sealed partial class Switch126 : CheckBox {
        protected override void OnPaint(PaintEventArgs e) {
            // d is the DPI scale. At 144 DPI it is 1.5, which turns the 42×24 track into 63×36.
            float d = e.Graphics.DpiX / 96f;
            Graphics g = e.Graphics;
            g.Clear(Parent == null ? BackColor : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = (int)(42 * d), h = (int)(24 * d);
            // The track sits 2 scaled pixels from the right edge and is centered vertically. Text
            // stops 12 pixels before it, and textW never drops below 1, so DrawText always gets a
            // valid rectangle.
            int x = Width - w - (int)(2 * d), y = (Height - h) / 2;
            int textW = Math.Max(1, x - (int)(12 * d));
            int rowH = (int)(24 * d);
            // The title and detail are placed at fixed scaled offsets 9 and 33 from the top, not
            // relative to Height. Each sits in a 24-pixel band and ends in an ellipsis.
            using (Font bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(g, Text, bold, new Rectangle(0, (int)(9 * d), textW, rowH), ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            using (Font small = new Font(Font.FontFamily, 9.75F))
                TextRenderer.DrawText(g, Detail126, small, new Rectangle(0, (int)(33 * d), textW, rowH), Muted126,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // A corner radius of half the height turns the track into a capsule. Its color follows
            // Checked.
            using (GraphicsPath track = Round83(new Rectangle(x, y, w, h), h / 2))
            using (SolidBrush fill = new SolidBrush(Checked ? On126 : Off126))
                g.FillPath(fill, track);
            int k = (int)(18 * d);
            // The knob sits 3 scaled pixels inside the left end of the track when unchecked and
            // the right end when checked. At 96 DPI, with w=42 and k=18, that is x+3 against x+21.
            int kx = Checked ? x + w - k - (int)(3 * d) : x + (int)(3 * d);
            using (SolidBrush knob = new SolidBrush(Knob126))
                g.FillEllipse(knob, kx, y + (h - k) / 2, k, k);
            using (Pen line = new Pen(Line126))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            // The focus rectangle wraps the track with a 2-pixel margin and appears only while
            // keyboard cues are shown.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(x - 2, y - 2, w + 4, h + 4));
        }
    }

    private sealed class DotLabel126 : Label {
        protected override void OnPaint(PaintEventArgs e) {
            // base.OnPaint draws the label text first. The dot is then painted over the left edge,
            // 7 scaled pixels down and 8 across, in a fixed color whatever the theme.
            base.OnPaint(e);
            float d = e.Graphics.DpiX / 96f;
            int dot = (int)(8 * d);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(66, 188, 250)))
                e.Graphics.FillEllipse(brush, 0, (int)(7 * d), dot, dot);
        }
    }

    private sealed class Circle126 : Label {
        public Color Fill126;
        /// <summary>
        /// UserPaint makes WinForms skip its own label drawing. UseMnemonic off keeps an ampersand
        /// in Text literal.
        /// </summary>
        public Circle126() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); AutoSize = false; UseMnemonic = false; }
        protected override void OnPaint(PaintEventArgs e) {
            // Clearing to the parent's color fills the corners outside the ellipse. Drawing at
            // Width-1 and Height-1 keeps the ellipse edge inside the client area.
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Fill126)) e.Graphics.FillEllipse(brush, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    private sealed class Surface153 : Panel {
        public Surface153() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Fills a rounded rectangle of radius 24 (scaled) with the panel's own BackColor over the
        /// parent's color. Math.Max keeps the rectangle at least 1×1 when the panel is collapsed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; using (var path = Round83(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), (int)(24 * e.Graphics.DpiX / 96))) using (var brush = new SolidBrush(BackColor)) e.Graphics.FillPath(brush, path); }
    }

    private sealed class FolderCard153 : Button {
        private readonly Galrilor171 app;
        public FolderCard153(Galrilor171 owner) { app = owner; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; UseMnemonic = false; }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; float s = g.DpiX / 96f; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? BackColor : Parent.BackColor);
            // The card is inset by m at the sides and m/2 at the top. Its height of Height-2m
            // leaves 1.5m free at the bottom for the shadow layers.
            int m = (int)(6 * s); Rectangle r = new Rectangle(m, m / 2, Width - 2 * m - 1, Height - 2 * m);
            // Three translucent copies, offset downward by 3, 2 and then 1 scaled pixels, build up
            // a soft shadow. Alpha is 40 when app.dark29 is set and 14 otherwise, and the opaque
            // card drawn next covers everything except the offset edges.
            for (int i = 3; i >= 1; i--) using (var sh = Round83(new Rectangle(r.X, r.Y + i * (int)Math.Max(1, s), r.Width, r.Height), (int)(18 * s)))
                using (var brush = new SolidBrush(Color.FromArgb(app.dark29 ? 40 : 14, 0, 0, 0))) g.FillPath(brush, sh);
            using (var p = Round83(r, (int)(18 * s))) using (var brush = new SolidBrush(app.Panel29)) g.FillPath(brush, p);
            int z = (int)(22 * s);
            // The 22-pixel glyph is centered vertically, 18 pixels in from the card's left. The
            // name starts at 52, so it clears the glyph.
            DrawGlyph83(g, "folder", new Rectangle(r.X + (int)(18 * s), r.Y + (r.Height - z) / 2, z, z), app.Accent83);
            using (var f = Fonts126.Make(11.25F, FontStyle.Bold)) TextRenderer.DrawText(g, Text, f, new Rectangle(r.X + (int)(52 * s), r.Y, r.Width - (int)(56 * s), r.Height), app.Text29, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -4, -4));
        }
    }

    private sealed class Badge153 : Control {
        private readonly Galrilor171 app;
        public int Count;
        public Badge153(Galrilor171 owner) { app = owner; SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = false; }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? BackColor : Parent.BackColor);
            // A Count of zero or less leaves only the parent-colored background, so the badge
            // disappears while staying visible.
            if (Count <= 0) return;
            using (var p = Round83(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2)) using (var brush = new SolidBrush(app.WarnFill153)) g.FillPath(brush, p);
            // Counts above 99 show as "99+". Invariant culture keeps the digits free of locale
            // formatting.
            using (var f = Fonts126.Make(9.75F, FontStyle.Bold)) TextRenderer.DrawText(g, Count > 99 ? "99+" : Count.ToString(System.Globalization.CultureInfo.InvariantCulture), f, new Rectangle(0, 0, Width, Height), app.Tone126(2), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    private sealed class Chip153 : Button {
        private readonly Galrilor171 app;
        public bool Selected153;
        /// <summary>
        /// The default of -1 means no count. Fit and OnPaint both show a count only when it is
        /// above zero, so 0 hides it too.
        /// </summary>
        public int Count = -1;
        public Chip153(Galrilor171 owner) { app = owner; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; UseMnemonic = false; }
        /// <summary>
        /// Returns the width the chip needs: the label text plus 34 scaled pixels of padding, plus
        /// the count's width and a 4-pixel gap when Count is above zero. The scale here comes from
        /// app.Px29(100)/100 rather than from a Graphics DPI.
        /// </summary>
        public int Fit() { using (var f = Fonts126.Make(10.5F, FontStyle.Bold)) { float s = app.Px29(100)/100f; var size = TextRenderer.MeasureText(Text, f); int w = size.Width + (int)(34*s) + (Count > 0 ? TextRenderer.MeasureText(Count.ToString(System.Globalization.CultureInfo.InvariantCulture), f).Width + (int)(4*s) : 0); return w; } }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; float s = g.DpiX / 96f; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? BackColor : Parent.BackColor);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // A selected chip gets a filled capsule. An unselected chip gets only an outline at
            // least 1 pixel wide.
            using (GraphicsPath p = Round83(r, r.Height / 2)) if (Selected153) using (SolidBrush b = new SolidBrush(app.Selected126)) g.FillPath(b, p);
                else using (Pen l = new Pen(app.Line2126, Math.Max(1, s))) g.DrawPath(l, p);
            using (Font f = Fonts126.Make(10.5F, FontStyle.Bold)) {
                string n = Count > 0 ? Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                Size ms = TextRenderer.MeasureText(g, Text, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // The count is drawn as " n" and measured separately, so label and count are
                // centered as one run. For example, Width 100, label 40 and count 16 give left =
                // 22, and the count starts at 62.
                int cw = n.Length == 0 ? 0 : TextRenderer.MeasureText(g, " " + n, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                int left = (Width - ms.Width - cw) / 2; Color ink = Selected153 ? app.SelectedInk126 : app.Text29;
                TextRenderer.DrawText(g, Text, f, new Point(left, (Height - f.Height) / 2), ink, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // The count uses muted ink unless the chip is selected, in which case both parts
                // share SelectedInk126.
                if (n.Length > 0) TextRenderer.DrawText(g, " " + n, f, new Point(left + ms.Width, (Height - f.Height) / 2), Selected153 ? app.SelectedInk126 : app.Muted29, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -3, -3));
        }
    }

    private sealed class QuickTile153 : Button {
        private readonly Galrilor171 app;
        /// <summary>
        /// The defaults mean a tile with no settings still draws the "web" glyph and an empty
        /// second line.
        /// </summary>
        public string Glyph153 = "web", Detail153 = "";
        public QuickTile153(Galrilor171 owner) { app = owner; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; UseMnemonic = false; }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; float s = g.DpiX / 96f; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? BackColor : Parent.BackColor);
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = Round83(r, (int)(20 * s))) using (SolidBrush card = new SolidBrush(app.Chrome153)) g.FillPath(card, p);
            // A 36-pixel wash circle sits 18 pixels in from the left, centered vertically. The
            // 19-pixel glyph is centered inside it.
            int icon = (int)(36 * s); Rectangle tile = new Rectangle((int)(18 * s), (Height - icon) / 2, icon, icon);
            using (SolidBrush wash = new SolidBrush(app.Selected126)) g.FillEllipse(wash, tile);
            int gs = (int)(19 * s); DrawGlyph153(g, Glyph153, new Rectangle(tile.X + (icon - gs) / 2, tile.Y + (icon - gs) / 2, gs, gs), app.Accent83);
            // Text starts 16 pixels to the right of the circle and keeps a 12-pixel right margin.
            // wide never falls below 1.
            int left = tile.Right + (int)(16 * s), wide = Math.Max(1, Width - left - (int)(12 * s));
            using (Font bold = Fonts126.Make(11.25F, FontStyle.Bold)) using (Font small = Fonts126.Make(9.75F, FontStyle.Regular)) {
                // Centers the two-line block vertically: its height is both font heights plus a
                // 2-pixel gap, split evenly above and below.
                int y = (Height - bold.Height - small.Height - (int)(2 * s)) / 2;
                TextRenderer.DrawText(g, Text, bold, new Rectangle(left, y, wide, bold.Height), app.Text29, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, Detail153, small, new Rectangle(left, y + bold.Height + (int)(2 * s), wide, small.Height), app.Muted29, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -4, -4));
        }
    }

    private sealed partial class RowList153 : Control {
        private readonly Galrilor171 app;
        /// <summary>
        /// The four fonts are created once in the constructor and disposed in Dispose, so painting
        /// never allocates fonts.
        /// </summary>
        private Font name, small, status, head;
        /// <summary>
        /// Kind decides the row height, the empty height, the background and which row painter
        /// runs. Any value other than sync, attention or notice is painted as activity.
        /// </summary>
        public string Kind = "activity", Empty = "";
        public System.Collections.Generic.List<MainRow153> Rows = new System.Collections.Generic.List<MainRow153>();
        /// <summary>
        /// Holds the clickable rectangles from the last paint, each paired with its row. OnPaint
        /// clears the list and Pill refills it.
        /// </summary>
        private readonly System.Collections.Generic.List<Tuple<Rectangle, MainRow153>> hits = new System.Collections.Generic.List<Tuple<Rectangle, MainRow153>>();
        public RowList153(Galrilor171 owner) { app = owner; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); TabStop = false; name = Fonts126.Make(10.5F, FontStyle.Bold); small = Fonts126.Make(9.75F, FontStyle.Regular); status = Fonts126.Make(9.75F, FontStyle.Bold); head = Fonts126.Make(9.75F, FontStyle.Bold); }
        protected override void Dispose(bool disposing) { if (disposing) { name.Dispose(); small.Dispose(); status.Dispose(); head.Dispose(); } base.Dispose(disposing); }
        /// <summary>
        /// notice is 70, activity 64 and attention 56. Every other Kind, including sync, gets 38.
        /// </summary>
        private int RowHeight { get { return app.Px29(Kind == "notice" ? 70 : Kind == "activity" ? 64 : Kind == "attention" ? 56 : 38); } }
        /// <summary>
        /// Group 1 and group 0 each have their own header. Every other group value shares the third
        /// header.
        /// </summary>
        private static string GroupName(int group) { return group == 1 ? "HARI INI" : group == 0 ? "SEDANG BERJALAN" : "SEBELUMNYA"; }
        public int Measure() {
            // An empty list reserves 40 for sync and 56 for the other kinds, which is room for the
            // Empty message.
            if (Rows.Count == 0) return app.Px29(Kind == "sync" ? 40 : 56);
            int value = Rows.Count * RowHeight;
            // Adds one 38-pixel header per distinct group. OnPaint draws a header whenever the
            // group changes between consecutive rows, so the two totals match when each group's
            // rows are contiguous. For example, five activity rows in two groups give 5×Px29(64) +
            // 2×Px29(38).
            if (Kind == "activity") value += Rows.Select(r => r.Group).Distinct().Count() * app.Px29(38);
            // Each notice row gets 4 extra pixels, matching the gap OnPaint adds after every
            // notice row.
            if (Kind == "notice") value += Rows.Count * app.Px29(4);
            return value;
        }
        /// <summary>
        /// A null list becomes an empty one. Height is assigned only when Measure gives a different
        /// value, and Invalidate repaints so that hits is rebuilt for the new rows.
        /// </summary>
        public void Set(System.Collections.Generic.List<MainRow153> rows) { Rows = rows ?? new System.Collections.Generic.List<MainRow153>(); int want = Measure(); if (Height != want) Height = want; Invalidate(); }
        /// <summary>
        /// The hand cursor appears only over a pill recorded by the last paint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Cursor = hits.Any(x => x.Item1.Contains(e.Location)) ? Cursors.Hand : Cursors.Default; }
        protected override void OnMouseClick(MouseEventArgs e) {
            // While app.previewMode182 is set, clicks do nothing. Otherwise the first recorded
            // pill that contains the point runs its Act, and any exception is passed to app.Note
            // as its message instead of leaving the handler.
            base.OnMouseClick(e); if (app.previewMode182) return; var hit = hits.FirstOrDefault(x => x.Item1.Contains(e.Location)); if (hit != null && hit.Item2.Act != null) try { hit.Item2.Act(); } catch (Exception ex) { app.Note(ex.Message); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; float s = g.DpiX / 96f; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Sync and attention lists fill with Chrome153, and other kinds take the parent's
            // color. Clearing hits here means a pill that is not redrawn can no longer be clicked.
            g.Clear(Kind == "sync" || Kind == "attention" ? app.Chrome153 : (Parent == null ? BackColor : Parent.BackColor)); hits.Clear();
            // With no rows, the Empty text wraps; it is left-aligned for sync and attention and
            // centered for other kinds.
            if (Rows.Count == 0) { TextRenderer.DrawText(g, Empty, small, new Rectangle(0, 0, Width, Height), app.Muted29, (Kind == "sync" || Kind == "attention" ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter) | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); return; }
            // currentGroup starts at -1, so the first activity row always gets a header unless its
            // own group is -1.
            int y = 0, rowH = RowHeight; int currentGroup = -1;
            foreach (MainRow153 row in Rows) {
                // The 38-pixel header text is inset 4 pixels and sits 8 pixels below the row top.
                // A divider is drawn on the header's last pixel line before y moves past it.
                if (Kind == "activity" && row.Group != currentGroup) { currentGroup = row.Group; int header = app.Px29(38); TextRenderer.DrawText(g, GroupName(row.Group), head, new Rectangle(app.Px29(4), y + app.Px29(8), Width, header - app.Px29(10)), app.Muted29, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); using (Pen divider = new Pen(app.Line83)) g.DrawLine(divider, 0, y + header - 1, Width, y + header - 1); y += header; }
                Rectangle rect = new Rectangle(0, y, Width, rowH);
                if (Kind == "sync") PaintSyncRow(g, s, row, rect, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                else if (Kind == "attention") PaintAttentionRow(g, s, row, rect, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                else if (Kind == "notice") { PaintNoticeRow(g, s, row, rect, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); y += app.Px29(4); }
                else PaintActivityRow(g, s, row, rect, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Every row advances by RowHeight. Notice rows have already added their 4-pixel
                // gap above.
                y += rowH;
            }
        }
        /// <summary>
        /// Draws an optional glyph followed by the status text in the Tone's ink, either
        /// right-aligned or left-aligned in box. Nothing is drawn when Status is empty.
        /// </summary>
        private void Status(Graphics g, float s, MainRow153 row, Rectangle box, bool right) {
            if (string.IsNullOrEmpty(row.Status)) return; Color ink = app.ToneInk153(row.Tone); int mark = (int)(17 * s), gap = (int)(7 * s);
            int text = TextRenderer.MeasureText(g, row.Status, status, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width, width = text + (row.StatusGlyph.Length > 0 ? mark + gap : 0);
            int x = right ? box.Right - width : box.X;
            // If the block is too wide, it moves to the left edge and the text is squeezed into an
            // ellipsis. At 96 DPI, with a box 100 wide and text 120, width becomes 144, so the
            // text shrinks to 100 - 24 = 76.
            if (width > box.Width) { x = box.X; text = Math.Max(1, box.Width - (row.StatusGlyph.Length > 0 ? mark + gap : 0)); }
            if (row.StatusGlyph.Length > 0) { DrawGlyph153(g, row.StatusGlyph, new Rectangle(x, box.Y + (box.Height - mark) / 2, mark, mark), ink); x += mark + gap; }
            TextRenderer.DrawText(g, row.Status, status, new Rectangle(x, box.Y, text + (int)(2 * s), box.Height), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Draws a capsule for row.Action, right-aligned to `right` and centered on centerY. It is
        /// 34 scaled pixels tall and 26 wider than the text. The rectangle is added to hits only
        /// when Act is set, so a pill without an action ignores clicks. The rectangle is returned
        /// to the caller.
        /// </summary>
        private Rectangle Pill(Graphics g, float s, MainRow153 row, int right, int centerY) {
            int width = TextRenderer.MeasureText(g, row.Action, status, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + (int)(26 * s), height = (int)(34 * s);
            Rectangle r = new Rectangle(right - width, centerY - height / 2, width, height);
            using (GraphicsPath path = Round83(r, height / 2)) { using (SolidBrush fill = new SolidBrush(app.Panel29)) g.FillPath(fill, path); using (Pen line = new Pen(app.Line2126, Math.Max(1, s))) g.DrawPath(line, path); }
            TextRenderer.DrawText(g, row.Action, status, r, app.Accent83, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            if (row.Act != null) hits.Add(Tuple.Create(r, row));
            return r;
        }
        /// <summary>
        /// Fills either a circle or a square with 10-pixel rounded corners, then centers an
        /// 18-pixel glyph in it.
        /// </summary>
        private void Tile(Graphics g, float s, Rectangle r, string glyph, bool circle, Color fill, Color ink) {
            using (SolidBrush brush = new SolidBrush(fill)) { if (circle) g.FillEllipse(brush, r); else using (GraphicsPath path = Round83(r, (int)(10 * s))) g.FillPath(brush, path); }
            int size = (int)(18 * s); DrawGlyph153(g, glyph, new Rectangle(r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size), ink);
        }
    }
}
