/*
 * Runs a table of self-tests for a two-way folder sync engine, each one against a fresh temporary
 * folder and an in-memory server, and records a pass or fail entry for every case. Run passes each
 * case to a local wrapper that catches any exception, so one failing case never stops the rest and
 * only clears the overall result. Fixture ties the fake server, a pair record and a marker file
 * together and builds a new engine for every cycle. Because of that, the only state carried
 * between cycles is in the pair, the folder and the fake. The file also defines the exception type
 * that carries the HTTP status of a failed server request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

public static class SyncTests171 {
 /// <summary>
 /// Throws a plain Exception carrying the case's message, which the wrapper in Run stores as the
 /// failure text.
 /// </summary>
 static void Require(bool value, string message){ if(!value) throw new Exception(message); }
 /// <summary>
 /// Any exception counts as the expected rejection, whatever its type; an action that returns
 /// normally fails with "Expected rejection".
 /// </summary>
 static void Throws(Action action){ bool caught=false; try{action();}catch{caught=true;} Require(caught,"Expected rejection"); }
 public static bool Run(List<object> cases){
  bool all=true;
  // Each case becomes an anonymous object with its name and status, plus the exception message on
  // failure; cases fills in declaration order, and all stays false once any case fails.
  Action<string,Action> add=(name,body)=>{ try{body();cases.Add(new{name,status="PASS"});}catch(Exception ex){all=false;cases.Add(new{name,status="FAIL",error=ex.Message});} };
  // Each rejected name is used as its own failure message, so a name that is wrongly accepted is
  // named in the record.
  add("sync_windows_reserved_names",()=>{foreach(string bad in new[]{"..","CON.txt","LPT1","COM².txt","a:b","a/b","a\\b","file.","file ",".galrilor-secret"})Require(!SyncEngine171.SafeName(bad),bad);Require(SyncEngine171.SafeName("Laporan 2026.pdf"),"valid name");});
  add("sync_path_traversal",()=>{using(var f=new Fixture()){Throws(()=>SyncEngine171.LocalPath(f.Root,"../escape"));Throws(()=>SyncEngine171.LocalPath(f.Root,"C:/escape"));}});
  // Two server names that differ only in case cannot both exist in a case-insensitive folder, so
  // neither may be written; the test expects one attention item and exactly one pull, the one for
  // safe.txt.
  add("sync_case_collision_server",()=>{using(var f=new Fixture()){f.Remote.Add("A.txt","a");f.Remote.Add("a.txt","b");f.Remote.Add("safe.txt","safe");var report=f.Run();Require(report.Attention==1&&f.Remote.Pulls==1&&File.ReadAllText(f.PathFor("safe.txt"))=="safe"&&!File.Exists(f.PathFor("A.txt"))&&!File.Exists(f.PathFor("a.txt")),"ambiguous paths held while independent file proceeds");}});
  // Clearing Items also removes the anchor folder itself, so the cycle must fail before any push
  // happens.
  add("sync_missing_remote_anchor",()=>{using(var f=new Fixture()){f.Remote.Items.Clear();File.WriteAllText(f.PathFor("a.txt"),"a");Throws(()=>{f.Run();});Require(f.Remote.Pushes==0,"no push");}});
  // The marker normally holds the PairId written by Fixture; any other content must stop the
  // cycle.
  add("sync_marker_mismatch",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor(".galrilor-pair171"),"other");Throws(()=>{f.Run();});}});
  add("sync_local_file_upload",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"alpha");var report=f.Run();Require(report.Uploaded==1&&report.Status=="SYNC_OK"&&f.Pair.Entries.Count==1,"new upload");}});
  add("sync_remote_file_download",()=>{using(var f=new Fixture()){f.Remote.Add("a.txt","alpha");var report=f.Run();Require(report.Downloaded==1&&File.ReadAllText(f.PathFor("a.txt"))=="alpha","new download");}});
  add("sync_local_edit_new_version",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","alpha");f.Run();File.WriteAllText(f.PathFor("a.txt"),"local edit");var report=f.Run();Require(report.Uploaded==1&&item.Version==2&&Encoding.UTF8.GetString(f.Remote.Bytes[item.Id])=="local edit","version update");}});
  add("sync_remote_edit_retains_local_history",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","alpha");f.Run();f.Remote.Edit(item,"server edit");var report=f.Run();var histories=Directory.GetFiles(f.PathFor(".galrilor-history"));Require(report.Downloaded==1&&File.ReadAllText(f.PathFor("a.txt"))=="server edit"&&histories.Length==1&&File.ReadAllText(histories[0])=="alpha","retained version");}});
  // After the first cycle both sides change the same base text. The local text must end up in a
  // copy whose name contains konflik, the server text must end up in a.txt, and the copy must be
  // uploaded on the next cycle.
  add("sync_both_sides_conflict_copy",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();File.WriteAllText(f.PathFor("a.txt"),"local version");f.Remote.Edit(item,"remote version");var report=f.Run();var copies=Directory.GetFiles(f.Root,"*konflik*");Require(report.Conflicts==1&&copies.Length==1&&File.ReadAllText(copies[0])=="local version"&&File.ReadAllText(f.PathFor("a.txt"))=="remote version","both preserved");f.Run();Require(f.Remote.Items.Any(x=>x.Name.Contains("konflik")),"conflict uploaded next cycle");}});
  add("sync_untracked_collision_keeps_both",()=>{using(var f=new Fixture()){f.Remote.Add("a.txt","remote");File.WriteAllText(f.PathFor("a.txt"),"local");var report=f.Run();Require(report.Conflicts==1&&Directory.GetFiles(f.Root,"*konflik*").Length==1,"initial conflict");}});
  // A delete on one side must raise attention instead of deleting the other side or bringing the
  // file back.
  add("sync_local_delete_does_not_delete_remote",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();File.Delete(f.PathFor("a.txt"));var report=f.Run();Require(report.Attention==1&&f.Remote.Items.Contains(item)&&!File.Exists(f.PathFor("a.txt")),"no delete/recreate");}});
  add("sync_remote_delete_does_not_delete_local",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();f.Remote.Items.Remove(item);var report=f.Run();Require(report.Attention==1&&File.Exists(f.PathFor("a.txt"))&&f.Remote.Pushes==0,"retain local");}});
  add("sync_trash_does_not_resurrect",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();item.State="trash";File.WriteAllText(f.PathFor("a.txt"),"edit");var report=f.Run();Require(report.Attention==1&&f.Remote.Pushes==0,"trash preserved");}});
  // Offline makes Fetch throw, so the whole cycle fails and the pair must record no entries.
  add("sync_offline_keeps_local_and_ledger",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"base");f.Remote.Offline=true;Throws(()=>{f.Run();});Require(f.Pair.Entries.Count==0&&File.ReadAllText(f.PathFor("a.txt"))=="base","offline retain");}});
  // BadDownload makes Pull write bytes whose digest differs from the item's Hash, so the file must
  // not appear and must not be recorded.
  add("sync_download_checksum_rejected",()=>{using(var f=new Fixture()){f.Remote.Add("a.txt","alpha");f.Remote.BadDownload=true;var report=f.Run();Require(report.Attention==1&&!File.Exists(f.PathFor("a.txt"))&&f.Pair.Entries.Count==0, "corruption rejected");}});
  // FailPush throws before Pushes is incremented; the first cycle must leave no entry, so the
  // second cycle uploads again.
  add("sync_interrupted_upload_retries",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"alpha");f.Remote.FailPush=true;var r1=f.Run();Require(r1.Attention==1&&f.Pair.Entries.Count==0,"not marked done");f.Remote.FailPush=false;Require(f.Run().Uploaded==1,"resume");}});
  add("sync_empty_file_uploaded_with_verified_hash",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"");var r=f.Run();var item=f.Remote.Items.Single(x=>x.Name=="a.txt");Require(r.Attention==0&&r.Uploaded==1&&item.Size==0,"verified empty upload");}});
  add("sync_nested_local_folders",()=>{using(var f=new Fixture()){Directory.CreateDirectory(f.PathFor("docs"));File.WriteAllText(f.PathFor("docs/a.txt"),"a");var r=f.Run();Require(r.Folders==1&&r.Uploaded==1&&f.Remote.Items.Any(x=>x.Name=="a.txt"&&x.Parent!="anchor"),"nested upload");}});
  add("sync_nested_remote_folders",()=>{using(var f=new Fixture()){var folder=f.Remote.MakeFolder("anchor","docs").Result;f.Remote.Add("a.txt","a",folder.Id);var r=f.Run();Require(r.Folders==1&&r.Downloaded==1&&File.Exists(f.PathFor("docs/a.txt")),"nested download");}});
  add("sync_folder_file_collision",()=>{using(var f=new Fixture()){Directory.CreateDirectory(f.PathFor("docs"));f.Remote.Add("docs","a","anchor");var r=f.Run();Require(r.Attention==1&&Directory.Exists(f.PathFor("docs")),"type collision");}});
  add("sync_paused_before_work",()=>{using(var f=new Fixture()){f.Pair.Enabled=false;File.WriteAllText(f.PathFor("a.txt"),"a");Throws(()=>{f.Run();});Require(f.Remote.Pushes==0,"pause");}});
  // Renaming the shared item changes the name that Fetch returns while keeping the same Id, so a
  // move is expected and no download.
  add("sync_remote_rename_keeps_identity",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();item.Name="b.txt";var r=f.Run();Require(r.Renamed182==1&&r.Downloaded==0&&!File.Exists(f.PathFor("a.txt"))&&File.Exists(f.PathFor("b.txt"))&&f.Pair.Entries.Single().Id==item.Id,"rename preserves identity");}});
  // BeforePull writes a.txt just before the fake writes the downloaded bytes; the text written
  // locally must be what remains.
  add("sync_local_change_during_download",()=>{using(var f=new Fixture()){var item=f.Remote.Add("a.txt","base");f.Run();f.Remote.Edit(item,"remote edit");f.Remote.BeforePull=()=>File.WriteAllText(f.PathFor("a.txt"),"typing now");var r=f.Run();Require(r.Attention==1&&File.ReadAllText(f.PathFor("a.txt"))=="typing now","concurrent local edit kept");}});
  // Saves counts every call made through the first callback in Fixture.Run, so an unchanged second
  // cycle must not add to it.
  add("sync_second_cycle_no_duplicate_transfer",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"alpha");f.Run();var saves=f.Saves;var r=f.Run();Require(r.Unchanged==1&&r.Uploaded==0&&r.Downloaded==0&&f.Saves==saves,"idempotent cycle");}});
  // The parent "outside" cannot be reached from anchor, so the item must not be downloaded.
  add("sync_workspace_outside_pair_ignored",()=>{using(var f=new Fixture()){f.Remote.Add("unrelated.txt","secret","outside");var r=f.Run();Require(r.Downloaded==0&&f.Pair.Entries.Count==0,"pair scoped");}});
  add("sync_deleted_local_folder_blocks_children",()=>{using(var f=new Fixture()){var folder=f.Remote.MakeFolder("anchor","docs").Result;f.Remote.Add("a.txt","a",folder.Id);f.Run();Directory.Delete(f.PathFor("docs"),true);var r=f.Run();Require(!Directory.Exists(f.PathFor("docs"))&&r.Downloaded==0,"do not recreate removed subtree");}});
  // The expected hash does not match the current a.txt, so the commit must throw and leave the
  // newer local text in place.
  add("sync_replace_precondition_preserves_target",()=>{using(var f=new Fixture()){File.WriteAllText(f.PathFor("a.txt"),"new edit");File.WriteAllText(f.PathFor(".galrilor-stage-test"),"remote");Throws(()=>SyncEngine171.CommitDownload(f.Root,"a.txt",f.PathFor(".galrilor-stage-test"),"old-hash"));Require(File.ReadAllText(f.PathFor("a.txt"))=="new edit","guard");}});
  // Only checks the length, the prefix and that two calls give different names.
  add("sync_stage_name_short",()=>{var first=SyncEngine171.StageName149();var second=SyncEngine171.StageName149();Require(first.Length==25&&first.StartsWith(".galrilor-")&&first!=second,"short unique stage name");});
  add("sync_long_path_download",()=>{
   bool longPaths=false;
   // A missing key, a value other than 1 or any registry error leaves longPaths false.
   try{using(var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem"))longPaths=key!=null&&Convert.ToInt32(key.GetValue("LongPathsEnabled",0))==1;}catch{}
   using(var f=new Fixture()){
    string folder="anchor";var segments=new List<string>{f.Root};
    // Five nested folders named with 50 repeated letters each. Their 250 letters, 6 separators and
    // the 11-character file name already make 267 characters before the temp root is added, which
    // is past the classic 260-character limit.
    for(int i=0;i<5;i++)
    {
     string name=new string((char)('a'+i),50);
     folder=f.Remote.MakeFolder(folder,name).Result.Id;
     segments.Add(name);
    }
    f.Remote.Add("panjang.txt","isi",folder);
    var report=f.Run();
    segments.Add("panjang.txt");
    string built=Path.Combine(segments.ToArray());
    Require(built.Length>260,"path is long");
    // With long paths enabled the file must arrive at the full path; otherwise the cycle only has
    // to report it and must not throw.
    if(longPaths)Require(report.Downloaded==1&&File.ReadAllText(built)=="isi","long path downloaded: "+string.Join(" | ",report.Notes));
    else Require(report.Attention>=1,"long path reported, not fatal");
   }
  });
  // Only checks that MaxPath149 is one of two accepted values, not which one this machine gets.
  add("sync_path_cap_follows_windows",()=>{ Require(SyncEngine171.MaxPath149==235||SyncEngine171.MaxPath149==1000,"cap"); });
  return all;
 }
 /// <summary>
 /// In-memory implementation of ISyncTransport171. Tests change its Items, Bytes and flags directly
 /// between cycles to simulate server edits, deletes, renames, outages and failed transfers.
 /// </summary>
 sealed class Fake:ISyncTransport171{
  /// <summary>
  /// Starts with the folder whose Id is anchor, which Fixture sets as the pair's RemoteRoot; Add
  /// places new items there unless given another parent.
  /// </summary>
  public List<SyncItem171> Items=new List<SyncItem171>{new SyncItem171{Id="anchor",Name="sync",Parent="",Folder=true,State="ready"}};
  public Dictionary<string,byte[]>Bytes=new Dictionary<string,byte[]>();
  public bool Offline,BadDownload,FailPush;public int Pushes,Pulls;
  public Action BeforePull;
  /// <summary>
  /// Lowercase hex SHA-256 with the dashes removed, 64 characters long; Add and Edit store it as
  /// Hash.
  /// </summary>
  public static string Digest(byte[]bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  public SyncItem171 Add(string name,string text,string parent="anchor"){var b=Encoding.UTF8.GetBytes(text);var item=new SyncItem171{Id=Guid.NewGuid().ToString("N"),Name=name,Parent=parent,State="ready",Hash=Digest(b),Size=b.Length,Version=1};Items.Add(item);Bytes[item.Id]=b;return item;}
  /// <summary>
  /// Changes the shared object in place and raises Version, for example from 1 to 2. A test holding
  /// the item sees the change, and a Push based on the older version then conflicts.
  /// </summary>
  public void Edit(SyncItem171 item,string text){var b=Encoding.UTF8.GetBytes(text);item.Hash=Digest(b);item.Size=b.Length;item.Version++;Bytes[item.Id]=b;}
  /// <summary>
  /// Returns copies, so changes the engine makes to fetched items never reach Items; when Offline
  /// is set, the fetch fails with an IOException.
  /// </summary>
  public Task<List<SyncItem171>>Fetch(){if(Offline)throw new IOException("OFFLINE_TEST");return Task.FromResult(Items.Select(x=>new SyncItem171{Id=x.Id,Parent=x.Parent,Name=x.Name,State=x.State,Hash=x.Hash,Size=x.Size,Folder=x.Folder,Version=x.Version}).ToList());}
  public Task<SyncItem171>MakeFolder(string parent,string name){var item=new SyncItem171{Id=Guid.NewGuid().ToString("N"),Parent=parent,Name=name,Folder=true,State="ready"};Items.Add(item);return Task.FromResult(item);}
  /// <summary>
  /// With previous given, the stored item must still be at previous.Version, otherwise the push
  /// throws; an item fetched at 1 but edited on the server to 2 fails. Without previous, a new item
  /// is added under parent. In both cases the file is read as text and stored again as UTF-8.
  /// </summary>
  public Task<SyncItem171>Push(string path,string parent,string name,SyncItem171 previous){if(FailPush)throw new IOException("UPLOAD_INTERRUPTED_TEST");Pushes++;SyncItem171 item;if(previous!=null){item=Items.Single(x=>x.Id==previous.Id);if(item.Version!=previous.Version)throw new IOException("VERSION_CONFLICT_TEST");Edit(item,File.ReadAllText(path));}else item=Add(name,File.ReadAllText(path),parent);return Task.FromResult(item);}
  /// <summary>
  /// BeforePull runs before any bytes are written. Pulls counts every call, including ones that
  /// write corrupt content.
  /// </summary>
  public Task Pull(SyncItem171 item,string path){Pulls++;if(BeforePull!=null)BeforePull();File.WriteAllBytes(path,BadDownload?Encoding.UTF8.GetBytes("corrupt"):Bytes[item.Id]);return Task.FromResult(0);}
 }
 sealed class Fixture:IDisposable{
  /// <summary>
  /// Each fixture gets its own folder under the temp directory, so cases never share files.
  /// </summary>
  public string Root=Path.Combine(Path.GetTempPath(),"galrilor-sync171-test-"+Guid.NewGuid().ToString("N"));
  public Fake Remote=new Fake();
  public SyncPair171 Pair;public int Saves;
  /// <summary>
  /// The marker holds this pair's PairId; sync_marker_mismatch overwrites it to test the guard.
  /// </summary>
  public Fixture(){Directory.CreateDirectory(Root);Pair=new SyncPair171{PairId=Guid.NewGuid().ToString("N"),Account="test@example.invalid",Workspace="w",RemoteRoot="anchor",LocalRoot=Root,Enabled=true};File.WriteAllText(Path.Combine(Root,".galrilor-pair171"),Pair.PairId);}
  public string PathFor(string name)=>Path.Combine(Root,name);
  /// <summary>
  /// Builds a fresh engine on every call over the same Pair and Remote. The first callback counts
  /// into Saves, and the second returns true once Pair.Enabled is false. GetAwaiter().GetResult()
  /// blocks and rethrows the original exception instead of an AggregateException.
  /// </summary>
  public SyncReport171 Run(){return new SyncEngine171(Pair,Remote,()=>Saves++,()=>!Pair.Enabled,_=>{}).Cycle().GetAwaiter().GetResult();}
  /// <summary>
  /// Deletes the whole test root recursively, including history folders and conflict copies.
  /// </summary>
  public void Dispose(){Directory.Delete(Root,true);}
 }
}
/// <summary>
/// Exception for a failed server request; it keeps the HTTP status code in Status and repeats the
/// same code in its message.
/// </summary>
public sealed class ApiFailure173:Exception{
 public readonly int Status;
 public ApiFailure173(int status):base("API HTTP " + status + ". Periksa izin, koneksi, atau sesi perangkat."){Status=status;}
}
