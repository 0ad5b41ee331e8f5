/*
 * Part of the main form that checks the network, saves the network setting, runs timed sync
 * rounds, mirrors one folder pair and checks a cloud file before it is opened. A probe result goes
 * into networkGate76, which RequireNetwork76 and NetworkHeld76 then consult during sync.
 * SyncNow171 hands each eligible pair to PairStore77.Run with CycleOne77. Mirror adds each report
 * to the pair's running totals and saves it to disk. A failed save sets pairsFault77, which stops
 * running engines and makes later rounds throw before they start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;


public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
 private async Task PollNetwork76() {
  if (previewMode182 || IsDisposed || probing76) return;
  if (!networkGate76.Enabled) { UpdateNetwork76(); return; }
  probing76 = true;
  try {
   // A read still pending from an earlier call is awaited again rather than started twice, so at
   // most one Windows read runs at a time.
   if (probeTask76 == null) {
    probeStarted76 = probeClock76.ElapsedMilliseconds;
    probeTask76 = Task.Run(delegate { return WindowsNetwork76.Read(); });
   }
   Task completed = await Task.WhenAny(probeTask76, Task.Delay(2500));
   // On the 2.5 second timeout the gate gets an Unknown sample, but probeTask76 is kept so the
   // next call can pick up its result.
   if (!ReferenceEquals(completed, probeTask76)) {
    if (!IsDisposed) networkGate76.Update(NetworkSample76.Unknown());
    return;
   }
   NetworkSample76 sample = await probeTask76;
   probeTask76 = null;
   // A read that finishes more than 15000 ms after it began is treated as stale. For example, a
   // read begun 20 s earlier is recorded as Unknown even though it succeeded.
   if (!IsDisposed) networkGate76.Update(probeClock76.ElapsedMilliseconds - probeStarted76 > 15000 ? NetworkSample76.Unknown() : sample);
  } catch (Exception) {
   // Clearing the task makes the next call start a fresh read instead of awaiting a faulted one.
   probeTask76 = null;
   if (!IsDisposed) networkGate76.Update(NetworkSample76.Unknown());
  } finally {
   probing76 = false;
   if (!IsDisposed) UpdateNetwork76();
  }
 }

 private async Task SaveNetwork76(CheckBox enabled, Label result) {
  try {
   // The setting is saved before the gate is configured, so a failed write leaves the running gate
   // unchanged. Only IO and access errors are caught here.
   NetworkSettings76.Save(NetworkFile76, enabled.Checked);
   networkGate76.Configure(enabled.Checked);
   UpdateNetwork76();
   result.Text = "Tersimpan. Berlaku juga setelah aplikasi dibuka kembali.";
   await PollNetwork76();
  } catch (IOException) {
   result.Text = "Pengaturan belum tersimpan. Periksa folder pengaturan aplikasi.";
  } catch (UnauthorizedAccessException) {
   result.Text = "Pengaturan belum tersimpan. Periksa izin folder aplikasi.";
  }
 }

 private async Task AddComputerFolderClick87() {
  await AddComputerFolder87();
 }

 private async Task SyncNow171() {
  Stopwatch watch = Stopwatch.StartNew();
  try {
   try {
    cycleIssue100 = "";
    // pairsFault77 is set by Mirror when saving pair state fails, and stays set until cleared
    // elsewhere.
    if (pairsFault77) throw new IOException("Pengaturan pasangan perlu diperiksa.");
    // This 60 second value only holds while the round runs; both the success and failure paths
    // replace it with a paced value.
    nextSync = DateTime.UtcNow.AddSeconds(60);
    RequireNetwork76();
    await Session();
    await ReadFeatures99();
    await PublishComputer118(false);
    if (!AnyEligible77()) throw new IOException("Tidak ada pasangan aktif untuk akun dan workspace ini.");
    // Reset before the pairs run so pacing sees only changes made during this round.
    changedDuringSync98 = false;
    manifestBatch108.Begin(DriveBinding84, tokens);
    List<SyncReport171> reports = await PairStore77.Run(pairs77, identity, workspace, Mirror, SyncStopRequested77);
    bool followUp = reports.Any(NeedsFollowUp171);
    bool failing = reports.Any(HasFailure171);
    // retryStreak108 is passed by reference so the pacing can lengthen or reset the back-off
    // across rounds.
    nextSync = DateTime.UtcNow.AddSeconds(SyncPacing108.Next(changedDuringSync98, followUp, failing, watch.Elapsed.TotalSeconds, ref retryStreak108));
    UpdateSync171();
    RetryPendingMode163();
   } catch (Exception e) {
    cycleIssue100 = e.Message;
    // A failed round is paced as a follow-up without changes, and the exception is rethrown to the
    // caller.
    nextSync = DateTime.UtcNow.AddSeconds(SyncPacing108.Next(false, true, false, watch.Elapsed.TotalSeconds, ref retryStreak108));
    throw;
   }
  } finally {
   // Runs on every exit, including exits before Begin was reached.
   manifestBatch108.End();
   UpdateHome93();
  }
 }

 private async Task<SyncReport171> Mirror(SyncPair171 pair) {
  SyncReport171 report = new SyncReport171() { PairId = pair.PairId };
  runningPair77 = pair; syncExecuting = true;
  try {
   if (!PairStore77.Bound(pair, identity, workspace)) throw new IOException("Akun atau workspace pasangan berubah.");
   syncLabel.Text = "Menyinkronkan " + pair.RemoteName;
   Update29();
   SyncEngine171 engine = new SyncEngine171(pair, this, SyncChanged171, delegate {
    // The engine polls this to stop early: a saved-state fault, a yield request, a disabled pair,
    // a held network or a changed account or workspace.
    return pairsFault77 || syncYield100 || !pair.Enabled || NetworkHeld76() || !PairStore77.Bound(pair, identity, workspace);
   }, note => Note(note));
   engine.Progress100 = (phase, path, index, total) => SyncProgress100(pair, phase, path, index, total);
   engine.Reconcile99 = serverSync99;
   engine.Mutation99 = (path, status) => RecordMutation99(pair, path, status);
   engine.Transferred98 = (path, size, upload) => RecordTransfer98(pair, path, size, upload);
   engine.Parallel157 = 6;
   engine.SaveSoon157 = SaveLater159;
   engine.Placeholders160 = Placeholders160For(pair);
   report = await engine.Cycle();
   FinishMirror160(pair, report);
   if (report.Uploaded + report.Downloaded + report.Folders + report.Conflicts + report.Attention > 0)
    Note(pair.RemoteName + ": unggah " + report.Uploaded + ", unduh " + report.Downloaded
     + ", konflik " + report.Conflicts + ", perhatian " + report.Attention + ".");
  } catch (Exception e) {
   // Cancellation becomes PAUSED with no warning, a missing remote root becomes ROOT_UNAVAILABLE,
   // and any other error becomes RETRY_PENDING.
   report.Status = e is OperationCanceledException ? "PAUSED" : e is RemoteRootUnavailable113 ? "ROOT_UNAVAILABLE" : "RETRY_PENDING";
   if (!(e is OperationCanceledException)) report.Warn(e.Message);
   report.Finished = DateTime.UtcNow.ToString("o");
   Note(pair.RemoteName + ": " + e.Message);
  } finally {
   try {
    // Totals are added even after a failure, using whatever counts the report holds.
    pair.TotalUploaded += report.Uploaded;
    pair.TotalDownloaded += report.Downloaded;
    pair.TotalConflicts += report.Conflicts;
    if (report.Uploaded + report.Downloaded > 0) pair.LastTransferUtc = DateTime.UtcNow.ToString("o");
    report.TotalUploaded = pair.TotalUploaded; report.TotalDownloaded = pair.TotalDownloaded;
    report.TotalConflicts = pair.TotalConflicts; report.LastTransferUtc = pair.LastTransferUtc;
    SavePairs77();
    MassNotice164(pair);
    var hashes160 = Path.Combine(Root, "hash160.txt");
    // Hashes are saved in the background; IO and access errors there are ignored.
    Task.Run(() => { try { SyncEngine171.SaveHashes160(hashes160); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
    string last = Path.Combine(Root, "sync77-last-" + pair.PairId + ".json");
    SyncEngine171.NoLinks(last);
    Atomic(last, Encoding.UTF8.GetBytes(json.Serialize(report)));
   } catch (Exception) {
    // Any failure while saving marks the pair store faulted, which stops engines and blocks later
    // rounds.
    pairsFault77 = true;
    throw;
   } finally {
    runningPair77 = null; syncExecuting = false; progress100 = null;
   }
  }
  // Reached only when the saves above succeeded.
  RecordSyncReport93(pair, report);
  return report;
 }

 private async Task AuthorizeCloud78(CloudFile78 file) {
  // The binding is checked before and after each await, because the account or workspace may
  // change while a call is pending.
  CheckCloudBinding78(file);
  await Session();
  CheckCloudBinding78(file);
  Dictionary<string, object> fresh = await Api("/api/v1/files/" + Uri.EscapeDataString(file.Id) + "/", "GET", null, true);
  CloudFile78 current = CloudDescriptor78(Node171(fresh), identity, workspace);
  // The fresh server descriptor must give the same cache key as the listed file, or opening is
  // refused.
  if (CloudCache78.Key(current) != CloudCache78.Key(file)) throw new IOException("Versi atau nama file cloud berubah. Muat ulang daftar dan buka kembali.");
  Dictionary<string, object> check = await Api("/api/v1/files/" + Uri.EscapeDataString(file.Id) + "/download/?check=1&version=" + file.Version, "GET", null, true);
  // Opening is allowed only when the file is not unscanned and the scan field equals OK.
  if (B(check, "unscanned") || T(check, "scan") != "OK") throw new IOException("File belum lolos pemindaian untuk dibuka.");
  CheckCloudBinding78(file);
 }
}
