/*
 * Runs self-tests against ComputerIdentity118, writes a JSON report to the given path, and returns
 * 0 when every case passes and 1 otherwise. Each case goes through a shared wrapper that records
 * PASS or FAIL with the exception message and counts failures, so one failing case never stops the
 * rest. Assertions throw a plain exception, and identity rejections are checked by expecting an
 * IOException from Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

public static class PreferencesTests119 {
  public static int Run(string path) {
    List<object> cases = new List<object>();
    int failed = 0;
    Action<string, Action> run = delegate(string name, Action body) {
      try { body(); cases.Add(new { name = name, status = "PASS" }); }
      catch (Exception e) { failed++; cases.Add(new { name = name, status = "FAIL", error = e.Message }); }
    };
    Action<bool> need = delegate(bool ok) { if (!ok) { throw new Exception("ASSERTION_FAILED"); } };
    // Passes only when Parse throws IOException; any other exception escapes to the wrapper and
    // fails the case, as does a Parse that returns normally.
    Action<Dictionary<string, object>> refused = delegate(Dictionary<string, object> d) {
      bool rejected = false;
      try { ComputerIdentity118.Parse(d); } catch (IOException) { rejected = true; }
      need(rejected);
    };

    run("stable_device_shared_with_powershell", delegate() {
      string id = Guid.NewGuid().ToString("D");
      // The record is built as JSON and read back through JavaScriptSerializer, so Parse sees a
      // deserialized dictionary; calling Parse twice checks that it returns the same id each time.
      Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
        "{\"schema\":\"" + ComputerIdentity118.Schema + "\",\"device\":\"" + id + "\"}");
      need(ComputerIdentity118.Parse(d) == id && ComputerIdentity118.Parse(d) == id);
    });
    run("reject_missing_identity_without_regeneration", delegate() { refused(null); refused(new Dictionary<string, object>()); });
    run("reject_foreign_identity_schema", delegate() { refused(new Dictionary<string, object>{{"schema","foreign"},{"device",Guid.NewGuid().ToString("D")}}); });
    run("reject_empty_or_malformed_device", delegate() {
      // Covers the all-zero GUID, a path-like string, and a real GUID in the unhyphenated N form,
      // which TryParseExact with the D format rejects.
      foreach (string device in new[] {Guid.Empty.ToString("D"), "../other", Guid.NewGuid().ToString("N")}) {
        refused(new Dictionary<string, object>{{"schema",ComputerIdentity118.Schema},{"device",device}});
      }
    });
    run("known_folder_label_uses_actual_redirected_path", delegate() {
      string actual = Path.Combine(Path.GetTempPath(), "OneDrive", "Dokumen");
      need(ComputerIdentity118.Label(actual, new[]{new KeyValuePair<string,string>("Dokumen", actual)}) == "Dokumen");
    });
    run("different_custom_folder_not_misclassified", delegate() {
      string root = Path.Combine(Path.GetTempPath(), "Projects");
      // The known entry sits inside root rather than equal to it, so no path matches and the last
      // segment of root is used.
      need(ComputerIdentity118.Label(root, new[]{new KeyValuePair<string,string>("Dokumen", Path.Combine(root, "Dokumen"))}) == "Projects");
    });
    run("missing_cycle_is_not_reported_complete", delegate() {
      need(ComputerIdentity118.Status(true, null) == "Menunggu pemeriksaan");
    });
    run("pause_overrides_successful_old_cycle", delegate() {
      need(ComputerIdentity118.Status(false, new SyncReport171{Status="SYNC_OK"}) == "Dijeda");
    });
    run("attention_not_hidden_by_success_code", delegate() {
      need(ComputerIdentity118.Status(true, new SyncReport171{Status="SYNC_OK",Attention=1}) == "Perlu perhatian");
    });
    run("unavailable_root_not_reported_complete", delegate() {
      need(ComputerIdentity118.Status(true, new SyncReport171{Status="ROOT_UNAVAILABLE"}) == "Folder pasangan tidak tersedia");
    });

    // The report always writes native_windows_tested as false, whatever the outcome.
    File.WriteAllText(path, new JavaScriptSerializer().Serialize(new {
      schema = "galrilor-preferences119-tests",
      status = failed == 0 ? "PASS" : "FAIL",
      tests = cases,
      native_windows_tested = false
    }));
    return failed == 0 ? 0 : 1;
  }
}
