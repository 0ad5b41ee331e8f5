/*
 * Exercises the manifest cache and the pacing rule, writes a JSON report, and returns 0 only when
 * all cases pass. Each case gets a new Fixture whose cache reads a settable fake clock and is
 * already bound to one key and token, and whose fetch counts requests, so most checks compare the
 * request count after a sequence of calls. Failures record the full exception text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class PerformanceTests108 {
  /// <summary>
  /// Fields are public so that a case can advance Now or swap Token between calls; the cache's
  /// clock delegate reads Now on every call.
  /// </summary>
  private sealed class Fixture {
    public ManifestBatch108 Cache;
    public int Requests;
    public DateTime Now = new DateTime(2026,10,31,0,0,0,DateTimeKind.Utc);
    public object Token=new object();
    public Fixture() { Cache=new ManifestBatch108(delegate { return Now; }); Cache.Begin("account/workspace",Token); }
    public Task<List<SyncItem171>> Fetch(){
      Requests++;
      return Task.FromResult(new List<SyncItem171>{
        new SyncItem171{Id="folder",Name="Docs",Folder=true,State="ready"},
        new SyncItem171{Id="file",Parent="folder",Name="a.txt",Path="original",Hash=new string('a',64),Size=12,Version=2,State="ready"}});
    }
    /// <summary>
    /// Blocks on the task; the fake fetch completes synchronously, so there is no real wait.
    /// </summary>
    public List<SyncItem171> Get(){ return Cache.Get("account/workspace",Token,Fetch).GetAwaiter().GetResult(); }
  }
  private static void Need(bool ok){ if(!ok) throw new Exception("ASSERTION_FAILED"); }
  public static int Run(string target){
    List<object> rows=new List<object>(); int failed=0;
    Action<string,Action<Fixture>> run=delegate(string name,Action<Fixture> body){
      try{body(new Fixture());rows.Add(new{name=name,status="PASS"});}catch(Exception e){failed++;rows.Add(new{name=name,status="FAIL",error=e.ToString()});}
    };
    run("three_unchanged_pairs_read_manifest_once",delegate(Fixture f){f.Get();f.Get();f.Get();Need(f.Requests==1);});
    run("pair_path_mutation_cannot_change_cached_manifest",delegate(Fixture f){
      // The first returned list is altered and cleared, and a second read must still show the
      // original values from the single request.
      List<SyncItem171> first=f.Get(); first[1].Path="pair/changed"; first[1].Name="bad"; first.Clear();
      List<SyncItem171> second=f.Get(); Need(second.Count==2 && second[1].Path=="original" && second[1].Name=="a.txt" && second[1].Size==12 && second[1].Version==2 && second[1].Hash==new string('a',64) && second[1].Parent=="folder" && f.Requests==1);
    });
    run("mutation_attempt_requires_fresh_manifest",delegate(Fixture f){f.Get();f.Cache.Invalidate();f.Get();Need(f.Requests==2);});
    // At +29 s the snapshot is still served; at +30 s the strict comparison forces a second
    // request.
    run("manifest_expires_after_thirty_seconds",delegate(Fixture f){f.Get();f.Now=f.Now.AddSeconds(29);f.Get();Need(f.Requests==1);f.Now=f.Now.AddSeconds(1);f.Get();Need(f.Requests==2);});
    run("different_account_or_workspace_cannot_reuse",delegate(Fixture f){f.Get();f.Cache.Get("other/workspace",f.Token,f.Fetch).Wait();Need(f.Requests==2);});
    run("new_credentials_cannot_reuse",delegate(Fixture f){f.Get();f.Token=new object();f.Get();Need(f.Requests==2);});
    run("null_credentials_never_cache",delegate(Fixture f){f.Token=null;f.Get();f.Get();Need(f.Requests==2);});
    run("end_of_cycle_discards_snapshot",delegate(Fixture f){f.Get();f.Cache.End();f.Get();f.Get();Need(f.Requests==3);});
    run("new_cycle_discards_snapshot",delegate(Fixture f){f.Get();f.Cache.Begin("account/workspace",f.Token);f.Get();Need(f.Requests==2);});
    run("failed_request_is_not_cached",delegate(Fixture f){
      bool rejected=false;
      // The throwing delegate fails the first call; the next read must then be the fixture's first
      // real request, which shows that nothing was cached.
      try{f.Cache.Get("account/workspace",f.Token,delegate{ throw new IOException("offline"); }).GetAwaiter().GetResult();}catch(IOException){rejected=true;}
      Need(rejected); f.Get(); Need(f.Requests==1);
    });
    run("inflight_invalidation_cannot_restore_stale_snapshot",delegate(Fixture f){
      TaskCompletionSource<List<SyncItem171>> pending=new TaskCompletionSource<List<SyncItem171>>();
      // The fetch stays pending on a TaskCompletionSource until after Invalidate, so its result
      // arrives under a newer generation and is not stored, and the later Get must fetch again.
      Task<List<SyncItem171>> first=f.Cache.Get("account/workspace",f.Token,delegate{ return pending.Task; });
      f.Cache.Invalidate(); pending.SetResult(f.Fetch().Result); first.Wait(); f.Get(); Need(f.Requests==2);
    });
    run("inflight_previous_cycle_cannot_populate_new_cycle",delegate(Fixture f){
      TaskCompletionSource<List<SyncItem171>> pending=new TaskCompletionSource<List<SyncItem171>>();
      Task<List<SyncItem171>> first=f.Cache.Get("account/workspace",f.Token,delegate{ return pending.Task; });
      // End followed by Begin with the same key and token bumps the generation twice, so the old
      // cycle's late result cannot seed the new one.
      f.Cache.End(); f.Cache.Begin("account/workspace",f.Token); pending.SetResult(f.Fetch().Result); first.Wait(); f.Get(); Need(f.Requests==2);
    });
    run("repeated_errors_back_off_to_five_minutes",delegate(Fixture f){
      int streak=0;
      // Each call passes an issue without progress, so streak climbs from 1 to 4 and stays there,
      // giving 60, 120, 240, 300, 300.
      foreach(int expected in new[]{60,120,240,300,300}) Need(SyncPacing108.Next(false,true,false,1,ref streak)==expected);
    });
    run("new_local_change_wakes_sync_without_clearing_pause",delegate(Fixture f){
      // A change takes priority over an issue: the delay is 3 seconds and streak resets to 0.
      int streak=4; Need(SyncPacing108.Next(true,true,false,1,ref streak)==3 && streak==0);
    });
    run("successful_cycle_resets_failure_streak",delegate(Fixture f){
      int streak=4; Need(SyncPacing108.Next(false,false,false,1,ref streak)==30 && streak==0);
    });
    run("slow_cycle_gets_recovery_time",delegate(Fixture f){
      int streak=0; Need(SyncPacing108.Next(false,false,false,45,ref streak)==90);Need(SyncPacing108.Next(false,false,false,600,ref streak)==120);
    });
    run("successful_transfers_do_not_inherit_long_error_backoff",delegate(Fixture f){
      // Progress resets streak to 0, so the issue delay is 60 * 2^0 = 60 instead of the capped
      // 300.
      int streak=4; Need(SyncPacing108.Next(false,true,true,1,ref streak)==60 && streak==0);
    });
    // native_windows_tested and live_server_tested are written as false in every report.
    File.WriteAllText(target,new JavaScriptSerializer().Serialize(new{schema="galrilor-performance108-tests",status=failed==0?"PASS":"FAIL",native_windows_tested=false,live_server_tested=false,tests=rows}));
    return failed==0?0:1;
  }
}
