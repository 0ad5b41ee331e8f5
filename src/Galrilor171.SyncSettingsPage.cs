/*
 * Builds the sync settings page and holds the remote calls and progress bookkeeping behind it.
 * SyncBoard152 lays out two columns of controls. Their handlers write each change straight to its
 * store: bandwidth, network gate, sync pairs, startup file or tray settings. Changes that alter
 * the layout then call the refresh callback to rebuild the page, and previewMode182 lets the page
 * render without writing anything. Computer registration reads or creates a device id, posts
 * metadata and marks the mirror pair as published. Remote trash and rename run only while the item
 * is unchanged and the server's receipt matches, and progress and issue reports update the shared
 * progress100 and transfers98 state that the transfer views redraw from.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
 /// <summary>
 /// One speed-limit row: the label fills the stretching column and the drop-down sits in a fixed
 /// 160-pixel column. The control name tells upload and download rows apart.
 /// </summary>
 Control RateRow152(string title,bool upload,int width){var row=new TableLayoutPanel{ColumnCount=2,RowCount=1,Width=width,Height=Px29(60),Margin=Pad29(0)};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(160)));row.RowStyles.Add(new RowStyle(SizeType.Percent,100));var label=Label29(title,11F,true);label.Dock=DockStyle.Fill;label.AutoSize=false;label.TextAlign=ContentAlignment.MiddleLeft;label.Margin=Pad29(0);var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Anchor=AnchorStyles.Left|AnchorStyles.Right,AccessibleName=title,Margin=Pad29(0),Name=upload?"rate152-up":"rate152-down",Font=Fonts126.Make(10.5F)};
  // The choices are unlimited (0), 1, 2, 5 and 10 MB/s, plus the current value if it is not among
  // them. For example, a stored 3000 is appended and shown as "3000 KiB/s", while 2048 shows as "2
  // MB/s". A change saves the new pair of limits before applying it. If the save fails, the
  // selection returns to the still-unchanged current value, and that second event exits early
  // because next equals current().
  Func<int> current=()=>upload?bandwidth75.UploadKib:bandwidth75.DownloadKib;var values=new List<int>{0,1024,2048,5120,10240};if(!values.Contains(current()))values.Add(current());foreach(var value in values)choice.Items.Add(value==0?"Tanpa batas":value%1024==0?(value/1024)+" MB/s":value+" KiB/s");choice.SelectedIndex=values.IndexOf(current());choice.SelectedIndexChanged+=delegate{if(previewMode182||choice.SelectedIndex<0)return;var next=values[choice.SelectedIndex];if(next==current())return;try{var update=upload?new BandwidthSettings75(next,bandwidth75.DownloadKib):new BandwidthSettings75(bandwidth75.UploadKib,next);BandwidthStore75.Save(BandwidthFile75,update);ApplyBandwidth75(update);Note("Batas kecepatan transfer diperbarui.");}catch(Exception error){Note(error.Message);choice.SelectedIndex=values.IndexOf(current());}};row.Controls.Add(label,0,0);row.Controls.Add(choice,1,0);return row;}

 /// <summary>
 /// Left column: folder location, streaming or full-copy mode, and the per-folder list. Right
 /// column: speed limits, metered-network pause, computer-folder backup, startup and notifications.
 /// </summary>
 void SyncBoard152(FlowLayoutPanel host,Action refresh){
  var outer=new TableLayoutPanel{ColumnCount=2,RowCount=1,Width=Px29(800),AutoSize=true,AutoSizeMode=AutoSizeMode.GrowOnly,Margin=Pad29(0,0,0,12),Name="sync-board152"};
  outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Func<FlowLayoutPanel> column152=()=>new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Margin=Pad29(0),Padding=Pad29(0)};
  var left=column152();var right=column152();right.Margin=Pad29(24,0,0,0);
  Func<string,Label> head=title=>{var label=Label29(title,13.5F,true);label.Margin=Pad29(0,16,0,6);return label;};
  Func<string,Label> note=text=>Hint83(text);Action later=()=>{if(!IsDisposed)BeginInvoke(new Action(refresh));};var mirror=ConfiguredMirror87();int inner=Px29(370);
  var intro=Label29("Sinkronisasi",16.5F,true);intro.Margin=Pad29(0,0,0,6);left.Controls.Add(intro);
  left.Controls.Add(head("Lokasi folder"));left.Controls.Add(PlaceRow152(MirrorPlace152(mirror),inner));left.Controls.Add(note("Lokasi folder belum bisa dipindah dari aplikasi."));
  left.Controls.Add(head("Mode"));
  // Outside preview, the mode choice is offered only for a workspace mirror whose root
  // CloudFiles160.Supported accepts; that check also supplies the reason text shown when it is
  // not.
  string unsupported=null;bool modeAvailable=previewMode182;if(!previewMode182&&mirror!=null&&mirror.Workspace99)modeAvailable=CloudFiles160.Supported(mirror.LocalRoot,out unsupported);
  // With no mirror this reason overrides any other, and modeAvailable stays false outside preview.
  if(mirror==null)unsupported="Aktifkan File saya di PC terlebih dahulu.";
  bool streamOn161=mirror!=null&&mirror.Streaming160;
  // The mode callback runs through BeginInvoke on the UI thread. Turning streaming on first
  // replaces the stored pair with a copy flagged for streaming. In preview, when the mode is
  // unavailable, with no mirror, or when that replace returns false, the flag is reset and the
  // page is rebuilt. Otherwise a SyncPair171 mirror gets the new flag and is replaced with itself.
  ModeCards152(left,inner,"File diunduh saat dibuka, hemat ruang disk."+(modeAvailable?"":" "+(unsupported??"Belum tersedia di komputer ini.")),"Semua file juga ada di komputer, bisa offline.",streamOn161,live=>BeginInvoke(new Action(delegate{if(live&&(previewMode182||!modeAvailable||mirror==null||!pairs77.Replace(mirror,new SyncPair171(mirror){Streaming160=true}))){streamOn161=false;refresh();return;}var enabled=mirror as SyncPair171;if(enabled!=null){enabled.Streaming160=live;pairs77.Replace(enabled,enabled);}streamOn161=live;})),modeAvailable);
  // Only in streaming mode: shows how many files are online-only and adds the free-space button.
  if(streamOn161){left.Controls.Add(note(OnlineCount160(mirror)+" file hanya online. Folder yang dicentang di bawah selalu ada di komputer ini."));string act="Kosongkan ruang sekarang";var free=Button29(act,()=>{FreeNow160(mirror);return Task.FromResult(0);});free.Name="free161";free.Width=inner;left.Controls.Add(free);}
  // Lists the top-level folders under the local root, skipping names that start with ".galrilor-".
  // An IO or access error leaves the list empty instead of failing the page.
  left.Controls.Add(head("Folder yang disimpan di komputer ini"));string[] folders=new string[0];var excluded=mirror==null?new string[0]:SyncEngine171.Excluded157(mirror).ToArray();try{if(mirror!=null&&Directory.Exists(mirror.LocalRoot))folders=Directory.GetDirectories(mirror.LocalRoot).Select(Path.GetFileName).Where(x=>!x.StartsWith(".galrilor-",StringComparison.OrdinalIgnoreCase)).ToArray();}catch(IOException){}catch(UnauthorizedAccessException){}
  // Excluded names are merged in so folders that are no longer on disk still appear and can be
  // checked again. The merged list is deduplicated without regard to case, sorted, and capped at
  // 300 entries.
  folders=folders.Concat(excluded).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase).Take(300).ToArray();var sizes=new List<Tuple<string,Label>>();
  foreach(var folder in folders){var row=new TableLayoutPanel{ColumnCount=4,RowCount=1,Width=inner,Height=Px29(40),Margin=Pad29(0)};row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(32)));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(32)));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(80)));row.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   // The check means different things per mode: in streaming it shows that the folder is pinned,
   // and in full copy it shows that the folder is not excluded.
   bool saved=streamOn161?mirror.Pinned160!=null&&mirror.Pinned160.Contains(folder,StringComparer.OrdinalIgnoreCase):!excluded.Contains(folder,StringComparer.OrdinalIgnoreCase);
   var toggle=new CheckBox{Checked=saved,Enabled=mirror!=null&&mirror.Workspace99,AutoSize=true,AccessibleName=folder+" disimpan di komputer ini",Anchor=AnchorStyles.Left,Margin=Pad29(2,0,0,0)};
   // FolderBox.ChangeBox161 pins or frees the folder in streaming, and includes it or removes its local copy in full copy.
   toggle.CheckedChanged+=new FolderBox{page=new SettingsPage{form=this,later=later,mirror=mirror,streamOn161=streamOn161,host=host},folderName=folder,box=toggle}.ChangeBox161;
   var mark=new Mark152{Glyph152="folder",Ink152=()=>Muted29,Width=Px29(18),Height=Px29(18),Anchor=AnchorStyles.Left,Margin=Pad29(0)};var name=Label29(folder,11F,false);name.AutoEllipsis=true;name.AutoSize=false;name.Dock=DockStyle.Fill;name.TextAlign=ContentAlignment.MiddleLeft;name.Margin=Pad29(0);
   var sizeLabel=Hint83("…");sizeLabel.AutoSize=false;sizeLabel.Dock=DockStyle.Fill;sizeLabel.TextAlign=ContentAlignment.MiddleRight;sizeLabel.Margin=Pad29(0);
   row.Controls.Add(toggle,0,0);row.Controls.Add(mark,1,0);row.Controls.Add(name,2,0);row.Controls.Add(sizeLabel,3,0);
   // Folders only exist when a mirror exists, so mirror is non-null here. Sizes are measured only
   // for kept folders or in streaming mode; the rest are labelled as not stored.
   left.Controls.Add(row);if(saved||streamOn161)sizes.Add(Tuple.Create(Path.Combine(mirror.LocalRoot,folder),sizeLabel));else sizeLabel.Text="Tidak disimpan";}
  if(folders.Length==0)left.Controls.Add(note(mirror==null?"Aktifkan File saya di PC untuk menyimpan folder di komputer ini.":"Belum ada folder di File saya."));else left.Controls.Add(note("Menghapus centang hanya menghapus salinan di komputer ini. File di cloud tetap aman."));
  // Folder sizes are computed on the thread pool in the same order as the sizes list, so index i
  // of the result belongs to label i. The labels are written back through BeginInvoke, and a
  // negative size shows the still-calculating text.
  if(sizes.Count>0&&!previewMode182)Task.Run(()=>sizes.Select(x=>LocalBytes161(x.Item1)).ToArray()).ContinueWith(result=>{if(IsDisposed||!result.IsCompleted)return;var values=result.Result;BeginInvoke(new Action(delegate{for(int index=0;index<values.Length;index++){long value=values[index];sizes[index].Item2.Text=value<0?"Sedang dihitung":Size137(value)+" di PC";}}));});
  Action<string,bool> panel=(title,spaced)=>{right.Controls.Add(head(title));};
  panel("Jaringan",true);right.Controls.Add(RateRow152("Batas unggah",true,inner));right.Controls.Add(Rule152(inner));right.Controls.Add(RateRow152("Batas unduh",false,inner));right.Controls.Add(Rule152(inner));
  // In preview the switch changes nothing. Otherwise the gate flag is set first and then saved,
  // and a save error is reported as a note.
  var cellularSwitch=SwitchRow126("Jeda saat memakai data seluler","Juga jaringan yang ditandai berbayar",networkGate76.Enabled);cellularSwitch.Width=inner;cellularSwitch.Margin=Pad29(0);cellularSwitch.CheckedChanged+=delegate{if(!previewMode182)networkGate76.Configure(cellularSwitch.Checked);if(!previewMode182){try{NetworkSettings76.Save(NetworkFile76,networkGate76.Enabled);Note(networkGate76.Enabled?"Jaringan seluler dijeda.":"Sinkronisasi di jaringan seluler dilanjutkan.");}catch(Exception error){Note(error.Message);}}};right.Controls.Add(cellularSwitch);
  // Only Desktop, Dokumen and Gambar are offered for backup. An existing pair is matched by
  // comparing its RemotePath, passed through SyncDesktop171.Text, with the normalized local
  // folder. The subtitle reads off, copying or paused depending on whether the pair exists and is
  // enabled. folderTitle157 is copied per iteration so each handler keeps its own name.
  panel("Cadangkan folder komputer",false);var backups=pairs77.Pairs.Where(x=>x.ComputerFolder87&&!x.Drive87&&!x.Workspace99&&PairStore77.Bound(x,identity,workspace)).ToArray();foreach(var known in KnownComputer118().Where(k=>k.Key=="Desktop"||k.Key=="Dokumen"||k.Key=="Gambar")){if(string.IsNullOrEmpty(known.Value))continue;var folder=known.Value;var pair=backups.FirstOrDefault(x=>SamePath152(x.LocalRoot,folder));var toggle=SwitchRow126(known.Key,pair==null?"Mati":pair.Enabled?"Disalin ke GalriLor › Komputer":"Dijeda",pair!=null&&pair.Enabled);toggle.Width=inner;toggle.Margin=Pad29(0);string folderTitle157=known.Key;toggle.CheckedChanged+=new ComputerToggle{page=new SettingsPage{form=this,later=refresh},folder=folder,toggle=toggle,folderTitle157=folderTitle157}.ChangeToggle;right.Controls.Add(toggle);}
  panel("Umum",false);bool changing=false;var startupSwitch=SwitchRow126("Buka saat komputer menyala","Disarankan agar sinkron tidak tertinggal",!previewMode182&&File.Exists(StartupFile));startupSwitch.Width=inner;startupSwitch.Margin=Pad29(0);
  // Checking writes the startup file and unchecking deletes it, then the setting is stored through
  // TrayState94. On any error the switch is flipped back with changing set, so the flip does not
  // re-enter this handler.
  startupSwitch.CheckedChanged+=delegate{if(changing||previewMode182)return;try{if(startupSwitch.Checked)SetStartup171(true);else if(File.Exists(StartupFile))File.Delete(StartupFile);Settings157().StartWithWindows=startupSwitch.Checked;SaveSettings157();Note("Sinkron otomatis saat Windows dinyalakan aktif.");}catch(Exception error){changing=true;startupSwitch.Checked=!startupSwitch.Checked;changing=false;Note(error.Message);}};right.Controls.Add(startupSwitch);
  var notificationSwitch=SwitchRow126("Notifikasi","Konflik, file perlu perhatian, kuota hampir penuh",Settings157().Notifications);notificationSwitch.Width=inner;notificationSwitch.Margin=Pad29(0);
  // In preview the note still appears but no setting is written.
  notificationSwitch.CheckedChanged+=delegate{if(!previewMode182){Settings157().Notifications=notificationSwitch.Checked;SaveSettings157();}Note(notificationSwitch.Checked?"Notifikasi GalriLor aktif.":"Notifikasi GalriLor dinonaktifkan.");};right.Controls.Add(notificationSwitch);
  outer.Controls.Add(left,0,0);outer.Controls.Add(right,1,0);host.Controls.Add(outer);
 }
 /// <summary>
 /// Hides or shows every control from index from onward and inserts the toggle button at that
 /// index, so it sits just above them. The rest array is taken once, so controls added later are
 /// not toggled. Layout is suspended while the visibility changes so it reflows only once. toggle
 /// is declared first so the click handler can rename the button.
 /// </summary>
 void Advanced152(FlowLayoutPanel host,int from){var rest=host.Controls.Cast<Control>().Skip(from).ToArray();foreach(var item in rest)item.Visible=advanced152;Button toggle=null;toggle=Button29(advanced152?"Sembunyikan pengaturan lanjutan":"Pengaturan lanjutan",delegate{advanced152=!advanced152;host.SuspendLayout();try{foreach(var item in rest)if(!item.IsDisposed)item.Visible=advanced152;toggle.Text=advanced152?"Sembunyikan pengaturan lanjutan":"Pengaturan lanjutan";toggle.AccessibleName=toggle.Text;}finally{host.ResumeLayout(true);}if(advanced152&&rest.Length>0)host.ScrollControlIntoView(rest[0]);return Task.FromResult(0);});toggle.Name="advanced152";host.Controls.Add(toggle);host.Controls.SetChildIndex(toggle,from);}
 /// <summary>
 /// Summary section for cloud files: quota, mirror status and root, current mode, and buttons to
 /// activate or open the folder, the web view, conflicts and the other sync tools.
 /// </summary>
 void PreferencesCloud119(FlowLayoutPanel host){host.Controls.Add(Label29("File saya dari GalriLor",13.5F,true));host.Controls.Add(Label29("File cloud tersedia melalui folder GalriLor di PC. Cerminan menyimpan salinan lokal dan memakai ruang disk laptop.",10.5F,false));host.Controls.Add(Label29(QuotaText88(),11F,true));var mirror=ConfiguredMirror87();host.Controls.Add(Label29(mirror==null?"Belum diaktifkan":ComputerIdentity118.Status(mirror.Enabled,PreferenceReport119(mirror)),11F,true));if(mirror!=null)host.Controls.Add(Hint83(mirror.LocalRoot));host.Controls.Add(Button29(mirror==null?"Aktifkan File saya di PC":"Buka folder GalriLor",()=>ActivateMirror87(),true,true));host.Controls.Add(Button29("Buka File saya di web",OpenWeb,false,true));host.Controls.Add(Hint83(mirror!=null&&mirror.Streaming160?"Mode saat ini: Streaming. "+OnlineCount160(mirror)+" file hanya online dan diunduh saat dibuka.":"Mode saat ini: cerminan lokal. Pilih Streaming di Pengaturan > Sinkronisasi untuk menghemat ruang disk."));host.Controls.Add(Button29("Konflik dan riwayat lokal",()=>ShowTask29(()=>ShowWindow29("conflicts",ConflictView29))));host.Controls.Add(Button29("Alat sinkron lainnya",()=>ShowTask29(()=>{Show171();SelectPage181("settings");})));}
 /// <summary>
 /// Keys are display names used as folder titles. Downloads comes from KnownFolders100 because
 /// Environment.SpecialFolder has no Downloads entry.
 /// </summary>
 KeyValuePair<string,string>[] KnownComputer118(){return new[]{
new KeyValuePair<string,string>("Desktop",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
new KeyValuePair<string,string>("Dokumen",Environment.GetFolderPath(Environment.SpecialFolder.Personal)),
new KeyValuePair<string,string>("Unduhan",KnownFolders100.Downloads()),
new KeyValuePair<string,string>("Gambar",Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
new KeyValuePair<string,string>("Musik",Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
new KeyValuePair<string,string>("Video",Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))};}
 /// <summary>
 /// The id file is created once with a random GUID. FileMode.CreateNew fails if another process
 /// created it first; that IOException is ignored only when the file now exists. Flush(true) pushes
 /// the bytes to disk, and files over 4096 bytes are refused before parsing.
 /// </summary>
 string ComputerId118(){var path=Path.Combine(Root,"computer118-identity.json");SyncEngine171.NoLinks(path);if(!File.Exists(path)){byte[] content=Encoding.UTF8.GetBytes(json.Serialize(new{schema="galrilor-computer118-identity",device=Guid.NewGuid().ToString("D")}));try{using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(content,0,content.Length);file.Flush(true);}}catch(IOException){if(!File.Exists(path))throw;}}if(new FileInfo(path).Length>4096)throw new IOException("Identitas komputer terlalu besar.");return ComputerIdentity118.Parse(json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8)));}
 /// <summary>
 /// The computer's folder pairs are registered first (RegisterComputerIfNeeded118, forced with force).
 /// Then skipped unless ComputerIdentity118.ShouldPublish allows it, no sync is running and the network
 /// gate allows traffic. Any path starting with two backslashes (UNC) marks the drive as network.
 /// The version is Major.Minor.Build when cloud files are supported, otherwise the full version
 /// string. The pair is marked published and saved only after registration returns without
 /// throwing.
 /// </summary>
 async Task PublishComputer118(bool force=false){await RegisterComputerIfNeeded118(force);var pair=ConfiguredMirror87();if(!ComputerIdentity118.ShouldPublish(pair,force)||syncExecuting||NetworkHeld76())return;var report=CloudFiles160.PlatformReport();var windows=Environment.OSVersion.Version;string version=CloudFiles160.Supported()?windows.Major+"."+windows.Minor+"."+windows.Build:windows.ToString();var body=ComputerIdentity118.RegisterBody(SyncStore171.MachineId(),SyncStore171.MachineName(),Paths171().FirstOrDefault(x=>x.StartsWith("\\\\",StringComparison.Ordinal))==null?"local_drive":"network_drive",CloudFiles160.Supported()?"native_cloud_files":"sync_client",SyncEngine171.Desktop(),Environment.GetEnvironmentVariable("OS")+" "+version+(report.POSIXDeleteMode?" · POSIX delete mode":"")+(report.IntegrityStreams?" · integrity stream":""),true,CloudFiles160.Supported(),id: ComputerId118());await RegisterComputerMetadata118(body,default(CancellationToken)).ConfigureAwait(false);PairStore77.Replace(pairs77,pair,ComputerIdentity118.Published(pair));SavePairs77();}

 /// <summary>
 /// A null Parent or Hash is sent as an empty string. new_parent and new_name stay null for a trash
 /// request.
 /// </summary>
 object RevisionBody99(SyncItem171 item,string action,string parent=null,string name=null){return new{action=action,name=item.Name,parent=item.Parent??"",version=item.Version,sha256=item.Hash??"",new_parent=parent,new_name=name};}
 /// <summary>
 /// Updates from pairs not bound to the current identity and workspace are ignored. Repaints are
 /// limited to one per 150 ms unless the phase changes. For example, same-phase updates at 0, 50,
 /// 100 and 160 ms paint only at 0 and 160.
 /// </summary>
 void SyncProgress100(SyncPair171 pair,string phase,string path,int index,int total){if(!PairStore77.Bound(pair,identity,workspace))return;bool phaseChanged=progress100==null||progress100.Phase!=phase;progress100=new SyncProgressState100{Phase=phase,Path=path,Folder=pair.RemoteName,Index=index,Total=total};if(phaseChanged||DateTime.UtcNow>=progressPaint100){progressPaint100=DateTime.UtcNow.AddMilliseconds(150);UpdateProgress100();}}
 /// <summary>
 /// Applies only while a sync is running and a progress state exists. Byte counts repaint on every
 /// call, without the 150 ms limit.
 /// </summary>
 void UploadProgress100(string name,long bytes,long length,string phase){if(!syncExecuting||progress100==null)return;progress100.Phase=phase;progress100.Bytes=bytes;progress100.Length=length;UpdateProgress100();}
 void RecordIssueReport100(SyncPair171 pair,SyncReport171 report){
  // Clears this pair's earlier attention, pending and held entries so the new report replaces
  // them. Other pairs' entries and this pair's ordinary transfers stay.
  transfers98.RemoveAll(x=>x.PairId==pair.PairId&&(x.Attention100||x.Pending100||x.Status=="Ditahan server"));
  // Reads at most the first 80 notes. The waiting check accepts both capitalizations of the
  // server-check phrase.
  foreach(var line in report.Notes.Take(80)){bool waiting=line.Contains("Menunggu pemeriksaan server")||line.Contains("menunggu pemeriksaan server");bool held=line.StartsWith("Ditahan server: ",StringComparison.Ordinal);
   // Held notes keep only the path after the prefix. Other notes are listed only if they are
   // waiting or the report has a nonzero attention count. New entries go to the front with size
   // -1.
   if(held)transfers98.Insert(0,new TransferItem98{PairId=pair.PairId,Folder=pair.RemoteName,Path=line.Substring("Ditahan server: ".Length),Status="Ditahan server",Size=-1,Completed=DateTime.UtcNow});
   else if(waiting||report.Attention!=0)transfers98.Insert(0,new TransferItem98{PairId=pair.PairId,Folder=pair.RemoteName,Path=line,Status=waiting?"Menunggu server":"Perlu perhatian",Size=-1,Completed=DateTime.UtcNow,Attention100=!waiting,Pending100=waiting});}
  // Keeps at most 200 entries by dropping the oldest, which sit at the end of the list.
  if(transfers98.Count>200)transfers98.RemoveRange(200,transfers98.Count-200);
  // Disposed views are dropped before the rest are refilled, so closed windows are never touched.
  transferViews98.RemoveAll(view=>view.IsDisposed);foreach(var view in transferViews98)FillTransfers98(view);
 }
}
