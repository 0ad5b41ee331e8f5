/*
 * Self-checks for sync conflicts, conflict resolution, text previews and encrypted backup
 * receipts, each run in its own throwaway MassalFixture41. Run drives every case through a shared
 * Case wrapper that records pass or fail without stopping later cases, then writes a JSON report
 * and returns 0 or 1. Receipt and Read form a pair: Receipt writes a backup file, a manifest and a
 * receipt holding their hashes and size, and Read feeds those recorded values back into
 * PhysicalBackup41.ReadExpected. PreviewSupport41 prepares a conflict fixture away from the
 * calling thread's synchronization context and writes progress checkpoints by whole-file
 * replacement.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class MassalTests41
{
    private static void Need(bool b) { if (!b) throw new Exception("ASSERTION_FAILED"); }
    /// <summary>
    /// Passes only when run throws; any exception type counts, so a case using it proves refusal
    /// but not the reason for it.
    /// </summary>
    private static void Reject(Action run) { bool ok=false; try{run();}catch{ok=true;} Need(ok); }
    /// <summary>
    /// The receipt stores the SHA-256 and byte length of the cipher file and the hash of the
    /// manifest as they are at this moment, so any later edit to either file makes them disagree
    /// with what was recorded; the default text gives a 6-byte cipher file.
    /// </summary>
    private static void Receipt(MassalFixture41 f,string text="cipher"){File.WriteAllText(f.PathFor("physical.tar.enc"),text);File.WriteAllText(f.PathFor("physical-manifest-private.json"),"fixture manifest");var r=new PhysicalReceipt41{schema="galrilor-physical40-receipt",owner="R40",attempt="fixture",sha256=SyncEngine171.HashFile(f.PathFor("physical.tar.enc")),bytes=new FileInfo(f.PathFor("physical.tar.enc")).Length,manifest_sha256=SyncEngine171.HashFile(f.PathFor("physical-manifest-private.json")),created_utc="2026-01-01T00:00:00Z",verified_utc="2026-01-01T00:01:00Z",source_hmac_verified=true};File.WriteAllText(f.PathFor("receipt40.json"),new JavaScriptSerializer().Serialize(r));}
    /// <summary>
    /// Takes the expected hash and size from the receipt on disk rather than recomputing them, so
    /// edits made to receipt40.json after Receipt are what ReadExpected sees; verify selects a
    /// fresh rehash.
    /// </summary>
    private static PhysicalState41 Read(MassalFixture41 f,bool verify=false){var r=new JavaScriptSerializer().Deserialize<PhysicalReceipt41>(File.ReadAllText(f.PathFor("receipt40.json")));return PhysicalBackup41.ReadExpected(f.Root,verify,"fixture",r.sha256,r.bytes);}
    public static int Run(string path)
    {
        var checks=new System.Collections.Generic.List<object>();bool all=true;
        // Any exception fails only this case, and its type name and message go into the report.
        Action<string,Action> Case=delegate(string name,Action run){try{run();checks.Add(new{name,status="PASS"});}catch(Exception x){all=false;checks.Add(new{name,status="FAIL",error=x.GetType().Name+":"+x.Message});}};
        Case("conflict_retains_local_and_remote",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();Need(File.ReadAllText(f.PathFor(r.Copy))=="catatan dari PC"&&File.ReadAllText(f.PathFor(r.Original))=="catatan dari server");}});
        // The first cycle brings the base text down. After the local and remote edits, two cycles
        // with pulls failing must leave exactly one conflict record and one konflik file, not one
        // per attempt. Once pulls work again, the tracked file must hold the remote text.
        Case("failed_pull_reuses_same_conflict",delegate{using(var f=new MassalFixture41()){f.Item=f.Remote.Add("laporan.txt","base");f.Cycle();File.WriteAllText(f.PathFor("laporan.txt"),"local");f.Remote.Edit(f.Item,"remote");f.Remote.FailPull=true;f.Cycle();f.Cycle();Need(ConflictStore41.Read(f.Pair).Records.Count==1&&Directory.GetFiles(f.Root,"*konflik*").Length==1);f.Remote.FailPull=false;f.Cycle();Need(File.ReadAllText(f.PathFor("laporan.txt"))=="remote");}});
        Case("local_choice_preserves_displaced_history",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();var done=ConflictStore41.Resolve(f.Pair,r.Id,true);Need(File.ReadAllText(f.PathFor(r.Original))=="catatan dari PC"&&File.ReadAllText(Path.Combine(f.Root,".galrilor-history",done.Retained))=="catatan dari server"&&File.Exists(f.PathFor(r.Copy)));}});
        // Resolving in favour of the local copy must push onto the same remote item, one version
        // higher, instead of creating a new item.
        Case("local_choice_next_sync_retains_remote_id",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();var id=f.Item.Id;var v=f.Item.Version;ConflictStore41.Resolve(f.Pair,r.Id,true);f.Cycle();Need(f.Item.Id==id&&f.Item.Version==v+1&&f.Remote.Text(f.Item)=="catatan dari PC");}});
        Case("current_choice_preserves_both",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();ConflictStore41.Resolve(f.Pair,r.Id,false);Need(File.ReadAllText(f.PathFor(r.Original))=="catatan dari server"&&File.ReadAllText(f.PathFor(r.Copy))=="catatan dari PC");}});
        // The original is edited after the conflict was recorded, so Resolve must refuse and the
        // newer edit must survive.
        Case("stale_current_choice_rejected",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();File.WriteAllText(f.PathFor(r.Original),"new edit");Reject(delegate{ConflictStore41.Resolve(f.Pair,r.Id,true);});Need(File.ReadAllText(f.PathFor(r.Original))=="new edit");}});
        Case("changed_conflict_copy_rejected",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();File.WriteAllText(f.PathFor(r.Copy),"new copy");Reject(delegate{ConflictStore41.Resolve(f.Pair,r.Id,true);});Need(File.ReadAllText(f.PathFor(r.Original))=="catatan dari server");}});
        Case("duplicate_choice_rejected",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();ConflictStore41.Resolve(f.Pair,r.Id,false);Reject(delegate{ConflictStore41.Resolve(f.Pair,r.Id,true);});}});
        Case("missing_copy_preserves_current",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();File.Delete(f.PathFor(r.Copy));Reject(delegate{ConflictStore41.Resolve(f.Pair,r.Id,true);});Need(File.ReadAllText(f.PathFor(r.Original))=="catatan dari server");}});
        // Rewriting the pair id inside the journal must make Read refuse it, even though nothing
        // else changed.
        Case("journal_wrong_pair_rejected",delegate{using(var f=new MassalFixture41()){f.Conflict();var jp=f.PathFor(".galrilor-conflicts41.json");File.WriteAllText(jp,File.ReadAllText(jp).Replace(f.Pair.PairId,"other"));Reject(delegate{ConflictStore41.Read(f.Pair);});}});
        Case("journal_path_escape_rejected",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();var jp=f.PathFor(".galrilor-conflicts41.json");File.WriteAllText(jp,File.ReadAllText(jp).Replace(r.Copy,"../outside.txt"));Reject(delegate{ConflictStore41.Read(f.Pair);});}});
        // Both clients share one remote. A cycles first, so its push wins and B ends up with a
        // conflict whose copy holds "client B". After B keeps its own side and cycles, the server
        // and then A's file must both hold "client B".
        Case("two_simulated_clients_keep_edits",delegate{var remote=new MassalRemote41();var shared=remote.Add("laporan.txt","base");using(var a=new MassalFixture41(remote))using(var b=new MassalFixture41(remote)){a.Cycle();b.Cycle();File.WriteAllText(a.PathFor("laporan.txt"),"client A");File.WriteAllText(b.PathFor("laporan.txt"),"client B");a.Cycle();b.Cycle();var rec=ConflictStore41.Read(b.Pair).Records.Single();Need(remote.Text(shared)=="client A"&&File.ReadAllText(b.PathFor(rec.Copy))=="client B");ConflictStore41.Resolve(b.Pair,rec.Id,true);b.Cycle();a.Cycle();Need(remote.Text(shared)=="client B"&&File.ReadAllText(a.PathFor("laporan.txt"))=="client B");}});
        // BeforePush edits the server after the cycle has started but before its push, so the push
        // must lose against the version guard: the cycle reports attention, the server keeps its
        // edit, and the local choice stays in the file.
        Case("server_race_respects_version_guard",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();ConflictStore41.Resolve(f.Pair,r.Id,true);f.Remote.BeforePush=delegate{f.Remote.Edit(f.Item,"latest server");};var report=f.Cycle();Need(report.Attention>0&&f.Remote.Text(f.Item)=="latest server"&&File.ReadAllText(f.PathFor(r.Original))=="catatan dari PC");}});
        Case("deleted_side_not_propagated",delegate{using(var f=new MassalFixture41()){var r=f.Conflict();File.Delete(f.PathFor(r.Original));f.Cycle();Need(f.Remote.Items.Any(x=>x.Id==f.Item.Id)&&File.Exists(f.PathFor(r.Copy)));}});
        // 70000 characters exceed the cap, so the preview must be cut below 66000 characters,
        // carry a notice naming 64 KB, and keep the markup at the start as literal text.
        Case("preview_is_bounded_plain_text",delegate{using(var f=new MassalFixture41()){File.WriteAllText(f.PathFor("page.html"),"<script>example</script>"+new string('x',70000));var preview=ConflictStore41.TextPreview(f.Pair,"page.html");Need(preview.StartsWith("<script>")&&preview.Length<66000&&preview.Contains("64 KB"));}});
        // The bytes include a zero byte, and the preview must report non-text even though the
        // extension is .txt.
        Case("binary_preview_rejected",delegate{using(var f=new MassalFixture41()){var path=f.PathFor("binary.txt");File.WriteAllBytes(path,new byte[]{0,1,2});Need(ConflictStore41.TextPreview(f.Pair,"binary.txt").Contains("bukan teks"));}});
        Case("receipt_metadata_fast_read",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");var s=Read(f,false);Need(s.status=="RECEIPT_AND_SIZE_MATCH"&&!s.rehashed_now&&!s.continuous_pitr&&!s.automatic_schedule);}});
        Case("explicit_hash_verifies_cipher",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");var s=Read(f,true);Need(s.status=="SHA256_VERIFIED_NOW"&&s.rehashed_now);}});
        // "broken" has the same 6 bytes as "cipher", so the fast read still matches size and
        // manifest, and only the explicit rehash exposes the change.
        Case("metadata_does_not_claim_fresh_hash",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");File.WriteAllText(f.PathFor("physical.tar.enc"),"broken");Need(Read(f,false).status=="RECEIPT_AND_SIZE_MATCH"&&Read(f,true).status=="NEEDS_ATTENTION");}});
        // Appending makes the size differ from the receipt, which the fast read alone must catch.
        Case("cipher_size_mismatch_detected",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");File.AppendAllText(f.PathFor("physical.tar.enc"),"extra");Need(Read(f,false).status=="NEEDS_ATTENTION");}});
        Case("manifest_change_detected",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");File.AppendAllText(f.PathFor("physical-manifest-private.json"),"change");Need(Read(f,false).status=="NEEDS_ATTENTION");}});
        Case("missing_backup_marked_incomplete",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");File.Delete(f.PathFor("physical.tar.enc"));Need(Read(f,false).status=="INCOMPLETE");}});
        // Moves the verified timestamp far into the future, which must be flagged.
        Case("future_receipt_rejected",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");var rp=f.PathFor("receipt40.json");File.WriteAllText(rp,File.ReadAllText(rp).Replace("2026-01-01T00:01:00Z","2099-01-01T00:01:00Z"));Need(Read(f,false).status=="NEEDS_ATTENTION");}});
        // Flips the serialized key_included flag from false to true and expects Read to flag the
        // receipt.
        Case("key_included_receipt_rejected",delegate{using(var f=new MassalFixture41()){Receipt(f,"cipher");var rp=f.PathFor("receipt40.json");File.WriteAllText(rp,File.ReadAllText(rp).Replace("\"key_included\":false","\"key_included\":true"));Need(Read(f,false).status=="NEEDS_ATTENTION");}});
        // The report states that the clients were simulated and no real devices were tested.
        File.WriteAllText(path,new JavaScriptSerializer().Serialize(new{schema="galrilor-massal41-tests",status=all?"PASS":"FAIL",simulated_clients=true,actual_devices_tested=false,tests=checks}),Encoding.UTF8);
        return all?0:1;
    }
}

public static class PreviewSupport41
{
    /// <summary>
    /// Task.Run runs Conflict on a thread-pool thread, which does not carry the caller's
    /// SynchronizationContext, so the caller can block on the result without anything being posted
    /// back to it; the tests in PreviewFixTests41 expect exactly zero posts.
    /// </summary>
    public static void Prepare(MassalFixture41 fixture)
    {
        Task.Run(delegate { return fixture.Conflict(); }).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Every call overwrites one checkpoint file, preview41.progress.json, with the latest stage,
    /// page, theme, size and capture count.
    /// </summary>
    public static void Progress(string destination,string stage,string page,bool dark,bool narrow,int captures)
    {
        string final=Path.Combine(destination,"preview41.progress.json");
        SyncEngine171.NoLinks(final);
        // A unique temporary name per call keeps concurrent or leftover writes from sharing one
        // temporary file.
        string temp=final+"."+Guid.NewGuid().ToString("N")+".tmp";
        string json=new JavaScriptSerializer().Serialize(new{schema="galrilor-preview41-progress",revision="R41.1",stage,page,theme=dark?"dark":"light",size=narrow?"narrow":"normal",captures_completed=captures,fixture_mode=true,utc=DateTime.UtcNow.ToString("o")});
        try
        {
            File.WriteAllText(temp,json,new UTF8Encoding(false));
            // The full JSON is written to the temporary file first and only then swapped in, so a
            // reader sees either the old checkpoint or the new one and never half-written JSON;
            // the finally block removes the temporary file if the swap did not consume it.
            if(File.Exists(final))File.Replace(temp,final,null);else File.Move(temp,final);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
