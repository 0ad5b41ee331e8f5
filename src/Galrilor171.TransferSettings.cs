/*
 * Holds the sync client's settings logic for transfer speed limits, pausing on metered or mobile
 * networks, and saved folder pairs, plus layout checks that walk a form's descendants through
 * Desc41 and throw a coded exception on the first failure. Speed limits and the network setting
 * are each read from a JSON file under Root when the form starts. In preview mode they take fixed
 * values instead, and the Validate methods check the windows against those values. Pair changes
 * are written through SavePairs77 before watchers and sync status are rebuilt. When a save fails,
 * the in-memory change is rolled back so memory and disk stay the same.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Drawing;
using DokanNet;
public sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
/// <summary>
/// Requires exactly two tagged caption labels, one with each expected text. A duplicate, a missing
/// label or a third tagged label fails before any layout is measured.
/// </summary>
static System.Collections.Generic.List<object> ValidateConflictCaptions822(Form form){var labels=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<System.Windows.Forms.Label>(Desc41(form)),x=>object.Equals(x.Tag,"conflictComparisonCaption822")));if(labels.Length!=2||System.Linq.Enumerable.Count(labels,x=>x.Text=="Versi sekarang")!=1||System.Linq.Enumerable.Count(labels,x=>x.Text=="Salinan konflik dari PC")!=1)throw new Exception("CONFLICT_CAPTION_CHECK_MISSING");var result=new System.Collections.Generic.List<object>();foreach(var label in labels){if(!label.Visible||label.ClientSize.Width<1||label.ClientSize.Height<1)throw new Exception("CONFLICT_CAPTION_NOT_VISIBLE: "+label.Text);
// GetPreferredSize gets the current width and a height of 0, so height is unconstrained.
// MeasureText wraps at the same width the way a text box does.
var preferred=label.GetPreferredSize(new Size(label.ClientSize.Width,0));Single dpi;Size measured;using(var graphics=label.CreateGraphics()){dpi=graphics.DpiY;measured=TextRenderer.MeasureText(graphics,label.Text,label.Font,new Size(label.ClientSize.Width,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak);}
// Taking the larger of the two measurements means overflow reported by either method counts.
var neededWidth=Math.Max(preferred.Width,measured.Width);var neededHeight=Math.Max(preferred.Height,measured.Height);
// For example, a 200x20 caption that wraps to two lines might need 200x34. Only the height is too
// large, and the check still throws.
if(neededWidth>label.ClientSize.Width||neededHeight>label.ClientSize.Height)throw new Exception("CONFLICT_CAPTION_CLIPPED: "+label.Text+"; available="+label.ClientSize+"; needed="+new Size(neededWidth,neededHeight));
// Each ancestor's client area is compared on screen, so a caption that a scrolled or undersized
// parent cuts off fails even when the label's own size is enough.
var bounds=label.RectangleToScreen(label.ClientRectangle);for(Control parent=label.Parent;parent!=null;parent=parent.Parent)if(!parent.RectangleToScreen(parent.ClientRectangle).Contains(bounds))throw new Exception("CONFLICT_CAPTION_OUTSIDE_PARENT: "+label.Text);
// The overlap check below relies on the table layout, with the caption in one row and its value
// box in row 1 of the same column.
var layout=label.Parent as System.Windows.Forms.TableLayoutPanel;if(layout==null)throw new Exception("CONFLICT_CAPTION_PARENT_MISSING");
// The value box is directly below each caption; captions must not overlap it.
var value=layout.GetControlFromPosition(layout.GetColumn(label),1) as System.Windows.Forms.TextBox;if(value==null||!value.Visible||value.ClientSize.Height<1||label.Bottom>value.Top)throw new Exception("CONFLICT_CAPTION_CONTENT_OVERLAP: "+label.Text);result.Add(new{text=label.Text,dpi,width=label.ClientSize.Width,height=label.ClientSize.Height,needed_width=neededWidth,needed_height=neededHeight,within_ancestors=true,separate_from_content=true});}return result;}static int ValidateConflictColumns74(Control root){var checks=0;foreach(var list in System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<System.Windows.Forms.ListView>(Desc41(root)),x=>object.Equals(x.Tag,"conflictColumns74"))){using(var graphics=list.CreateGraphics()){var borders=(int)Math.Ceiling(12f*graphics.DpiX/96f);
// Audit header text against the same header width used by the comparison table.
foreach(System.Windows.Forms.ColumnHeader column in list.Columns){var needed=TextRenderer.MeasureText(graphics,column.Text,list.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width+borders;if(needed>column.Width)throw new Exception("CONFLICT_HEADER_CLIPPED: "+column.Text);checks++;}
// The padding scales 12 pixels by DPI, for example ceil(12*144/96)=18 at 144 DPI. The second
// subitem of each row is checked against the second column's width, and every header and row adds
// one to the count.
foreach(System.Windows.Forms.ListViewItem row in list.Items){var neededDate=TextRenderer.MeasureText(graphics,row.SubItems[1].Text,list.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width+borders;if(neededDate>list.Columns[1].Width)throw new Exception("CONFLICT_DATE_CLIPPED");checks++;}}}
// The result is the total count across all tagged list views, and it is 0 when none are tagged.
return checks;}
/// <summary>
/// The limits file sits under Root next to the other settings files in this class.
/// </summary>
static string BandwidthFile75{get{return Path.Combine(Root,"bandwidth75.json");}}
/// <summary>
/// Preview mode applies 512 and 1024 KiB without reading the disk, which are the values
/// ValidateBandwidthView75 expects. Only IO, permission and argument errors from loading are kept
/// as bandwidthError75. Other exceptions propagate.
/// </summary>
void InitializeBandwidth75(){if(previewMode182){ApplyBandwidth75(new BandwidthSettings75(512,1024));return;}try{ApplyBandwidth75(BandwidthStore75.Load(BandwidthFile75));}catch(Exception ex){if(!(ex is IOException||ex is UnauthorizedAccessException||ex is ArgumentException))throw;bandwidthError75="Pengaturan kecepatan belum dapat dibaca. Buka Pengaturan > Jaringan dan simpan kembali.";Note(bandwidthError75);}}
/// <summary>
/// Replaces both pacers with new ones and clears any load error, so a successful save also recovers
/// from a failed load.
/// </summary>
void ApplyBandwidth75(BandwidthSettings75 settings){bandwidth75=settings;uploadPacer75=new BandwidthPacer75(settings.UploadKib);downloadPacer75=new BandwidthPacer75(settings.DownloadKib);bandwidthError75=null;}
/// <summary>
/// While a load error is recorded, callers get it back as an IOException.
/// </summary>
void RequireBandwidth75(){if(bandwidthError75!=null)throw new IOException(bandwidthError75);}
/// <summary>
/// A value of 0 means no limit. Any other value is shown as a rate, for example 512 gives "512
/// KiB/detik".
/// </summary>
static string Rate75(int value){return value==0?"tanpa batas":value+" KiB/detik";}
/// <summary>
/// After a failed load, the load error text is shown in place of the limits.
/// </summary>
string BandwidthSummary75(){return bandwidthError75??("Batas tersimpan: unggah "+Rate75(bandwidth75.UploadKib)+", unduh "+Rate75(bandwidth75.DownloadKib)+".");}
/// <summary>
/// Validate commits values still being typed before they are read. The file is saved before
/// ApplyBandwidth75 runs, so a failed write leaves the active limits and pacers as they were and
/// shows the error in the result label. The handler runs synchronously and returns a completed
/// task.
/// </summary>
Form BandwidthView75(){var window=Frame29("Kecepatan transfer GalriLor",new Size(650,620),null);var root=Body29(false);window.Controls.Add(root);root.Controls.Add(Label29("Kecepatan transfer",20,true));root.Controls.Add(Label29("Atur batas rata-rata transfer file di aplikasi desktop ini. Unggah dan unduh memiliki batas terpisah.",10.5F,false));var saved=Label29(BandwidthSummary75(),10,true);saved.Tag="bandwidth-status75";root.Controls.Add(saved);root.Controls.Add(Label29("Unggah (KiB/detik)",11,true));var upload=new NumericUpDown{Minimum=0,Maximum=1048576,Value=bandwidth75.UploadKib,Increment=32,ThousandsSeparator=true,Width=Px29(250),Height=Px29(28),AccessibleName="Batas unggah KiB per detik",Name="upload75",Margin=Pad29(0,0,0,16)};root.Controls.Add(upload);root.Controls.Add(Label29("Unduh (KiB/detik)",11,true));var download=new NumericUpDown{Minimum=0,Maximum=1048576,Value=bandwidth75.DownloadKib,Increment=32,ThousandsSeparator=true,Width=Px29(250),Height=Px29(28),AccessibleName="Batas unduh KiB per detik",Name="download75",Margin=Pad29(0,0,0,16)};root.Controls.Add(download);root.Controls.Add(Label29("0 = tanpa batas. Batas minimum 32 KiB/detik. 1 MiB/detik = 1024 KiB/detik.",9,false));var result=Label29("Pengaturan dapat disimpan saat transfer selesai. Nilainya tetap tersimpan setelah aplikasi ditutup.",9,false);result.Tag="bandwidth-result75";root.Controls.Add(Button29("Simpan batas kecepatan",()=>{try{window.Validate();var next=new BandwidthSettings75(decimal.ToInt32(upload.Value),decimal.ToInt32(download.Value));BandwidthStore75.Save(BandwidthFile75,next);ApplyBandwidth75(next);saved.Text=BandwidthSummary75();result.Text="Tersimpan. Batas berlaku untuk transfer berikutnya.";Note("Batas kecepatan transfer diperbarui.");}catch(IOException ex){result.Text=ex.Message;}catch(UnauthorizedAccessException){result.Text="Pengaturan belum tersimpan. Periksa izin folder aplikasi.";}return Task.FromResult(0);},true,true));root.Controls.Add(result);return window;}
/// <summary>
/// Both inputs must be visible, at least 150 scaled pixels wide, fully inside their parent and
/// holding the preview values 512 and 1024. The save button must be enabled and unclipped, and the
/// method returns 2.
/// </summary>
static int ValidateBandwidthView75(Form form){var inputs=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<NumericUpDown>(Desc41(form)),x=>x.Name=="upload75"||x.Name=="download75"));if(inputs.Length!=2)throw new Exception("BANDWIDTH_INPUTS_MISSING");foreach(var input in inputs)if(!input.Visible||input.Width<PxStatic41(150)||!input.Parent.RectangleToScreen(input.Parent.ClientRectangle).Contains(input.RectangleToScreen(input.ClientRectangle))||input.Value!=(input.Name=="upload75"?512:1024))throw new Exception("BANDWIDTH_INPUT_LAYOUT_OR_VALUE");if(!System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<Button>(Desc41(form)),x=>x.Text=="Simpan batas kecepatan"&&x.Enabled&&x.Parent.RectangleToScreen(x.Parent.ClientRectangle).Contains(x.RectangleToScreen(x.ClientRectangle))))throw new Exception("BANDWIDTH_SAVE_NOT_AVAILABLE");return inputs.Length;}
// BANDWIDTH75 end.
// NETWORK76 pauses transfers on metered or mobile links.
static string NetworkFile76{get{return Path.Combine(Root,"network76.json");}}
/// <summary>
/// The timer is disposed when the form closes. Preview mode enables the gate with a fixed sample
/// and returns before any handlers are attached, so nothing is polled. A load failure marks the
/// settings invalid instead of throwing, and polling then starts both on each tick and when the
/// form is first shown.
/// </summary>
void InitializeNetwork76(){FormClosed+=(s,e)=>{networkTimer76.Dispose();};if(previewMode182){networkGate76.Configure(true);networkGate76.Update(new NetworkSample76(true,false,true,2,"FIXTURE"));return;}try{networkGate76.Configure(NetworkSettings76.Load(NetworkFile76));}catch(Exception ex){if(!(ex is IOException||ex is UnauthorizedAccessException||ex is ArgumentException))throw;networkGate76.InvalidSettings();}networkTimer76.Tick+=async(s,e)=>await PollNetwork76();Shown+=async(s,e)=>await PollNetwork76();networkTimer76.Start();}
/// <summary>
/// Transfers are held whenever the gate's current state is not an allowed one.
/// </summary>
bool NetworkHeld76(){return!NetworkGate76.Allowed(networkGate76.State());}
void RequireNetwork76(){networkGate76.Require();}
/// <summary>
/// Notes and refreshes sync and photo status only when the state changes. A change from a held
/// state to an allowed one moves nextSync to now if an enabled, bound pair exists. The first state
/// seen (old is null) never triggers this. An open network window's status labels are refreshed on
/// every call.
/// </summary>
void UpdateNetwork76(){if(IsDisposed)return;var state=networkGate76.State();if(state!=networkState76){var old=networkState76;networkState76=state;if(old!=null&&!NetworkGate76.Allowed(old)&&NetworkGate76.Allowed(state)&&AnyEligible77())nextSync=DateTime.UtcNow;Note(NetworkGate76.Message(state));UpdateSync171();UpdatePhotos182();}System.Windows.Forms.Form window;if(windows29.TryGetValue("network-pause",out window)&&!window.IsDisposed){foreach(var label in System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<System.Windows.Forms.Label>(Desc41(window)),x=>object.Equals(x.Tag,"network-status76")))label.Text=NetworkGate76.Message(state);}Update29();}
/// <summary>
/// Preview mode pushes the fixed sample so the status label has a state to show. Saving writes the
/// file before reconfiguring the gate, so a failed write leaves the gate unchanged. A successful
/// save polls once and then calls UpdateNetwork76 so the status text updates right away.
/// </summary>
Form NetworkView76(){if(previewMode182)networkGate76.Update(new NetworkSample76(true,false,true,2,"FIXTURE"));var window=Frame29("Jeda jaringan GalriLor",new Size(720,650),null);var root=Body29(false);window.Controls.Add(root);root.Controls.Add(Label29("Jeda otomatis",20,true));root.Controls.Add(Label29("Tahan transfer file saat Windows melaporkan jaringan berbayar atau saat adaptor seluler aktif.",10.5F,false));var enabled=new CheckBox{Text="Aktifkan jeda otomatis",Name="network-enabled76",Checked=networkGate76.Enabled,AutoSize=true,UseMnemonic=false,AccessibleName="Aktifkan jeda otomatis pada jaringan berbayar atau seluler",Margin=Pad29(0,0,0,16)};root.Controls.Add(enabled);var status=Label29(NetworkGate76.Message(networkGate76.State()),10,true);status.Tag="network-status76";root.Controls.Add(status);var result=Label29("Nonaktif secara bawaan. Simpan saat transfer selesai.",9,false);var save=Button29("Simpan pengaturan jeda",async()=>{try{window.Validate();NetworkSettings76.Save(NetworkFile76,enabled.Checked);networkGate76.Configure(enabled.Checked);await PollNetwork76();UpdateNetwork76();result.Text="Tersimpan.";}catch(IOException ex){result.Text=ex.Message;}catch(UnauthorizedAccessException){result.Text="Pengaturan belum tersimpan. Periksa izin folder aplikasi.";}},true,true);save.Name="network-save76";root.Controls.Add(save);root.Controls.Add(result);root.Controls.Add(Label29("Sinkronisasi dan foto otomatis lanjut saat jaringan kembali sesuai, selama tidak dijeda manual. Unggahan manual dilanjutkan dengan memilih file yang sama. Unduhan yang terhenti dimulai ulang.",9,false));root.Controls.Add(Label29("Perubahan diperiksa berkala. Potongan unggahan yang sedang dikirim dapat selesai dahulu. Login dan daftar file tetap dapat diakses.",9,false));root.Controls.Add(Label29("Hotspot Wi-Fi dapat terlihat sebagai Wi-Fi biasa. Tandai koneksi sebagai berbayar di Pengaturan Windows. Jika status tidak terbaca, transfer ditahan selama fitur ini aktif.",9,false));return window;}
/// <summary>
/// Checks the window in its preview state. The toggle must be checked and unclipped, the save
/// button enabled and unclipped, and a status label must show the message for "METERED". The fixed
/// result of 3 counts these three checks.
/// </summary>
static int ValidateNetworkView76(Form form){var toggle=System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<CheckBox>(Desc41(form)),x=>x.Name=="network-enabled76");var save=System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<Button>(Desc41(form)),x=>x.Name=="network-save76");if(toggle==null||!toggle.Checked||!toggle.Visible||!toggle.Parent.RectangleToScreen(toggle.Parent.ClientRectangle).Contains(toggle.RectangleToScreen(toggle.ClientRectangle)))throw new Exception("NETWORK_TOGGLE_LAYOUT_OR_VALUE");if(save==null||!save.Enabled||!save.Visible||!save.Parent.RectangleToScreen(save.Parent.ClientRectangle).Contains(save.RectangleToScreen(save.ClientRectangle)))throw new Exception("NETWORK_SAVE_LAYOUT");if(!System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<System.Windows.Forms.Label>(Desc41(form)),x=>object.Equals(x.Tag,"network-status76")&&x.Text==NetworkGate76.Message("METERED")))throw new Exception("NETWORK_FIXTURE_STATUS");return 3;}
// NETWORK76 end.
// PARITY77/PAIRS77: saved sync pairs. Failures stop only their own folder.
static string PairsFile77{get{return Path.Combine(Root,"sync77-pairs.json");}}
/// <summary>
/// Returns false whenever loading the pairs failed, whatever pairs are in memory.
/// </summary>
bool AnyEnabled77(){return!pairsFault77&&System.Linq.Enumerable.Any(pairs77.Pairs,p=>p.Enabled);}
/// <summary>
/// Unlike AnyEnabled77, a pair counts here only if it is also bound to the current identity and
/// workspace.
/// </summary>
bool AnyEligible77(){return!pairsFault77&&System.Linq.Enumerable.Any(pairs77.Pairs,p=>p.Enabled&&PairStore77.Bound(p,identity,workspace));}
/// <summary>
/// When Load reports a change, the result is written back at once. On any failure the fault flag is
/// set and an empty collection stands in memory. SavePairs77 then refuses to write, so the file on
/// disk is never replaced by that empty list.
/// </summary>
void LoadPairs77(){try{bool changed;pairs77=PairStore77.Load(PairsFile77,PairFile,out changed);pairs77.File77=PairsFile77;if(changed)PairStore77.Save(PairsFile77,pairs77);syncPair=PairStore77.Selected(pairs77);SetWatcher171();}catch(Exception ex){pairsFault77=true;pairs77=new PairCollection77();syncPair=null;Note("Daftar sinkronisasi perlu diperiksa. Pengaturan yang ada dipertahankan: "+ex.Message);}}
/// <summary>
/// This guard blocks every pair change while pairsFault77 is set, because each change saves through
/// this method.
/// </summary>
void SavePairs77(){if(pairsFault77)throw new IOException("Daftar pasangan belum dapat disimpan. Periksa laporan sebelum mengatur ulang.");PairStore77.Save(PairsFile77,pairs77);}
/// <summary>
/// Clears the list after disposing so a rebuild starts empty.
/// </summary>
void DisposeWatchers77(){foreach(var item in watchers77)item.Dispose();watchers77.Clear();}
/// <summary>
/// Watchers are rebuilt for enabled, bound pairs only. Changes under any path segment starting with
/// ".galrilor-", such as the pair marker, do not schedule a sync. Renames and watcher errors
/// always schedule one. A root that fails validation or access is noted and skipped, and the
/// remaining pairs are still watched.
/// </summary>
void WatchPairs77(){DisposeWatchers77();foreach(var pair in System.Linq.Enumerable.Where(pairs77.Pairs,p=>p.Enabled&&PairStore77.Bound(p,identity,workspace))){try{SyncEngine171.ValidateRoot(pair);var local=new FileSystemWatcher(pair.LocalRoot){IncludeSubdirectories=true,NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite};FileSystemEventHandler changed=delegate(object s,FileSystemEventArgs e){var parts=e.FullPath.Split(Path.DirectorySeparatorChar);if(System.Linq.Enumerable.Any(parts,p=>p.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase)))return;Schedule171();};local.Changed+=changed;local.Created+=changed;local.Deleted+=changed;local.Renamed+=delegate{Schedule171();};local.Error+=delegate{Schedule171();};watchers77.Add(local);local.EnableRaisingEvents=true;}catch(IOException){Note("Folder pasangan belum tersedia: "+pair.RemoteName+". Pasangan lain tetap dapat diperiksa.");}catch(UnauthorizedAccessException){Note("Izin folder pasangan perlu diperiksa: "+pair.RemoteName);}}}
/// <summary>
/// PairControls107 gets SavePairs77 for persisting and ValidateRoot for checks. Watchers are
/// rebuilt afterwards, so paused pairs stop raising events.
/// </summary>
void PauseAll77(){PairControls107.Set(pairs77.Pairs,identity,workspace,false,SyncEngine171.ValidateRoot,SavePairs77);WatchPairs77();UpdateSync171();Update29();}
/// <summary>
/// Works as one switch: it pauses if any eligible pair is running and otherwise resumes. Resuming
/// is skipped while busy and considers bound pairs whether or not they are enabled. Folders that
/// cannot resume are joined into resumeIssue107 and noted. Every exception is shown as a note
/// instead of propagating.
/// </summary>
void ToggleAll77(){if(previewMode182||exitRequested107)return;try{if(AnyEligible77()){PauseAll77();return;}if(busy)return;var eligible=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(pairs77.Pairs,p=>PairStore77.Bound(p,identity,workspace)));if(eligible.Length==0){Note("Masuk ke akun dan workspace pasangan sebelum melanjutkan.");return;}var issues=PairControls107.Set(pairs77.Pairs,identity,workspace,true,SyncEngine171.ValidateRoot,SavePairs77);resumeIssue107=string.Join("\n",issues);if(issues.Count>0)Note("Folder belum dapat dilanjutkan: "+resumeIssue107);WatchPairs77();nextSync=DateTime.UtcNow;UpdateSync171();Update29();}catch(Exception ex){Note(ex.Message);}}
/// <summary>
/// Binding and the root are checked only when enabling. The flag is flipped before saving and
/// restored if the save throws, for example while pairsFault77 is set.
/// </summary>
void ToggleSelected77(){if(syncPair==null)throw new IOException("Pilih pasangan folder terlebih dahulu.");var old=syncPair.Enabled;if(!old){if(!PairStore77.Bound(syncPair,identity,workspace))throw new IOException("Masuk ke akun dan workspace pasangan yang dipilih.");SyncEngine171.ValidateRoot(syncPair);}syncPair.Enabled=!old;try{SavePairs77();}catch{syncPair.Enabled=old;throw;}resumeIssue107="";WatchPairs77();nextSync=DateTime.UtcNow;UpdateSync171();Update29();}
/// <summary>
/// Removal is refused during a sync run. Cancelling the dialog returns a completed task without
/// changing anything.
/// </summary>
Task RemovePair77(){if(syncExecuting||runningPair77!=null)throw new IOException("Tunggu siklus sinkronisasi selesai.");if(syncPair==null)throw new IOException("Pilih pasangan yang akan dilepas.");var pair=syncPair;if(MessageBox.Show("Lepaskan pasangan ini?\n"+pair.LocalRoot+"\n\nFile lokal, file cloud, salinan konflik, dan riwayat tetap disimpan. Folder ini tidak akan disinkronkan lagi.","Lepaskan pasangan",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return Task.FromResult(0);
// The index and selection are kept so a failed save can put the pair back exactly where it was.
int removedPair=pairs77.Pairs.IndexOf(pair);var removedSelected=pairs77.SelectedId;
// The drive plan is disabled while the pair is still in the list.
if(pair.Drive87)DisableDrivePlan98(pair);
// Selection moves to the first remaining pair, or to an empty id when none remain. If the save
// fails, the pair is reinserted at its old index with the old selection restored, and the
// exception is rethrown.
pairs77.Pairs.RemoveAt(removedPair);pairs77.SelectedId=pairs77.Pairs.Count==0?"":pairs77.Pairs[0].PairId;try{SavePairs77();}catch{pairs77.Pairs.Insert(removedPair,pair);pairs77.SelectedId=removedSelected;throw;}
// Stop opening the drive only after the saved pair set no longer contains it.
if(pair.Drive87){StopDrive84();explorerAttempt82="";driveAutoAttempt84="";}
// The marker is deleted only if it is at most 128 bytes and contains exactly this pair's id, so a
// marker written for another pair stays. Marker errors are only noted, and the removal stands.
// Selection and watchers are then rebuilt from the saved set.
try{var marker=Path.Combine(pair.LocalRoot,".galrilor-pair171");SyncEngine171.NoLinks(marker);if(File.Exists(marker)&&new FileInfo(marker).Length<=128&&File.ReadAllText(marker)==pair.PairId)File.Delete(marker);}catch(IOException ex){Note("Penanda lama tetap disimpan: "+ex.Message);}catch(UnauthorizedAccessException){Note("Penanda lama belum dapat dilepas.");}syncPair=PairStore77.Selected(pairs77);WatchPairs77();UpdateSync171();Note("Pasangan dilepas; semua file tetap tersimpan.");
// All of the work above runs synchronously, so the returned task is already complete.
return Task.FromResult(0);}
}
