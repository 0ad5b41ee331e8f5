/*
 * Uploads new images from a chosen local folder into the currently open cloud folder, and builds the
 * window for managing synchronised local folder pairs (PairsView77). Photo setup saves the source folder,
 * destination, workspace and account, then runs one cycle at once. The tick reruns cycles only
 * when idle, signed in, enabled and the network is not held. A cycle skips files still being
 * written or already recorded by a size-and-time signature, and records a file only if it stayed
 * unchanged during upload.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

public sealed partial class Galrilor171 : Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
/// <summary>
/// NetworkPaused76 is rethrown without pausing, so a held network leaves auto photos on; any other
/// failure turns them off first.
/// </summary>
async Task RunPhotos182(){try{await CyclePhotos182();}catch(NetworkPaused76){throw;}catch{PausePhotos182();throw;}}
async void PhotoTick182(){if(busy||tokens==null||!photos182.Enabled||NetworkHeld76())return;await Run(delegate{return RunPhotos182();});}
/// <summary>
/// A destination folder must be open first, otherwise the user gets an IOException.
/// </summary>
async Task Photos(){await Session();if(parent==null)throw new IOException("Buka folder tujuan milik Anda pada File saya terlebih dahulu.");
using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Pilih folder foto lokal (sumber hanya dibaca).",ShowNewFolderButton=false}){
if(dialog.ShowDialog()!=DialogResult.OK)return;PhotoRules182.Files(dialog.SelectedPath);
if(MessageBox.Show(this,"Unggah foto baru dari folder ini ke folder Galrilor yang sedang dibuka?","Foto otomatis",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
// The account and workspace are stored so that later cycles can detect a change.
photos182=new PhotoSettings182{Folder=Path.GetFullPath(dialog.SelectedPath),Destination=parent,Workspace=workspace,Account=identity,Enabled=true};SavePhotos182();UpdatePhotos182();}
await CyclePhotos182();}
async Task CyclePhotos182(){
if(photos182.Enabled){RequireNetwork76();await Session();
// A change of account or workspace pauses the feature before anything is uploaded, so photos never
// reach the wrong account.
if(photos182.Account!=identity||photos182.Workspace!=workspace){PausePhotos182();throw new IOException("Akun berubah. Atur ulang foto otomatis.");}
// Files are listed on the thread pool to keep the UI responsive, and only the top level of the
// folder is read.
List<string>images=await Task.Run(delegate{return Directory.EnumerateFiles(photos182.Folder,"*",SearchOption.TopDirectoryOnly).Where(PhotoRules182.Is).ToList();});photos182.LastScan=DateTime.UtcNow;int changed=0;
// Files written less than 5 seconds ago wait for a later cycle. The signature is length plus
// ticks, so a 2048-byte file gives "2048:<ticks>", and an equal stored value means the file is
// skipped. The loop stops if the feature is disabled mid-cycle.
foreach(string path in images){if(!photos182.Enabled)break;var info=new FileInfo(path);if(DateTime.UtcNow-info.LastWriteTimeUtc<TimeSpan.FromSeconds(5))continue;string sig=info.Length+":"+info.LastWriteTimeUtc.Ticks,old;if(photos182.Seen.TryGetValue(path,out old)&&old==sig)continue;
SyncEngine171.NoLinks(path);
// The file info is refreshed so that its size and time are read again after the upload.
await Upload(path,photos182.Destination,Path.GetFileName(path),null,true);info.Refresh();
// The file is recorded only if it did not change during the upload, and it is saved per file so
// that progress survives a later failure.
if(sig==info.Length+":"+info.LastWriteTimeUtc.Ticks){photos182.Seen[path]=sig;SavePhotos182();changed++;}}
if(changed>0)Note("Foto otomatis: "+changed+" foto terverifikasi tersimpan.");UpdatePhotos182();}}
Form Preferences(){
ImageList spacing=new ImageList();
ListView list=new ListView();Label selected=new Label();Button add=new Button(),open=new Button(),pause=new Button(),common=new Button(),repair=new Button(),automatic=new Button(),cancel=new Button(),remove=new Button();
add.Text="Tambah pasangan";add.Location=new Point(Px29(20),Px29(216));add.Size=new Size(Px29(124),Px29(30));
open.Text="Buka folder lokal";open.Location=new Point(Px29(156),Px29(216));open.Size=new Size(Px29(124),Px29(30));
pause.Text="Jeda/aktifkan pasangan";pause.Location=new Point(Px29(292),Px29(216));pause.Size=new Size(Px29(124),Px29(30));
common.Text="Folder bawaan";common.Location=new Point(Px29(428),Px29(216));common.Size=new Size(Px29(124),Px29(30));
repair.Text="Perbaiki";repair.Location=new Point(Px29(564),Px29(216));repair.Size=new Size(Px29(124),Px29(30));
automatic.Text="Foto && kamera";automatic.Location=new Point(Px29(700),Px29(216));automatic.Size=new Size(Px29(104),Px29(30));
cancel.Text="Tutup";cancel.Location=new Point(Px29(810),Px29(216));cancel.Size=new Size(Px29(104),Px29(30));
remove.Text="Lepaskan pasangan";remove.Location=new Point(Px29(700),Px29(252));remove.Size=new Size(Px29(214),Px29(30));
Form f=new FormWithTopBar168(this,"Pilihan folder yang disinkronkan"){AutoScaleDimensions=new SizeF(96f,96f),AutoScaleMode=AutoScaleMode.Dpi};
{f.HelpButton=false;f.ClientSize=new Size(Px29(930),Px29(290));f.MinimumSize=f.Size;f.Font=new Font("Segoe UI",9.5f);f.AcceptButton=pause;f.CancelButton=cancel;
list.View=View.Details;list.FullRowSelect=true;list.HideSelection=false;list.MultiSelect=false;list.BorderStyle=BorderStyle.None;list.BackColor=palette177.Surface;list.ForeColor=palette177.PrimaryText;
list.Location=new Point(Px29(6),Px29(10));list.Size=new Size(Px29(815),Px29(198));list.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;
// The image list holds no images; only its 16-pixel size is used, for row spacing.
spacing.ImageSize=new Size(Px29(16),Px29(16));spacing.ColorDepth=ColorDepth.Depth32Bit;
list.SmallImageList=spacing;ColumnHeader folderHeader=new ColumnHeader();folderHeader.Text="Folder lokal";list.Columns.Add(folderHeader);ColumnHeader storageHeader=new ColumnHeader();storageHeader.Text="Galrilor";list.Columns.Add(storageHeader);ColumnHeader modeHeader=new ColumnHeader();modeHeader.Text="Mode";list.Columns.Add(modeHeader);
Action refresh=delegate{var kept=list.SelectedItems.Cast<ListViewItem>().Select(x=>x.Tag).ToArray();list.Items.Clear();
// A paused pair needing repair shows "Dijeda - Perlu perbaikan". Tag keeps the pair for the
// handlers, and a selected pair stays selected.
foreach(SyncPair171 pair in pairs77.Pairs.Where(p=>PairStore77.Bound(p,identity,workspace))){ListViewItem item=new ListViewItem(pair.LocalRoot);item.SubItems.Add(pair.RemoteRoot);item.SubItems.Add((pair.Enabled?"":"Dijeda - ")+(pair.SafetyMangled?"Perlu perbaikan":SyncModes171.Name(pair.Mode)));item.Tag=pair;item.Selected=kept.Contains(pair);list.Items.Add(item);}};
selected.Location=new Point(Px29(20),Px29(256));selected.Size=new Size(Px29(815),Px29(24));selected.Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;
// The image list is not one of the form's controls, so it is disposed here.
f.FormClosed+=delegate{spacing.Dispose();};
// Widths split the usable width 42/33/25 with integer division, at once and on each resize. For example, a space of 980 gives
// 411, 323 and 245.
EventHandler fit=delegate{int space=Math.Max(Px29(240),list.ClientSize.Width-Px29(20));list.Columns[0].Width=space*42/100;list.Columns[1].Width=space*33/100;list.Columns[2].Width=space*25/100;};f.Resize+=fit;fit(f,EventArgs.Empty);
list.SelectedIndexChanged+=delegate{if(list.SelectedItems.Count>0){SyncPair171 item=(SyncPair171)list.SelectedItems[0].Tag;SyncReport171 current=PreferenceReport119(item);selected.Text=item.LocalRoot+(current!=null&&current.Notes.Count>0?"\n"+current.Notes[0]:"");}};
// The pair needs exactly one selection and must still be bound to the current account and
// workspace.
Func<SyncPair171>chosen=delegate{if(list.SelectedItems.Count!=1)throw new IOException("Pilih satu folder terlebih dahulu.");SyncPair171 item=(SyncPair171)list.SelectedItems[0].Tag;
if(!PairStore77.Bound(item,identity,workspace))throw new IOException("Akun atau workspace berubah.");return item;};
open.Click+=delegate{try{SyncPair171 item=chosen();
SyncEngine171.ValidateRoot(item);Process.Start(new ProcessStartInfo("explorer.exe","\""+item.LocalRoot+"\""){UseShellExecute=true});}catch(Exception ex){Problem(ex);}};
pause.Click+=delegate{try{SyncPair171 item=chosen();
bool old=item.Enabled;if(!old)SyncEngine171.ValidateRoot(item);
// If the save fails, Enabled is restored so that memory matches stored settings. Setting nextSync
// to now brings the next sync forward.
item.Enabled=!old;try{SavePairs77();}catch{item.Enabled=old;throw;}WatchPairs77();
nextSync=DateTime.UtcNow;UpdateSync171();refresh();}catch(Exception ex){Problem(ex);}};
// After the pairs change, the computer is published again and the list is rebuilt.
add.Click+=async delegate{try{await AddComputerFolder87();await PublishComputer118(true);refresh();}catch(Exception ex){Problem(ex);}};
common.Click+=async delegate{try{await ChooseComputerFolders90();await PublishComputer118(true);refresh();}catch(Exception ex){Problem(ex);}};
repair.Click+=async delegate{try{await Session();await PublishComputer118(true);refresh();}catch(Exception ex){Problem(ex);}};
automatic.Click+=async delegate{await TrackMutation(delegate{return Photos();});};
// RemovePair77 releases the selected pair; the window is not modal, so Tutup closes it.
remove.Click+=async delegate{try{syncPair=chosen();await RemovePair77();refresh();}catch(Exception ex){Problem(ex);}};cancel.Click+=delegate{f.Close();};
f.Controls.AddRange(new Control[]{remove,list,selected,add,open,pause,common,repair,automatic,cancel});
// Tag hands refresh to RefreshPairsView77, which Update29 runs while the window is open.
refresh();f.Tag=refresh;
return f;}}
}
