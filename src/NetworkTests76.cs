/*
 * Runs a fixed set of named checks against the network gate, its settings file, the download
 * copier, the pacer and the sync engine, then writes a JSON report to the given path and returns 0
 * or 1. Each check builds a Fixture, which owns a unique temp folder and an enabled gate. The
 * gate's clock reads the fixture's Now field, and it starts from an unrestricted sample taken at
 * time 0. Checks push new samples or move the clock, then expect success, a NetworkPaused76 hold
 * via Held, or an IOException via Rejected. Fakes change the network at exact moments: after a
 * stream read, inside a pacing delay, or after a remote push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class NetworkTests76 {
  /// <summary>
  /// Throws a plain Exception, whose type name becomes the error recorded by the test runner.
  /// </summary>
  static void Need(bool v)
  {
    if (!v) throw new Exception("ASSERTION_FAILED");
  }

  /// <summary>
  /// Passes only when the action throws IOException. Any other exception escapes and fails the
  /// check under its own type, and no exception fails it with ASSERTION_FAILED.
  /// </summary>
  static void Rejected(Action action)
  {
    var done = false;
    try { action(); }
    catch (IOException) { done = true; }
    Need(done);
  }

  /// <summary>
  /// Same contract as Rejected, but for NetworkPaused76, the hold raised by the gate.
  /// </summary>
  static void Held(Action action)
  {
    var done = false;
    try { action(); }
    catch (NetworkPaused76) { done = true; }
    Need(done);
  }

  /// <summary>
  /// Gives each check its own temp folder and a gate that is enabled and allowed at time zero.
  /// Dispose deletes the folder recursively, including files a failing check left behind.
  /// </summary>
  sealed class Fixture:IDisposable {
    public readonly string Root=Path.Combine(Path.GetTempPath(), "galrilor-network76-"+Guid.NewGuid().ToString("N"));
    public readonly NetworkGate76 Gate;
    /// <summary>
    /// Fake clock read by the gate; checks set it to simulate elapsed or reversed time.
    /// </summary>
    public double Now;
    public string Settings { get { return Path.Combine(Root,"network76.json"); } }
    public Fixture() {
      Directory.CreateDirectory(Root);
      Gate=new NetworkGate76(()=>Now);
      Gate.Configure(true);
      Gate.Update(Sample(1u));
    }
    public void Dispose() { Directory.Delete(Root,true); }
  }

  static NetworkSample76 Sample(uint flags) {
    return new NetworkSample76(true,false,true,flags,"FIXTURE");
  }

  /// <summary>
  /// Memory stream whose async read runs a callback after the bytes arrive, so a network change
  /// lands between a read and the following write.
  /// </summary>
  sealed class ChangingInput:MemoryStream {
    readonly Action changed;
    public ChangingInput(byte[] bytes,Action action):base(bytes) { changed=action; }
    public override async Task<int> ReadAsync(byte[] b,int at,int count,CancellationToken token) {
      var n=await base.ReadAsync(b,at,count,token).ConfigureAwait(false);
      changed();
      return n;
    }
  }

  /// <summary>
  /// Remote that supports only listing and uploads. Folder creation and downloads throw, so the
  /// sync check fails if the engine attempts them.
  /// </summary>
  sealed class FakeRemote:ISyncTransport171 {
    public int Pushes;
    public Action AfterPush;
    public readonly List<SyncItem171> Items=new List<SyncItem171>();
    public FakeRemote() {
      Items.Add(new SyncItem171{Id="root",Parent=null,Name="fixture",Folder=true,State="ready"});
    }
    /// <summary>
    /// Returns a new list, so items pushed later in the cycle are not added to a list already
    /// handed out.
    /// </summary>
    public Task<List<SyncItem171>> Fetch() { return Task.FromResult(Items.ToList()); }
    public Task<SyncItem171> MakeFolder(string p,string n) { throw new Exception("UNEXPECTED_FOLDER"); }
    public Task Pull(SyncItem171 i,string d) { throw new Exception("UNEXPECTED_DOWNLOAD"); }
    public Task<SyncItem171> Push(string source,string parent,string name,SyncItem171 old) {
      var item=new SyncItem171{Id=Guid.NewGuid().ToString("N"),Parent=parent,Name=name,Folder=false,State="ready",Version=1,Size=new FileInfo(source).Length,Hash=SyncEngine171.HashFile(source)};
      Items.Add(item); Pushes++;
      // Runs after the item is recorded and counted, so the upload is complete before the hook
      // changes the network.
      if(AfterPush!=null)AfterPush();
      return Task.FromResult(item);
    }
  }

  public static int Run(string destination) {
    var tests = new List<object>();
    var pass = true;
    // Records PASS, or FAIL with only the exception type name. Any failure clears pass, and later
    // checks still run.
    Action<string,Action> test=(name,body)=>{
      try { body(); tests.Add(new{name=name,status="PASS"});}
      catch(Exception e){pass=false;tests.Add(new{name=name,status="FAIL",error=e.GetType().Name});}
    };

    test("default_is_opt_in",()=>{
      // A missing settings file loads as disabled. A gate that was never configured lets Require
      // pass and reports DISABLED.
      using(var f=new Fixture()){Need(!NetworkSettings76.Load(f.Settings));var g=new NetworkGate76();g.Require();Need(g.State()=="DISABLED");}
    });
    test("unrestricted_network_allows_transfer",()=>{
      using(var f=new Fixture()){f.Gate.Require();Need(f.Gate.State()=="ALLOWED");}
    });
    // Each listed flag value must classify as METERED and hold. Each check captures its own copy
    // of the value.
    foreach(var flags in new uint[]{2u,4u,65537u,262145u,524289u,3u}) {
      var f0=flags;
      test("cost_"+flags.ToString("X")+"_holds",()=>{
        using(var f=new Fixture()){f.Gate.Update(Sample(f0));Need(f.Gate.State()=="METERED");Held(f.Gate.Require);}
      });
    }
    test("congestion_without_charge_not_metered",()=>{
      // This flag value must let Require pass, unlike the metered values above.
      using(var f=new Fixture()){f.Gate.Update(Sample(131073u));f.Gate.Require();}
    });
    // Zero and unlisted bits, including the high bit, classify as UNKNOWN and hold rather than
    // allowing transfers.
    test("unknown_or_future_flags_hold",()=>{using(var f=new Fixture()){foreach(var flags in new uint[]{0u,16u,0x80000001u}){f.Gate.Update(Sample(flags));Need(f.Gate.State()=="UNKNOWN");Held(f.Gate.Require);}}});
    test("probe_failure_holds_when_enabled",()=>{using(var f=new Fixture()){f.Gate.Update(NetworkSample76.Unknown());Held(f.Gate.Require);}});
    test("offline_holds",()=>{using(var f=new Fixture()){f.Gate.Update(new NetworkSample76(false,false,false,0,"OFFLINE"));Need(f.Gate.State()=="OFFLINE");Held(f.Gate.Require);}});
    // Mobile classification takes priority over an unrestricted cost flag.
    test("mobile_even_if_cost_unrestricted_holds",()=>{using(var f=new Fixture()){f.Gate.Update(new NetworkSample76(true,true,true,1u,"FIXTURE"));Need(f.Gate.State()=="MOBILE");Held(f.Gate.Require);}});
    test("mobile_adapter_classification_and_down_adapter",()=>{
      // Each mobile adapter type counts only while the adapter is Up; Wi-Fi and Ethernet never
      // count.
      foreach(var type in new[]{237,(int)NetworkInterfaceType.Wwanpp,(int)NetworkInterfaceType.Wwanpp2}) {
        Need(WindowsNetwork76.MobileAdapter(type,OperationalStatus.Up));
        Need(!WindowsNetwork76.MobileAdapter(type,OperationalStatus.Down));
      }
      Need(!WindowsNetwork76.MobileAdapter((int)NetworkInterfaceType.Wireless80211,OperationalStatus.Up) && !WindowsNetwork76.MobileAdapter((int)NetworkInterfaceType.Ethernet,OperationalStatus.Up));
    });
    // The sample from time 0 holds at 15001, and a fresh sample at 15001 allows again. Moving the
    // clock back to 14000, before that sample, also holds.
    test("stale_and_reversed_clock_hold",()=>{using(var f=new Fixture()){f.Now=15001;Held(f.Gate.Require);f.Gate.Update(Sample(1u));f.Gate.Require();f.Now=14000;Held(f.Gate.Require);}});
    test("disabled_policy_does_not_block_unknown",()=>{using(var f=new Fixture()){f.Gate.Update(NetworkSample76.Unknown());f.Gate.Configure(false);f.Gate.Require();}});
    // A sample taken while disabled does not count after re-enabling; only a later Update lets
    // Require pass.
    test("reenabling_requires_fresh_network_observation",()=>{using(var f=new Fixture()){f.Gate.Configure(false);f.Gate.Update(Sample(1u));f.Gate.Configure(true);Held(f.Gate.Require);f.Gate.Update(Sample(1u));f.Gate.Require();}});
    // A gate with invalid settings holds and reports SETTINGS_INVALID until a Configure call, here
    // with false, replaces that state.
    test("invalid_settings_blocks_even_when_disabled",()=>{var g=new NetworkGate76();g.InvalidSettings();Held(g.Require);Need(g.State()=="SETTINGS_INVALID");g.Configure(false);g.Require();});
    test("transfer_api_held_metadata_and_login_available",()=>{
      using(var f=new Fixture()) {
        f.Gate.Update(Sample(2u));
        // Under a metered sample, upload and download paths hold with false. With true, even an
        // unlisted path holds, while token, session and file metadata paths pass with false.
        foreach(var p in new[]{"/api/v1/uploads/","/api/v1/uploads/id/","/api/v1/photos/uploads/","/api/v1/files/id/download/?version=2"})Held(()=>f.Gate.RequireRequest(p,false));
        Held(()=>f.Gate.RequireRequest("/api/other/",true));
        foreach(var p in new[]{"/api/desktop/token/","/api/v1/desktop/session/","/api/v1/files/","/api/v1/files/id/"})f.Gate.RequireRequest(p,false);
      }
    });
    test("pause_is_not_network_retry",()=>{
      using(var f=new Fixture()) {
        f.Gate.Update(Sample(2u));
        var calls=0;
        // The hold must escape Read after exactly one attempt. The second callback throws if Read
        // treats the pause as a failure to retry.
        Held(()=>Network175.Read(()=>{calls++;f.Gate.Require();return Task.FromResult(1);},ms=>{throw new Exception("MUST_NOT_RETRY");},(e,n)=>{}).GetAwaiter().GetResult());
        Need(calls==1);
      }
    });
    // After two saves the folder holds exactly one file, so no temporary file is left behind.
    test("settings_persist_enable_disable_atomically",()=>{using(var f=new Fixture()){NetworkSettings76.Save(f.Settings,true);Need(NetworkSettings76.Load(f.Settings));NetworkSettings76.Save(f.Settings,false);Need(!NetworkSettings76.Load(f.Settings) && Directory.GetFiles(f.Root).Length==1);}});
    test("settings_reject_bad_schema_missing_and_string",()=>{
      // Empty, null, array, non-JSON, wrong schema, string-typed enabled and extra fields must all
      // raise IOException.
      foreach(var raw in new[]{"{}","null","[]","bad","{\"schema\":\"future\",\"enabled\":true}","{\"schema\":\"galrilor-network76\",\"enabled\":\"true\"}","{\"schema\":\"galrilor-network76\",\"enabled\":true,\"extra\":1}"}) Rejected(()=>NetworkSettings76.Parse(raw));
    });
    // Loading a corrupt file rejects it without rewriting it; the contents must be unchanged
    // afterwards.
    test("corrupt_settings_not_overwritten_on_load",()=>{using(var f=new Fixture()){File.WriteAllText(f.Settings,"corrupt");Rejected(()=>NetworkSettings76.Load(f.Settings));Need(File.ReadAllText(f.Settings)=="corrupt");}});
    // A file of 4097 characters and a directory at the settings path are both rejected.
    test("oversized_and_directory_settings_rejected",()=>{using(var f=new Fixture()){File.WriteAllText(f.Settings,new string('x',4097));Rejected(()=>NetworkSettings76.Load(f.Settings));File.Delete(f.Settings);Directory.CreateDirectory(f.Settings);Rejected(()=>NetworkSettings76.Load(f.Settings));}});
    // A directory at the settings path makes Save throw before Configure(false) runs. The gate
    // therefore stays enabled and metered, and the folder must hold no leftover temp file.
    test("failed_save_preserves_active_policy_and_cleans_temp",()=>{using(var f=new Fixture()){f.Gate.Update(Sample(2u));Directory.CreateDirectory(f.Settings);Rejected(()=>{NetworkSettings76.Save(f.Settings,false);f.Gate.Configure(false);});Held(f.Gate.Require);Need(Directory.GetFiles(f.Root).Length==0);}});

    test("download_held_before_any_read_or_write",()=>{
      using(var f=new Fixture())using(var input=new MemoryStream(new byte[32]))using(var output=new MemoryStream()) {
        f.Gate.Update(Sample(2u));
        // The gate is checked before the first read, so the input position stays 0 and nothing is
        // written.
        Held(()=>DownloadStream75.Copy(input,output,32L,new BandwidthPacer75(0),CancellationToken.None,f.Gate.Require).GetAwaiter().GetResult());
        Need(input.Position==0 && output.Length==0);
      }
    });
    test("network_change_after_read_stops_before_write",()=>{
      using(var f=new Fixture()){
        var bytes=new byte[32];
        using(var input=new ChangingInput(bytes,()=>f.Gate.Update(Sample(2u)))) {
          using(var output=new MemoryStream()) {
            // The callback switches to metered right after the read, so Copy must check the gate
            // again before it writes.
            Held(()=>DownloadStream75.Copy(input,output,32L,new BandwidthPacer75(0),CancellationToken.None,f.Gate.Require).GetAwaiter().GetResult());
            Need(output.Length==0);
          }
        }
      }
    });
    test("network_change_during_pacing_stops_before_write",()=>{
      using(var f=new Fixture())using(var input=new MemoryStream(new byte[16384]))using(var output=new MemoryStream()) {
        double clock=0;
        // The pacer's delay callback advances the fake clock and switches to metered, so a hold
        // raised during pacing must stop the copy before its write.
        var pacer=new BandwidthPacer75(32,()=>clock,(ms,ct)=>{clock+=ms;f.Gate.Update(Sample(2u));return Task.FromResult(0);});
        Held(()=>DownloadStream75.Copy(input,output,16384L,pacer,CancellationToken.None,f.Gate.Require).GetAwaiter().GetResult());
        Need(output.Length==0);
      }
    });
    // Byte values cycle through 0..250 across 65539 bytes, so any lost, repeated or reordered
    // chunk fails the comparison.
    test("allowed_download_keeps_all_bytes",()=>{using(var f=new Fixture()){var bytes=Enumerable.Range(0,65539).Select(x=>(byte)(x%251)).ToArray();using(var input=new MemoryStream(bytes))using(var output=new MemoryStream()){DownloadStream75.Copy(input,output,bytes.Length,new BandwidthPacer75(0),CancellationToken.None,f.Gate.Require).GetAwaiter().GetResult();Need(output.ToArray().SequenceEqual(bytes));}}});
    test("upload_boundary_keeps_acknowledged_chunk_then_resumes",()=>{
      using(var f=new Fixture()) {
        long offset=0;int sends=0;
        // Each step checks the gate, counts a send, turns the network metered, then advances
        // offset by one 262144-byte chunk as if the chunk were acknowledged.
        Action step=()=>{f.Gate.RequireRequest("/api/v1/uploads/fixture/",true);sends++;f.Gate.Update(Sample(2u));offset+=262144L;};
        step();
        // The second step holds before sending, so sends stays 1 and offset stays 262144. After an
        // unrestricted sample, the next step takes offset to 524288.
        Held(step);
        Need(sends==1 && offset==262144L);
        f.Gate.Update(Sample(1u));
        step();
        Need(sends==2 && offset==524288L);
      }
    });
    test("real_sync_engine_auto_pause_and_resume_preserves_enabled",()=>{
      using(var f=new Fixture()) {
        var pair=new SyncPair171{PairId=Guid.NewGuid().ToString("N"),LocalRoot=f.Root,RemoteRoot="root",Enabled=true};
        File.WriteAllText(Path.Combine(f.Root,".galrilor-pair171"),pair.PairId);
        File.WriteAllText(Path.Combine(f.Root,"a.txt"),"alpha");
        File.WriteAllText(Path.Combine(f.Root,"b.txt"),"beta");
        var remote=new FakeRemote();remote.AfterPush=()=>{f.Gate.Update(Sample(2u));};
        // The pause predicate combines the pair's Enabled flag with the gate state, so either a
        // disabled pair or a held network stops a cycle.
        var engine=new SyncEngine171(pair,remote,()=>{},()=>!pair.Enabled || !NetworkGate76.Allowed(f.Gate.State()),s=>{});
        var paused=engine.Cycle().GetAwaiter().GetResult();
        // The first push turns the network metered, so the cycle pauses with one file uploaded and
        // recorded while the pair stays enabled.
        Need(paused.Status=="PAUSED" && remote.Pushes==1 && pair.Enabled && pair.Entries.Count==1);
        remote.AfterPush=null;f.Gate.Update(Sample(1u));
        var done=engine.Cycle().GetAwaiter().GetResult();
        Need(done.Status=="SYNC_OK" && remote.Pushes==2 && pair.Entries.Count==2 && pair.Enabled);
        // The network ends allowed, so only the disabled pair can stop this cycle. It must throw
        // OperationCanceledException without pushing again.
        pair.Enabled=false;f.Gate.Update(Sample(2u));f.Gate.Update(Sample(1u));
        var cancelled=false;
        try { engine.Cycle().GetAwaiter().GetResult(); } catch(OperationCanceledException){cancelled=true;}
        Need(cancelled && !pair.Enabled && remote.Pushes==2);
      }
    });

    // Writes the report as UTF-8 without a byte order mark; the result is 0 only when every check
    // passed.
    File.WriteAllText(destination,new JavaScriptSerializer().Serialize(new{schema="galrilor-network76-tests",revision="R76",status=pass?"PASS":"FAIL",fixture_mode=true,network_enabled=false,tests=tests}),new UTF8Encoding(false));
    return pass?0:1;
  }
}
