/*
 * Keeps the tray form's sync state and labels current, owns the sign-in loop, and drives each sync
 * pass over the folder pairs. Cycle171 snapshots the pairs, takes a coordinator guard for each
 * enabled and bound pair, and may first retire a legacy root configuration. It then runs a
 * SyncEngine171 whose transport is this form itself, through Fetch, MakeFolder, Push and Pull.
 * Every HTTP call goes through Api, which retries recoverable failures and refreshes the session
 * once on a 401. Download resumes partial files in 1 MiB ranges against a saved checkpoint.
 * tokens, syncExecuting, nextSync, syncPair, config171 and the labels are shared between these
 * methods, and the preview and self-test entry points report through JSON files and process exit
 * codes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
 /// <summary>
 /// Checks run in priority order, and each early return leaves the labels set so far: a pair-file
 /// fault, then no pairs, then a missing session or an unreplayable pending refresh, then a network
 /// hold. Only when none of these apply does it show the pair counts. The tray is updated even
 /// before the labels exist.
 /// </summary>
 private void UpdateSync171(){
   UpdateTray151();
   if(syncLabel==null)return;
   // active counts enabled pairs in every workspace and only decides the pause button text. The
   // status line at the end counts just the pairs bound to this identity and workspace.
   int total=pairs77.Pairs.Count,active=pairs77.Pairs.Count(p=>p.Enabled);
   locationLabel.Text=syncPair==null?"Pilih pasangan melalui Pengaturan":syncPair.LocalRoot+"  ↔  "+syncPair.RemoteName;
   pauseButton.Text=active>0?"Jeda semua pasangan":"Lanjutkan pasangan";
   if(pairsFault77){syncLabel.Text="Pengaturan pasangan perlu diperiksa";return;}
   if(total==0){syncLabel.Text="Sinkronisasi belum diatur";return;}
   // A guard file that exists but is not replayable means the outcome of the last refresh is
   // unknown, so the session is treated exactly like a missing token.
   if(tokens==null||(File.Exists(RefreshGuardFile173)&&!RefreshReplayable173())){
    syncLabel.Text="Sinkronisasi menunggu login perangkat";accountLabel.Text="Sesi perangkat perlu dihubungkan kembali";return;
   }
   // The network message appears only when at least one pair could actually sync; otherwise the
   // normal counts are shown.
   if(AnyEligible77()&&NetworkHeld76()){
    syncLabel.Text=NetworkGate76.Message(networkGate76.State());
    return;
   }
   // Example: 3 pairs, 2 enabled but only 1 bound to this workspace gives "3 pasangan · 1 aktif
   // pada workspace ini".
   syncLabel.Text=total+" pasangan · "+pairs77.Pairs.Count(p=>p.Enabled&&PairStore77.Bound(p,identity,workspace))+" aktif pada workspace ini · perubahan diperiksa otomatis";
 }
 private void SavePair171(){SavePairs77();}
 /// <summary>
 /// PauseAll77 may fail while saving; the message then says the pairs are paused for this session
 /// but the setting was not stored.
 /// </summary>
 private void Pause171(){
  try{PauseAll77();}
  catch(Exception exception){Note("Pasangan dijeda pada sesi ini, tetapi pengaturan belum tersimpan: "+exception.Message);}
}
 private void Toggle171(){ToggleAll77();}
 private void SetWatcher171(){WatchPairs77();}
 /// <summary>
 /// May be called off the UI thread, so the work is posted with BeginInvoke. A form with no handle,
 /// or one torn down between the check and the call (InvalidOperationException), is skipped. During
 /// a running sync it flags changedDuringSync98 so another pass follows, and it pulls nextSync
 /// forward to now.
 /// </summary>
 private void Schedule171(){
  if(IsDisposed||!IsHandleCreated)return;
  try{BeginInvoke(new Action(delegate {
   if(syncExecuting)changedDuringSync98=true;
   nextSync=SyncSchedule98.Earlier(nextSync,DateTime.UtcNow);
  }));
  }catch(InvalidOperationException){}
 }
 /// <summary>
 /// Manages the Windows startup shortcut through the WScript.Shell COM object using late binding.
 /// Preview mode never touches it. A path that is a link (NoLinks) or a directory is refused, and
 /// so is an existing shortcut whose target is empty or not this executable. Only after these
 /// checks is the shortcut written or deleted.
 /// </summary>
 private void SetStartup171(bool enabled){
  if(previewMode182)return;
  SyncEngine171.NoLinks(StartupFile);
  if(Directory.Exists(StartupFile))throw new IOException("Lokasi shortcut startup dipakai folder lain.");
  if(File.Exists(StartupFile)){
   // Both COM references are released in finally blocks, including when the ownership check
   // throws.
   object shell=null,link=null;try{
    shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{StartupFile});
    string target=Convert.ToString(link.GetType().InvokeMember("TargetPath",BindingFlags.GetProperty,null,link,new object[0]));
    // Full paths are compared case-insensitively, so a shortcut to the same executable in a
    // different spelling still counts as ours.
    if(string.IsNullOrEmpty(target)||!string.Equals(Path.GetFullPath(target),Path.GetFullPath(Application.ExecutablePath),StringComparison.OrdinalIgnoreCase))throw new IOException("Shortcut startup dimiliki aplikasi lain; tidak diubah.");
   }finally{if(link!=null)Marshal.FinalReleaseComObject(link);if(shell!=null)Marshal.FinalReleaseComObject(shell);}
  }
  // CreateShortcut on an existing path opens that shortcut, so Save overwrites the one just
  // confirmed as ours.
  if(enabled){
   object shell=null,link=null;try{
    shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{StartupFile});
    link.GetType().InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{Application.ExecutablePath});
    link.GetType().InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Root});
    // The --background argument starts the app in the tray at sign-in instead of showing the
    // window.
    link.GetType().InvokeMember("Arguments",BindingFlags.SetProperty,null,link,new object[]{"--background"});
    link.GetType().InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{Application.ExecutablePath+",0"});
    link.GetType().InvokeMember("Save",BindingFlags.InvokeMethod,null,link,new object[0]);
   }finally{if(link!=null)Marshal.FinalReleaseComObject(link);if(shell!=null)Marshal.FinalReleaseComObject(shell);}
   Note("GalriLor akan berjalan di area notifikasi saat masuk Windows.");
  }else{
   // Deletion happens only after the ownership check above has passed, so a shortcut owned by
   // another app is never removed.
   if(File.Exists(StartupFile)){File.Delete(StartupFile);Note("Mulai otomatis Windows dinonaktifkan.");}
  }
 }
 /// <summary>
 /// Files take hash, size and number from their highest-numbered version; folders and files without
 /// versions keep the defaults.
 /// </summary>
 private static SyncItem171 Node171(Dictionary<string,object> n){
  var item=new SyncItem171{Id=T(n,"id"),Parent=T(n,"parent"),Name=T(n,"name"),Folder=B(n,"folder"),State=T(n,"state")};
  if(!item.Folder&&n.ContainsKey("versions")){
   var version=Rows(n["versions"]).OrderByDescending(v=>N(v,"number")).FirstOrDefault();
   if(version!=null){item.Hash=T(version,"sha256");item.Size=N(version,"size");item.Version=N(version,"number");}
  }
  return item;
 }
 private sealed partial class PreviewSession182{
  public string Destination,Error;
  public bool Complete;
  public List<object> Captures;
  public Galrilor171 Form;
  public System.Windows.Forms.Timer Timer;
  public string[] Pages;
  public int Current,WideWidth;
 }
 /// <summary>
 /// Builds the form in preview mode with sample data. It checks the layout counts (4 columns, 7
 /// pages, and 1 folder plus 4 files as list items) and runs the message loop. It then writes a
 /// JSON report next to destination. It returns 0 when the handlers marked the run complete, 1
 /// otherwise, and 3 when the report cannot be written.
 /// </summary>
 private static int Preview171(string destination){
  var preview=new PreviewSession182{Destination=destination};
  System.Windows.Forms.Application.EnableVisualStyles();
  System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
  preview.Complete=false;
  // This error stays in the report unless the run completes or an exception replaces it.
  preview.Error="Pratinjau ditutup sebelum seluruh halaman diperiksa.";
  preview.Captures=new List<object>();
  try{
   preview.Form=new Galrilor171(true);
   try{
    preview.Timer=new System.Windows.Forms.Timer{Interval=450};
    try{
     var form=preview.Form;
     // quitRequested is set so the form runs as a preview only.
     form.quitRequested=true;
     form.accountLabel.Text="Workspace contoh / Tim Galrilor";
     form.syncLabel.Text="Sinkronisasi selesai • 4 file cocok";
     form.locationLabel.Text="C:\\Users\\Anda\\Galrilor Sync  ↔  Sinkron PC";
     form.nodes181.Add(new Dictionary<string,object>{{"id","example-folder"},{"name","Dokumen tim"},{"folder",true},{"size",0L},{"state","ready"}});
     foreach(var sample in new[]{new[]{"Panduan Galrilor.pdf","142080"},new[]{"Catatan proyek.txt","2048"},new[]{"Materi promosi.mp4","2047038"},new[]{"Arsip & catatan.bin","-1"}})
      form.nodes181.Add(new Dictionary<string,object>{{"id",sample[0]},{"name",sample[0]},{"folder",false},{"size",long.Parse(sample[1])},{"state",sample[1]=="-1"?"held":"ready"}});
     form.RenderFiles181();
     if(form.list.Columns.Count!=4||form.pages181.Pages.Count!=7||form.list.Items.Count!=5)throw new Exception("Susunan halaman desktop belum lengkap.");
     form.log.Text="09:00:01  Tersinkron ke Galrilor: Catatan proyek.txt\r\n09:00:05  Tersinkron ke PC: Panduan Galrilor.pdf\r\n09:00:06  SINKRON: unggah 1, unduh 1, konflik 0, perhatian 0.";
     form.transfers98.Add(new TransferItem98{Path="Menunggu pemeriksaan server: Dokumen tim/Materi promosi.mp4",Folder="File saya",Size=-1L,Completed=DateTime.UtcNow.AddMinutes(-1),Status="Menunggu server",Pending100=true});
     form.transfers98.Add(new TransferItem98{Path="Dokumen tim/Panduan Galrilor.pdf",Folder="File saya",Size=142080L,Completed=DateTime.UtcNow.AddMinutes(-3),Status="Berhasil diunduh"});
     form.transfers98.Add(new TransferItem98{Path="Dokumen tim/Catatan proyek.txt",Folder="File saya",Size=2048L,Completed=DateTime.UtcNow.AddMinutes(-5),Status="Berhasil diunggah"});
     form.Refresh153(true);
     preview.Pages=new[]{"home","files","activity","notifications","settings","backup","details"};
     preview.Current=0;
     preview.WideWidth=0;
     form.dark29=false;
     form.ApplyTheme29(form);
     form.SelectPage181(preview.Pages[0]);
     form.Shown+=preview.OnShown;
     preview.Timer.Tick+=preview.OnTick;
     System.Windows.Forms.Application.Run(form);
    }finally{if(preview.Timer!=null)preview.Timer.Dispose();}
   }finally{if(preview.Form!=null)preview.Form.Dispose();}
  }catch(Exception exception){
   preview.Error=exception.GetType().Name+": "+exception.Message;
  }
  try{
   // ChangeExtension turns out.png into out.preview.json.
   System.IO.File.WriteAllText(System.IO.Path.ChangeExtension(preview.Destination,"preview.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{
    schema="desktop182-preview-r6",status=preview.Complete?"RENDER_CHECK_PASS":"FAIL",visual_acceptance=false,
    dpi_scope="current_Windows_DPI_only",fixture_mode=true,stored_session_loaded=false,network_enabled=false,personal_settings_loaded=false,
    captures=preview.Captures,error=preview.Error
   }),Encoding.UTF8);
  }catch{return 3;}
  return preview.Complete?0:1;
 }
 /// <summary>
 /// Counts, recursively, the child controls that are visible, have a handle and have a positive
 /// size; the root itself is not counted.
 /// </summary>
 private static int VisibleControls182(System.Windows.Forms.Control root){
  int count=0;
  foreach(System.Windows.Forms.Control child in root.Controls){
   if(child.Visible&&child.IsHandleCreated&&child.Width>0&&child.Height>0)count++;
   count+=VisibleControls182(child);
  }
  return count;
 }
 /// <summary>
 /// Maps a control's client area into form-relative coordinates for a capture of the whole window.
 /// Example: form at (100,50) and client origin at screen (130,90) give (30,40).
 /// </summary>
 private static System.Drawing.Rectangle PreviewBounds182(System.Windows.Forms.Form form,System.Windows.Forms.Control control){
  System.Drawing.Point point=control.PointToScreen(System.Drawing.Point.Empty);
  return new System.Drawing.Rectangle(point.X-form.Left,point.Y-form.Top,control.ClientSize.Width,control.ClientSize.Height);
 }
 /// <summary>
 /// Clips the bounds to the bitmap and shrinks them by 6 px on each side. It then samples a grid
 /// and counts dark pixels. The step grows with the shorter side: 400 gives 2, and 900 gives 5.
 /// Bounds 12 px wide or less yield 0.
 /// </summary>
 private static int PreviewInk182(System.Drawing.Bitmap bitmap,System.Drawing.Rectangle bounds){
  bounds=System.Drawing.Rectangle.Intersect(new System.Drawing.Rectangle(0,0,bitmap.Width,bitmap.Height),bounds);
  bounds.Inflate(-6,-6);
  if(bounds.Width<=0||bounds.Height<=0)return 0;
  int ink=0,step=Math.Max(2,Math.Min(bounds.Width,bounds.Height)/180);
  for(int y=bounds.Top;y<bounds.Bottom;y+=step)
   for(int x=bounds.Left;x<bounds.Right;x+=step){
    System.Drawing.Color color=bitmap.GetPixel(x,y);
    if(color.R<130&&color.G<145&&color.B<160)ink++;
   }
  return ink;
 }
 /// <summary>
 /// Runs the integrity self-test into a sibling .r4 file and reads its tests array. Each suite
 /// appends to that same list, and every suite runs even after an earlier failure. Passing needs
 /// all suites and an integrity result of 0. The .r4 file is always deleted, and any exception
 /// returns 3.
 /// </summary>
 private static int CombinedSelfTest(string path){
  string result=path+".r4";
  try{
   int integrity=SelfTest(result);
   var serializer=new JavaScriptSerializer();
   var root=Obj(serializer.DeserializeObject(File.ReadAllText(result)));
   var tests=Rows(root["tests"]).Cast<object>().ToList();
   bool passed=SyncTests171.Run(tests);
   passed=SyncRenameTests182.Run(tests)&&passed;
   passed=SessionTests173.Run(tests)&&passed;
   passed=ArchiveTests173.Run(tests)&&passed&&integrity==0;
   passed=ResumeTests175.Run(tests)&&passed;
   passed=DesktopDisplay181.Tests(tests)&&passed;
   passed=PhotoRules182.Tests(tests)&&passed;
   File.WriteAllText(path,serializer.Serialize(new{schema="desktop182-r22-regression",
    status=passed?"PASS":"FAIL",tests=tests}),Encoding.UTF8);
   return passed?0:1;
  }catch{return 3;}
  finally{if(File.Exists(result))File.Delete(result);}
 }
 /// <summary>
 /// Existence of this file marks a refresh whose outcome is not known; its text is the start time
 /// read by RefreshReplayable173.
 /// </summary>
 private static string RefreshGuardFile173{get{return Path.Combine(Root,"session-refresh173.pending");}}
 /// <summary>
 /// Stores the state and atomically writes a status file that carries flags only, never
 /// credentials. Write failures are noted instead of thrown, and the status labels are always
 /// redrawn.
 /// </summary>
 private void AuthState173(string state){
  authState173=state;
  try{
   var payload=new{schema="galrilor-session173",status=state,at=DateTime.UtcNow.ToString("o"),session_file_present=File.Exists(Path.Combine(Root,"session.bin")),
    session_stored=SessionStored164(),refresh_outcome_uncertain=File.Exists(RefreshGuardFile173),contains_credentials=false};
   Atomic(Path.Combine(Root,"session173-status.json"),Encoding.UTF8.GetBytes(json.Serialize(payload)));
  }catch(IOException){Note("Laporan status sesi belum dapat disimpan.");}
  catch(UnauthorizedAccessException){Note("Izin laporan status sesi perlu diperiksa.");}
  UpdateSync171();
 }
 /// <summary>
 /// Replayable only when the guard file exists, its text parses as a round-trip timestamp, and that
 /// time is still fresh. Read errors count as not replayable, which blocks sync until a relaunch.
 /// </summary>
 private bool RefreshReplayable173(){
  try{
   DateTime initiated;
   return File.Exists(RefreshGuardFile173)&&
    DateTime.TryParse(File.ReadAllText(RefreshGuardFile173).Trim(),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out initiated)&&
    RefreshGuard173.Fresh(initiated.ToUniversalTime(),DateTime.UtcNow);
  }catch(IOException){return false;}
  catch(UnauthorizedAccessException){return false;}
 }
 /// <summary>
 /// Pause errors are shown unchanged. Other errors are noted with the attempt number, and the last
 /// detail is saved. Failures while saving that detail are ignored.
 /// </summary>
 private void NetworkNote175(string operation,Exception error,int attempt){
  if(error is NetworkPaused76){Note(error.Message);return;}
  string detail=Network175.Detail(error);Note("Koneksi "+operation+" (percobaan "+attempt+"): "+detail);
  try{Atomic(Path.Combine(Root,"network175-last.json"),Encoding.UTF8.GetBytes(json.Serialize(new{schema="galrilor-network175",at=DateTime.UtcNow.ToString("o"),operation,attempt,detail,contains_credentials=false})));}
  catch(IOException){}catch(UnauthorizedAccessException){}
 }
 /// <summary>
 /// The first matching rule wins. Example: POST /api/v1/uploads/x gives POST_UPLOAD, and GET
 /// /api/v1/folders/x/items gives GET_FOLDER. A path ending in "/download" with no trailing slash
 /// falls through to FILE_API.
 /// </summary>
 private static string Operation175(string path,string method){
  string kind=path.StartsWith("/api/v1/uploads/")?"UPLOAD":path.Contains("/download/")?"DOWNLOAD":path.StartsWith("/api/desktop/")?"DEVICE_AUTH":path.StartsWith("/api/v1/desktop/")?"SESSION":path.StartsWith("/api/v1/manifest/")?"MANIFEST":path.StartsWith("/api/v1/folders/")?"FOLDER":"FILE_API";
  return method+"_"+kind;
 }
 /// <summary>
 /// Unlike Node171, this keeps every version of a file, not just the newest.
 /// </summary>
 private static ArchiveNode173 RemoteNode175(Dictionary<string,object> n){
  var node=new ArchiveNode173{Id=T(n,"id"),Parent=T(n,"parent"),Name=T(n,"name"),Folder=B(n,"folder"),State=T(n,"state")};
  if(!node.Folder&&n.ContainsKey("versions"))foreach(var v in Rows(n["versions"]))node.Versions.Add(new ArchiveVersion173{Number=N(v,"number"),Size=N(v,"size"),Sha256=T(v,"sha256")});
  return node;
 }
 private static void LiteralCaptions182(System.Windows.Forms.Control root){
  // Mnemonics are turned off so an ampersand shows literally, as in the sample name "Arsip &
  // catatan.bin".
  var label=root as System.Windows.Forms.Label;if(label!=null)label.UseMnemonic=false;
  var button=root as System.Windows.Forms.ButtonBase;if(button!=null)button.UseMnemonic=false;
  foreach(System.Windows.Forms.Control child in root.Controls)LiteralCaptions182(child);
 }
 /// <summary>
 /// Returns false at the first label or button, at any depth, that still has mnemonics enabled.
 /// </summary>
 private static bool LiteralCaptionsValid182(System.Windows.Forms.Control root){
  var label=root as System.Windows.Forms.Label;if(label!=null&&label.UseMnemonic)return false;
  var button=root as System.Windows.Forms.ButtonBase;if(button!=null&&button.UseMnemonic)return false;
  foreach(System.Windows.Forms.Control child in root.Controls)if(!LiteralCaptionsValid182(child))return false;
  return true;
 }
 private Button Existing181(string title){
  // First throws InvalidOperationException when no button has exactly this text. The button is
  // detached so it can be added to a new parent, and it is restyled as non-primary.
  var button=buttons.First(x=>x.Text==title);
  if(button.Parent!=null)button.Parent.Controls.Remove(button);
  StyleButton181(button,false);
  return button;
 }
 private void StyleButton181(Button b,bool primary){
  // Tag records the role string, "primary29" or "action29", alongside the primary or normal
  // colours.
  b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(220,227,237);b.Tag=primary?"primary29":"action29";
  b.BackColor=primary?blue:Color.White;
  b.ForeColor=primary?Color.White:ink;b.Font=Fonts126.Make(9,FontStyle.Regular);b.Padding=new Padding(12,6,12,6);b.Margin=new Padding(0,0,8,8);
  b.AutoSize=true;b.AutoSizeMode=AutoSizeMode.GrowAndShrink;b.MinimumSize=new Size(0,36);b.Cursor=Cursors.Hand;
 }
 private Button Action181(string title,Func<Task> action){
  // Exceptions from the action are caught and noted so they cannot escape the async event handler.
  // The button is added to buttons so Existing181 can find it by its text.
  var b=new DesignButton83{Text=title};StyleButton181(b,false);b.Click+=async delegate{try{await action();}catch(Exception exception){Note("Tindakan belum selesai: "+exception.Message);}};buttons.Add(b);return b;
 }
 /// <summary>
 /// A maximum height of 0 lets the auto-sized label grow downward while its text wraps at 760 px.
 /// </summary>
 private static Label Caption181(string text,Color color,float size){return new Label{Text=text,UseMnemonic=false,ForeColor=color,AutoSize=true,MaximumSize=new Size(760,0),
  Font=Fonts126.Make(size,FontStyle.Regular),Margin=new Padding(0,0,0,12)};}
}
