/*
 * Runs every reliability check against in-memory fixtures and records each as PASS, or as FAIL
 * with the exception type name. It writes the records as a JSON report to the given path and
 * returns 0 when all pass, 1 otherwise. Each case goes through the run delegate, which catches any
 * exception so later cases still run, and clears the shared passed flag. Need turns a false
 * condition into a failure, and Reject passes only on IOException. The upload-identity cases start
 * from one record that Check accepts and change a single field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Deterministic file-backed protocol tests. No network, no WinForms.
public static class ReliabilityTests73 {
    private static void Need(bool value) { if (!value) throw new Exception("ASSERTION_FAILED"); }
    /// <summary>
    /// Only IOException counts as a rejection. Any other exception type escapes from Reject, and no
    /// exception at all fails through Need.
    /// </summary>
    private static void Reject(Action action) { bool ok = false; try { action(); } catch (IOException) { ok = true; } Need(ok); }
    /// <summary>
    /// Sizes are boxed longs. CheckUploadIdentity reads them through Convert.ToString, so 3L
    /// compares as "3" against the expected size.
    /// </summary>
    private static Dictionary<string, object> State() { return new Dictionary<string, object> { {"id","11111111-1111-4111-8111-111111111111"}, {"workspace","fixture"}, {"parent","folder"}, {"size",3L}, {"offset",3L}, {"sha256",new string('a',64)}, {"state","complete"} }; }
    private static void Check(Dictionary<string, object> value) { DesktopReliability73.CheckUploadIdentity(value, "11111111-1111-4111-8111-111111111111", "fixture", "folder", 3, new string('a',64)); }
    public static int Run(string destination) {
        var tests = new List<object>(); bool passed = true;
        Action<string, Action> run = (name, body) => { try { body(); tests.Add(new { name = name, status = "PASS" }); } catch (Exception e) { passed = false; tests.Add(new { name = name, status = "FAIL", error = e.GetType().Name }); } };
        // 2147483647 is accepted as a length equal to its own limit, while one byte more must
        // throw.
        run("server_limit_used_instead_of_5tb", () => { long limit = DesktopReliability73.UploadLimit(new Dictionary<string, object> { {"upload_max", 2147483647L} }); DesktopReliability73.CheckLength(limit, limit); Reject(() => DesktopReliability73.CheckLength(limit + 1, limit)); });
        run("changed_server_limit_honored", () => { long limit = DesktopReliability73.UploadLimit(new Dictionary<string, object> { {"upload_max", 256L} }); DesktopReliability73.CheckLength(256, limit); Reject(() => DesktopReliability73.CheckLength(257, limit)); });
        run("missing_limit_cannot_start_upload", () => Reject(() => DesktopReliability73.UploadLimit(new Dictionary<string, object>())));
        run("malformed_limit_cannot_start_upload", () => Reject(() => DesktopReliability73.UploadLimit(new Dictionary<string, object> { {"upload_max", "invalid"} })));
        run("empty_file_cannot_start_upload", () => Reject(() => DesktopReliability73.CheckLength(0, 1024)));
        // good is a complete request line whose code has the required 43 characters. The callback
        // cases below build their inputs from it by small string edits.
        string code = new string('a',43), good = "GET /galrilor/callback?state=fixture&code="+code+" HTTP/1.1\r\n";
        run("callback_matching_state_accepted", () => Need(DesktopReliability73.CallbackCode(good,"fixture") == code));
        run("callback_wrong_state_ignored", () => Need(DesktopReliability73.CallbackCode(good,"other") == null));
        // Replacing " HTTP/" inserts a second code parameter just before the version token, so the
        // query carries two codes.
        run("callback_duplicate_code_ignored", () => Need(DesktopReliability73.CallbackCode(good.Replace(" HTTP/","&code="+code+" HTTP/"), "fixture") == null));
        run("callback_duplicate_state_ignored", () => Need(DesktopReliability73.CallbackCode(good.Replace(" HTTP/","&state=fixture HTTP/"), "fixture") == null));
        // TrimEnd strips the CRLF, and losing the terminator alone must cause rejection.
        run("callback_incomplete_line_ignored", () => Need(DesktopReliability73.CallbackCode(good.TrimEnd(), "fixture") == null));
        run("callback_favicon_ignored", () => Need(DesktopReliability73.CallbackCode("GET /favicon.ico HTTP/1.1\r\n","fixture") == null));
        run("callback_code_with_invalid_alphabet_ignored", () => Need(DesktopReliability73.CallbackCode(good.Replace(code,new string('!',43)), "fixture") == null));
        run("callback_fragment_ignored", () => Need(DesktopReliability73.CallbackCode(good.Replace(" HTTP/","#ignored HTTP/"), "fixture") == null));
        run("complete_transfer_identity_accepted", () => Check(State()));
        run("wrong_workspace_never_marked_complete", () => { var s=State(); s["workspace"]="other"; Reject(() => Check(s)); });
        run("changed_destination_never_marked_complete", () => { var s=State(); s["parent"]="other"; Reject(() => Check(s)); });
        // A fresh random Guid still parses, so the rejection comes from the mismatch with the
        // expected id.
        run("wrong_upload_id_never_marked_complete", () => { var s=State(); s["id"]=Guid.NewGuid().ToString(); Reject(() => Check(s)); });
        run("incomplete_offset_never_marked_complete", () => { var s=State(); s["offset"]=2L; Reject(() => Check(s)); });
        run("expired_upload_stops_without_polling", () => { var s=State(); s["state"]="expired"; Reject(() => Check(s)); });
        run("cancelled_upload_stops_without_replay", () => { var s=State(); s["state"]="cancelled"; Reject(() => Check(s)); });
        run("held_upload_never_finalized_automatically", () => { var s=State(); s["state"]="held"; Reject(() => Check(s)); });
        run("unknown_upload_state_rejected", () => { var s=State(); s["state"]="future_state"; Reject(() => Check(s)); });
        // The revoke delegate throws before returning any task. The local wipe must still run and
        // the result must be false.
        run("logout_offline_clears_local_without_claiming_revoke", () => { bool cleared = false; bool revoked = DesktopReliability73.Logout(() => { throw new IOException("offline"); }, () => cleared = true).GetAwaiter().GetResult(); Need(cleared && !revoked); });
        run("logout_async_failure_clears_local", () => { bool cleared = false; bool revoked = DesktopReliability73.Logout(async () => { await Task.Delay(1); throw new TimeoutException(); }, () => cleared = true).GetAwaiter().GetResult(); Need(cleared && !revoked); });
        run("logout_success_reports_both_actions", () => { int cleared=0; bool revoked=DesktopReliability73.Logout(() => Task.FromResult(0), () => cleared++).GetAwaiter().GetResult(); Need(revoked && cleared==1); });
        // GetResult rethrows the IOException from clearLocal without wrapping it, so Reject sees
        // it even though revocation succeeded.
        run("logout_local_cleanup_failure_not_hidden", () => Reject(() => DesktopReliability73.Logout(() => Task.FromResult(0), () => { throw new IOException("disk"); }).GetAwaiter().GetResult()));
        // fixture_mode and network_enabled are written as constants, and the file is UTF-8 without
        // a byte order mark.
        File.WriteAllText(destination, new JavaScriptSerializer().Serialize(new { schema="galrilor-reliability73-tests", revision="R73", status=passed?"PASS":"FAIL", fixture_mode=true, network_enabled=false, tests=tests }), new UTF8Encoding(false));
        return passed ? 0 : 1;
    }
}
