/*
 * Runs a fixed list of self-checks against layout, color, login-callback, status-text, popover,
 * drive and reminder helpers, then writes the outcome as JSON. Run builds a local test delegate
 * that runs each check body at once and records PASS, or FAIL with the exception message, and it
 * clears a shared ok flag on any failure, so one failing check never stops the rest. Checks assert
 * through Need, which throws on a false condition, and Reject, which expects an ArgumentException.
 * The report is written only after every check has run, and the return value follows the ok flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class UiTests93 {
    /// <summary>
    /// Every failed assertion carries the same message, so a FAIL entry names only the check, not
    /// which condition inside it failed.
    /// </summary>
    private static void Need(bool value) { if (!value) throw new Exception("ASSERTION_FAILED"); }
    /// <summary>
    /// ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException, so they
    /// count as a rejection too; any other exception escapes Reject and fails the check with its
    /// own message, and an action that returns normally fails through Need.
    /// </summary>
    private static void Reject(Action action) { bool rejected = false; try { action(); } catch (ArgumentException) { rejected = true; } Need(rejected); }
    /// <summary>
    /// Requires each block to fit the width and the three blocks to stack top to bottom as header,
    /// activity, footer inside ContentHeight, with no overlap and a non-empty activity area; only a
    /// plan that does not scroll must also end within the viewport height.
    /// </summary>
    private static void Fits(ActivityPlan93 p, int width, int height) {
        Need(p.Header.Right <= width && p.Activity.Right <= width && p.Footer.Right <= width);
        Need(p.Header.Bottom <= p.Activity.Top && p.Activity.Bottom <= p.Footer.Top && p.Footer.Bottom <= p.ContentHeight);
        Need(!p.Header.IntersectsWith(p.Activity) && !p.Footer.IntersectsWith(p.Activity) && p.Activity.Height > 0);
        if (!p.Scrolls) Need(p.Footer.Bottom <= height);
    }
    /// <summary>
    /// Turns an sRGB channel from 0 to 255 into linear light, with a straight segment for small
    /// values and a 2.4 power curve above; for example, 255 gives 1.0 and 0 gives 0.
    /// </summary>
    private static double Linear(byte b) { double s = b / 255.0; return s <= .04045 ? s / 12.92 : Math.Pow((s + .055) / 1.055, 2.4); }
    private static double Luminance(Color c) { return .2126 * Linear(c.R) + .7152 * Linear(c.G) + .0722 * Linear(c.B); }
    /// <summary>
    /// The ratio puts the lighter luminance on top, so argument order does not matter; it runs from
    /// 1 for equal colors to 21 for black on white, (1 + .05) / (0 + .05).
    /// </summary>
    private static double Contrast(Color a, Color b) { double x = Luminance(a), y = Luminance(b); return (Math.Max(x, y) + .05) / (Math.Min(x, y) + .05); }

    public static int Run(string path) {
        bool ok = true;
        var tests = new List<object>();
        // The delegate writes to ok and tests, which are shared with Run, and it runs each body
        // synchronously, so entries appear in the report in the order the checks are declared.
        Action<string, Action> test = delegate(string name, Action body) {
            try { body(); tests.Add(new { name = name, status = "PASS" }); }
            catch (Exception ex) { ok = false; tests.Add(new { name = name, status = "FAIL", error = ex.Message }); }
        };
        foreach (int dpi in new int[] { 96, 120, 144, 168, 192 }) {
            // The copy fixes this iteration's value for both delegates below, and the bodies run
            // at once inside test anyway.
            int d = dpi;
            test("measured_blocks_fit_at_dpi_" + d, delegate {
                // Every size is scaled as value * dpi / 96 with integer division, so fractions are
                // cut off; at 144 dpi the window is 660 by 975 and 17 becomes 25, not 25.5.
                Size s = new Size(440 * d / 96, 650 * d / 96);
                ActivityPlan93 p = ActivityLayout93.Arrange(s, 16 * d / 96, 17 * d / 96, 180 * d / 96, 184 * d / 96, 96 * d / 96, 12 * d / 96);
                // Header and footer heights must come back exactly as measured, so Arrange may not
                // shrink them when the window is tall enough.
                Fits(p, s.Width, s.Height); Need(!p.Scrolls && p.Header.Height == 180 * d / 96 && p.Footer.Height == 184 * d / 96);
            });
            test("short_window_keeps_all_blocks_scroll_reachable_at_dpi_" + d, delegate {
                // At 96 dpi a 220 header, 96 activity and 184 footer add up to 500 before any
                // spacing, more than the 420-pixel window, so the plan has to scroll.
                Size s = new Size(440 * d / 96, 420 * d / 96);
                ActivityPlan93 p = ActivityLayout93.Arrange(s, 16 * d / 96, 17 * d / 96, 220 * d / 96, 184 * d / 96, 96 * d / 96, 12 * d / 96);
                Fits(p, s.Width, s.Height); Need(p.Scrolls && p.Activity.Height == 96 * d / 96 && p.Footer.Height == 184 * d / 96);
                // When scrolled to the end, the visible part starts ContentHeight minus the window
                // height from the top; the footer must lie wholly inside that view.
                int visibleTop = p.ContentHeight - s.Height;
                Need(p.Footer.Bottom - visibleTop <= s.Height && 0 <= p.Footer.Top - visibleTop);
            });
        }
        test("wrapped_status_increases_header_without_covering_activity", delegate {
            // The same window with a header 120 pixels taller must push the activity block down by
            // exactly 120 and leave the footer in place, so the activity area gets the shorter
            // height.
            ActivityPlan93 a = ActivityLayout93.Arrange(new Size(440, 650), 16, 17, 120, 180, 96, 12);
            ActivityPlan93 b = ActivityLayout93.Arrange(new Size(440, 650), 16, 17, 240, 180, 96, 12);
            Need(b.Activity.Top - a.Activity.Top == 120 && a.Footer == b.Footer); Fits(b, 440, 650);
        });
        test("large_quota_and_single_column_buttons_keep_full_footer", delegate {
            // A 340-pixel footer in a 480-pixel window cannot fit beside the header, so the check
            // expects scrolling with the footer kept at its full height instead of clipped.
            ActivityPlan93 p = ActivityLayout93.Arrange(new Size(320, 480), 16, 17, 220, 340, 96, 12);
            Fits(p, 320, 480); Need(p.Scrolls && p.Footer.Height == 340);
        });
        // Arrange is called for a tall, then a short, then the same tall size; identical first and
        // last plans show that no height carries over from one call to the next.
        test("resize_roundtrip_has_no_accumulated_height", delegate {
            ActivityPlan93 first = ActivityLayout93.Arrange(new Size(440, 650), 16, 17, 180, 184, 96, 12);
            ActivityLayout93.Arrange(new Size(440, 420), 16, 17, 220, 184, 96, 12);
            ActivityPlan93 again = ActivityLayout93.Arrange(new Size(440, 650), 16, 17, 180, 184, 96, 12);
            Need(first.Header == again.Header && first.Activity == again.Activity && first.Footer == again.Footer);
        });
        test("narrow_actions_use_one_column_without_shrinking_captions", delegate {
            // Two columns need 2 × 150 + 8 = 308 pixels, so 307 still gives one column and 308
            // gives two; buttons keep their full width rather than shrinking to fit.
            Need(ActivityLayout93.Columns(295, 150, 8) == 1 && ActivityLayout93.Columns(307, 150, 8) == 1 && ActivityLayout93.Columns(308, 150, 8) == 2);
        });
        test("tiny_viewport_keeps_positive_scrollable_geometry", delegate {
            // Even a 1 by 1 viewport must give a scrolling plan with positive blocks, and the
            // footer keeps the one-pixel width.
            ActivityPlan93 p = ActivityLayout93.Arrange(new Size(1, 1), 16, 17, 20, 20, 20, 12);
            Fits(p, 1, 1); Need(p.Scrolls && p.Footer.Width == 1);
        });
        test("invalid_and_overflow_dimensions_rejected", delegate {
            Reject(delegate { ActivityLayout93.Arrange(Size.Empty, 16, 17, 20, 20, 20, 12); });
            Reject(delegate { ActivityLayout93.Arrange(new Size(440, 650), -1, 17, 20, 20, 20, 12); });
            // A margin of int.MaxValue would overflow any sum of sizes, so Arrange must reject it
            // rather than return wrapped negative geometry.
            Reject(delegate { ActivityLayout93.Arrange(new Size(440, 650), int.MaxValue, 17, 20, 20, 20, 12); });
            Reject(delegate { ActivityLayout93.Columns(100, 0, 8); });
        });
        // Covers all four pairs of theme and selection, each reported as its own check, against a
        // minimum ratio of 4.5.
        foreach (bool dark in new bool[] { false, true }) foreach (bool selected in new bool[] { false, true }) {
            bool d = dark, s = selected;
            test("navigation_text_contrast_" + (d ? "dark" : "light") + "_" + (s ? "selected" : "idle"), delegate {
                Need(Contrast(ThemePalette93.Foreground(d, s), ThemePalette93.Background(d, s)) >= 4.5);
            });
        }
        test("screenshot_dark_on_dark_color_pair_is_rejected", delegate {
            // A pair of dark blues must score under 2.0, which shows the Contrast helper really
            // fails near-invisible text instead of passing every pair.
            Need(Contrast(Color.FromArgb(12, 30, 45), Color.FromArgb(30, 41, 59)) < 2.0);
        });
        test("switching_theme_and_selection_resolves_both_colors", delegate {
            // Walking the theme and selection flags back and forth checks that each call gives its
            // colors from its own arguments and not from the previous call.
            foreach (bool dark in new bool[] { false, true, false })
            foreach (bool selected in new bool[] { true, false, true })
                Need(Contrast(ThemePalette93.Foreground(dark, selected), ThemePalette93.Background(dark, selected)) >= 4.5);
        });
        test("r90_owned_drive_marker_is_safe_on_upgrade", delegate {
            // A fresh folder under the temp path with a GUID in its name keeps runs apart, and the
            // finally block deletes it with its contents even when an assertion fails.
            string d = Path.Combine(Path.GetTempPath(), "galrilor-status93-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d);
            try {
                // The marker is written in the older three-line form; it must still be seen as
                // owned, its third line must not count as blocked, and only Save with true may
                // mark it blocked.
                File.WriteAllText(Path.Combine(d, "drive-status91.txt"), "galrilor-drive-status91\n182.3.31\nDRIVER_BLOCKED_1275\n");
                Need(DriveStatus91.IsOwned(d) && !DriveStatus91.IsBlocked(d)); DriveStatus91.Save(d, true); Need(DriveStatus91.IsBlocked(d));
            } finally { Directory.Delete(d, true); }
        });
        test("callback_success_redirect_is_fixed_https_without_credentials", delegate {
            // The success page is a bare 303 redirect to a fixed https address, and none of the
            // code, state or token values may appear anywhere in the response.
            string text = Encoding.UTF8.GetString(LoginCallback93.Response(303));
            Need(text.StartsWith("HTTP/1.1 303 See Other\r\n")
                && text.Contains("\r\nLocation: https://my.galrilor.example/\r\n")
                && !text.Contains("code=") && !text.Contains("state=") && !text.Contains("token="));
        });
        test("callback_never_leaks_referrer_or_caches_auth_response", delegate {
            // Success, bad-request and server-error responses must all carry the same no-referrer,
            // no-store and nosniff headers.
            foreach (int code in new int[] { 303, 400, 500 }) {
                string text = Encoding.UTF8.GetString(LoginCallback93.Response(code));
                Need(text.Contains("Referrer-Policy: no-referrer\r\n") && text.Contains("Cache-Control: no-store, max-age=0\r\n") && text.Contains("X-Content-Type-Options: nosniff\r\n"));
            }
        });
        test("invalid_or_failed_callback_does_not_redirect", delegate {
            foreach (int code in new int[] { 400, 500 }) Need(!Encoding.UTF8.GetString(LoginCallback93.Response(code)).Contains("Location:"));
            // Response accepts only the codes it knows; 200 must raise an ArgumentException.
            Reject(delegate { LoginCallback93.Response(200); });
        });
        test("callback_content_length_matches_utf8_body", delegate {
            foreach (int code in new int[] { 303, 400, 500 }) {
                byte[] response = LoginCallback93.Response(code);
                string text = Encoding.UTF8.GetString(response);
                // Headers end at the first blank line; the declared Content-Length must equal the
                // body's UTF-8 byte count, which is larger than its character count whenever the
                // body holds characters such as the ellipsis, three bytes each in UTF-8.
                int split = text.IndexOf("\r\n\r\n"); string body = text.Substring(split + 4);
                Need(text.Substring(0, split).Contains("Content-Length: " + Encoding.UTF8.GetByteCount(body)));
            }
        });
        test("callback_waits_for_session_persistence_before_redirect", delegate {
            // The save stays pending until SetResult, so the check can see that Complete has
            // neither finished nor sent anything while the session is still being stored.
            TaskCompletionSource<bool> saved = new TaskCompletionSource<bool>();
            int sends = 0;
            Task task = LoginCallback93.Complete(delegate { return saved.Task; }, delegate(byte[] bytes) {
                // Any send must come after the save has finished and must be the 303 redirect; a
                // failed Need here throws inside Complete and fails the check.
                sends++; Need(saved.Task.IsCompleted && Encoding.UTF8.GetString(bytes).StartsWith("HTTP/1.1 303"));
                return Task.FromResult(0);
            });
            // GetResult waits for Complete to finish after the save succeeds, after which exactly
            // one response must have been sent.
            Need(!task.IsCompleted && sends == 0); saved.SetResult(true); task.GetAwaiter().GetResult(); Need(sends == 1);
        });
        test("token_or_disk_failure_returns_failure_and_preserves_original_error", delegate {
            IOException original = new IOException("TEST_SAVE_FAILURE");
            int sends = 0; bool preserved = false;
            try {
                // The save delegate throws at once instead of returning a faulted task; because
                // the call sits inside try, the catch works whether Complete throws directly or
                // through its task.
                LoginCallback93.Complete(delegate { throw original; }, delegate(byte[] bytes) {
                    sends++; Need(Encoding.UTF8.GetString(bytes).StartsWith("HTTP/1.1 500"));
                    return Task.FromResult(0);
                }).GetAwaiter().GetResult();
            } catch (IOException thrown) { preserved = object.ReferenceEquals(thrown, original); }
            // Complete must send a single 500 page and then rethrow the same exception object, not
            // a wrapper, so the caller still sees the first error.
            Need(preserved && sends == 1);
        });
        test("closing_browser_does_not_undo_saved_desktop_login", delegate {
            bool saved = false;
            // The send fails after the save succeeded; if Complete let that IOException through,
            // GetResult would throw and fail the check.
            LoginCallback93.Complete(delegate { saved = true; return Task.FromResult(0); },
                delegate(byte[] bytes) { throw new IOException("BROWSER_CLOSED"); }).GetAwaiter().GetResult();
            Need(saved);
        });
        test("home_signed_out_never_claims_backup_running", delegate {
            // With the first flag false, the sign-in prompt wins even though both counts are 3.
            Need(HomeState93.Sync(false, false, false, false, 3, 3) == "Masuk untuk menghubungkan akun");
        });
        test("home_no_selected_folders_requests_setup", delegate {
            Need(HomeState93.Sync(true, false, false, false, 0, 0) == "Pilih folder untuk backup otomatis");
        });
        test("home_all_folders_paused_is_explicit", delegate {
            // The fifth and sixth arguments 3 and 0 give the paused text, while 0 and 0 above give
            // the folder-setup prompt, so the two cases stay separate.
            Need(HomeState93.Sync(true, false, false, false, 3, 0) == "Sinkronisasi dijeda");
        });
        test("home_network_pause_is_not_up_to_date", delegate {
            // With the fourth flag set, the network-wait text is shown instead of the ordinary
            // backup-active text.
            Need(HomeState93.Sync(true, false, false, true, 3, 2) == "Menunggu koneksi yang diizinkan");
        });
        test("home_transferring_and_config_error_are_distinct", delegate {
            Need(HomeState93.Sync(true, false, true, false, 3, 2) == "Menyinkronkan file…");
            // The second flag, a configuration problem, gives its own text, apart from the
            // transfer text that the third flag gives.
            Need(HomeState93.Sync(true, true, false, false, 3, 2) == "Pengaturan folder perlu diperiksa");
        });
        test("home_enabled_backup_does_not_claim_all_files_synced", delegate {
            Need(HomeState93.Sync(true, false, false, false, 3, 2) == "Backup otomatis aktif");
        });
        test("customer_activity_excludes_approval_code_and_account_diagnostics", delegate {
            // Activity returns null for lines that must stay off the customer's screen: approval
            // codes, account details and driver paths.
            Need(HomeState93.Activity("Kode persetujuan perangkat: 123456") == null
                && HomeState93.Activity("Akun aktif: private@example.invalid") == null
                && HomeState93.Activity("Driver path: C:\\Windows\\system32\\drivers\\dokan2.sys") == null);
        });
        test("customer_activity_keeps_actual_file_name_and_hides_error_detail", delegate {
            Need(HomeState93.Activity("Tersimpan: laporan.xlsx") == "Tersimpan: laporan.xlsx");
            // A failure line is replaced with wording that drops the diagnostic text after the
            // prefix.
            Need(!HomeState93.Activity("BELUM LULUS: private diagnostic").Contains("private"));
        });
        test("customer_sync_download_is_shown_as_actual_activity", delegate {
            Need(HomeState93.Activity("Tersinkron ke PC: folder/file.txt") == "Tersinkron ke PC: folder/file.txt");
        });
        test("home_retry_and_conflict_reports_cannot_look_successful", delegate {
            Need(HomeState93.Issue(new SyncReport171 { Status = "RETRY_PENDING" }) != "");
            // Counts go into the sentence as numbers; every status other than SYNC_OK must give
            // non-empty text so the home screen never looks clean while work is left.
            Need(HomeState93.Issue(new SyncReport171 { Status = "ATTENTION", Attention = 2 }) == "2 item perlu perhatian.");
            Need(HomeState93.Issue(new SyncReport171 { Status = "CONFLICT_COPIES_SAVED", Conflicts = 1 }) == "1 salinan konflik disimpan.");
            Need(HomeState93.Issue(new SyncReport171 { Status = "SYNC_OK" }) == "");
        });
        test("avatar_initials_come_from_the_account_only", delegate {
            // Initials come from the part before the @: a dotted name gives the first letter of
            // each part, one word gives its first two letters, one character gives one letter.
            Need(Initials126.Of("azra@contoh.example") == "AZ");
            Need(Initials126.Of("ratna.dian@contoh.example") == "RD");
            Need(Initials126.Of("a@contoh.example") == "A");
        });
        test("avatar_initials_never_split_symbols_or_invent_a_name", delegate {
            // Empty before the @: never guess; a surrogate pair: never split a symbol.
            Need(Initials126.Of("") == "SK" && Initials126.Of(null) == "SK" && Initials126.Of("@contoh.example") == "SK"
                && Initials126.Of("😀@contoh.example") == "SK");
        });
        // The part before the first colon becomes Status and the path after it is split at its
        // last separator, slash or backslash, into Title and Detail; both success prefixes give
        // Tone 1.
        test("activity_row_separates_file_folder_and_status", delegate {
            ActivityRow126 row = ActivityRow126.Parse("Tersinkron ke PC: folder/sub/file.txt");
            Need(row.Title == "file.txt" && row.Detail == "folder/sub");
            Need(row.Status == "Tersinkron ke PC" && row.Tone == 1);
            ActivityRow126 saved = ActivityRow126.Parse("Tersimpan: C:\\Data\\laporan.xlsx");
            Need(saved.Title == "laporan.xlsx" && saved.Detail == "C:\\Data" && saved.Tone == 1);
        });
        test("activity_row_keeps_plain_notes_whole", delegate {
            ActivityRow126 row = ActivityRow126.Parse("Akun berhasil terhubung.");
            // A line with no status prefix stays whole in Title with Tone 0, and null gives an
            // empty Title instead of throwing.
            Need(row.Title == "Akun berhasil terhubung." && row.Status == "" && row.Detail == "" && row.Tone == 0);
            Need(ActivityRow126.Parse(null).Title == "");
        });
        test("activity_row_never_paints_a_failure_as_success", delegate {
            ActivityRow126 row = ActivityRow126.Parse("Operasi belum selesai. Buka Rincian untuk melihat penyebabnya.");
            // Failure wording gives Tone 2 with no status, and a preparing line stays neutral at
            // Tone 0 instead of counting as success.
            Need(row.Tone == 2 && row.Status == "");
            Need(ActivityRow126.Parse("Menyiapkan isi Explorer: a.txt").Tone == 0);
        });
        test("popover_above_tray_stays_inside_work_area", delegate {
            Rectangle work = new Rectangle(0, 0, 1920, 1040);
            // The expected numbers fit X = pointer X − width + 24 = 1424; below the pointer would
            // end past the work area, so the popover goes above and its bottom is held 12 inside
            // it, 1040 − 12 − 663 = 365.
            Point p = PopoverPlace126.At(new Point(1800, 1060), new Size(400, 663), work, 12, 24, 16);
            Need(p.X == 1424 && p.Y == 365);
            Need(work.Contains(new Rectangle(p, new Size(400, 663))));
        });
        test("popover_from_account_button_opens_under_pointer", delegate {
            Point p = PopoverPlace126.At(new Point(900, 80), new Size(380, 640), new Rectangle(0, 0, 1920, 1040), 12, 24, 16);
            // When there is room below, it opens 16 under the pointer, 80 + 16 = 96, with X = 900
            // − 380 + 24 = 544.
            Need(p.X == 544 && p.Y == 96);
        });
        test("popover_near_left_edge_and_second_monitor_stay_on_screen", delegate {
            // Near the left edge the same formula gives 20 − 400 + 24 = −356, so X is held at the
            // 12-pixel margin.
            Need(PopoverPlace126.At(new Point(20, 300), new Size(400, 663), new Rectangle(0, 0, 1920, 1040), 12, 24, 16).X == 12);
            Rectangle second = new Rectangle(-1920, 0, 1920, 1040);
            // A monitor left of the primary one has negative coordinates, so clamping must use
            // that work area's own left edge, not zero.
            Point p = PopoverPlace126.At(new Point(-100, 1030), new Size(400, 663), second, 12, 24, 16);
            Need(second.Contains(new Rectangle(p, new Size(400, 663))));
        });
        test("popover_taller_than_screen_keeps_its_top_reachable", delegate {
            // A popover taller than the work area is pinned at the top margin so its header stays
            // reachable.
            Need(PopoverPlace126.At(new Point(500, 500), new Size(400, 900), new Rectangle(0, 0, 1280, 720), 12, 24, 16).Y == 12);
        });
        test("popover_rejects_invalid_geometry", delegate {
            // An empty popover size or an empty work area must be rejected.
            Reject(delegate { PopoverPlace126.At(Point.Empty, Size.Empty, new Rectangle(0, 0, 10, 10), 0, 0, 0); });
            Reject(delegate { PopoverPlace126.At(Point.Empty, new Size(1, 1), Rectangle.Empty, 0, 0, 0); });
        });
        test("main153_transfer_rows_use_board_words", delegate {
            // now is local while Completed is stored in UTC, so the right-hand time label must
            // convert back to local time to read 10.00.
            DateTime now = new DateTime(2026, 11, 3, 10, 0, 0, DateTimeKind.Local);
            MainRow153 done = MainState153.FromTransfer(new TransferItem98 { Path = "Proyek/Laporan Q3.pdf",
                Folder = "File saya", Size = 12582912, Completed = now.ToUniversalTime(), Status = "Berhasil diunggah" }, now);
            // 12582912 bytes is 12 × 1048576, shown as 12 MB; a finished upload goes to group 1
            // with the saved status and success tone.
            Need(done.Name == "Laporan Q3.pdf" && done.Status == "Tersimpan" && done.Tone == 1
                && done.Group == 1 && done.Sub.Contains("File saya") && done.Sub.Contains("12 MB") && done.Right == "10.00");
            // The waiting-for-scan prefix is stripped from the path so only the file name remains,
            // and the row goes to group 0; a Size of −1 is used for an unknown size.
            MainRow153 scan = MainState153.FromTransfer(new TransferItem98 { Path = "Menunggu pemeriksaan server: Lapangan/Foto 012.jpg",
                Folder = "File saya", Size = -1, Completed = now.ToUniversalTime(), Pending100 = true }, now);
            Need(scan.Name == "Foto 012.jpg" && scan.Status == "Sedang dipindai" && scan.Group == 0);
            MainRow153 blocked = MainState153.FromTransfer(new TransferItem98 { Path = "Nama terlalu panjang: A/b.txt",
                Folder = "F", Size = -1, Completed = now.ToUniversalTime(), Attention100 = true }, now);
            // An attention item needs action and offers the view action, with the name taken after
            // the prefix.
            Need(blocked.NeedsAction && blocked.Action == "Lihat" && blocked.Name == "b.txt");
        });
        test("main153_progress_row_reports_measured_bytes_only", delegate {
            // No path, no byte counts: not a transfer, shows nothing rather than a ghost.
            Need(MainState153.FromProgress(new SyncProgressState100 { Phase = "Memeriksa", Path = "", Folder = "F" }) == null);
            MainRow153 up = MainState153.FromProgress(new SyncProgressState100 { Phase = "Mengunggah",
                Path = "A/x.bin", Folder = "F", Bytes = 524288, Length = 1048576 });
            // 524288 of 1048576 bytes is 0.5, shown as 50% and as 512 KB of 1 MB.
            Need(up.Right == "50%" && Math.Abs(up.Progress - 0.5f) < 0.001 && up.Sub.Contains("512 KB dari 1 MB"));
            // Unknown length: the bar stays indeterminate instead of faking a percentage.
            MainRow153 down = MainState153.FromProgress(new SyncProgressState100 { Phase = "Mengunduh",
                Path = "A/y.bin", Folder = "F" });
            // With Bytes and Length left at zero, Progress is negative and Right empty, so no
            // percentage is made up.
            Need(down.Progress < 0f && down.Right == "");
        });
        test("main153_time_labels", delegate {
            DateTime now = new DateTime(2026, 11, 4, 9, 0, 0, DateTimeKind.Local);
            // Same-day times use an hour.minute form with a dot, the day before gets a fixed word,
            // and DateTime.MinValue stands for no time and gives an empty label.
            Need(MainState153.When(new DateTime(2026, 11, 4, 8, 5, 0, DateTimeKind.Local), now) == "08.05");
            Need(MainState153.When(new DateTime(2026, 11, 3, 8, 5, 0, DateTimeKind.Local), now) == "Kemarin");
            Need(MainState153.When(DateTime.MinValue, now) == "");
        });
        test("main153_tray_rows_roundtrip", delegate {
            // Encode must write a line that Parse reads back with every field, progress included,
            // so the tray and the main window share one row format.
            ActivityRow126 row = ActivityRow126.Parse(MainState153.Encode(new MainRow153 { Name = "a.pdf",
                Sub = "Proyek · 3,4 GB", Status = "Tersimpan", Tone = 1, Progress = .25f }));
            Need(row.Title == "a.pdf" && row.Detail == "Proyek · 3,4 GB" && row.Status == "Tersimpan"
                && row.Tone == 1 && Math.Abs(row.Progress - .25f) < .001);
            // A legacy "verb: name" line still parses and keeps no bar.
            ActivityRow126 legacy = ActivityRow126.Parse("Tersimpan: Dokumen/a.pdf");
            Need(legacy.Title == "a.pdf" && legacy.Detail == "Dokumen" && legacy.Progress < 0f);
        });
        test("drive155_leftover_dokan_letter_is_reusable", delegate {
            // LeftoverVolume155 reads UTF-16 bytes, so Encoding.Unicode is used to build each
            // sample.
            byte[] dokan = Encoding.Unicode.GetBytes(@"\Device\Volume{d6cc17c5-1732-4085-bce7-964f1e9f5de9}");
            Need(WindowsDriveHost84.LeftoverVolume155(dokan));
            Need(!WindowsDriveHost84.LeftoverVolume155(Encoding.Unicode.GetBytes(
                @"\??\SCSI#CdRom&Ven_Msft&Prod_Virtual_DVD-ROM#1&2afd7d61&0&000001#{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}")));
            // Random bytes and null must both be refused instead of throwing.
            Need(!WindowsDriveHost84.LeftoverVolume155(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }));
            Need(!WindowsDriveHost84.LeftoverVolume155(null));
        });
        test("drive155_windows_system_folders_refused_at_root", delegate {
            Need(VolumeFiles88.SystemFolder155("$Recycle.Bin"));
            Need(VolumeFiles88.SystemFolder155("System Volume Information"));
            Need(!VolumeFiles88.SystemFolder155("File saya"));
            // Only exact system folder names match; a name that only shares part of one, such as
            // Recycle, is allowed.
            Need(!VolumeFiles88.SystemFolder155("Recycle"));
        });
        // Needs the Windows user SID (WindowsIdentity.User), so it only runs on Windows NT; elsewhere a
        // NOT_RUN entry is recorded without changing ok.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        test("drive155_volume_descriptor_is_owner_and_system_only", delegate {
            System.Security.AccessControl.RawSecurityDescriptor d = DokanVolume88.OwnerOnly155();
            string sddl = d.GetSddlForm(System.Security.AccessControl.AccessControlSections.All);
            string owner = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            // FA grants full file access; only the current user's SID and SY, Local System, may
            // hold it.
            Need(sddl.Contains("(A;;FA;;;" + owner + ")") && sddl.Contains("(A;;FA;;;SY)"));
            // Nobody else, and nothing inheriting into the files kept inside the volume.
            Need(sddl.Contains("D:P") && !sddl.Contains(";;;WD)") && !sddl.Contains(";;;BU)"));
            // The binary descriptor must stay within 0x4000 bytes.
            Need(d.BinaryLength <= 0x4000);
        });
        else tests.Add(new { name = "drive155_volume_descriptor_is_owner_and_system_only", status = "NOT_RUN_NON_WINDOWS" });
        test("notice157_quota_once_a_day_from_90_percent", delegate {
            DateTime now = new DateTime(2026, 11, 4, 12, 0, 0, DateTimeKind.Utc);
            // The arguments are used, total, the last time shown as an "o" round-trip string, and
            // now; the threshold is 90 of 100, so 89 stays silent.
            Need(!Notice157.QuotaDue(89, 100, "", now));
            Need(Notice157.QuotaDue(90, 100, "", now));          // 90% and no day on record
            Need(!Notice157.QuotaDue(95, 100, now.AddHours(-2).ToString("o"), now));  // shown today already
            Need(Notice157.QuotaDue(95, 100, now.AddHours(-25).ToString("o"), now));  // a day has passed
            // A total of zero means the quota is unknown, and no percentage is worked out.
            Need(!Notice157.QuotaDue(5, 0, "", now));            // unknown quota: silent
        });
        test("notice157_attention_only_when_rising", delegate {
            // Only a strict rise counts: 0 to 3 notifies, while equal or falling counts and zero
            // to zero stay silent.
            Need(Notice157.AttentionRose(0, 3));
            Need(!Notice157.AttentionRose(3, 3));                // unchanged
            Need(!Notice157.AttentionRose(4, 2));                // went down
            Need(!Notice157.AttentionRose(0, 0));
        });
        test("selected_navigation_uses_design_tokens", delegate {
            Color light = ThemePalette93.Background(false, true);
            // Colors are compared through ToArgb because Color equality also looks at whether a
            // color is named, which would fail for equal RGB values.
            Need(light.ToArgb() == Color.FromArgb(221, 239, 252).ToArgb() && ThemePalette93.Foreground(false, true).ToArgb() == Color.FromArgb(6, 90, 147).ToArgb());
            Color dark = ThemePalette93.Background(true, true);
            Need(dark.ToArgb() == Color.FromArgb(16, 48, 73).ToArgb() && ThemePalette93.Foreground(true, true).ToArgb() == Color.FromArgb(166, 223, 252).ToArgb());
        });
        // The report is written after all checks, failed ones included, as UTF-8 without a
        // byte-order mark; a write error here is not caught and escapes Run.
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(new {
            schema = "galrilor-ui93-tests", status = ok ? "PASS" : "FAIL",
            scope = "portable layout geometry, palette contrast, marker upgrade, callback transaction/HTTP response, home status; not Windows rendering or live login",
            native_windows_tested = false, tests = tests
        }), new UTF8Encoding(false));
        // The exit code comes only from ok, which any failing check cleared.
        return ok ? 0 : 1;
    }
}
