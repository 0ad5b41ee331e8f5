/*
 * Runs a self test of SessionVault164 against the real credential store and writes a JSON report
 * to the target path, returning 1 if any test failed and 0 otherwise. Each check runs through a
 * wrapper that records PASS, or FAIL with the exception type and message, so one failing test
 * doesn't stop the rest. All tests share one randomly named entry; each test deletes it, and a
 * final Delete removes whatever is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class VaultTests164 {
  private static void Need(bool value, string what) {
    // A failed check becomes an IOException carrying its label, which the wrapper records.
    if (!value) throw new IOException(what);
  }

  public static int Native(string target) {
    List<object> tests = new List<object>();
    int failed = 0;
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
      File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-vault164-native", status = "NOT_RUN_NON_WINDOWS" }));
      // Off Windows the report says the tests did not run, and the exit code is 0.
      return 0;
    }
    // A fresh GUID keeps runs from colliding with one another or with real session entries, which
    // use a different prefix.
    string name = "GalriLor Desktop/uji164/" + Guid.NewGuid().ToString("N");
    Action<string, Action> run = (label, body) => {
      try {
        body();
        tests.Add(new { name = label, status = "PASS" });
      } catch (Exception ex) {
        failed++;
        tests.Add(new { name = label, status = "FAIL", error = ex.GetType().Name + ": " + ex.Message });
      }
    };
    try {
      run("write_read_delete_roundtrip", () => {
        byte[] data = Encoding.UTF8.GetBytes("isi uji " + Guid.NewGuid());
        // The message is built before Need runs, so Failure reads the error right after Write.
        Need(SessionVault164.Write(name, data), "write: " + SessionVault164.Failure());
        byte[] back = SessionVault164.Read(name);
        Need(back != null && back.SequenceEqual(data), "read");
        Need(SessionVault164.Delete(name), "delete");
        Need(SessionVault164.Read(name) == null, "gone");
      });
      run("overwrite_keeps_newest", () => {
        Need(SessionVault164.Write(name, new byte[] { 1, 2, 3 }), "first");
        Need(SessionVault164.Write(name, new byte[] { 9 }), "second");
        byte[] back = SessionVault164.Read(name);
        Need(back != null && back.Length == 1 && back[0] == 9, "newest");
        Need(SessionVault164.Delete(name), "delete");
      });
      run("too_large_is_refused_and_missing_delete_is_fine", () => {
        Need(!SessionVault164.Write(name, new byte[SessionVault164.MaxBlob + 1]), "too large");
        // Depends on earlier tests having deleted the shared entry.
        Need(SessionVault164.Read(name) == null, "nothing stored");
        // Deleting a name that was never written must succeed, because Delete treats not-found as
        // success.
        Need(SessionVault164.Delete(name + "-tidak-ada"), "missing delete");
      });
      run("target_is_per_data_folder", () => {
        string first = Path.Combine(Path.GetTempPath(), "sk164-a");
        string second = Path.Combine(Path.GetTempPath(), "sk164-b");
        // A trailing separator and an upper-case variant must give the same target, and a
        // different folder must give a different one.
        Need(SessionVault164.Target(first) == SessionVault164.Target(first + Path.DirectorySeparatorChar)
          && SessionVault164.Target(first) == SessionVault164.Target(first.ToUpperInvariant())
          && SessionVault164.Target(first) != SessionVault164.Target(second), "targets");
      });
      run("dpapi_sealed_session_fits", () => {
        Dictionary<string, object> session = new Dictionary<string, object> {
          { "token", "sk_" + new string('a', 43) },
          { "refresh_token", new string('b', 43) },
          { "expires", "2026-11-04T10:00:00+00:00" },
          { "expires_in", 900 },
          { "session_expires", "2026-12-04T10:00:00+00:00" },
          { "device_id", Guid.NewGuid().ToString() },
          { "token_type", "Bearer" },
          { "local_expiry", DateTime.UtcNow.ToString("o") }
        };
        byte[] sealedBlob = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(session)), null, DataProtectionScope.CurrentUser);
        // A limit of 1280 bytes keeps the sealed session at half of MaxBlob.
        Need(sealedBlob.Length < 1280, "size " + sealedBlob.Length);
        Need(SessionVault164.Write(name, sealedBlob), "write");
        byte[] back = SessionVault164.Read(name);
        // Unsealing with the current user's scope shows the stored bytes came back intact.
        Need(Encoding.UTF8.GetString(ProtectedData.Unprotect(back, null, DataProtectionScope.CurrentUser)).Contains("\"refresh_token\""), "unseal");
        Need(SessionVault164.Delete(name), "delete");
      });
    } finally {
      // Runs even if the wrapper itself throws, removing any entry a failed test left behind.
      SessionVault164.Delete(name);
    }
    File.WriteAllText(target, new JavaScriptSerializer().Serialize(new { schema = "galrilor-vault164-native", status = failed == 0 ? "PASS" : "FAIL", tests = tests }));
    return failed != 0 ? 1 : 0;
  }
}
