/*
 * Stores a per-account drive pairing record as JSON, checks it against the active account and
 * workspace, and resolves the matching root folder on the server. It resolves the folder by
 * looking it up, creating it if absent, and then looking again for confirmation. ResolveRemote
 * works only through the callbacks it is given, calling save after every change to the plan and
 * guard after every await. A helper caps the next retry time, and the home screen classes measure
 * three cards and place them in one or two columns, laying them out again whenever a label's text
 * or any visibility changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class DrivePlan98
{
    public string Account,
        Workspace,
        PairId,
        RemoteId;
    /// <summary>
    /// Requested is set and saved before the create call, so a persisted plan records that a
    /// creation was asked for.
    /// </summary>
    public bool Requested,
        Disabled;
    /// <summary>
    /// Validate rejects any loaded file whose Schema differs from this value.
    /// </summary>
    public string Schema = "galrilor-drive-plan98";

    public string Name
    {
        // Derived from PairId; it is the folder name sent to create and the name matched by Find
        // while RemoteId is still null.
        get { return "GalriLor Drive - " + PairId; }
    }

    /// <summary>
    /// Throws IOException unless the plan belongs to the given non-empty account and workspace.
    /// PairId must already be in lowercase 32-hex "N" form: an uppercase id parses, but its
    /// round-tripped string differs, so it fails. RemoteId may be null; otherwise it must be 1 to
    /// 200 characters.
    /// </summary>
    public void Validate(string account, string workspace)
    {
        Guid id;
        if (
            Schema != "galrilor-drive-plan98"
            || Account != account
            || Workspace != workspace
            || string.IsNullOrEmpty(account)
            || string.IsNullOrEmpty(workspace)
            || !Guid.TryParseExact(PairId, "N", out id)
            || PairId != id.ToString("N")
            || (RemoteId != null && (RemoteId.Length == 0 || RemoteId.Length > 200))
        )
            throw new IOException("Pengaturan drive tidak sesuai dengan akun aktif.");
    }

    /// <summary>
    /// A missing file yields a fresh plan with a new PairId that is not written to disk. Files over
    /// 8192 bytes are refused before they are read.
    /// </summary>
    public static DrivePlan98 Load(string path, string account, string workspace)
    {
        SyncEngine171.NoLinks(path);
        if (!File.Exists(path))
            return new DrivePlan98 { Account = account, Workspace = workspace, PairId = Guid.NewGuid().ToString("N") };
        if (new FileInfo(path).Length > 8192)
            throw new IOException("Pengaturan drive terlalu besar.");
        var result = new JavaScriptSerializer().Deserialize<DrivePlan98>(File.ReadAllText(path));
        if (result == null)
            throw new IOException("Pengaturan drive tidak valid.");
        result.Validate(account, workspace);
        return result;
    }

    /// <summary>
    /// Validating first means a plan that fails the account checks is never written.
    /// </summary>
    public void Save(string path)
    {
        Validate(Account, Workspace);
        SyncEngine171.NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Galrilor171.Atomic(path, System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this)));
    }

    /// <summary>
    /// Looks the folder up first and returns it if found. Otherwise it creates the folder and
    /// fetches again, so the result always comes from a server listing. guard runs after every
    /// await, before any state is changed.
    /// </summary>
    public async Task<SyncItem171> ResolveRemote(
        Func<Task<List<SyncItem171>>> fetch,
        Func<string, Task<string>> create,
        Action save,
        Action guard
    )
    {
        var before = await fetch();
        guard();
        var found = Find(before);
        if (found != null)
        {
            RemoteId = found.Id;
            save();
            return found;
        }
        Requested = true;
        save();
        try
        {
            var created = await create(Name);
            guard();
            if (string.IsNullOrEmpty(created))
                throw new IOException("Server belum mengonfirmasi folder drive.");
            RemoteId = created;
            save();
        }
        catch (ApiFailure173 e)
        {
            // A 409 is absorbed and control falls through to the second fetch with RemoteId still
            // null, so the folder is matched by name. Any other ApiFailure173 status is rethrown.
            if (e.Status != 409)
                throw;
        }
        var after = await fetch();
        guard();
        found = Find(after);
        // Reached only when RemoteId is null. With an id set, Find has already thrown its own
        // not-found error.
        if (found == null)
            throw new IOException("Menunggu konfirmasi folder drive dari server. Akan diperiksa lagi otomatis.");
        RemoteId = found.Id;
        save();
        return found;
    }

    /// <summary>
    /// Matches by RemoteId once it is known, otherwise by Name at the root (empty Parent). Two or
    /// more matches throw. A match must be a ready root folder with an id. No match returns null
    /// only while RemoteId is null.
    /// </summary>
    public SyncItem171 Find(IEnumerable<SyncItem171> items)
    {
        var found = items
            .Where(n => RemoteId != null ? n.Id == RemoteId : n.Name == Name && string.IsNullOrEmpty(n.Parent))
            .ToArray();
        if (found.Length > 1)
            throw new IOException("Ada beberapa folder drive dengan identitas yang sama.");
        var result = found.SingleOrDefault();
        if (
            result != null
            && (
                !result.Folder
                || !string.IsNullOrEmpty(result.Parent)
                || result.State != "ready"
                || string.IsNullOrEmpty(result.Id)
            )
        )
            throw new IOException("Folder tujuan drive berubah atau belum siap.");
        if (result == null && RemoteId != null)
            throw new IOException("Folder cloud drive tidak ditemukan. File lokal tetap disimpan.");
        return result;
    }
}

public static class SyncSchedule98
{
    /// <summary>
    /// Returns whichever is sooner, current or three seconds from now. With now 10:00:00, a current
    /// of 10:00:10 becomes 10:00:03, while 10:00:01 is kept.
    /// </summary>
    public static DateTime Earlier(DateTime current, DateTime now)
    {
        var minimum = now.AddSeconds(3);
        return current < minimum ? current : minimum;
    }
}

public sealed class HomePlan98
{
    public Rectangle Sync,
        Attention,
        Links;
    public int Height;

    /// <summary>
    /// Two columns are used only when asked for and width exceeds gap + 1. Sync takes the left
    /// column at x=0 and the other two stack on the right. For width 1001 and gap 16, the columns
    /// are 492 and 493 wide and Attention starts at x=508. Height is the taller column.
    /// </summary>
    public static HomePlan98 Arrange(int width, int gap, bool two, int sync, int attention, int links)
    {
        if (width < 1 || gap < 0 || sync < 1 || attention < 1 || links < 1)
            throw new ArgumentException("Invalid home geometry.");
        var result = new HomePlan98();
        if (two && width > gap + 1)
        {
            int right = (width - gap) / 2,
                left = width - gap - right;
            result.Sync = new Rectangle(0, 0, right, sync);
            result.Attention = new Rectangle(right + gap, 0, left, attention);
            result.Links = new Rectangle(right + gap, attention + gap, left, links);
            result.Height = Math.Max(sync, attention + gap + links);
        }
        else
        {
            result.Sync = new Rectangle(0, 0, width, sync);
            result.Attention = new Rectangle(0, sync + gap, width, attention);
            result.Links = new Rectangle(0, sync + gap + attention + gap, width, links);
            result.Height = result.Links.Bottom;
        }
        return result;
    }
}

public sealed class HomeSurface93 : Panel
{
    private readonly Control[] cards;
    private readonly Control links;
    /// <summary>
    /// Set during OnLayout so the bound and scroll changes it makes cannot start a nested layout
    /// pass.
    /// </summary>
    private bool arranging;

    public HomeSurface93(Control[] sections, Control actions)
    {
        // cards[0] is measured and placed as the sync card and cards[1] as the attention card.
        if (sections.Length != 2)
            throw new ArgumentException("Home requires status and attention.");
        cards = sections;
        links = actions;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Margin = Padding.Empty;
        foreach (var c in cards)
        {
            c.Dock = DockStyle.None;
            Controls.Add(c);
            Observe(c);
        }
        links.Dock = DockStyle.None;
        Controls.Add(links);
        Observe(links);
    }

    /// <summary>
    /// Hooks every descendant recursively, so a nested label's text change also re-arranges the
    /// page.
    /// </summary>
    private void Observe(Control c)
    {
        if (c is Label)
            c.TextChanged += (s, e) => PerformLayout();
        c.VisibleChanged += (s, e) => PerformLayout();
        foreach (Control child in c.Controls)
            Observe(child);
    }

    /// <summary>
    /// Casts to HomeCard100, so any other control type throws InvalidCastException. The call also
    /// sets that card's width and height.
    /// </summary>
    private int Measure(Control control, int width, int pad)
    {
        return ((HomeCard100)control).MeasureRows(width, pad, UiMetrics107.Dpi(this));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (arranging)
            return;
        arranging = true;
        try
        {
            base.OnLayout(e);
            if (cards == null || ClientSize.Width < 1)
                return;
            float scale = UiMetrics107.Dpi(this) / 96f;
            int pad = (int)Math.Round(16 * scale),
                gap = pad;
            // When the vertical scroll bar is hidden its width is subtracted anyway.
            int width = Math.Max(1, ClientSize.Width - (VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth)),
                two = width >= 700 * scale ? (width - pad) / 2 : width;
            int sync = Measure(cards[0], two, gap),
                attention = Measure(cards[1], two < width ? width - pad - two : width, gap),
                action = Measure(links, two < width ? width - pad - two : width, gap);
            var plan = HomePlan98.Arrange(width, pad, two < width, sync, attention, action);
            AutoScrollMinSize = new Size(0, plan.Height);
            Place(cards[0], plan.Sync);
            Place(cards[1], plan.Attention);
            Place(links, plan.Links);
        }
        finally
        {
            arranging = false;
        }
    }

    private void Place(Control control, Rectangle bounds)
    {
        // AutoScrollPosition is zero or negative, so plan coordinates are shifted into the
        // scrolled view. Bounds are assigned only when they differ, to avoid extra layout.
        bounds.Offset(AutoScrollPosition);
        if (control.Bounds != bounds)
            control.Bounds = bounds;
    }
}

public sealed class HomeCard100 : Panel
{
    public HomeCard100()
    {
        AutoSize = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Stacks the children top to bottom at the given width, sets their bounds and this card's
    /// Height, and returns that height. Hidden buttons are skipped, but hidden labels still take
    /// space. With pad 16, gap 12 and rows of 20 and 30, y ends at 90, drops back to 78, and Height
    /// is 94. With no rows, Height is 32.
    /// </summary>
    public int MeasureRows(int width, int pad, int dpi)
    {
        this.SuspendLayout();
        try
        {
            int y = pad,
                fit = Math.Max(1, width - 2 * pad),
                gap = UiMetrics107.Px(12, dpi);
            this.Width = width;
            this.Padding = Padding.Empty;
            this.MinimumSize = Size.Empty;
            this.MaximumSize = Size.Empty;
            using (var graphics = this.CreateGraphics())
            {
                foreach (Control c in this.Controls)
                {
                    if (c is Button && !c.Visible)
                        continue;
                    int inner = fit;
                    var label = c as Label;
                    var button = c as Button;
                    int height;
                    if (label != null)
                    {
                        label.TextAlign = ContentAlignment.TopLeft;
                        height = TextRenderer.MeasureText(
                            graphics,
                            label.Text.Length == 0 ? " " : label.Text,
                            label.Font,
                            new Size(inner, 32767),
                            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
                        ).Height + UiMetrics107.Px(2, dpi);
                    }
                    else if (button != null)
                    {
                        height = UiMetrics107.ButtonHeight(dpi, button.Font.Height);
                    }
                    else
                    {
                        // Any control that is neither a label nor a button gets a fixed 166
                        // pixels, scaled by dpi.
                        height = UiMetrics107.Px(166, dpi);
                    }
                    UiMetrics107.Bounds(c, new Rectangle(pad, y, inner, height));
                    y += height + gap;
                }
            }
            y = Math.Max(pad, y - gap);
            Height = y + pad;
            return Height;
        }
        finally
        {
            // Passing false means resuming does not trigger an immediate layout of this card.
            this.ResumeLayout(false);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing to the parent's colour lets the corners outside the rounded shape match the
        // surface behind.
        e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clamped between 2 and one less than the smaller side. AddArc treats it as the ellipse
        // size, so each corner curves with half this radius.
        int radius = Math.Max(2, Math.Min((int)(32 * e.Graphics.DpiX / 96), Math.Min(Width, Height) - 1));
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        using (var border = new SolidBrush(BackColor))
        {
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius - 1, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius - 1, Height - radius - 1, radius, radius, 0, 90);
            path.AddArc(0, Height - radius - 1, radius, radius, 90, 90);
            path.CloseFigure();
            e.Graphics.FillPath(border, path);
        }
    }
}

public sealed class TransferItem98
{
    public string Path,
        Folder,
        Status,
        PairId;
    public long Size;
    public DateTime Completed;
    /// <summary>
    /// A plain data record: nothing in the class checks or derives its fields.
    /// </summary>
    public bool Attention100,
        Pending100;
}
