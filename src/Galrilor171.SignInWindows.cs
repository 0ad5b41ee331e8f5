/*
 * Builds the sign-in, browser-approval and folder-setup windows, plus the drawing helpers they
 * share. Sign-in runs from Welcome83 into LoginFrom83, which calls BrowserOpened83 to swap in the
 * BrowserView83 window while the approval task is pending. BrowserFinished83 then clears that
 * state whether sign-in succeeded or failed. The approval fields pendingApproval95,
 * pendingBrowser83 and pendingBrowserDeadline83 are shared between these methods, and
 * BrowserView83 reads them when it is built. Setup83 chooses between streaming and mirror mode,
 * saves the choice in save86, and starts syncing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using DokanNet;

public sealed partial class Galrilor171 : Form
{
    /// <summary>
    /// The caller owns the returned path and must dispose it. Each corner is an arc of diameter
    /// 2×radius, added clockwise from the top-left. For example, with radius 8 the top-right arc
    /// starts at (r.Right-16, r.Y). Math.Max keeps the arc size at least 1, so radius 0 still gives
    /// arcs with a size.
    /// </summary>
    private static GraphicsPath Round83(Rectangle r, int radius)
    {
        GraphicsPath path = new GraphicsPath();
        int size = Math.Max(1, radius * 2);
        path.AddArc(r.X, r.Y, size, size, 180, 90);
        path.AddArc(r.Right - size, r.Y, size, size, 270, 90);
        path.AddArc(r.Right - size, r.Bottom - size, size, size, 0, 90);
        path.AddArc(r.X, r.Bottom - size, size, size, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Glyphs in the Glyphs153 set go to DrawGlyph153. All others are drawn on a 24×24 design grid
    /// that is scaled into the box. A name that matches no branch draws nothing.
    /// </summary>
    private static void DrawGlyph83(Graphics g, string glyph, Rectangle box, Color color)
    {
        if (Glyphs153.Contains(glyph))
        {
            DrawGlyph153(g, glyph, box, color); return;
        }
        // Saving the state first lets the translate and scale be undone at the end, so the
        // caller's transform is not left changed.
        GraphicsState state = g.Save();
        g.TranslateTransform(box.X, box.Y);
        // For a 40×40 box the scale is 40/24 ≈ 1.67, so the search handle ends at design (21,21),
        // which is about 35 px into the box. The 1.7 pen width is scaled too, to about 2.8 px.
        g.ScaleTransform(box.Width / 24f, box.Height / 24f);
        using (Pen pen = new Pen(color, 1.7f))
        {
            if (glyph == "search") { g.DrawEllipse(pen, 3, 3, 12, 12); g.DrawLine(pen, 14, 14, 21, 21); }
            else if (glyph == "pause") { g.DrawEllipse(pen, 2, 2, 20, 20); g.DrawLine(pen, 9, 7, 9, 17); g.DrawLine(pen, 15, 7, 15, 17); }
            else if (glyph == "play") { g.DrawEllipse(pen, 2, 2, 20, 20); g.DrawPolygon(pen, new[] { new Point(9, 6), new Point(18, 12), new Point(9, 18) }); }
            else if (glyph == "home") { g.DrawLines(pen, new[] { new Point(2, 10), new Point(12, 2), new Point(22, 10), new Point(19, 10), new Point(19, 22), new Point(14, 22), new Point(14, 15), new Point(10, 15), new Point(10, 22), new Point(5, 22), new Point(5, 10) }); }
            else if (glyph == "sync") { g.DrawArc(pen, 3, 3, 18, 18, 35, 245); g.DrawLines(pen, new[] { new Point(19, 3), new Point(20, 10), new Point(13, 9) }); }
            else if (glyph == "info") { g.DrawEllipse(pen, 2, 2, 20, 20); g.DrawLine(pen, 12, 10, 12, 18); g.DrawEllipse(pen, 11, 6, 2, 2); }
            else if (glyph == "folder") { g.DrawLines(pen, new[] { new Point(2, 7), new Point(2, 4), new Point(9, 4), new Point(12, 7), new Point(22, 7), new Point(22, 20), new Point(2, 20), new Point(2, 7) }); }
            else if (glyph == "web") { g.DrawEllipse(pen, 2, 2, 20, 20); g.DrawEllipse(pen, 8, 2, 8, 20); g.DrawLine(pen, 2, 12, 22, 12); }
            else if (glyph == "user") { g.DrawEllipse(pen, 8, 2, 8, 8); g.DrawArc(pen, 4, 13, 16, 14, 180, 180); }
            else if (glyph == "settings") { g.DrawEllipse(pen, 5, 5, 14, 14); g.DrawEllipse(pen, 9, 9, 6, 6); for (int i = 0; i < 8; i++) { double a = i * Math.PI / 4; g.DrawLine(pen, 12 + (float)Math.Cos(a) * 8, 12 + (float)Math.Sin(a) * 8, 12 + (float)Math.Cos(a) * 11, 12 + (float)Math.Sin(a) * 11); } }
            else if (glyph == "file") { g.DrawLines(pen, new[] { new Point(14, 2), new Point(5, 2), new Point(5, 22), new Point(19, 22), new Point(19, 7), new Point(14, 2) }); g.DrawLines(pen, new[] { new Point(14, 2), new Point(14, 7), new Point(19, 7) }); }
            else if (glyph == "alert") { g.DrawPolygon(pen, new[] { new Point(12, 3), new Point(22, 20), new Point(2, 20) }); g.DrawLine(pen, 12, 9, 12, 14); g.DrawEllipse(pen, 11, 16, 2, 2); }
            else if (glyph == "logout") { g.DrawLines(pen, new[] { new Point(14, 3), new Point(4, 3), new Point(4, 21), new Point(14, 21) }); g.DrawLine(pen, 10, 12, 21, 12); g.DrawLines(pen, new[] { new Point(17, 8), new Point(21, 12), new Point(17, 16) }); }
            else if (glyph == "power") { g.DrawArc(pen, 3, 4, 18, 18, -60, 300); g.DrawLine(pen, 12, 2, 12, 12); }
            else if (glyph == "qr") { Point[] corners = new[] { new Point(2, 2), new Point(15, 2), new Point(2, 15) }; foreach (Point corner in corners) g.DrawRectangle(pen, corner.X, corner.Y, 7, 7); g.DrawLine(pen, 16, 15, 16, 22); g.DrawLine(pen, 16, 18, 22, 18); g.DrawLine(pen, 22, 18, 22, 22); }
        }
        g.Restore(state);
    }

    /// <summary>
    /// The three colours switch to a dark palette when dark29 is set. In light mode the accent
    /// falls back to Accent29.
    /// </summary>
    private Color Accent83 { get { return dark29 ? Color.FromArgb(60, 191, 247) : Accent29; } }
    private Color Soft83 { get { return dark29 ? Color.FromArgb(24, 37, 50) : Color.FromArgb(234, 242, 249); } }
    private Color Line83 { get { return dark29 ? Color.FromArgb(34, 51, 69) : Color.FromArgb(220, 230, 239); } }

    /// <summary>
    /// The Layout handler sizes the card to fit its content: vertical padding plus each child's
    /// height and vertical margin. It counts the children as stacked one per row. For example,
    /// padding 16+16 and two 20-px children with no margin give 72. The height is only assigned
    /// when it changes, because setting it raises another layout pass.
    /// </summary>
    private FlowLayoutPanel Card83()
    {
        FlowLayoutPanel card = Body29(true);
        card.Dock = DockStyle.None; card.AutoScroll = false; card.AutoSize = false; card.Padding = Pad29(16); card.Margin = Pad29(0, 0, 0, 16); card.Tag = "card83";
        card.Layout += delegate { int height = card.Padding.Vertical; foreach (Control child in card.Controls) height += child.Height + child.Margin.Vertical; if (card.Height != height) card.Height = height; };
        return card;
    }

    private Label Hint83(string text) { Label label = Label29(text, 9.75f, false); label.Tag = "muted83"; return label; }

    /// <summary>
    /// The cast requires Button29 to return a DesignButton83. The button has no text, only the
    /// glyph, so AccessibleName carries its label.
    /// </summary>
    private Button Icon83(string glyph, string accessible, Func<Task> action, bool runOperation = true)
    {
        DesignButton83 button = (DesignButton83)Button29("", action, false, runOperation);
        button.Glyph83 = glyph; button.AccessibleName = accessible; button.Width = Px29(40); button.Height = Px29(40); button.Margin = Pad29(2); button.Radius99 = 10; return button;
    }

    /// <summary>
    /// Splits the form into a brand column (35.5%) and a content column (64.5%). It fills the brand
    /// side and returns the empty content panel for the caller to fill.
    /// </summary>
    private FlowLayoutPanel WelcomeBody83(Form form)
    {
        TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Pad29(0) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35.5f));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64.5f));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        form.Controls.Add(shell);
        Panel brand = new Panel { Dock = DockStyle.Fill, Margin = Pad29(0), Tag = "brand29" };
        shell.Controls.Add(brand, 0, 0);
        FlowLayoutPanel panel = Body29(false); panel.Tag = "brand29"; panel.Padding = Pad29(34, 30, 24, 0);
        brand.Controls.Add(panel);
        Label footer = Label29("Versi 182.3.66 · Windows", 9.75f, false); footer.Tag = "brandMuted126"; footer.AutoSize = false; footer.Dock = DockStyle.Bottom; footer.Height = Px29(46); footer.Padding = Pad29(34, 0, 24, 0); brand.Controls.Add(footer);
        PictureBox logo = Logo29("galrilor-wordmark.png", 138, 36);
        logo.Margin = Pad29(0, 0, 0, 24); panel.Controls.Add(logo);
        Label heading = Label29("GalriLor Desktop", 18f, true); heading.Margin = Pad29(0, 0, 0, 22); panel.Controls.Add(heading);
        // Each item is a bold dotted heading followed by a muted detail line. Both are indented by
        // 20 so the detail lines up under the heading text.
        foreach (string[] item in new[] { new[] { "Satu folder GalriLor di komputer", "Simpan file di sana, langsung tersinkron ke cloud." }, new[] { "Hemat ruang disk", "File bisa hanya online dan diunduh saat dibuka." }, new[] { "Salinan konflik tetap aman", "Bandingkan perubahan dan pilih isi yang ingin digunakan." } })
        {
            panel.Controls.Add(new DotLabel126 { Text = item[0], AutoSize = true, Font = Fonts126.Make(11.25f, FontStyle.Bold), Padding = Pad29(20, 0, 0, 0), Margin = Pad29(0, 0, 0, 2), UseMnemonic = false });
            Label detail = Label29(item[1], 10.5f, false); detail.Tag = "brandMuted126"; detail.Margin = Pad29(20, 0, 0, 18); panel.Controls.Add(detail);
        }
        FlowLayoutPanel right = Body29(false); right.Padding = Pad29(99, 34, 91, 20); shell.Controls.Add(right, 1, 0); return right;
    }

    /// <summary>
    /// Order matters here. The code and email are stored before BrowserOpened83 builds the waiting
    /// window, because that window reads pendingApproval95. BrowserFinished83 runs after the
    /// approval task ends, on both the success path and the error path.
    /// </summary>
    private async Task LoginFrom83(Form welcome, string mode = "")
    {
        try
        {
            Note("");
            await Run29("Membuka browser…", delegate { });
            // An empty mode calls the parameterless Authorize overload.
            LoginSession result = string.IsNullOrEmpty(mode) ? await Authorize() : await Authorize(mode);
            identity = result.Email; pendingApproval95 = result.ApprovalCode; BrowserOpened83(result.VerificationUri); await result.Task; BrowserFinished83();
            welcome.Hide(); Hide(); PresentHome85();
        }
        catch (Exception e) { BrowserFinished83(); Note(e.Message); ShowWindow29("login", new Func<Form>(() => Welcome83(mode.Length > 0))); }
    }

    private DesignButton83 AuthTab126(string text)
    {
        return new DesignButton83 { Text = text, AccessibleName = text, Tab83 = true, Dock = DockStyle.Fill, Margin = Pad29(0, 0, 8, 0), FlatStyle = FlatStyle.Flat, UseMnemonic = false, Cursor = Cursors.Hand, Font = Fonts126.Make(13.5f, FontStyle.Bold) };
    }

    /// <summary>
    /// register152 is a local that the choose delegate changes, so the email button reads the tab
    /// selected at click time rather than the one selected when the button was built.
    /// </summary>
    private Form Welcome83(bool signup)
    {
        Form form = Frame29("GalriLor Desktop", new Size(960, 640));
        FlowLayoutPanel panel = WelcomeBody83(form);

        // Two fixed 94-px tab columns, with a percent column that takes the rest of the width.
        TableLayoutPanel tabs = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Height = Px29(48), Margin = Pad29(0) };
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px29(94)));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px29(94)));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tabs.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        DesignButton83 signinTab = AuthTab126("Masuk"); DesignButton83 signupTab = AuthTab126("Daftar");
        tabs.Controls.Add(signinTab, 0, 0); tabs.Controls.Add(signupTab, 1, 0); panel.Controls.Add(tabs);
        TableLayoutPanel divider = Divider126(); divider.Margin = Pad29(0, 0, 0, 44); panel.Controls.Add(divider);
        bool register152 = signup;

        DesignButton83 google = (DesignButton83)Button29("Lanjut dengan Google", delegate { return LoginFrom83(form, "google"); }, false, true);
        google.Name = "auth-signin95"; google.Height = Px29(56); google.Margin = Pad29(0, 0, 0, 14);
        google.Mark83 = Asset29("google134.png");
        panel.Controls.Add(google);
        DesignButton83 email = (DesignButton83)Button29("Lanjut dengan email", delegate { return LoginFrom83(form, register152 ? "register-email" : "email"); }, false, true);
        email.Name = "auth-email152"; email.Height = Px29(56); email.Margin = Pad29(0, 0, 0, 14); email.Glyph83 = "user"; panel.Controls.Add(email);
        Label note = Hint83(""); note.Margin = Pad29(0, 6, 0, 0); panel.Controls.Add(Centered152(note, 40));
        // Updates the flag, both tabs' selected state and the hint text together, then re-themes
        // both tabs so their look follows the new selection. It is called once with the initial
        // value so the form opens in a consistent state.
        Action<bool> choose = delegate(bool value) { register152 = value; signinTab.Selected83 = !value; signupTab.Selected83 = value; note.Text = value ? "Pendaftaran diselesaikan di browser, lalu aplikasi tersambung ke akun baru Anda." : "Masuk diselesaikan di browser, lalu aplikasi tersambung sendiri."; ThemeDesign83(signinTab); ThemeDesign83(signupTab); };
        signinTab.Click += delegate { choose(false); }; signupTab.Click += delegate { choose(true); }; choose(signup);
        // The 50% spacer columns on both sides centre the two auto-sized links.
        TableLayoutPanel legal = new TableLayoutPanel { ColumnCount = 4, RowCount = 1, Height = Px29(34), Margin = Pad29(0, 36, 0, 0) };
        legal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); legal.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); legal.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); legal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); legal.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        int legalColumn = 1;
        // legalColumn starts at 1, so the links land in columns 1 and 2. The inner margins of 16
        // on each side leave a 32-px gap between them.
        foreach (string[] item in new[] { new[] { "Ketentuan layanan", "https://galrilor.example/ketentuan/" }, new[] { "Kebijakan privasi", "https://galrilor.example/privasi/" } })
        {
            // url is copied into a local on each loop pass so each handler opens its own link. In
            // preview mode the click does nothing, and any error from starting the browser is
            // shown through Note.
            LinkLabel link = new LinkLabel { Text = item[0], AutoSize = true, LinkColor = Muted29, ActiveLinkColor = Accent83, VisitedLinkColor = Muted29, Margin = Pad29(legalColumn == 1 ? 0 : 16, 0, legalColumn == 1 ? 16 : 0, 0), Font = Fonts126.Make(10f, FontStyle.Regular), UseMnemonic = false, Anchor = AnchorStyles.None }; string url = item[1]; link.LinkClicked += delegate { if (previewMode182) return; try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception e) { Note(e.Message); } };
            legal.Controls.Add(link, legalColumn++, 0); }
        panel.Controls.Add(legal); panel.Controls.Add(Status29());
        return form;
    }

    /// <summary>
    /// The preview flag swaps in sample text. Otherwise the card shows the approval code that the
    /// user compares with the one in the browser.
    /// </summary>
    private Form BrowserView83()
    {
        Form form = Frame29("GalriLor · Lanjutkan di browser", new Size(960, 640));
        FlowLayoutPanel panel = WelcomeBody83(form);
        panel.Controls.Add(Hint83("MASUK LEWAT BROWSER"));
        panel.Controls.Add(Label29("Lanjutkan di browser", 18f, true));
        panel.Controls.Add(Label29("Kami membuka my.galrilor.example di browser Anda. Setelah Anda masuk dan menyetujui perangkat ini, aplikasi tersambung sendiri.", 10.5f, false));
        FlowLayoutPanel code = Card83();
        code.Controls.Add(Label29(previewMode182 ? "Contoh tampilan menunggu persetujuan" : "Menunggu Anda selesai masuk…", 11f, true));
        code.Controls.Add(Label29(previewMode182 ? "Kode contoh · 123456" : "Kode persetujuan: " + pendingApproval95, 14f, true));
        code.Controls.Add(Hint83("Pastikan kode ini sama dengan kode yang muncul di browser."));
        panel.Controls.Add(code);
        DesignButton83 again = new DesignButton83 { Text = "Buka browser lagi", AccessibleName = "Buka browser lagi", Width = Px29(370), Height = Px29(48), FlatStyle = FlatStyle.Flat, UseMnemonic = false, Tag = "action29", Margin = Pad29(0, 0, 0, 16) };
        // Reopening is only allowed while a URL is recorded and the 60-second deadline set by
        // BrowserOpened83 has not passed. Otherwise the thrown message is shown in a dialog.
        again.Click += delegate { if (previewMode182) return; try { if (pendingBrowser83 == null || DateTime.UtcNow >= pendingBrowserDeadline83) throw new InvalidOperationException("Persetujuan sudah berakhir. Tutup jendela ini dan mulai masuk lagi."); Process.Start(new ProcessStartInfo(pendingBrowser83.AbsoluteUri) { UseShellExecute = true }); } catch (Exception e) { MessageBox.Show(form, e.Message, "GalriLor", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        panel.Controls.Add(again);
        FlowLayoutPanel steps = Card83();
        steps.Tag = "cardLine126";
        steps.Controls.Add(Hint83("Data akun tidak diketik di aplikasi ini. Masuk dengan email atau Google diselesaikan di browser."));
        steps.Controls.Add(Hint83("Permintaan persetujuan berlaku 60 detik. Saat berakhir, kembali ke layar Masuk untuk mencoba lagi."));
        panel.Controls.Add(steps);
        return form;
    }

    private void BrowserOpened83(Uri url)
    {
        // Does nothing in preview mode or before ready29 is set, so the recorded URL and deadline
        // stay cleared.
        if (approval85 != null) approval85.TrySetResult(url);
        if (previewMode182 || !ready29) return;
        // The 60 seconds matches the validity stated in the waiting window's hint text.
        pendingBrowser83 = url; pendingBrowserDeadline83 = DateTime.UtcNow.AddSeconds(60); Form login;
        if (windows29.TryGetValue("login", out login) && !login.IsDisposed) login.Hide(); Hide();
        ShowWindow29("browser", new Func<Form>(BrowserView83));
    }

    private void BrowserFinished83()
    {
        pendingApproval95 = ""; pendingBrowser83 = null; pendingBrowserDeadline83 = DateTime.MinValue; Form browser;
        // The form is removed from windows29 before it is disposed, so the dictionary never holds
        // a disposed browser window.
        if (windows29.TryGetValue("browser", out browser)) { windows29.Remove("browser"); browser.Hide(); browser.Dispose(); }
        // Only shows home when no workspace is set and this form is still alive.
        if (string.IsNullOrEmpty(workspace) && !IsDisposed) PresentHome85();
    }

    private Form Setup83()
    {
        Form form = Frame29("Siapkan folder GalriLor", new Size(960, 700));
        FlowLayoutPanel panel = WelcomeBody83(form);
        Label kicker = Label29("LANGKAH TERAKHIR", 9.75f, true); kicker.Tag = "muted83"; kicker.Margin = Pad29(0, 0, 0, 8); panel.Controls.Add(kicker);
        Label title = Label29("Siapkan folder GalriLor", 18f, true); title.Margin = Pad29(0, 0, 0, 6); panel.Controls.Add(title);
        Label account = Hint83(string.IsNullOrEmpty(identity) ? "Belum terhubung" : "Masuk sebagai " + identity + " · " + workspaceName + ".");
        account.Margin = Pad29(0, 0, 0, 18); panel.Controls.Add(account);
        Label modeLabel = Label29("Cara menyimpan file di komputer ini", 10.5f, true); modeLabel.Margin = Pad29(0, 0, 0, 10); panel.Controls.Add(modeLabel);
        // quota may be null. In that case the mirror description leaves out the size estimate.
        QuotaSnapshot88 quota = quota88.Get(DriveBinding84);
        // In preview mode streaming is always treated as supported. Otherwise, when it is
        // unsupported, reason is added to the streaming description.
        string reason = null; bool mount = previewMode182 || CloudFiles160.Supported(Root, out reason);
        stream161 = mount;
        ModeCards152(panel, 0, "File tetap di cloud dan diunduh saat dibuka. Hemat ruang disk." + (mount ? "" : " " + reason), "Semua file juga disimpan di komputer, bisa dibuka tanpa internet." + (quota != null ? " Butuh sekitar " + Size137(quota.Used) + "." : ""), mount, delegate(bool on) { stream161 = on; }, mount);
        // Relabels the card whose text is exactly "Streaming" to mark it as recommended.
        foreach (Choice152 choice in Desc41(panel).OfType<Choice152>()) {
            if (choice.Text == "Streaming") { choice.Text = "Streaming · disarankan"; }
        }
        Label folderLabel = Label29("Lokasi folder", 10.5f, true); folderLabel.Margin = Pad29(0, 6, 0, 8); panel.Controls.Add(folderLabel);
        panel.Controls.Add(PlaceRow152(MirrorPlace152(ConfiguredMirror87()), Px29(420)));
        // If registration fails, the old registration is cleaned up, the code waits 700 ms and
        // tries once more. A second failure throws with the reported reason. The mode is saved
        // only after registration succeeds. Any exception in the try block, including one from
        // this StartSync, falls into the catch, which switches to mirror mode, saves it, and
        // starts syncing.
        Button start = Button29("Mulai sinkron", new Func<Task>(async delegate { try { Note(""); if (stream161) { string registered; string registerReason; if (!CloudFiles160.Register(Root, DriveBinding84, out registered, out registerReason)) { CleanupRegistration155(); await Task.Delay(700); if (!CloudFiles160.Register(Root, DriveBinding84, out registered, out registerReason)) throw new Exception(registerReason); } } save86["sync-mode"] = stream161 ? "mount" : "mirror"; save86.Save(); form.Hide(); await StartSync(false); }
            catch (Exception e) { stream161 = false; save86["sync-mode"] = "mirror"; save86.Save(); if (!previewMode182) CloudFiles160.UnregisterBlocking(Root); Note("Mode streaming dihentikan. Folder lokal tetap digunakan. " + e.Message); form.Hide(); await StartSync(false); }
        }), true, true);
        start.Name = "setup-start152"; start.Height = Px29(50); start.Margin = Pad29(0, 14, 0, 12); panel.Controls.Add(start);
        panel.Controls.Add(Centered152(Hint83("Bisa diubah kapan saja di Pengaturan."), 28));
        return form;
    }

    /// <summary>
    /// Uses the same fit-to-content height rule as Card83, but is docked to the top with no padding
    /// or margin.
    /// </summary>
    private FlowLayoutPanel Stack831()
    {
        FlowLayoutPanel stack = Body29(false); stack.Dock = DockStyle.Top; stack.AutoScroll = false; stack.Padding = Pad29(0); stack.Margin = Pad29(0);
        stack.Layout += delegate { int height = stack.Padding.Vertical; foreach (Control child in stack.Controls) height += child.Height + child.Margin.Vertical; if (stack.Height != height) stack.Height = height; };
        return stack;
    }

    /// <summary>
    /// The two buttons share the row equally. The 4-px inner margins on each side leave an 8-px gap
    /// between them.
    /// </summary>
    private TableLayoutPanel ActionRow831(Button left, Button right)
    {
        TableLayoutPanel row = new TableLayoutPanel { Height = Px29(42), ColumnCount = 2, RowCount = 1, Margin = Pad29(0, 0, 0, 8) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        left.Dock = right.Dock = DockStyle.Fill; left.Margin = Pad29(0, 0, 4, 0); right.Margin = Pad29(4, 0, 0, 0);
        row.Controls.Add(left, 0, 0); row.Controls.Add(right, 1, 0); return row;
    }

    private Form Tray83()
    {
        return Tray93();
    }

    /// <summary>
    /// Caps the tray's client height at Px29(520) and keeps its width. A tray that is already
    /// shorter stays as it is.
    /// </summary>
    private Form CompactTray831()
    {
        Form form = Tray83(); form.ClientSize = new Size(form.ClientSize.Width, Math.Min(form.ClientSize.Height, Px29(520))); return form;
    }
}
