/*
 * Drives part of the main window: it renders the filtered file list and its totals, loads and
 * saves photo backup settings and runs photo backups on a timer, lists this computer's registered
 * folders with their last sync status, and builds layout pieces for location rows and mode cards.
 * Photo settings live in photos182; every change is saved through SavePhotos182 and then shown by
 * UpdatePhotos182. Initialize182 needs the settings page to exist already, because it casts the
 * first control of pages181.Pages["settings"]. The folder list reads sync reports from
 * homeReports93 first and falls back to per-pair JSON files under Root.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Web.Hosting;
using System.Threading.Tasks;
using System.Security.Principal;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
/// <summary>
/// Measures metadata columns 1 to 3 (column 0 is skipped). Each column's needed width is the widest
/// of its header and every subitem, plus 8 pixels scaled by DPI; at 144 DPI that adds
/// ceil(8*1.5)=12. Any column that is too narrow clears fits, and each column gets a PASS or FAIL
/// entry in the returned anonymous object.
/// </summary>
private object ColumnProof182(out bool fits){fits=true;List<object> columns=new List<object>();using(Graphics graphics=list.CreateGraphics()){for(int column=1;column<4;column++){
Size content=TextRenderer.MeasureText(graphics,list.Columns[column].Text,list.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);int width=content.Width;
foreach(ListViewItem item in list.Items)width=Math.Max(width,TextRenderer.MeasureText(graphics,item.SubItems[column].Text,list.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width);
bool ok=width+(int)Math.Ceiling(8*graphics.DpiX/96f)<=list.Columns[column].Width;fits&=ok;columns.Add(new{column=list.Columns[column].Text,width=list.Columns[column].Width,max_text_pixels=width,status=ok?"PASS":"FAIL"});}}
return new{client_width=list.ClientSize.Width,total_width=list.Columns.Cast<ColumnHeader>().Sum(c=>c.Width),metadata_fits=fits,columns=columns};}
/// <summary>
/// Keeps the id of a single selected node so it can be reselected after the rebuild. Nodes are
/// filtered by name against the search text and sorted folders first, then by name ignoring case.
/// The finally block calls EndUpdate even if a row throws. A size that fails to parse stays 0, and
/// folders show a dash instead of a size.
/// </summary>
private void RenderFiles181(){string selectedId=list.SelectedItems.Count==1?T((System.Collections.Generic.Dictionary<string,object>)list.SelectedItems[0].Tag,"id"):"";string query=search181==null?"":search181.Text;list.BeginUpdate();try{list.Items.Clear();foreach(var node in nodes181.Where(n=>DesktopDisplay181.Matches(T(n,"name"),query)).OrderBy(n=>B(n,"folder")?0:1).ThenBy(n=>T(n,"name"),StringComparer.OrdinalIgnoreCase)){bool folder=B(node,"folder");var item=new ListViewItem(T(node,"name"),folder?0:1);item.SubItems.Add(DesktopDisplay181.Kind(T(node,"name"),folder));long size;long.TryParse(T(node,"size"),out size);item.SubItems.Add(folder?"—":DesktopDisplay181.Size(size));item.SubItems.Add(DesktopDisplay181.State(T(node,"state")));item.ToolTipText=string.Join(" • ",item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s=>s.Text));item.Tag=node;list.Items.Add(item);if(T(node,"id")==selectedId)item.Selected=true;}}finally{list.EndUpdate();}
// The header has three cases: whole-workspace search results, the root folder (with a default
// label when workspaceName is empty), or an opened subfolder.
if(folder181!=null)folder181.Text=allSearch95?"Hasil pencarian seluruh workspace":parent==null?"Folder: "+(workspaceName==""?"File saya":workspaceName):"Folder terbuka • gunakan Folder induk untuk kembali";
ResizeFiles181();UpdateTotals181();}
/// <summary>
/// Shows the visible and loaded counts, for example 3 shown of 10 loaded gives "3 dari 10 item",
/// with a suffix when exactly one row is selected.
/// </summary>
private void UpdateTotals181(){if(totals181==null)return;totals181.Text=nodes181.Count==0?"Folder ini belum berisi file atau belum dimuat.":list.Items.Count+" dari "+nodes181.Count+" item"+(list.SelectedItems.Count==1?" • 1 dipilih":"");}
private static string PhotoFile182{get{return Path.Combine(Root,"photos182.json");}}
/// <summary>
/// Preview mode never writes. NoLinks is called on both Root and the settings file before the UTF-8
/// JSON is written through Atomic.
/// </summary>
private void SavePhotos182(){if(previewMode182)return;SyncEngine171.NoLinks(Root);SyncEngine171.NoLinks(PhotoFile182);Atomic(PhotoFile182,Encoding.UTF8.GetBytes(json.Serialize(photos182)));}
private void PausePhotos182(){photos182.Enabled=false;SavePhotos182();UpdatePhotos182();}
/// <summary>
/// The label shows one of three states in order: paused, the network gate message while the network
/// is held, or active with the chosen folder.
/// </summary>
private void UpdatePhotos182(){if(photoLabel182!=null)photoLabel182.Text=photos182.Enabled?NetworkHeld76()?NetworkGate76.Message(networkGate76.State()):"Foto otomatis aktif: "+photos182.Folder:"Foto otomatis dijeda. Tidak menghapus foto lokal atau cloud.";}
/// <summary>
/// Loading is skipped in preview mode. A file over 2 MiB (2097152 bytes) is rejected by a throw.
/// Any failure, a null result or a null Seen falls back to default settings.
/// </summary>
private void Initialize182(){if(!previewMode182)try{if(File.Exists(PhotoFile182)){SyncEngine171.NoLinks(PhotoFile182);if(new FileInfo(PhotoFile182).Length>2097152)throw new IOException("Pengaturan foto terlalu besar.");photos182=json.Deserialize<PhotoSettings182>(File.ReadAllText(PhotoFile182));if(photos182==null||photos182.Seen==null)photos182=new PhotoSettings182();}}catch{photos182=new PhotoSettings182();}
// The cast assumes the settings page's first control is a FlowLayoutPanel.
var page=(FlowLayoutPanel)pages181.Pages["settings"].Controls[0];page.Controls.Add(Caption181("Foto otomatis",ink,13));photoLabel182=Caption181("",muted,10);page.Controls.Add(photoLabel182);FlowLayoutPanel row=Flow181();row.Dock=DockStyle.Top;
row.Controls.Add(Action181("Atur folder foto",async delegate{await Photos();}));row.Controls.Add(Action181("Pindai foto sekarang",async delegate{await CyclePhotos182();}));
// Pause has its own try/catch and reports errors through Note. Resume enables the settings, saves
// them and then scans at once.
var pause=new DesignButton83{Text="Jeda foto"};StyleButton181(pause,false);pause.Click+=delegate{try{PausePhotos182();}catch(Exception ex){Note(ex.Message);}};row.Controls.Add(pause);row.Controls.Add(Action181("Lanjutkan foto",async delegate{await EnablePhotos182();await CyclePhotos182();}));
page.Controls.Add(row);page.Controls.Add(Caption181("Foto baru diperiksa setiap 30 detik selama aplikasi berjalan. Tujuan: folder milik sendiri. Maksimal 2.000 entri dan kedalaman 8 folder; penghapusan tidak diteruskan.",muted,9));
// A tick does nothing while backup is disabled, transfers are paused, the network is held, or
// AdvanceDue reports that 30 seconds have not passed since LastScan. The timer is stopped during a
// run so ticks cannot overlap. The finally block restarts it even after a failure, and the failure
// text is saved as Report.
page.Controls.Add(Action181("AI dokumen & Vault pribadi",async delegate{await OpenPersonalVault185();}));photoTimer182.Tick+=async delegate{if(!photos182.Enabled||PhotoTransfersPaused76||NetworkHeld76()||!PhotoBackup186.AdvanceDue(photos182.LastScan,DateTimeOffset.UtcNow,TimeSpan.FromSeconds(30)))return;photoTimer182.Stop();try{await RunPhotos182();}catch(Exception ex){photos182.Report="Pemindaian foto ditunda: "+ex.Message;SavePhotos182();UpdatePhotos182();}finally{photoTimer182.Start();}};
// The timer never starts in preview mode, and it is disposed when the form closes.
if(!previewMode182)photoTimer182.Start();FormClosed+=delegate{photoTimer182.Dispose();};UpdatePhotos182();}
/// <summary>
/// A cancelled pick or the same folder (compared with SamePath152) changes nothing. A new folder
/// resets Approved, recomputes the cloud destination with a trailing slash, saves, and then scans.
/// </summary>
private async Task SetupPhotos182(){string selected=Picker87.PickFolder(Handle,"Pilih folder foto yang ingin diselamatkan",photos182.Folder);if(selected==null||SamePath152(selected,photos182.Folder))return;photos182.Folder=selected;photos182.Approved=false;photos182.Cloud=SyncEngine171.Normal(PhotoBackup186.Destination(workspaceName))+"/";SavePhotos182();UpdatePhotos182();await CyclePhotos182();}
/// <summary>
/// Uses the in-memory report first. Otherwise it reads sync77-last-&lt;PairId&gt;.json if it is no
/// larger than 1 MiB, and accepts it only when its PairId matches. The listed I/O, access, argument
/// and invalid-operation errors give null, which callers treat as no report yet.
/// </summary>
private SyncReport171 PreferenceReport119(SyncPair171 pair){SyncReport171 report;if(homeReports93.TryGetValue(pair.PairId,out report))return report;try{string p=Path.Combine(Root,"sync77-last-"+pair.PairId+".json");SyncEngine171.NoLinks(p);if(File.Exists(p)&&new FileInfo(p).Length<=1048576){SyncReport171 loaded=json.Deserialize<SyncReport171>(File.ReadAllText(p));if(loaded!=null&&loaded.PairId==pair.PairId)return loaded;}}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}return null;}
/// <summary>
/// The second button sets Option to WorkspaceSyncChange.Save31 and closes the form, so the caller
/// acts on that choice. Button handlers return tasks, so synchronous ones return a completed Task.
/// </summary>
private void PreferencesLaptop119(FlowLayoutPanel host,Action refresh){host.Controls.Add(Label29(Environment.MachineName,13.5f,true));host.Controls.Add(Label29("Folder dari laptop ini. File baru dan perubahan mengikuti sinkronisasi saat GalriLor berjalan.",10.5f,false));host.Controls.Add(Button29("Tambah folder",async delegate{try{await AddComputerFolder87();refresh();}catch(Exception ex){Note(ex.Message);}},true));host.Controls.Add(Button29("Pilih folder utama sekaligus",async delegate{try{await ChooseComputerFolders90();refresh();}catch(Exception ex){Note(ex.Message);}},false,true));host.Controls.Add(Button29("Buka Komputer di web",delegate{Process.Start(new ProcessStartInfo("https://my.galrilor.example/?page=computers"){UseShellExecute=true});return Task.FromResult(0);}));
// Keeps only computer folders that are neither drive nor workspace pairs and are bound to the
// current identity and workspace.
var registered=pairs77.Pairs.Where(p=>p.ComputerFolder87&&!p.Drive87&&!p.Workspace99&&PairStore77.Bound(p,identity,workspace)).ToArray();
host.Controls.Add(Label29(registered.Length+" folder terdaftar",11.25f,true));
ListView listView=new ListView{View=View.Details,Dock=DockStyle.Fill,FullRowSelect=true,MultiSelect=false,HideSelection=false,ShowItemToolTips=true,BorderStyle=BorderStyle.None,AccessibleName="Folder laptop terdaftar"};
listView.Columns.Add("Folder");listView.Columns.Add("Status");listView.Columns.Add("Diperiksa");
// The 1-pixel-wide image list exists only to force a row height of 32 scaled pixels. It is
// disposed with the list view.
ImageList spacing=new ImageList{ImageSize=new Size(1,Px29(32))};listView.SmallImageList=spacing;
// The first column takes the remaining width after 255 pixels for the other two, with a minimum of
// 160.
listView.Disposed+=delegate{spacing.Dispose();};listView.Resize+=delegate{listView.Columns[0].Width=Math.Max(160,listView.ClientSize.Width-255);};
foreach(SyncPair171 pair in registered){
SyncReport171 report=PreferenceReport119(pair);
// Status order: network hold first, then the pair that is currently running (compared by
// reference), and otherwise a status derived from Enabled and the report.
string status=NetworkHeld76()?"Jeda jaringan":syncExecuting&&runningPair77==pair?"Menyinkronkan":ComputerIdentity118.Status(pair.Enabled,report);
string checkedAt="Belum ada";DateTime finished;
// A missing or unparseable Finished value leaves "Belum ada". Otherwise it shows local time as
// day/month hour:minute.
if(report!=null && DateTime.TryParse(report.Finished,out finished))checkedAt=finished.ToLocalTime().ToString("dd/MM HH:mm");
ListViewItem row=new ListViewItem(new string[]{ComputerIdentity118.Label(pair.LocalRoot,KnownComputer118()),status,checkedAt});
row.Tag=pair;row.ToolTipText=pair.LocalRoot;
listView.Items.Add(row);
}
// Shows at most 8 rows of 38 pixels with a minimum of 110. For example, 2 folders give 3*38=114,
// none gives 110, and 20 are capped at 8*38=304.
TableLayoutPanel listFrame=new TableLayoutPanel{Height=Px29(Math.Max(110,Math.Min(8,registered.Length+1)*38)),ColumnCount=1,RowCount=1,Margin=Pad29(0,0,0,12)};
listFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));listFrame.RowStyles.Add(new RowStyle(SizeType.Percent,100));listFrame.Controls.Add(listView,0,0);host.Controls.Add(listFrame);
Label selectedLabel=Hint83("Pilih folder untuk melihat lokasi dan mengaturnya.");host.Controls.Add(selectedLabel);listView.SelectedIndexChanged+=delegate{selectedLabel.Text=listView.SelectedItems.Count==0?"Pilih folder untuk melihat lokasi dan mengaturnya.":((SyncPair171)listView.SelectedItems[0].Tag).LocalRoot;};
// Returns null when nothing is selected, so the two buttons below do nothing.
Func<SyncPair171> chosen=delegate{return listView.SelectedItems.Count==0?null:(SyncPair171)listView.SelectedItems[0].Tag;};
host.Controls.Add(Button29("Buka folder terpilih",async delegate{SyncPair171 p=chosen();if(p!=null)await MenuComputerFolder170(p.PairId,"open");}));
host.Controls.Add(Button29("Jeda / lanjutkan folder terpilih",async delegate{SyncPair171 p=chosen();if(p!=null)await MenuComputerFolder170(p.PairId,p.Enabled?"pause":"resume");}));
// Lists known locations that are not yet registered, using the same pair filter with path
// comparison. Entries with an empty path are skipped.
foreach(KeyValuePair<string,string> known in KnownComputer118()){if(string.IsNullOrEmpty(known.Value)||registered.Any(pair=>pair.ComputerFolder87&&!pair.Drive87&&!pair.Workspace99&&SamePath152(pair.LocalRoot,known.Value)))continue;
// The check messages replace the default hint. An I/O error shows its own text, and a leftover
// pair marker file gets a specific note.
string message="Belum diaktifkan";try{ComputerScan87.CheckRoot(known.Value);PairStore77.CheckNewLocal(pairs77,known.Value);if(File.Exists(Path.Combine(known.Value,".galrilor-pair171")))message="Penanda pasangan lama masih ada; kelola melalui pasangan folder.";}catch(IOException ex){message=ex.Message;}catch(UnauthorizedAccessException){message="Izin folder belum tersedia.";}
host.Controls.Add(Hint83(known.Key+" · "+message));}
if(!string.IsNullOrEmpty(computerIssue118))host.Controls.Add(Hint83("Menu Komputer perlu perhatian:\n"+computerIssue118));
// Clears the previous issue, rediscovers candidates, creates any missing canonical directories,
// and adds pairs for candidates without an existing id. The last error message is kept in
// computerIssue118, and pairs are saved only when no error was recorded. refresh runs on both
// success and failure so the hint appears.
host.Controls.Add(Button29("Perbarui daftar Komputer",async delegate{try{computerIssue118=null;List<ComputerScan87.Candidate> updated=await ComputerScan87.DiscoverAsync(client,pairs77,paths87());foreach(ComputerScan87.Candidate candidate in updated)if(candidate.Canonical.Length>0&&!Directory.Exists(candidate.Canonical)){try{Directory.CreateDirectory(candidate.Canonical);}catch(UnauthorizedAccessException ex){computerIssue118=ex.Message;}catch(IOException ex){computerIssue118=ex.Message;}}foreach(ComputerScan87.Candidate candidate in updated.Where(found=>!found.ExistingId))try{PairStore77.CreateComputer(pairs77,candidate.Canonical,candidate.ExternalId);}catch(Exception ex){computerIssue118=ex.Message;}if(computerIssue118==null)await PairStore77.SaveAsync(pairs77);
refresh();}catch(Exception ex){computerIssue118=ex.Message;refresh();}},false,true));
}
/// <summary>
/// Compares full paths with trailing backslashes trimmed and case ignored, so "C:\Foto\" matches
/// "c:\foto". A path that cannot be resolved compares as not equal.
/// </summary>
private static bool SamePath152(string a,string b){try{string x=Path.GetFullPath(a).TrimEnd('\\');return string.Equals(x,Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
/// <summary>
/// Walks the tree depth-first with a stack instead of recursion. Reparse-point files and
/// directories and dot-prefixed marker directories are skipped. It stops after 200,000 files and
/// returns the partial total, and it returns -1 on an I/O or access error.
/// </summary>
private static long FolderBytes152(string folder){long c=0;int seen=0;Stack<string> folders=new Stack<string>();folders.Push(folder);try{while(folders.Count>0){string current=folders.Pop();foreach(string file in Directory.EnumerateFiles(current)){FileInfo info=new FileInfo(file);if((info.Attributes&FileAttributes.ReparsePoint)==0)c+=info.Length;if(++seen>200000)return c;}
foreach(string child in Directory.EnumerateDirectories(current))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0&&!Path.GetFileName(child).StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase))folders.Push(child);}}catch(IOException){return -1;}catch(UnauthorizedAccessException){return -1;}return c;}
/// <summary>
/// The folder must match a discovered candidate. If saving fails, the new pair is removed from the
/// in-memory store before rethrowing, so the store matches what was last saved. The pair is applied
/// only when it falls in the same nest as the current group path.
/// </summary>
private async Task AddKnownComputer152(string folder){List<ComputerScan87.Candidate> candidates=await ComputerScan87.DiscoverAsync(client,pairs77,paths87());if(!candidates.Any(candidate=>SamePath152(candidate.Canonical,folder)))throw new IOException("Folder ini bukan akun atau folder GalriLor yang bisa digunakan.");var pair=PairStore77.CreateComputer(pairs77,folder,candidates.First(candidate=>SamePath152(candidate.Canonical,folder)).ExternalId);try{await PairStore77.SaveAsync(pairs77);}catch(Exception){pairs77.Remove(pair);computerIssue118=null;throw;}if(PairCollection77.SameNest(GroupPath96(),pair.DisplayPath))SafeApplyPair(pair);}
/// <summary>
/// A null pair gets a generic label. When the volume reports the pair as current on the drive path,
/// the drive path is shown, with the default folder name appended for workspace pairs. Otherwise
/// the local root is shown.
/// </summary>
private string MirrorPlace152(SyncPair171 pair){if(pair==null)return "Drive GalriLor di This PC";bool streaming=volume88!=null&&!string.IsNullOrEmpty(drivePath84)&&volume88.IsCurrent(drivePath84,pair.LocalRoot,DriveBinding84);return streaming?drivePath84+(pair.Workspace99?"File saya":""):pair.LocalRoot;}
/// <summary>
/// The text column takes the remaining width beside a fixed 80-pixel button column. A borderless
/// read-only text box lets the path be selected and copied.
/// </summary>
private Control PlaceRow152(string text,int width){TableLayoutPanel panel=new TableLayoutPanel{ColumnCount=2,RowCount=1,Width=width,Height=Px29(48),Margin=Pad29(0,0,0,2)};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(80)));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
FlowLayoutPanel box=Card83();box.Tag="cardLine126";box.Padding=Pad29(14,13,14,11);box.Margin=Pad29(0,0,8,0);box.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;TextBox value=new TextBox{ReadOnly=true,Text=text,BorderStyle=BorderStyle.None,AccessibleName="Lokasi folder GalriLor",Margin=Pad29(0),Font=Fonts126.Make(10.5f,FontStyle.Regular)};
box.Controls.Add(value);DesignButton83 change=(DesignButton83)Button29("Ubah",delegate{return Task.FromResult(0);});change.Tag="soon29";change.Enabled=false;change.Dock=DockStyle.Fill;change.Margin=Pad29(0);change.Font=Fonts126.Make(10.5f,FontStyle.Bold);change.AccessibleName="Ubah lokasi folder, belum tersedia";
panel.Controls.Add(box,0,0);panel.Controls.Add(change,1,0);return panel;}
/// <summary>
/// Builds the cards in a fixed order with Streaming at index 0, so chosen receives true for
/// streaming. Without a callback only the mirror card is enabled. With a callback, streaming is
/// enabled only when streamingAllowed is true.
/// </summary>
private void ModeCards152(FlowLayoutPanel target,int width,string streaming,string mirror,bool streamingOn=false,Action<bool> chosen=null,bool streamingAllowed=false){string[][] options=new string[][]{new[]{"Streaming",streaming},new[]{"Cerminan",mirror}};bool setting=false;float scale=Px29(100)/100f;List<DesignCard83>cards=new List<DesignCard83>();List<Choice152>radios=new List<Choice152>();
foreach(string[] option in options){
bool mirrorOption=option[0]=="Cerminan";bool active=mirrorOption?!streamingOn:streamingOn;
DesignCard83 card=new DesignCard83{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=false,AutoSize=false,BackColor=Panel29};card.Tag=active?"cardActive126":"cardLine126";if(width>0)card.Width=width;card.Padding=Pad29(16,14,16,10);card.Margin=Pad29(0,0,0,10);
Choice152 radio=new Choice152{Text=option[0],Detail152=option[1],Checked=active,Enabled=chosen==null?mirrorOption:(mirrorOption||streamingAllowed),Font=Fonts126.Make(10.5f,FontStyle.Regular),AccessibleName="Mode "+option[0],AccessibleDescription=option[1],Margin=Pad29(0),Ink152=delegate(){return Text29;},Muted152=delegate(){return Muted29;},Accent152=delegate(){return Accent83;}};
// Leaves 8 pixels of slack and resizes the radio only when the space exceeds 80 pixels. The card
// height is its padding plus the radio's height and margins.
Action fit=delegate{int space=card.ClientSize.Width-card.Padding.Horizontal-Px29(8);if(space>Px29(80)&&radio.Width!=space){radio.Width=space;radio.Height=radio.Fit152(space,scale);}int height=card.Padding.Vertical+radio.Height+radio.Margin.Vertical;if(card.Height!=height)card.Height=height;};
// The starting width comes from width, or 420 scaled pixels when width is 0, with a minimum of
// 120.
radio.Width=Math.Max(Px29(120),(width>0?width:Px29(420))-card.Padding.Horizontal-Px29(8));radio.Height=radio.Fit152(radio.Width,scale);card.Resize+=delegate{fit();};
card.Controls.Add(radio);target.Controls.Add(card);fit();cards.Add(card);radios.Add(radio);
}
// winner copies the loop index for each handler. setting stops the recursion that unchecking the
// other radios would cause. Card tags change and the theme is reapplied so the active card gets
// its highlight.
if(chosen!=null)for(int index=0;index<radios.Count;index++){int winner=index;radios[index].CheckedChanged+=delegate{if(setting||!radios[winner].Checked)return;setting=true;try{for(int other=0;other<radios.Count;other++){if(other!=winner)radios[other].Checked=false;cards[other].Tag=other==winner?"cardActive126":"cardLine126";}Form form=target.FindForm();if(form!=null)ApplyTheme29(form);}finally{setting=false;}chosen(winner==0);};}
}
/// <summary>
/// The wrapper takes over the label's old margin. The label fills the wrapper and is top-centered,
/// so its text stays centered at a fixed height.
/// </summary>
private Control Centered152(Label label,int height){TableLayoutPanel wrapper=new TableLayoutPanel{ColumnCount=1,RowCount=1,Height=Px29(height),Margin=label.Margin};wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));wrapper.RowStyles.Add(new RowStyle(SizeType.Percent,100));label.AutoSize=false;label.Dock=DockStyle.Fill;label.Margin=Pad29(0);label.TextAlign=ContentAlignment.TopCenter;wrapper.Controls.Add(label,0,0);return wrapper;}
/// <summary>
/// Returns a 1-pixel-high divider drawn in Line83's color.
/// </summary>
private Mark152 Rule152(int width){return new Mark152{Ink152=delegate(){return Line83;},Width=width,Height=Px29(1),Margin=Pad29(0)};}
}
