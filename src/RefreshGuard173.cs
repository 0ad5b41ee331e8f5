/*
 * Runs one session refresh through a guard that the caller persists. pending() reports an attempt
 * left unconfirmed, begin() marks a new attempt, and clear() removes the mark only after a commit
 * or a definite server answer. state() reports each step.
 */
using System;
using System.Threading.Tasks;

// Durable refresh guard: only an uncertain same-credential refresh may be replayed once.
// Rejections, storage failures, and old uncertain requests never replay the credential.
public static class RefreshGuard173 {
  public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(25);

  /// <summary>
  /// The window is inclusive. A start 25 minutes ago is fresh and one 26 minutes ago is not. A
  /// start up to 5 minutes in the future, an age down to -5, still counts.
  /// </summary>
  public static bool Fresh(DateTime startedUtc, DateTime nowUtc) {
    var age = nowUtc - startedUtc;
    return age >= TimeSpan.FromMinutes(-5) && age <= ReplayWindow;
  }

  public static async Task Run(Func<bool> pending, Func<bool> replayable, Action begin,
      Func<Task> requestAndCommit, Action clear, Action revoke, Action<string> state) {
    var replay = pending();
    if (replay && !replayable()) {
      state("LOGIN_REQUIRED_REFRESH_UNCERTAIN");
      throw new InvalidOperationException("Pembaruan sesi sebelumnya belum terkonfirmasi. Klik Masuk melalui browser.");
    }
    // The guard is written before the request. A crash during the request therefore leaves it set
    // for the next call.
    if (!replay) begin();
    state(replay ? "REFRESH_REPLAY" : "REFRESH_IN_PROGRESS");
    try {
      await requestAndCommit();
      clear();
      state("SESSION_SAVED");
    } catch (ApiFailure173 ex) {
      if (ex.Status == 401 || ex.Status == 403) {
        revoke(); clear(); state("LOGIN_REQUIRED_SERVER_REJECTED");
      } else if (ex.Status == 429) {
        // On 429 a fresh attempt drops its guard, while a replay keeps its guard.
        if (!replay) clear();
        state("REFRESH_RATE_LIMITED");
      }
      else state("REFRESH_UNCERTAIN_RETRY_HTTP_" + ex.Status);
      // The ApiFailure173 itself is rethrown. Any other exception is replaced below, and the guard
      // stays set.
      throw;
    } catch {
      state("REFRESH_UNCERTAIN_RETRY");
      throw new InvalidOperationException("Koneksi terputus saat memperbarui sesi. Sesi terenkripsi dipertahankan dan dicoba lagi otomatis.");
    }
  }
}
