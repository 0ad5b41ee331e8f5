/*
 * Renames remote items under a server-side guard, runs or queues button actions, captures preview
 * screenshots while checking each screen's layout rules, and orders the steps for sign-in, setup
 * completion and sign-out. RenameItem99 sends the item's expected name, parent, version and hash
 * along with the new name, and it accepts the reply only if the reply repeats that identity.
 * ActionHandler checks the owner's previewMode182 and busy flags before it runs an action.
 * PreviewCapture waits for the form's Shown event and then one timer tick. It then captures and
 * validates the form, records either a result or a failure, and always closes the form.
 */
using DokanNet;
using DokanNet.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Each step is awaited before the next one starts, so an exception from Session or
    /// EnsureWritable98 stops OpenMirror87 from running.
    /// </summary>
    async Task AtMirror87()
    {
        await Session();
        await EnsureWritable98(true);
        await OpenMirror87();
    }
    public async Task<SyncItem171> RenameItem99(SyncItem171 old, string name)
    {
        // A null Parent is sent as an empty string, and the old version and hash go out as
        // expected values alongside the new name.
        var result = await Api("/api/v1/files/" + Uri.EscapeDataString(old.Id) + "/", "POST", new
        {
            action = "rename_if_unchanged182",
            name,
            expected_name = old.Name,
            expected_parent = old.Parent ?? "",
            expected_version = old.Version,
            expected_sha256 = old.Hash
        }, true);
        var d = result as Dictionary<string, object>;
        // The reply is accepted only when rename_guard182 is 1 and id, the new name, the unchanged
        // version and rename_sha256 all match what was sent. Any mismatch throws IOException, so
        // callers never receive an item built from an unconfirmed rename.
        if (N(d, "rename_guard182") != 1 || T(d, "id") != old.Id || T(d, "name") != name || N(d, "version") != old.Version || T(d, "rename_sha256") != old.Hash)
        {
            throw new IOException("Konfirmasi perubahan nama server tidak cocok.");
        }
        // Version, Hash and Size are copied from the old item because the guarded rename must
        // leave content unchanged. Parent and State are taken from the server reply.
        return new SyncItem171
        {
            Id = old.Id,
            Parent = T(d, "parent"),
            Name = name,
            Version = old.Version,
            Hash = old.Hash,
            Size = old.Size,
            State = T(d, "state")
        };
    }
    /// <summary>
    /// Wires one Func&lt;Task&gt; to a control event. runOperation decides whether the action goes
    /// through the owner's Run and Queue157 path or runs directly.
    /// </summary>
    sealed class ActionHandler
    {
        public Galrilor171 owner;
        public Func<Task> action;
        public bool runOperation;
        internal async void OnEvent(object s, EventArgs e)
        {
            // While previewMode182 is set, every click is ignored and no action runs.
            if (owner.previewMode182)
            {
                return;
            }
            // A direct action ignores busy. Its exceptions are reported through Note, and Update29
            // runs on both success and failure.
            if (!runOperation)
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    owner.Note(ex.Message);
                }
                finally
                {
                    owner.Update29();
                }
                return;
            }
            // An operation that arrives while busy is handed to Queue157 and not run now. This
            // path returns without calling Update29.
            if (owner.busy)
            {
                owner.Queue157(action);
                return;
            }
            try
            {
                // The finally block makes Update29 run even when Run throws.
                await owner.Run(action);
            }
            finally
            {
                owner.Update29();
            }
        }
    }
    /// <summary>
    /// Builds each preview form. The welcome screen has two variants, and settings opens on the tab
    /// named by the string passed to Settings83.
    /// </summary>
    sealed class PreviewScreens
    {
        public Galrilor171 app;
        public Form WelcomeDefault()
        {
            return app.Welcome29(false);
        }
        public Form WelcomeVariant()
        {
            return app.Welcome29(true);
        }
        public Form AccountSettings()
        {
            return app.Settings83("Akun");
        }
        public Form NetworkSettings()
        {
            return app.Settings83("Jaringan");
        }
        public Form GeneralSettings()
        {
            return app.Settings83("Umum");
        }
        public Form AboutSettings()
        {
            return app.Settings83("Tentang");
        }
    }
    /// <summary>
    /// Holds the state for one view and theme capture. The caller reads captured or failure after
    /// the form closes, and at most one of them is set.
    /// </summary>
    sealed class PreviewCapture
    {
        public Galrilor171 app;
        public List<object> captures;
        public string destination;
        public bool dark;
        public KeyValuePair<string, Func<Form>> entry;
        public Form form;
        public System.Windows.Forms.Timer timer;
        public bool captured;
        public Exception failure;
        public string name;
        /// <summary>
        /// The capture is deferred to the timer tick so that it happens after the form has been
        /// shown.
        /// </summary>
        public void OnShown(object s, EventArgs e)
        {
            timer.Start();
        }
        public void OnTick(object s, EventArgs e)
        {
            // The timer is stopped first so each form is validated only once.
            timer.Stop();
            try
            {
                try
                {
                    form.PerformLayout();
                    form.Refresh();
                    // The form must be visible, must have its handle created and must show at
                    // least 4 visible controls.
                    if (!form.Visible || !form.IsHandleCreated || VisibleControls182(form) < 4)
                    {
                        throw new Exception("UI_NOT_VISIBLE");
                    }
                    // The screenshot is written before the remaining checks. If a later check
                    // fails, the file stays on disk but a failure is recorded.
                    FrameEvidence81 frame = NativePreview81.Capture(form, Path.Combine(destination, name));
                    var controls = new List<Control>();
                    Action<Control> collect = null;
                    // The lambda is declared as null first so it can call itself. It collects the
                    // form and all of its descendants depth-first.
                    collect = c =>
                    {
                        controls.Add(c);
                        foreach (Control child in c.Controls)
                        {
                            collect(child);
                        }
                    };
                    collect(form);
                    // Every button tagged "soon29" must be disabled.
                    var unavailable = controls.OfType<Button>().Where(b => Equals(b.Tag, "soon29")).ToArray();
                    if (unavailable.Any(b => b.Enabled))
                    {
                        throw new Exception("UNAVAILABLE_FEATURE_ENABLED");
                    }
                    if (!LiteralCaptionsValid182(form))
                    {
                        throw new Exception("CAPTION_MNEMONIC");
                    }
                    int buttonChecks = 0;
                    using (var g = form.CreateGraphics())
                    {
                        foreach (var button in controls.OfType<Button>())
                        {
                            var design = button as DesignButton83;
                            // NoPrefix measures the caption with & shown literally. Compact
                            // DesignButton83 buttons are measured without padding.
                            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | (design != null && design.Compact126 ? TextFormatFlags.NoPadding : TextFormatFlags.Default);
                            Size size = TextRenderer.MeasureText(g, button.Text, button.Font, new Size(int.MaxValue, int.MaxValue), flags);
                            // Each caption needs a margin of Px29(8) horizontally and Px29(4)
                            // vertically. For example, if Px29(8) returns 8, a caption 60 pixels
                            // wide needs a ClientSize.Width of at least 68.
                            if (size.Width + app.Px29(8) > button.ClientSize.Width || size.Height + app.Px29(4) > button.ClientSize.Height)
                            {
                                throw new Exception("BUTTON_CAPTION_CLIPPED: " + button.Text);
                            }
                            buttonChecks++;
                        }
                    }
                    // The view-specific validators run only for their matching entry.Key. All
                    // other views report 0 for those counts.
                    int designChecks = ValidateDesign83(form, entry.Key);
                    int viewportChecks = ValidateViewport831(form, entry.Key);
                    int conflictColumns = ValidateConflictColumns74(form);
                    // The konflik view fails unless its column validator counts at least 3
                    // columns.
                    if (entry.Key == "konflik" && conflictColumns < 3)
                    {
                        throw new Exception("CONFLICT_COLUMN_CHECK_MISSING");
                    }
                    int bandwidthChecks = entry.Key == "jaringan" ? ValidateBandwidthView75(form) : 0;
                    int pauseChecks = entry.Key == "jeda" ? ValidateNetworkView76(form) : 0;
                    int pairsChecks = entry.Key == "pasangan" ? ValidatePairsView77(form) : 0;
                    int cloudChecks = entry.Key == "salinan" ? ValidateCloudView78(form) : (entry.Key == "file-cloud" ? ValidateCloudFiles78(form) : 0);
                    int textChecks = entry.Key == "editor-teks" ? ValidateTextView79(form) : 0;
                    int photoChecks = entry.Key == "editor-foto" ? ValidatePhotoView80(form) : 0;
                    int explorerChecks = entry.Key == "explorer" ? ValidateExplorerView82(form) : 0;
                    // The column checks and the screenshot above happen before this expansion.
                    // Only the caption validation below sees the expanded state.
                    if (entry.Key == "konflik" && app.conflictExpand137 != null)
                    {
                        app.conflictExpand137();
                        form.PerformLayout();
                        form.Refresh();
                    }
                    List<object> conflictCaptions = entry.Key == "konflik" ? ValidateConflictCaptions822(form) : new List<object>();
                    float dpi;
                    using (var g = form.CreateGraphics())
                    {
                        dpi = g.DpiX;
                    }
                    // The true flags in this record are fixed because execution reaches this point
                    // only after those checks have passed.
                    captures.Add(new
                    {
                        view = entry.Key,
                        theme = dark ? "dark" : "light",
                        status = "PASS",
                        file = name,
                        dpi,
                        visible_controls = VisibleControls182(form),
                        unavailable_buttons_disabled = true,
                        design_structure_checks = designChecks,
                        viewport_checks = viewportChecks,
                        literal_captions_valid = true,
                        literal_caption_checks = controls.Count(c => c is Label || c is ButtonBase),
                        button_captions_fit = true,
                        button_caption_checks = buttonChecks,
                        conflict_column_checks = conflictColumns,
                        conflict_caption_checks = conflictCaptions.Count,
                        conflict_caption_metrics = conflictCaptions,
                        bandwidth_input_checks = bandwidthChecks,
                        network_pause_checks = pauseChecks,
                        pairs_checks = pairsChecks,
                        cloud_copy_checks = cloudChecks,
                        text_editor_checks = textChecks,
                        photo_editor_checks = photoChecks,
                        explorer_checks = explorerChecks,
                        frame_checks = frame,
                        system_dpi_layout = true
                    });
                    // captured is set only after the record has been added to captures.
                    captured = true;
                }
                catch (Exception ex)
                {
                    // The message is prefixed with the view and theme, and the original exception
                    // is kept as the inner exception.
                    failure = new Exception(entry.Key + "/" + (dark ? "dark" : "light") + ": " + ex.Message, ex);
                }
            }
            finally
            {
                // The form is closed on pass and on failure alike.
                form.Close();
            }
        }
    }
    async Task LoginFromWelcome29(Form welcome, string mode)
    {
        await Login(mode);
        // The screens switch to home only if Login left a non-empty workspace. Otherwise the
        // welcome form stays open.
        if (!string.IsNullOrEmpty(workspace))
        {
            welcome.Hide();
            ClearAccountWindows29();
            ShowHome29();
        }
    }
    /// <summary>
    /// Completes setup for the form it holds. If any awaited step throws, the form stays visible
    /// and the main window is not presented.
    /// </summary>
    sealed class SetupCompletion
    {
        public Form form;
        public Galrilor171 owner;
        public async Task Finish()
        {
            await owner.Session();
            await owner.EnsureWritable98(true);
            // Streaming is enabled only when stream161 is set, a mirror is configured, and that
            // mirror is not already streaming.
            if (owner.stream161)
            {
                SyncPair171 pair = owner.ConfiguredMirror87();
                if (pair != null && !pair.Streaming160)
                {
                    await owner.EnableStreaming160(pair);
                }
            }
            form.Hide();
            owner.PresentMain93();
        }
    }
    async Task SignOut29()
    {
        // Account windows are cleared and the login window is shown only after Logout completes.
        // If Logout throws, the current window stays open.
        await Logout();
        ClearAccountWindows29();
        Hide();
        ShowWindow29("login", () => Welcome83(false));
    }
}
