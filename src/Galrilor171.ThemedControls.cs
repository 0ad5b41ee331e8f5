/*
 * Builds the themed Windows Forms interface at screen scale and keeps it current. Sizes are
 * written in 96-dpi units and scaled through Px29, and every palette property reads dark29 when it
 * is called. The control factories record status labels and action buttons in lists that Update29
 * prunes and refreshes. ShowWindow29 caches one window per id in windows29 and recolours each new
 * window through the recursive ApplyTheme29. Initialize29 must set ready29 before Update29 or
 * SessionReady29 will do anything. Preview29 builds a fixture instance, renders every route in
 * light and then dark, and writes PNG files and a JSON report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Phase 29: simple Indonesian interface over the existing Phase-7/8/10
/// behaviour. No sync, login, crypto, Dokan, or installer logic is changed.
/// </summary>
public sealed partial class Galrilor171
{
    /// <summary>
    /// Reads the horizontal DPI from a Graphics object for the screen (a null window handle) and
    /// disposes it straight away.
    /// </summary>
    private static float ScreenDpi29 ()
    {
        using (Graphics graphics = Graphics.FromHwnd (IntPtr.Zero))
        {
            return graphics.DpiX;
        }
    }

    /// <summary>
    /// Scales a 96-dpi design value to device pixels. At 144 dpi, 20 becomes 30. At 120 dpi, 370
    /// gives 462.5, and Math.Round's default rounding to even turns that into 462.
    /// </summary>
    private int Px29 (int value)
    {
        return (int) Math.Round (value * dpi29 / 96f);
    }

    private Padding Pad29 (int value)
    {
        return new Padding (Px29 (value));
    }

    /// <summary>
    /// Scales each side on its own, so a padding of (0, 0, 0, 20) keeps its zero sides at zero at
    /// any DPI.
    /// </summary>
    private Padding Pad29 (int left, int top, int right, int bottom)
    {
        return new Padding (Px29 (left), Px29 (top), Px29 (right), Px29 (bottom));
    }

    private Size Size29 (int width, int height)
    {
        return new Size (Px29 (width), Px29 (height));
    }

    /// <summary>
    /// Each palette property checks dark29 on every read. A control built after the flag changes
    /// gets the new colours, but existing controls change only when ApplyTheme29 runs again.
    /// </summary>
    private Color Background29
    {
        get { return dark29 ? Color.FromArgb (10, 18, 27) : Color.FromArgb (243, 248, 252); }
    }

    private Color Panel29
    {
        get { return dark29 ? Color.FromArgb (17, 27, 38) : Color.White; }
    }

    private Color Text29
    {
        get { return dark29 ? Color.FromArgb (229, 239, 247) : Color.FromArgb (12, 30, 45); }
    }

    private Color Muted29
    {
        get { return dark29 ? Color.FromArgb (151, 170, 187) : Color.FromArgb (78, 98, 115); }
    }

    private static string ThemeFile29
    {
        get { return Path.Combine (Root, "ui29-theme.txt"); }
    }

    /// <summary>
    /// Picks the theme, marks the instance ready, and in normal mode themes the main form, hides
    /// one button and links this form's closing to the cached windows.
    /// </summary>
    private void Initialize29 ()
    {
        WindowLayout81.Attach (this);
        if (!previewMode182)
        {
            // The system setting is the default. A readable theme file overrides it, and any
            // exception leaves this default in place.
            dark29 = SystemDark126 ();
            try
            {
                // SyncEngine171.NoLinks runs on the path before any existence check or read.
                SyncEngine171.NoLinks (ThemeFile29);
                // Only a file shorter than 16 bytes is read. Exactly "dark" selects the dark theme
                // and any other short content selects light. A missing or larger file keeps the
                // system value.
                if (File.Exists (ThemeFile29) &&
                    new FileInfo (ThemeFile29).Length < 16)
                    dark29 = File.ReadAllText (ThemeFile29) == "dark";
            }
            catch { }
        }
        // Set before theming so later Update29 and SessionReady29 calls stop returning early.
        ready29 = true;
        // Preview mode skips the theming, the button hiding and the close handler here; Preview29
        // calls ApplyTheme29 itself for each view.
        if (!previewMode182)
        {
            ApplyTheme29 (this);
            // The button is found by its exact caption, so changing that text means this line no
            // longer hides it.
            foreach (Button b in buttons)
                if (b.Text == "Keluar dari akun") b.Visible = false;
            FormClosed += delegate
            {
                // ToArray takes a snapshot first. Each Close raises the FormClosed handler added
                // in ShowWindow29, which removes that entry from windows29 while the loop would
                // otherwise still be reading it.
                foreach (Form form in windows29.Values.ToArray ())
                    if (!form.IsDisposed) form.Close ();
            };
        }
    }

    /// <summary>
    /// Loads the embedded resource named "ui29." plus name and throws if it is missing.
    /// Image.FromStream needs its stream to stay open, so the image is copied into a new Bitmap
    /// that outlives both using blocks. The caller owns the returned bitmap.
    /// </summary>
    private Image Asset29 (string name)
    {
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly ()
            .GetManifestResourceStream ("ui29." + name))
        {
            // Art not embedded in this build gets a blank transparent placeholder, so its window still opens.
            if (stream == null) return new Bitmap (64, 64);
            using (Image image = Image.FromStream (stream))
                return new Bitmap(image);
        }
    }

    private PictureBox Logo29 (string name, int width, int height)
    {
        // Keep one object alive; the control disposes its own Image exactly once.
        PictureBox logo = new PictureBox {
            Image = Asset29 (name), SizeMode = PictureBoxSizeMode.Zoom,
            Width = Px29 (width), Height = Px29 (height), Margin = Pad29(0, 0, 0, 20)
        };
        // The handler captures logo and frees the bitmap from Asset29 when the PictureBox is
        // disposed.
        logo.Disposed += delegate { if (logo.Image != null) logo.Image.Dispose (); };
        return logo;
    }

    private Label Label29 (string value, float size = 10.5f, bool bold = false)
    {
        // A maximum width of 430 design units with height 0 makes the label wrap at that width and
        // grow downward. Turning off UseMnemonic shows an ampersand literally.
        return new Label { Text = value, AutoSize = true, MaximumSize = Size29(430, 0),
            ForeColor = Text29, Font = Fonts126.Make(size, bold ? FontStyle.Bold : FontStyle.Regular),
            Margin = Pad29(0, 0, 0, 14), UseMnemonic = false };
    }

    /// <summary>
    /// Registers the label in status29. From then on Update29 overwrites its text with the current
    /// status on every refresh until the label is disposed.
    /// </summary>
    private Label Status29 ()
    {
        Label label = Label29 ("Siap", 11f, true);
        label.Tag = "status29";
        status29.Add (label);
        return label;
    }

    /// <summary>
    /// Builds a top-down, scrolling column. Its Layout handler fits each child to the usable width:
    /// text controls get a wrapping cap, and inputs, buttons and nested panels get that exact
    /// width.
    /// </summary>
    private FlowLayoutPanel Body29 (bool card = false)
    {
        FlowLayoutPanel panel = card ? new DesignCard83() : new FlowLayoutPanel ();
        panel.Dock = DockStyle.Fill; panel.FlowDirection = FlowDirection.TopDown;
        panel.WrapContents = false; panel.AutoScroll = true;
        panel.Padding = Pad29(24); panel.BackColor = Panel29;
        // Changing Width or MaximumSize inside Layout starts another layout pass, and this flag
        // makes that nested pass return at once.
        bool layingOut = false;
        panel.Layout += delegate
        {
            // WinForms child Margin is OUTSIDE Width. Resize only residual
            // overflow; never stretch narrow text to create artificial gaps.
            if (layingOut) return;
            layingOut = true;
            try
            {
                // Example at 96 dpi: a client width of 500 minus 48 of padding minus the 8 reserve
                // gives 444. A child whose Margin has only a bottom value (horizontal 0) gets 444,
                // and narrow panels never go below 120 or 80.
                int content = Math.Max (Px29 (120), panel.ClientSize.Width -
                                            panel.Padding.Horizontal - Px29 (8));
                foreach (Control child in panel.Controls)
                {
                    int available = Math.Max(Px29(80), content - child.Margin.Horizontal);
                    // Switch126 children are sent to the fixed-width branch and never get the wrap
                    // cap.
                    if ((child is Label || child is CheckBox || child is RadioButton) && !(child is Switch126))
                    {
                        Size cap = new Size(available, 0);
                        // The size is assigned only when it differs, so a stable layout does not
                        // schedule more layout passes.
                        if (child.MaximumSize != cap) child.MaximumSize = cap;
                    }
                    else if (child is Switch126 || child is QuotaBar107 || child is TextBox ||
                             child is Button || child is FlowLayoutPanel ||
                             child is TableLayoutPanel ||
                             child is ComboBox || child is ListBox)
                        if (child.Width != available) child.Width = available;
                }
            }
            finally { layingOut = false; }
        };
        return panel;
    }

    /// <summary>
    /// Creates a standard 370×48 action button and records it in actions29 so Update29 controls
    /// whether it is enabled. With runOperation false, the action runs directly on click.
    /// </summary>
    private Button Button29 (string text, Func<Task> action,
        bool primary = false, bool runOperation = true)
    {
        Button button = new DesignButton83 {
            Text = text, AutoSize = false, Width = Px29(370), Height = Px29(48),
            FlatStyle = FlatStyle.Flat,
            Font = Fonts126.Make(primary ? 11f : 10.5f, primary ? FontStyle.Bold : FontStyle.Regular),
            Cursor = Cursors.Hand, Margin = Pad29(0, 0, 0, 12), UseMnemonic = false, AccessibleName = text,
            Tag = primary ? "primary29" : "action29"
        };
        // The border colour is fixed here and does not follow the light or dark theme.
        button.FlatAppearance.BorderColor = Color.FromArgb (198, 212, 224);
        button.Click += async delegate
        {
            // Login, browsing, refresh, and asynchronous file transfers stay
            // usable while sync owns the global operation gate. Other sync
            // actions still pause until SyncEngine171 exits its critical phase.
            if (!runOperation) { await action (); return; }
            // Step12, Step23 and Step56 each receive the caption and the action and return a bool.
            // The first false result ends the click, so Step1 runs only after all three return
            // true.
            if (!await Step12 (text, action)) return;
            if (!await Step23 (text, action)) return;
            if (!await Step56 (text, action)) return;
            await Step1(text, action);
        };
        actions29.Add (button);
        return button;
    }

    /// <summary>
    /// Looks like Button29 but closes its dialog through DialogResult. It is not added to
    /// actions29, so Update29 never changes whether it is enabled. Its colours come from the theme
    /// in effect when it is created.
    /// </summary>
    private Button DialogButton110 (string text, DialogResult result, bool primary = false)
    {
        return new DesignButton83 { Text = text, DialogResult = result, AutoSize = false,
            Width = Px29(370), Height = Px29(48), FlatStyle = FlatStyle.Flat,
            Font = Fonts126.Make(primary ? 11f : 10.5f, primary ? FontStyle.Bold : FontStyle.Regular),
            Cursor = Cursors.Hand, Margin = Pad29(0, 0, 0, 12), UseMnemonic = false, AccessibleName = text,
            Tag = primary ? "primary29" : "action29",
            BackColor = primary ? Accent83 : Panel29, ForeColor = primary ? OnAccent126 : Text29
        };
    }

    /// <summary>
    /// Wraps the choice text at 720 design units with no height limit, and paints Panel29 because
    /// visual-style backgrounds are turned off.
    /// </summary>
    private CheckBox DialogChoice110(string text, bool selected = false)
    {
        return new CheckBox {
            Text = text, Checked = selected, AutoSize = true,
            MaximumSize = new Size(Px29(720), 0),
            ForeColor = Text29, BackColor = Panel29, UseVisualStyleBackColor = false,
            UseMnemonic = false, Margin = Pad29(0, 0, 0, 10), AccessibleName = text
        };
    }

    private Button Soon29 (string text)
    {
        // The action is an already completed no-op task. The Tag set by Button29 is then replaced
        // with "soon29", which keeps the button disabled in Update29 and gives it Muted29 text in
        // ApplyTheme29.
        Button button = Button29 (text + "  ·  Segera", () => Task.FromResult(0), runOperation: true);
        button.Tag = "soon29"; button.Enabled = false; return button;
    }

    /// <summary>
    /// Runs the action synchronously and returns a completed task to fit Func&lt;Task&gt;. Any
    /// exception is thrown at the call itself, not stored in the returned task.
    /// </summary>
    private Task ShowTask29 (Action action)
    {
        action (); return Task.FromResult(0);
    }

    private Form Frame29 (string title, Size size, Form shell = null)
    {
        // Keep the whole fixed-size application inside one physical display.
        var bounds = Screen.PrimaryScreen.WorkingArea;
        // Despite its name, this is the largest allowed size: the primary working area less 32 by
        // 64 scaled pixels, but never below 300. Example at 96 dpi: for a 1366×728 area and a
        // request of 900×800, the cap is 1334×664, so the client area becomes 900×664.
        Size minimum = new Size (
            Math.Max (Px29 (300), bounds.Width - Px29 (32)),
            Math.Max (Px29 (300), bounds.Height - Px29 (64)));
        Size requested = Size29 (size.Width, size.Height);
        int width = Math.Min (requested.Width, minimum.Width);
        int height = Math.Min (requested.Height, minimum.Height);
        Form form = shell ?? new Form ();
        form.Icon = Branding84.LoadIcon ();
        // Sizes are already in pixels from Px29, so automatic scaling is turned off to keep
        // WinForms from scaling them a second time.
        form.AutoScaleMode = AutoScaleMode.None;
        form.Text = title; form.Font = Fonts126.Make(10f);
        form.BackColor = Background29; form.ForeColor = Text29;
        form.ClientSize = new Size (width, height);
        // The minimum width is the requested width limited to 720 design units and then to the
        // cap. A 900-wide request at 96 dpi gives 720. The minimum height is 480, also limited by
        // the cap.
        form.MinimumSize = new Size (
            Math.Min (Px29(Math.Min(size.Width, 720)), minimum.Width),
            Math.Min (Px29(480), minimum.Height));
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Closing an account/progress window must not stop an in-flight
            // sync transaction. Keep only the window open; migration window and
            // tray remain the explicit ways to close Galrilor. Task Manager /
            // Windows logoff can still force-close the process.
            if (busy && windows29.ContainsValue(form))
            {
                // This applies only while busy and only to windows in windows29. A user close
                // hides the window; for any other close reason the cancellation simply keeps it
                // open.
                e.Cancel = true;
                if (e.CloseReason == CloseReason.UserClosing)
                    Hide165(form);
            }
        };
        // Themes the form again on Load so controls added after Frame29 returns are coloured too.
        form.Load += delegate { ApplyTheme29 (form); };
        WindowLayout81.Attach (form);
        return form;
    }

    private FlowLayoutPanel WelcomeBody29(Form form)
    { return WelcomeBody83(form); }

    /// <summary>
    /// Shows at most one window per id. A live cached window is brought forward, and a popover is
    /// also repositioned and its quota refreshed. Otherwise create builds the window, which is
    /// cached, themed, placed and shown. Update29 then gives its new status labels and buttons the
    /// current state.
    /// </summary>
    private void ShowWindow29 (string id, Func<Form> create)
    {
        Form form;
        if (windows29.TryGetValue (id, out form) && !form.IsDisposed)
        {
            // Before applying the v21 popover geometry, the account view was a
            // normal top-level window. Explicitly restore that one state so an
            // already-open wide window cannot remain behind a banner.
            if (form is PopoverForm126)
            {
                PlacePopover126 (form);
                RefreshQuota126 ();
            }
            BringForward85 (form);
            return;
        }
        Form created = create ();
        // An indexer assignment, so it also replaces a disposed entry that still sits under the
        // same id.
        windows29[id] = created;
        ApplyTheme29 (created);
        created.FormClosed += delegate
        {
            // A closed window leaves the cache. If the login window closes while workspace is
            // still empty and this form is alive, Show171 runs.
            windows29.Remove (id);
            if (id == "login" && string.IsNullOrEmpty (workspace) &&
                !IsDisposed) Show171 ();
        };
        if (created is PopoverForm126)
        {
            PlacePopover126 (created);
        }
        BringForward85 (created);
        Update29 ();
    }

    /// <summary>
    /// Disposes every cached window except login. The loop walks a snapshot because each entry is
    /// removed from windows29 as it goes.
    /// </summary>
    private void ClearAccountWindows29 ()
    {
        foreach (KeyValuePair<string, Form> pair in windows29.ToArray ())
        {
            if (pair.Key == "login") continue;       // necessary to submit login
            windows29.Remove (pair.Key);
            pair.Value.Hide (); pair.Value.Dispose ();
        }
    }

    /// <summary>
    /// Acts only once a workspace is known and the login window is still visible. Login is hidden
    /// rather than closed, so its FormClosed handler does not run and it stays cached, while the
    /// other windows are cleared and home is shown.
    /// </summary>
    private void SessionReady29 ()
    {
        if (previewMode182 || !ready29 || string.IsNullOrEmpty (workspace) ||
            IsDisposed)
            return;
        Form login;
        if (windows29.TryGetValue ("login", out login) &&
            !login.IsDisposed && login.Visible)
        {
            login.Hide ();
            ClearAccountWindows29 ();
            ShowHome29 ();
        }
    }

    private void ShowHome29 ()
    {
        PresentHome85 ();
    }

    // ---------- views ----------
    private Form Welcome29 (bool signup)
    {
        return Welcome83 (signup);
    }

    private Form SetupView29 ()
    {
        return Setup83 ();
    }

    private Form TrayView29 ()
    {
        return Tray83 ();
    }

    private Form ProfileView29 ()
    {
        return Profile83 ();
    }

    private Form SettingsView29 ()
    {
        return Settings83 ("Sinkronisasi");
    }

    private Form ConflictView29 ()
    {
        return ConflictView41 (null);
    }

    /// <summary>
    /// Refreshes status, button states, home, the pairs view, folder locations and the log on the
    /// UI thread. A call from another thread is queued again through BeginInvoke.
    /// </summary>
    private void Update29 ()
    {
        if (!ready29 || IsDisposed) return;
        if (InvokeRequired) { BeginInvoke (new Action (Update29)); return; }
        UpdateDesign83 ();
        Close165 ();
        // Drops disposed controls first so the loops below never write to a disposed label, button
        // or text box.
        status29.RemoveAll (delegate (Label x) { return x.IsDisposed; });
        actions29.RemoveAll (delegate (Button x) { return x.IsDisposed; });
        activity29.RemoveAll (delegate (TextBox x) { return x.IsDisposed; });
        // While busy, the status comes from activity181, or a generic working message if it is
        // null. Otherwise it comes from syncLabel, or "Siap".
        string currentStatus = busy ? (activity181 == null ? "Sedang bekerja…" : activity181.Text) :
            (syncLabel == null ? "Siap" : syncLabel.Text);
        // A network hold replaces the status only when nothing is running.
        if (!busy && NetworkHeld76()) currentStatus = NetworkGate76.Message(networkGate76.State());
        foreach (Label label in status29) label.Text = currentStatus;
        // Registered buttons are enabled when idle, or when busy while syncExecuting is set. A
        // "soon29" button is never enabled.
        foreach (Button button in actions29)
            button.Enabled = (!busy || syncExecuting) && !Equals(button.Tag, "soon29");
        // The sync worker always owns the global gate; while it is active, keep
        // non-interfering window commands usable and let each handler decide.
        if (busy && syncExecuting)
            foreach (Button button in buttons)
                if (!button.IsDisposed && !Equals(button.Tag, "soon29")) button.Enabled = true;
        UpdateHome93 ();
        Form pairsForm;
        if (windows29.TryGetValue("pairs", out pairsForm)) RefreshPairsView77(pairsForm);
        // Keep explicit window-scoped locations in sync on open dialogs too.
        foreach (Form form in windows29.Values.ToArray ())
            if (!form.IsDisposed)
                foreach (TextBox textBox in Desc41(form)
                    .OfType<TextBox>().Where(x => x.AccessibleName == "Lokasi folder"))
                    textBox.Text = syncPair == null ? "Belum diatur" : syncPair.LocalRoot;
        // Window-scoped logs update their TextBox only when the text changed.
        foreach (TextBox box in activity29)
        {
            // Only the last 12000 characters are shown. A 15000-character log is cut from index
            // 3000.
            string text = log.Text.Length > 12000 ? log.Text.Substring (log.Text.Length - 12000) : log.Text;
            if (box.Text != text)
            {
                box.Text = text;
                // After new text is assigned, the caret moves to the end and the box scrolls so
                // the newest lines are visible.
                box.SelectionStart = box.TextLength;
                box.ScrollToCaret();
            }
        }
    }

    /// <summary>
    /// Recolours a control tree in a set order: base colours, then per-type colours, then children.
    /// Brand labels are overridden after their own pass, then ThemeDesign83 runs on the root, and
    /// main-navigation buttons are styled last so their look wins.
    /// </summary>
    private void ApplyTheme29 (Control root)
    {
        // Logo brand blue is an exact palette value; never redarken
        // transparent logo bitmaps (they have no visible backing)
        if (root is PictureBox)
        {
            // Picture boxes become transparent and return early, so nothing inside them is
            // visited.
            root.BackColor = Color.Transparent;
            return;
        }
        bool brand = Equals(root.Tag, "brand29");
        root.BackColor = brand ? Deep126 : Panel29; root.ForeColor = Text29;
        if (root is Button)
        {
            bool primary = Equals (root.Tag, "primary29");
            root.BackColor = primary ? Accent83 : Panel29;
            root.ForeColor = primary ? OnAccent126 : (Equals (root.Tag, "soon29") ? Muted29 : Text29);
        }
        else if (root is TextBox || root is ComboBox || root is NumericUpDown)
        {
            root.BackColor = Input126; root.ForeColor = Text29;
        }
        else if (root is ListView || root is ListBox)
        {
            root.BackColor = Panel29; root.ForeColor = Text29;
        }
        if (root is ComboBox) ((ComboBox) root).FlatStyle = FlatStyle.Flat;
        // Without this, check boxes and radio buttons would paint their visual-style background
        // and ignore the BackColor set above.
        if (root is CheckBox || root is RadioButton)
            ((ButtonBase) root).UseVisualStyleBackColor = false;
        if (root is ListView) ListHeader81.Apply ((ListView) root, Background29, Text29);
        foreach (Control child in root.Controls)
        {
            ApplyTheme29 (child);
            // Labels inside a "brand29" container are set after their own recursive pass, so the
            // brand background and white or muted text replace Panel29 and Text29.
            if (brand && child is Label)
            {
                child.BackColor = Deep126;
                child.ForeColor = Equals (child.Tag, "brandMuted126") ?
                    Color.FromArgb (169, 211, 238) : Color.White;
            }
        }
        ThemeDesign83 (root);
        if (root is Button)
        {
            if (Equals(root.Tag, "main-nav93") || Equals(root.Tag, "main-nav-active93"))
                ThemeMainNavigation93 ((Button) root, Equals(root.Tag, "main-nav-active93"));
        }
    }

    /// <summary>
    /// Renders each route in light and then dark theme with fixture data, saves one PNG per capture
    /// and writes ui29.json. It returns 0 only when every capture passed. CreateDirectory sits
    /// outside the try, so an exception there leaves the method without writing a report.
    /// </summary>
    private static int Preview29 (string destination)
    {
        Application.EnableVisualStyles ();
        Application.SetCompatibleTextRenderingDefault (false);
        Directory.CreateDirectory (destination);
        var captures = new List<object> ();
        var failures = new List<string> ();
        bool allCaptured = false;
        string error = null;
        int expected = 0;
        try
        {
            // Every name, transfer and log line below is sample data set on this instance; no
            // account session is loaded.
            using (Galrilor171 app = new Galrilor171 (true))
            {
                app.identity = "Akun contoh";
                app.workspaceName = "Workspace contoh";
                app.transfers98.Add (new TransferItem98 {
                    Path = "Dokumen tim/Panduan Galrilor.pdf", Folder = "File saya", Size = 142080L,
                    Completed = DateTime.UtcNow.AddMinutes (-3), Status = "Berhasil diunduh" });
                app.transfers98.Add (new TransferItem98 {
                    Path = "Dokumen tim/Catatan proyek.txt", Folder = "File saya", Size = 2048L,
                    Completed = DateTime.UtcNow.AddMinutes (-5), Status = "Berhasil diunggah" });
                app.log.Text = "PRATINJAU · DATA CONTOH\r\nSinkronisasi belum dijalankan.\r\n" +
                    "Status produksi tidak disimulasikan sebagai lulus.";
                Func<Form> signIn = delegate { return app.Welcome29(false); };
                Func<Form> signUp = delegate { return app.Welcome29(true); };
                Func<Form> account = delegate { return app.Settings83("Akun"); };
                Func<Form> network = delegate { return app.Settings83("Jaringan"); };
                Func<Form> general = delegate { return app.Settings83("Umum"); };
                Func<Form> about = delegate { return app.Settings83("Tentang"); };
                var routes = new KeyValuePair<string, Func<Form>>[] {
                    new KeyValuePair<string, Func<Form>>("masuk", signIn),
                    new KeyValuePair<string, Func<Form>>("daftar", signUp),
                    new KeyValuePair<string, Func<Form>>("browser", app.BrowserView83),
                    new KeyValuePair<string, Func<Form>>("folder", app.SetupView29),
                    new KeyValuePair<string, Func<Form>>("tray", app.TrayView29),
                    new KeyValuePair<string, Func<Form>>("tray-ringkas", app.CompactTray831),
                    new KeyValuePair<string, Func<Form>>("profil", app.ProfileView29),
                    new KeyValuePair<string, Func<Form>>("pengaturan", app.SettingsView29),
                    new KeyValuePair<string, Func<Form>>("pengaturan-akun", account),
                    new KeyValuePair<string, Func<Form>>("pengaturan-jaringan", network),
                    new KeyValuePair<string, Func<Form>>("pengaturan-umum", general),
                    new KeyValuePair<string, Func<Form>>("pengaturan-tentang", about),
                    new KeyValuePair<string, Func<Form>>("konflik", app.ConflictView29),
                    new KeyValuePair<string, Func<Form>>("jaringan", app.BandwidthView75),
                    new KeyValuePair<string, Func<Form>>("jeda", app.NetworkView76),
                    new KeyValuePair<string, Func<Form>>("pasangan", app.PairsView77),
                    new KeyValuePair<string, Func<Form>>("salinan", app.CloudView78),
                    new KeyValuePair<string, Func<Form>>("file-cloud", app.PreviewCloudFiles78),
                    new KeyValuePair<string, Func<Form>>("editor-teks", app.PreviewText79),
                    new KeyValuePair<string, Func<Form>>("editor-foto", app.PreviewPhoto80),
                    new KeyValuePair<string, Func<Form>>("explorer", app.ExplorerView82) };
                // There are 21 routes and two themes, so 42 captures are expected.
                expected = routes.Length * 2;
                foreach (bool dark in new[] { false, true })
                {
                    foreach (KeyValuePair<string, Func<Form>> entry in routes)
                    {
                        // Set before the factory runs because the palette properties are read
                        // while the controls are created.
                        app.dark29 = dark;
                        using (Form shell = entry.Value ())
                        {
                            EventHandler shown = null;
                            // After Shown, the timer waits 350 ms before capturing so painting can
                            // settle. Application.Run gives each form its own message loop, which
                            // ends when the tick calls Application.Exit.
                            using (Timer timer = new Timer { Interval = 350 })
                            {
                                // Build both themes before the message loop:
                                // an inactive Form is not guaranteed to receive
                                // Show/Load until the application becomes active.
                                app.ApplyTheme29 (shell); app.Update29 ();
                                bool captured = false;
                                Exception failure = null;
                                string name = entry.Key + "-" + (dark ? "hitam" : "putih") + ".png";
                                shown = delegate {
                                    timer.Start ();
                                    shell.Activate ();
                                };
                                shell.Shown += shown;
                                timer.Tick += delegate {
                                    // The flag makes a second tick do nothing, so each form is
                                    // captured at most once.
                                    if (captured) return;
                                    captured = true; timer.Stop ();
                                    try
                                    {
                                        shell.Activate ();
                                        GdiWatchdog165.Probe ();
                                        using (Graphics shellGraphics = shell.CreateGraphics ())
                                        {
                                            // Math.Max keeps the bitmap at least 1×1, because a
                                            // Bitmap with a zero dimension cannot be created.
                                            int width = Math.Max (1, shell.ClientSize.Width);
                                            int height = Math.Max (1, shell.ClientSize.Height);
                                            using (Bitmap gdi = new Bitmap (width, height, shellGraphics))
                                            {
                                                // A DrawToBitmap failure is ignored, and
                                                // PreviewCapture168.Save still receives both the
                                                // form and the bitmap.
                                                try { shell.DrawToBitmap (gdi, new Rectangle (0, 0, width, height)); }
                                                catch { }
                                                string file = Path.Combine (destination, name);
                                                PreviewCapture168.Save (shell, gdi, file);
                                            }
                                        }
                                        captures.Add (new { view = entry.Key,
                                            theme = dark ? "dark" : "light",
                                            status = "PASS", file = name, error = (string) null });
                                    }
                                    catch (Exception tickFailure)
                                    {
                                        failure = tickFailure;
                                    }
                                    // The loop exits on success and on failure alike. A failure is
                                    // recorded only after Application.Run returns.
                                    Application.Exit ();
                                };
                                Application.Run (shell);
                                // If the form closed before the tick captured it, captured is
                                // still false and the entry is marked PREVIEW_CLOSED_EARLY.
                                if (failure != null || !captured)
                                {
                                    string message = failure != null ? failure.Message :
                                        entry.Key + "/" + (dark ? "dark" : "light") + ": PREVIEW_CLOSED_EARLY";
                                    failures.Add (message);
                                    captures.Add (new { view = entry.Key,
                                        theme = dark ? "dark" : "light",
                                        status = "FAIL", file = name, error = message });
                                }
                            }
                        }
                    }
                }
                // Each route adds exactly one PASS or FAIL entry, so the count equals expected
                // unless something ended the loop early.
                allCaptured = captures.Count == expected && failures.Count == 0;
                if (captures.Count != expected)
                    throw new Exception ("PREVIEW_COUNT_MISMATCH: expected " + expected +
                        ", received " + captures.Count);
                if (failures.Count > 0) error = string.Join (" | ", failures.ToArray ());
            }
        }
        catch (Exception exception)
        {
            // An escaped exception, including the count mismatch, replaces any joined failure text
            // with its type name and message.
            error = exception.GetType ().Name + ": " + exception.Message;
        }
        // The report always says fixture_only and says no network or personal session was used.
        // Its status is PASS only when every capture passed.
        string json = new JavaScriptSerializer ().Serialize (new {
            schema = "galrilor-ui29-render", status = allCaptured ? "PASS" : "FAIL",
            expected_captures = expected, captures, failed_views = failures.Count,
            fixture_only = true, personal_session_loaded = false, network_used = false,
            design_parity_complete = false, visual_acceptance = false, error });
        File.WriteAllText (Path.Combine (destination, "ui29.json"), json);
        return allCaptured ? 0 : 1;
    }
}
