/*
 * Runs a self-test suite, lays out a scrollable activity view, switches between named pages, and
 * turns sync state into short Indonesian status lines and notices. SyncTests98.Run works in a
 * fresh temp folder and runs its checks in order; the enrollment checks share one plan.json, so
 * later checks reload what earlier ones saved. It then writes a JSON report and returns an exit
 * code. ActivitySurface93 measures its header and footer at the final width, then hands those
 * heights to ActivityLayout93.Arrange. HomeState93.Issue drives both CustomerState95.Notices and
 * AllChecked, which treat an empty string as "nothing wrong".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

public static class SyncTests98
{
 /// <summary>
 /// Throws a plain Exception, which the check wrapper records as a FAIL with its stack text.
 /// </summary>
 static void Need(bool value){if(!value)throw new Exception("ASSERTION_FAILED");}
 /// <summary>
 /// Passes only when run throws IOException. Any other exception escapes and fails the check with
 /// that exception, and no exception at all fails through Need.
 /// </summary>
 static void Reject(Action run){bool rejected=false;try{run();}catch(IOException){rejected=true;}Need(rejected);}
 /// <summary>
 /// Returns 0 when every check passed and 1 otherwise, after writing the report to target.
 /// </summary>
 public static int Run(string target)
 {
  Action<string,Action> check=null;
  var tests=new List<object>();var failed=0;
  // Each check is isolated: a failure is recorded as an anonymous object with the exception text,
  // and the remaining checks still run.
  check=(name,run)=>{try{run();tests.Add(new{name,status="PASS"});}catch(Exception ex){failed++;tests.Add(new{name,status="FAIL",error=ex.ToString()});}};
  // A GUID-named folder keeps parallel runs apart; the finally block deletes it even when a check
  // throws outside its wrapper.
  var root=Path.Combine(Path.GetTempPath(),"sk98-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
  try{
  // The first check below creates the enrollment for account "a" and workspace "w" in this file,
  // and the following checks depend on it, so their order matters.
  var path=Path.Combine(root,"plan.json");
  check("enrollment_intent_survives_restart_with_same_cloud_name",()=>{var first=DrivePlan98.Load(path,"a","w");first.Requested=true;first.Save(path);var second=DrivePlan98.Load(path,"a","w");Need(second.PairId==first.PairId&&second.Name==first.Name&&second.Requested);});
  check("other_account_cannot_reuse_local_enrollment",()=>Reject(()=>DrivePlan98.Load(path,"other","w")));
  check("other_workspace_cannot_reuse_local_enrollment",()=>Reject(()=>DrivePlan98.Load(path,"a","other")));
  check("uncertain_response_recovers_exact_root_folder",()=>{var p=DrivePlan98.Load(path,"a","w");var remote=new SyncItem171{Id="folder",Name=p.Name,Parent=null,Folder=true,State="ready"};Need(object.ReferenceEquals(p.Find(new[]{remote}),remote));p.RemoteId=remote.Id;p.Save(path);Need(DrivePlan98.Load(path,"a","w").RemoteId=="folder");});
  check("known_folder_disappearance_does_not_create_replacement",()=>Reject(()=>DrivePlan98.Load(path,"a","w").Find(new SyncItem171[0])));
  check("known_folder_changed_to_file_is_rejected",()=>Reject(()=>DrivePlan98.Load(path,"a","w").Find(new[]{new SyncItem171{Id="folder",Name="file",State="ready",Folder=false}})));
  // Passing the same item twice makes two matches for one name, which Find must reject.
  check("duplicate_enrollment_name_is_rejected",()=>{var p=new DrivePlan98{Account="a",Workspace="w",PairId=Guid.NewGuid().ToString("N")};var item=new SyncItem171{Id="one",Name=p.Name,State="ready",Folder=true};Reject(()=>p.Find(new[]{item,item}));});
  check("detach_choice_survives_restart",()=>{var p=DrivePlan98.Load(path,"a","w");p.Disabled=true;p.Save(path);Need(DrivePlan98.Load(path,"a","w").Disabled);});
  check("invalid_pair_id_cannot_be_used_as_path",()=>{var p=DrivePlan98.Load(path,"a","w");p.PairId="../foreign";Reject(()=>p.Save(path));});
  // Folds changes at 1 to 9 seconds onto a due time 30 seconds out, and requires exactly base+3s,
  // so a steady stream of changes cannot keep pushing the sync later.
  check("continuous_changes_do_not_postpone_due_sync",()=>{var baseTime=DateTime.UtcNow;var current=SyncSchedule98.Earlier(baseTime.AddSeconds(30),baseTime);for(var i=1;i<10;i++)current=SyncSchedule98.Earlier(current,baseTime.AddSeconds(i));Need(current==baseTime.AddSeconds(3));});
  check("already_due_sync_remains_due",()=>{var now=DateTime.UtcNow;Need(SyncSchedule98.Earlier(now.AddSeconds(-1),now)==now.AddSeconds(-1));});
  check("lost_create_response_recovers_without_duplicate_post",()=>{
   var p=new DrivePlan98{Account="a",Workspace="w",PairId=Guid.NewGuid().ToString("N")};var nodes=new List<SyncItem171>();var posts=0;
   Func<Task<List<SyncItem171>>> fetch=()=>Task.FromResult(nodes);
   // The folder is added to the server list before the throw, which simulates a create whose
   // response never arrived.
   Func<string,Task<string>> create=name=>{posts++;nodes.Add(new SyncItem171{Id="made",Name=name,Folder=true,State="ready"});throw new IOException("RESPONSE_LOST");};
   Reject(()=>p.ResolveRemote(fetch,create,()=>{},()=>{}).GetAwaiter().GetResult());
   // The second resolve must find "made" in the listing and not post again, so posts stays at 1.
   var made=p.ResolveRemote(fetch,create,()=>{},()=>{}).GetAwaiter().GetResult();Need(made.Id=="made"&&posts==1);});
  check("offline_before_create_retries_same_folder_name",()=>{
   var p=new DrivePlan98{Account="a",Workspace="w",PairId=Guid.NewGuid().ToString("N")};var nodes=new List<SyncItem171>();var posts=0;string first=null;
   // The first post fails before anything is created; the retry must ask for the same name it
   // tried first.
   Func<string,Task<string>> create=name=>{posts++;if(posts==1){first=name;throw new IOException("OFFLINE");}Need(name==first);nodes.Add(new SyncItem171{Id="made",Name=name,Folder=true,State="ready"});return Task.FromResult("made");};
   Reject(()=>p.ResolveRemote(()=>Task.FromResult(nodes),create,()=>{},()=>{}).GetAwaiter().GetResult());
   var made=p.ResolveRemote(()=>Task.FromResult(nodes),create,()=>{},()=>{}).GetAwaiter().GetResult();Need(made.Id=="made"&&posts==2);});
  check("server_duplicate_guard_recovers_concurrent_creation",()=>{
   var p=new DrivePlan98{Account="a",Workspace="w",PairId=Guid.NewGuid().ToString("N")};var nodes=new List<SyncItem171>();
   // A 409 thrown after the folder appears must still resolve to the existing folder rather than
   // fail.
   var found=p.ResolveRemote(()=>Task.FromResult(nodes),name=>{nodes.Add(new SyncItem171{Id="made",Name=name,Folder=true,State="ready"});throw new ApiFailure173(409);},()=>{},()=>{}).GetAwaiter().GetResult();
   Need(found.Id=="made");});
  check("account_switch_stops_before_folder_creation",()=>{
   var p=new DrivePlan98{Account="a",Workspace="w",PairId=Guid.NewGuid().ToString("N")};var posts=0;
   // The fourth delegate throws; posts must stay 0, so that delegate has to run before create is
   // ever called.
   Reject(()=>p.ResolveRemote(()=>Task.FromResult(new List<SyncItem171>()),name=>{posts++;return Task.FromResult("bad");},()=>{},()=>{throw new IOException("ACCOUNT_CHANGED");}).GetAwaiter().GetResult());
   Need(posts==0);});
  // Values are scaled with integer division, e.g. padding 16*144/96=24 at 144 dpi.
  foreach(var dpi in new[]{96,120,144,168,192}){
   var d=dpi;
   check("home_natural_height_right_actions_at_dpi_"+d,()=>{
    var padding=16*d/96;
    var p=HomePlan98.Arrange(1000*d/96,padding,true,340*d/96,160*d/96,210*d/96);
    // At 96 dpi the expected height 386 is attention 160 + padding 16 + links 210, since Links
    // sits below Attention. Truncation keeps this true at every listed dpi, e.g. 200+20+262=482 at
    // 120.
    Need(p.Sync.Y==0&&p.Attention.Y==0&&p.Links.Y==p.Attention.Bottom+padding&&p.Links.Right==1000*d/96&&!p.Sync.IntersectsWith(p.Links)&&p.Height==386*d/96);
   });
   check("home_narrow_all_buttons_scroll_reachable_at_dpi_"+d,()=>{
    var width=400*d/96;var padding=16*d/96;
    var p=HomePlan98.Arrange(width,padding,false,380*d/96,180*d/96,240*d/96);
    // In the narrow form the blocks stack with padding between them, and the last block ends
    // exactly at the total height.
    Need(p.Attention.Top==p.Sync.Bottom+padding&&p.Links.Top==p.Attention.Bottom+padding&&p.Links.Bottom==p.Height&&p.Links.Width==width);
   });
  }
  // Arranging again after a different size must give identical rectangles, so Arrange may keep no
  // state between calls.
  check("home_measurement_does_not_accumulate_on_resize",()=>{
   var wide=HomePlan98.Arrange(1000,16,true,340,160,210);
   HomePlan98.Arrange(400,16,false,380,180,240);
   var again=HomePlan98.Arrange(1000,16,true,340,160,210);
   Need(wide.Sync==again.Sync&&wide.Links==again.Links&&wide.Height==again.Height);});
  }finally{Directory.Delete(root,true);}
  // Status is PASS only when failed is zero; native_windows_tested is always written as false.
  File.WriteAllText(target,new JavaScriptSerializer().Serialize(new{schema="galrilor-sync98-tests",status=failed==0?"PASS":"FAIL",native_windows_tested=false,tests}));
  return failed==0?0:1;
 }
}
public sealed class ActivityPlan93
{
 /// <summary>
 /// Rectangles are in unscrolled content coordinates; Scrolls is true only when ContentHeight
 /// exceeds the viewport height.
 /// </summary>
 public Rectangle Header,Activity,Footer;public int ContentHeight;public bool Scrolls;
}
public static class ActivityLayout93
{
 /// <summary>
 /// Two columns fit only when width is at least two minimums plus the gap. With minimum 150 and gap
 /// 10, width 310 gives 2 and 309 gives 1; the long math avoids overflow.
 /// </summary>
 public static int Columns(int width,int minimum,int gap)
 {
  if(width<1||minimum<1||gap<0)throw new ArgumentException("Invalid action dimensions.");
  return width<(long)2*minimum+gap?1:2;
 }
 /// <summary>
 /// Example: a 400x300 viewport, padding 16, gutter 0, header 50, footer 40, list 100, gap 8.
 /// Required is 238, so content height stays 300, x=16 and width=368. The list starts at 74 with
 /// height 162, and the footer starts at 244.
 /// </summary>
 public static ActivityPlan93 Arrange(Size viewport,int padding,int gutter,int header,int footer,int minimumList,int gap)
 {
  if(viewport.Width<1||viewport.Height<1||padding<0||gutter<0||header<1||footer<1||minimumList<1||gap<0)
   throw new ArgumentException("Invalid activity dimensions.");
  // Summed in long because several large int inputs could wrap, which would skip the overflow
  // check.
  long required=(long)2*padding+header+footer+minimumList+2L*gap;
  if(required>int.MaxValue)throw new ArgumentException("Activity dimensions overflow.");
  int contentHeight=Math.Max(viewport.Height,(int)required);
  // Padding is clamped so a narrow viewport keeps room for content; width 20 with padding 16 gives
  // x=9.
  int x=Math.Min(padding,(viewport.Width-1)/2);
  int width=(int)Math.Max(1,viewport.Width-(long)2*x-gutter);
  // Never less than minimumList, because contentHeight is at least the required total.
  int listHeight=contentHeight-2*padding-header-footer-2*gap;
  return new ActivityPlan93{Header=new Rectangle(x,padding,width,header),Activity=new Rectangle(x,padding+header+gap,width,listHeight),Footer=new Rectangle(x,contentHeight-padding-footer,width,footer),ContentHeight=contentHeight,Scrolls=contentHeight>viewport.Height};
 }
}
public static class ThemePalette93
{
 /// <summary>
 /// Fixed RGB pairs chosen by theme and by selection; Foreground follows the same branch order.
 /// </summary>
 public static Color Background(bool dark,bool selected){return selected?(dark?Color.FromArgb(16,48,73):Color.FromArgb(221,239,252)):(dark?Color.FromArgb(24,37,50):Color.FromArgb(234,242,249));}
 public static Color Foreground(bool dark,bool selected){return selected?(dark?Color.FromArgb(166,223,252):Color.FromArgb(6,90,147)):(dark?Color.FromArgb(229,239,247):Color.FromArgb(12,30,45));}
}
public sealed class ActivitySurface93:Panel
{
 /// <summary>
 /// prepare receives the content width before each measurement, so the caller can size wrapping
 /// content first.
 /// </summary>
 readonly Control header,footer;readonly ListBox activity;readonly Action<int> prepare;readonly int inset,gap,minimum;
 /// <summary>
 /// Setting bounds and AutoScrollMinSize raises layout again; this flag drops those nested passes.
 /// </summary>
 bool arranging;
 /// <summary>
 /// When set, the footer spans the full client width minus any gutter and moves down by the inset,
 /// and the activity list grows by the same inset.
 /// </summary>
 public bool FullFooter126;
 public ActivityPlan93 LastPlan{get;private set;}
 public ActivitySurface93(Control top,ListBox list,Control bottom,int padding,int spacing,int minList,Action<int> measure)
 {
  header=top;activity=list;footer=bottom;inset=padding;gap=spacing;minimum=minList;prepare=measure;
  Dock=DockStyle.Fill;AutoScroll=true;Margin=Padding.Empty;Controls.Add(top);Controls.Add(list);Controls.Add(bottom);
  Observe(top);Observe(bottom);
 }
 void Observe(Control control)
 {
  // Only Label text changes trigger relayout, because new text can change the preferred height;
  // children added after construction are not observed.
  var label=control as Label;if(label!=null)label.TextChanged+=(s,e)=>PerformLayout();
  foreach(Control child in control.Controls)Observe(child);
 }
 protected override void OnLayout(LayoutEventArgs e)
 {
  if(arranging)return;arranging=true;
  try
  {
   base.OnLayout(e);if(header==null||ClientSize.Width<1||ClientSize.Height<1)return;
   // If the scrollbar is already visible, ClientSize already excludes it. Otherwise a second plan
   // reserves its width, but only when the first plan shows scrolling is needed.
   int gutter=VerticalScroll.Visible?0:SystemInformation.VerticalScrollBarWidth;
   LastPlan=Plan126(0);if(LastPlan.Scrolls&&gutter>0)LastPlan=Plan126(gutter);
   // Width 0 limits scrolling to vertical; assigning only on change avoids extra layout passes.
   var content=new Size(0,LastPlan.ContentHeight);if(AutoScrollMinSize!=content)AutoScrollMinSize=content;
   var footerBounds=LastPlan.Footer;var activityBounds=LastPlan.Activity;
   // Footer x is 0 so it can run edge to edge instead of inside the padding.
   if(FullFooter126){footerBounds=new Rectangle(0,footerBounds.Y+inset,footer.Width,footerBounds.Height);activityBounds.Height+=inset;}
   Place(header,LastPlan.Header);Place(activity,activityBounds);Place(footer,footerBounds);
  }finally{arranging=false;}
 }
 ActivityPlan93 Plan126(int gutter)
 {
  // Widths are set and prepare runs before GetPreferredSize, so wrapped text is measured at the
  // width it will actually get.
  int width=Math.Max(1,ClientSize.Width-2*inset-gutter);prepare(width);header.Width=width;footer.Width=FullFooter126?Math.Max(1,ClientSize.Width-gutter):width;
  header.PerformLayout();footer.PerformLayout();
  // Clamped to 1 because Arrange rejects header or footer heights below 1.
  int top=Math.Max(1,header.GetPreferredSize(new Size(width,0)).Height);
  int bottom=Math.Max(1,footer.GetPreferredSize(new Size(footer.Width,0)).Height);
  return ActivityLayout93.Arrange(ClientSize,inset,gutter,top,bottom,minimum,gap);
 }
 /// <summary>
 /// AutoScrollPosition is negative while scrolled, so the offset maps plan coordinates onto the
 /// scrolled display.
 /// </summary>
 void Place(Control control,Rectangle bounds){bounds.Offset(AutoScrollPosition);if(control.Bounds!=bounds)control.Bounds=bounds;}
}
public static class HomeState93
{
 /// <summary>
 /// The first matching condition wins; for example, connected with 3 folders and 0 active returns
 /// the paused text even when held is true.
 /// </summary>
 public static string Sync(bool connected,bool fault,bool transferring,bool held,int folders,int active)
 {
  if(!connected)return "Masuk untuk menghubungkan akun";
  if(fault)return "Pengaturan folder perlu diperiksa";
  if(transferring)return "Menyinkronkan file…";
  if(folders==0)return "Pilih folder untuk backup otomatis";
  if(active==0)return "Sinkronisasi dijeda";
  if(held)return "Menunggu koneksi yang diizinkan";
  return "Backup otomatis aktif";
 }
 /// <summary>
 /// Returns null for notes that should not appear in the activity list: empty notes, device-code
 /// and account lines, and any unknown note. Listed success prefixes pass through unchanged, and
 /// only the exact checksum note is reworded.
 /// </summary>
 public static string Activity(string note)
 {
  if(string.IsNullOrEmpty(note)||note.StartsWith("Kode persetujuan perangkat:")||note.StartsWith("Akun aktif:"))return null;
  if(note.StartsWith("BELUM LULUS:"))return "Operasi belum selesai. Buka Rincian untuk melihat penyebabnya.";
  if(note=="Perangkat berhasil terhubung ke workspace.")return "Akun berhasil terhubung.";
  if(note.StartsWith("Tersimpan: ")||note.StartsWith("Tersinkron ke PC: ")||note.StartsWith("Tersinkron ke Galrilor: ")||note.StartsWith("Menyiapkan isi Explorer: ")||note.StartsWith("Backup terverifikasi: ")||note=="Unduhan PASS checksum.")return note.Replace("Unduhan PASS checksum.","File berhasil diunduh dan diperiksa.");
  if(note.StartsWith("Anda sudah keluar."))return "Anda sudah keluar dari akun.";
  return null;
 }
 /// <summary>
 /// A pending retry outranks attention counts, which outrank conflicts; an empty string means the
 /// report has nothing to show.
 /// </summary>
 public static string Issue(SyncReport171 report)
 {
  if(report==null)return "";
  if(report.Status=="RETRY_PENDING")return "Backup belum selesai; akan dicoba lagi.";
  if(report.Attention>0)return report.Attention+" item perlu perhatian.";
  if(report.Conflicts>0)return report.Conflicts+" salinan konflik disimpan.";
  return "";
 }
}
public sealed class DesktopPage96:Panel
{
 /// <summary>
 /// Starts hidden; DesktopPages96 shows it only while it is the active page.
 /// </summary>
 public DesktopPage96(string title){Text=title;Dock=DockStyle.Fill;Margin=Padding.Empty;Visible=false;}
}
public sealed class DesktopPages96:Panel
{
 public sealed class PageCollection:System.Collections.ObjectModel.Collection<DesktopPage96>
 {
  readonly DesktopPages96 owner;
  internal PageCollection(DesktopPages96 value){owner=value;}
  /// <summary>
  /// Linear search that returns the first page with that Name, or null.
  /// </summary>
  public DesktopPage96 this[string name]{get{foreach(var page in this)if(page.Name==name)return page;return null;}}
  protected override void InsertItem(int index,DesktopPage96 page)
  {
   if(page==null||string.IsNullOrWhiteSpace(page.Name)||this[page.Name]!=null||page.Parent!=null)
    throw new ArgumentException("Halaman harus mempunyai nama unik dan belum terpasang.");
   // The page joins the owner's Controls before the collection, and is then hidden unless it is
   // the active page.
   page.Visible=false;page.Dock=DockStyle.Fill;owner.Controls.Add(page);base.InsertItem(index,page);owner.ApplySelection();
  }
  /// <summary>
  /// Pages can only be added; replacing, removing or clearing always throws.
  /// </summary>
  protected override void SetItem(int index,DesktopPage96 page){throw new NotSupportedException();}
  protected override void RemoveItem(int index){throw new NotSupportedException();}
  protected override void ClearItems(){throw new NotSupportedException();}
 }
 public PageCollection Pages{get;private set;}
 public DesktopPage96 ActivePage{get;private set;}
 public event EventHandler PageChanged;
 public DesktopPages96(){Pages=new PageCollection(this);}
 public void SelectPage(string name)
 {
  var page=Pages[name];if(page==null)throw new ArgumentException("Halaman tidak ditemukan.","name");
  // ApplySelection always runs, but PageChanged fires only when a different page becomes active.
  var changed=!ReferenceEquals(ActivePage,page);ActivePage=page;ApplySelection();
  var handler=PageChanged;if(changed&&handler!=null)handler(this,EventArgs.Empty);
 }
 void ApplySelection()
 {
  // Returns early while Pages is unset, before the constructor has assigned it.
  if(Pages==null)return;
  SuspendLayout();
  // BringToFront keeps the active fill-docked page above its hidden siblings; layout resumes once
  // after all visibility changes.
  try{foreach(var page in Pages)if(!ReferenceEquals(page,ActivePage))page.Hide();if(ActivePage!=null){ActivePage.Show();ActivePage.BringToFront();}}
  finally{ResumeLayout(true);}
 }
 /// <summary>
 /// Reapplies visibility once the window handle exists.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);ApplySelection();}
}
public sealed class CustomerNotice95
{
 /// <summary>
 /// Key identifies the kind of notice: account, drive, folders, sync or quota.
 /// </summary>
 public string Key,Title,Message;
 public override string ToString(){return Title+Environment.NewLine+Message;}
}
public static class CustomerState95
{
 /// <summary>
 /// When disconnected, only the account notice is returned. Otherwise notices follow the fixed
 /// order drive, folders, sync, quota, and null reports count as none.
 /// </summary>
 public static List<CustomerNotice95> Notices(bool connected,bool blocked,bool fault,bool quotaKnown,IEnumerable<SyncReport171> reports)
 {
  var result=new List<CustomerNotice95>();
  if(!connected)
  {
   result.Add(new CustomerNotice95{Key="account",Title="Hubungkan akun",Message="Masuk melalui browser untuk melihat file dan menjalankan sinkronisasi."});
   return result;
  }
  if(blocked)result.Add(new CustomerNotice95{Key="drive",Title="GalriLor belum muncul di This PC",Message="Windows belum mengaktifkan komponen drive. Buka folder GalriLor untuk menyalin file dan sinkronisasi melalui folder lokal. File cloud tersedia di File saya."});
  if(fault)result.Add(new CustomerNotice95{Key="folders",Title="Pengaturan folder perlu diperiksa",Message="Backup menunggu pengaturan folder yang valid. File yang ada tetap disimpan."});
  var attention=(reports??new SyncReport171[0]).Where(x=>!string.IsNullOrEmpty(HomeState93.Issue(x))).ToArray();
  // Joins at most three distinct issue texts, so many reports with the same retry state produce a
  // single sentence.
  if(attention.Length>0)result.Add(new CustomerNotice95{Key="sync",Title="Ada file yang perlu perhatian",Message=string.Join(" ",attention.Select(HomeState93.Issue).Distinct().Take(3))+" Lihat Aktivitas untuk rinciannya."});
  if(!quotaKnown)result.Add(new CustomerNotice95{Key="quota",Title="Kuota sedang diperbarui",Message="Kapasitas akun belum diterima dari server. Angka disk laptop tidak dipakai sebagai kuota cloud."});
  return result;
 }
 public static bool AllChecked(IEnumerable<SyncPair171> active,IDictionary<string,SyncReport171> reports)
 {
  var pairs=active.ToArray();
  // An empty set gives false. Each active pair needs a report keyed by its PairId with SYNC_OK, no
  // issue text and a non-empty Finished value.
  return pairs.Length>0&&pairs.All(p=>reports.ContainsKey(p.PairId)&&reports[p.PairId].Status=="SYNC_OK"&&HomeState93.Issue(reports[p.PairId]).Length==0&&!string.IsNullOrEmpty(reports[p.PairId].Finished));
 }
}
