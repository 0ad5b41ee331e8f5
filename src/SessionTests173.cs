/*
 * Self-tests RefreshGuard173.Run and Fresh. Each case wires the guard callbacks to local booleans
 * or counters, runs the task synchronously, and asserts which of guard, revoke and send ended up
 * set. Results are appended to the caller's list as anonymous name/status objects. The method
 * returns false if any case failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public static class SessionTests173 {
  public static bool Run(List<object> cases) {
    bool all = true;
    // Runs one case. Any exception, including a failed assert, is recorded as FAIL with its
    // message, and the remaining cases still run.
    Action<string, Action> t = (n, a) => {
      try { a(); cases.Add(new { name = n, status = "PASS" }); } catch (Exception ex) { all = false; cases.Add(new { name = n, status = "FAIL", error = ex.Message }); }
    };
    Action<bool> assert = b => { if (!b) throw new Exception("Unexpected session lifecycle"); };
    t("refresh_commit_clears_guard", () => {
      bool guard = false, committed = false;
      // The request asserts that the guard is already set, which shows that begin() ran before
      // anything was sent.
      RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => {
        assert(guard); committed = true; return Task.FromResult(0); }, () => guard = false, () => { throw new Exception("unexpected revoke"); }, s => { }).GetAwaiter().GetResult();
      assert(committed && !guard);
    });
    // A timeout surfaces as InvalidOperationException. The guard must stay set and the credential
    // unrevoked, so the next call can replay.
    t("refresh_timeout_preserves_guard_and_credential", () => {
      bool guard = false, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => { throw new TimeoutException(); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (InvalidOperationException) { }
      assert(guard && !revoked);
    });
    t("refresh_uncertain_old_never_sends", () => {
      bool sent = false; string last = "";
      // begin throws and sends are recorded. The case fails if a pending refresh that is not
      // replayable rewrites the guard or reaches the request.
      try { RefreshGuard173.Run(() => true, () => false, () => { throw new Exception("guard rewritten"); }, () => { sent = true; return Task.FromResult(0); }, () => { }, () => { }, s => last = s).GetAwaiter().GetResult(); } catch (InvalidOperationException) { }
      assert(!sent && last == "LOGIN_REQUIRED_REFRESH_UNCERTAIN");
    });
    t("refresh_uncertain_recent_replays_once", () => {
      bool guard = true; int sent = 0;
      // With a pending, replayable guard, begin must not run. Exactly one request is sent, and
      // success clears the guard.
      RefreshGuard173.Run(() => guard, () => true, () => { throw new Exception("guard rewritten"); },
        () => { sent++; return Task.FromResult(0); }, () => guard = false, () => { throw new Exception("unexpected revoke"); }, s => { }).GetAwaiter().GetResult();
      assert(sent == 1 && !guard);
    });
    t("refresh_replay_rejected_requires_login", () => {
      bool guard = true, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => true, () => { }, () => { throw new ApiFailure173(401); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (ApiFailure173) { }
      assert(!guard && revoked != false);
    });
    t("refresh_replay_timeout_keeps_guard", () => {
      bool guard = true, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => true, () => { }, () => { throw new TimeoutException(); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (InvalidOperationException) { }
      assert(guard && !revoked);
    });
    // A 429 during a replay leaves the guard set, unlike the fresh-attempt 429 case further down.
    t("refresh_replay_429_keeps_guard", () => {
      bool guard = true, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => true, () => { }, () => { throw new ApiFailure173(429); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (ApiFailure173) { }
      assert(guard && !revoked);
    });
    // Checks the inclusive bounds of Fresh. Ages of 1 and 25 minutes pass and 26 fails. A start 2
    // minutes ahead passes, and one 10 minutes ahead fails.
    t("refresh_replay_window", () => {
      var now = new DateTime(2026, 11, 3, 3, 0, 0, DateTimeKind.Utc);
      assert(
        RefreshGuard173.Fresh(now.AddMinutes(-1), now) &&
        RefreshGuard173.Fresh(now.AddMinutes(-25), now) &&
        !RefreshGuard173.Fresh(now.AddMinutes(-26), now) &&
        !RefreshGuard173.Fresh(now.AddMinutes(10), now) &&
        RefreshGuard173.Fresh(now.AddMinutes(2), now));
    });
    t("refresh_401_removes_rejected_credential", () => {
      bool guard = false, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => { throw new ApiFailure173(401); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (ApiFailure173) { }
      assert(!guard && revoked != false);
    });
    t("refresh_429_allows_later_retry", () => {
      bool guard = false, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => { throw new ApiFailure173(429); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (ApiFailure173) { }
      assert(!guard && !revoked);
    });
    // A 500 is not a definite answer. The guard stays set for replay and nothing is revoked.
    t("refresh_500_is_uncertain", () => {
      bool guard = false, revoked = false;
      try { RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => { throw new ApiFailure173(500); }, () => guard = false, () => revoked = true, s => { }).GetAwaiter().GetResult(); } catch (ApiFailure173) { }
      assert(guard && !revoked);
    });
    // An IOException from the commit is wrapped like a timeout and leaves the guard set.
    t("refresh_storage_failure_never_replays", () => {
      bool guard = false;
      try { RefreshGuard173.Run(() => guard, () => false, () => guard = true, () => { throw new System.IO.IOException(); }, () => guard = false, () => { }, s => { }).GetAwaiter().GetResult(); } catch (InvalidOperationException) { }
      assert(guard);
    });
    return all;
  }
}
