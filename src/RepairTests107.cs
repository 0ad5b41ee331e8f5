/*
 * Runs a self-test suite, writes the results as JSON to the given path, and returns 0 if every
 * test passed or 1 otherwise. Each test is a delegate run through a local recorder that logs PASS
 * or FAIL with the exception text, so one failure does not stop the rest. The tests exercise
 * several areas: PairControls107.Set for pausing and resuming pairs, BackgroundBackup95.Configure
 * against an in-memory Host that counts its calls, PreviousBackupHost107.Matches on temporary
 * directories, a message's wording, and UiMetrics107.ButtonHeight across DPI values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class RepairTests107 {
  private static void Need(bool ok) { if (!ok) throw new Exception("ASSERTION_FAILED"); }

  /// <summary>
  /// PairId and RemoteName both take the given name. The account and workspace default to "a" and
  /// "w", which are the identity most tests pass to Set.
  /// </summary>
  private static SyncPair171 Pair(string name, bool enabled, string account = "a", string workspace = "w") {
    return new SyncPair171 { PairId = name, RemoteName = name, Account = account, Workspace = workspace, Enabled = enabled };
  }

  public static int Run(string path) {
    int failed = 0;
    List<object> tests = new List<object>();
    // Every exception is caught here, including the one Need throws, and increments the shared
    // failed counter.
    Action<string, Action> test = delegate(string name, Action run) {
      try { run(); tests.Add(new { name = name, status = "PASS" }); }
      catch (Exception ex) { failed++; tests.Add(new { name = name, status = "FAIL", error = ex.ToString() }); }
    };
    test("pause_only_current_account_and_workspace", delegate {
      SyncPair171 one = Pair("one", true, "a", "w"), two = Pair("two", true, "other", "w"),
        three = Pair("three", true, "a", "other");
      int saves = 0;
      // Set receives the pairs, account, workspace, target flag, a per-pair validator and a save
      // callback. Because the validator throws, the test proves that pausing never validates, and
      // exactly one save must happen.
      PairControls107.Set(new[] { one, two, three }, "a", "w", false,
        delegate(SyncPair171 p) { throw new Exception("pause must not validate offline root"); },
        delegate { saves++; });
      Need(!one.Enabled && two.Enabled && three.Enabled && saves == 1);
    });
    test("unavailable_root_does_not_block_healthy_resume", delegate {
      SyncPair171 healthy = Pair("healthy", false, "a", "w"), missing = Pair("missing", false, "a", "w"),
        denied = Pair("denied", false, "a", "w");
      // The returned list should hold one entry per pair whose validator threw IOException or
      // UnauthorizedAccessException. The healthy pair must still be enabled.
      List<string> failures = PairControls107.Set(new[] { healthy, missing, denied }, "a", "w", true,
        delegate(SyncPair171 p) {
          if (p == missing) throw new IOException("missing");
          if (p == denied) throw new UnauthorizedAccessException();
        }, delegate { });
      Need(healthy.Enabled && !missing.Enabled && !denied.Enabled && failures.Count == 2);
    });
    test("failed_save_restores_mixed_previous_flags", delegate {
      SyncPair171 one = Pair("one", true, "a", "w"), two = Pair("two", false, "a", "w");
      try {
        // The save throws, so Set must rethrow the IOException after putting each pair back to its
        // own earlier flag, here true and false respectively.
        PairControls107.Set(new[] { one, two }, "a", "w", false, delegate { }, delegate { throw new IOException("disk full"); });
        throw new Exception("not rejected");
      } catch (IOException) { }
      Need(one.Enabled && !two.Enabled);
    });
    test("unexpected_validation_failure_rolls_back_prior_root", delegate {
      SyncPair171 one = Pair("one", false, "a", "w"), two = Pair("two", false, "a", "w");
      int saves = 0;
      // An exception type outside the handled failures must propagate, undo the pair already
      // enabled before it, and skip saving.
      try { PairControls107.Set(new[] { one, two }, "a", "w", true,
        delegate(SyncPair171 p) { if (p == two) throw new InvalidOperationException(); },
        delegate { saves++; });
      } catch (InvalidOperationException) { }
      Need(!one.Enabled && !two.Enabled && saves == 0);
    });
    test("resume_does_not_enable_other_account", delegate {
      SyncPair171 one = Pair("one", false, "a", "w"), other = Pair("two", false, "other", "w");
      PairControls107.Set(new[] { one, other }, "a", "w", true, delegate { }, delegate { });
      Need(one.Enabled && !other.Enabled);
    });
    test("missing_identity_never_persists", delegate {
      int writes = 0;
      try {
        // An empty account must be rejected with IOException before the save callback runs.
        PairControls107.Set(new[] { Pair("one", true, "a", "w") }, "", "w", false,
          delegate { }, delegate { writes++; });
        throw new Exception("not rejected");
      } catch (IOException) { }
      Need(writes == 0);
    });
    test("old_owned_background_host_migrates_without_running_or_enabling", delegate {
      Host host = new Host();
      host.Old();
      host.Task.Enabled = false;
      // After Old(), the task points at the older executable in background form. Migrating must
      // rewrite the XML once, back up the original once, keep the task disabled, and neither run
      // nor enable it.
      Need(BackgroundBackup95.Configure(host, host.Context, true) == "BACKGROUND_ENABLED" && host.Writes == 1 &&
        host.Backups == 1 && !host.Task.Enabled && host.Runs == 0 && host.Enables == 0 &&
        BackgroundBackup95.IsBackground(host.Task, host.Context));
    });
    test("old_running_host_waits_without_change", delegate {
      Host host = new Host();
      host.Old();
      // With State set to 4, Configure is expected to report RUNNING and touch nothing.
      host.Task.State = 4;
      Need(BackgroundBackup95.Configure(host, host.Context, true) == "RUNNING" && host.Writes == 0 && host.Backups == 0);
    });
    test("old_host_can_restore_original_action", delegate {
      Host host = new Host();
      host.Old();
      Need(BackgroundBackup95.Configure(host, host.Context, false) == "ORIGINAL_RESTORED" && host.Writes == 1 &&
        !BackgroundBackup95.IsBackground(host.Task, host.Context));
    });
    test("unknown_previous_host_rejected", delegate {
      Host host = new Host();
      host.Old();
      // Replacing the predicate with one that accepts no path makes the older executable
      // unrecognised.
      host.Context.PreviousHost107 = delegate(string p) { return false; };
      try {
        BackgroundBackup95.Configure(host, host.Context, true);
        throw new Exception("not rejected");
      } catch (IOException) { }
      Need(host.Writes == 0);
    });
    test("old_host_extra_arguments_rejected", delegate {
      Host host = new Host();
      host.Old();
      // Appending an argument after the background flag makes the command line differ from the
      // expected form.
      host.Task.Xml = host.Task.Xml.Replace("--run-backup-background95", "--run-backup-background95 --extra");
      try {
        BackgroundBackup95.Configure(host, host.Context, true);
        throw new Exception("not rejected");
      } catch (IOException) { }
      Need(host.Writes == 0);
    });
    test("missing_previous_host_and_unowned_directory_rejected", delegate {
      Need(!PreviousBackupHost107.Matches(Path.GetTempPath(), Path.Combine(Path.GetTempPath(), "unknown", "Galrilor.exe")));
    });
    test("installed_host_requires_matching_file_version_and_both_markers", delegate {
      // A unique directory under the temp path; the finally block deletes it even if an assertion
      // fails.
      string root = Path.Combine(Path.GetTempPath(), "galrilor-host107-" + Guid.NewGuid().ToString("N"));
      string current = Path.Combine(root, "versions", "182.3.66");
      Directory.CreateDirectory(current);
      try {
        string executable = Path.Combine(current, "Galrilor.exe");
        // Copies the running test assembly so the executable is a real file with a file version.
        File.Copy(Assembly.GetExecutingAssembly().Location, executable);
        // Both markers hold the same text: product.id at the root and version.id in the version
        // directory.
        File.WriteAllText(Path.Combine(root, "product.id"), "galrilor-desktop-per-user-v1");
        File.WriteAllText(Path.Combine(current, "version.id"), "galrilor-desktop-per-user-v1");
        Need(PreviousBackupHost107.Matches(root, executable));
        string older = Path.Combine(root, "versions", "182.3.38");
        Directory.CreateDirectory(older);
        File.Copy(executable, Path.Combine(older, "Galrilor.exe"));
        File.WriteAllText(Path.Combine(older, "version.id"), "galrilor-desktop-per-user-v1");
        // The identical file placed under the older directory name is expected not to match.
        Need(!PreviousBackupHost107.Matches(root, Path.Combine(older, "Galrilor.exe")));
        File.WriteAllText(Path.Combine(current, "version.id"), "another product");
        Need(!PreviousBackupHost107.Matches(root, executable));
      } finally { Directory.Delete(root, true); }
    });
    test("backup_permission_error_is_actionable", delegate {
      Need(BackgroundBackup95.FriendlyIssue107(new UnauthorizedAccessException()).Contains("izin"));
    });

    int[] dpis = { 96, 120, 144, 168, 192, 240, 288 };
    foreach (int dpi in dpis) {
      test("fixed_button_extent_dpi_" + dpi, delegate {
        int rendered = UiMetrics107.Px(17, dpi);
        // Content of 17 units must yield exactly the 40-unit button, while content of 42 units
        // must grow the button to at least 58 units.
        Need(UiMetrics107.ButtonHeight(dpi, rendered) == UiMetrics107.Px(40, dpi));
        Need(UiMetrics107.ButtonHeight(dpi, UiMetrics107.Px(42, dpi)) >= UiMetrics107.Px(58, dpi));
      });
    }

    // The report records the schema name, the overall status, native_windows_tested as false, and
    // the per-test entries.
    File.WriteAllText(path, new JavaScriptSerializer().Serialize(new {
      schema = "galrilor-repair107-tests",
      status = failed == 0 ? "PASS" : "FAIL",
      native_windows_tested = false,
      tests
    }));
    return failed == 0 ? 0 : 1;
  }

  /// <summary>
  /// A fake that acts as both the task and the backup store, recording counts instead of touching
  /// the system.
  /// </summary>
  private sealed class Host : IBackgroundTask95, IBackupTask92 {
    public BackupTaskSnapshot92 Task;
    public int Writes, Backups, Runs, Enables;
    public BackupContext92 Context = BackupTests92.Context();
    public Host() {
      Context.AppExecutable = @"C:\Galrilor\versions\182.3.66\Galrilor.exe";
      // The task starts enabled, with State 3 and the transformed-from XML built from the shared
      // test context.
      Task = new BackupTaskSnapshot92 { Path = Context.TaskPath, Xml = BackupTests92.Xml(Context), Enabled = true, State = 3 };
    }
    public void VerifyScripts() { }
    public void SaveOriginal(string xml) { Backups++; }
    public void ReplaceXml(string xml) { Writes++; Task.Xml = xml; }
    public BackupTaskSnapshot92 Snapshot() {
      // Returns a new object, so changes made to a snapshot do not reach Task.
      return new BackupTaskSnapshot92 { Path = Task.Path, Xml = Task.Xml, Enabled = Task.Enabled, State = Task.State };
    }
    public void Run() { Runs++; }
    public void Enable(bool enabled) { Enables++; Task.Enabled = enabled; }
    public string Old() {
      string old = @"C:\Galrilor\versions\182.3.38\Galrilor.exe";
      // Converts the XML to background form for the current executable, then swaps in the older
      // path. PreviousHost107 then accepts only that older path.
      Task.Xml = BackgroundBackup95.Transform(Task.Xml, Context, true).Replace(Context.AppExecutable, old);
      Context.PreviousHost107 = delegate(string path) { return path == old; };
      return old;
    }
  }
}
