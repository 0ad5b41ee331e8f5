/*
 * Turns laptop folders into automatic backup sync pairs, either by offering the standard personal
 * folders as checkboxes (ChooseComputerFolders90) or by browsing for one folder and reviewing a
 * scan of it (AddComputerFolder87). Both paths end in RegisterComputer87, which re-checks the
 * local path, creates or reuses a cloud folder, writes a hidden marker holding the pair id, and
 * adds the pair to pairs77 and saves it. The signed-in identity and workspace are captured before
 * each await and compared afterwards, so a mid-flow account change stops the work instead of
 * pairing a folder to the wrong account.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;
sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
async Task RegisterComputer87(string local,string name,string pairId,bool drive,bool startup,string existingRemote,bool wholeWorkspace,bool enabled){
// These local checks run before any network call, so a rejected folder never causes a cloud folder
// to be created.
PairStore77.CheckNewLocal(pairs77,local);SyncEngine171.NoLinks(local);
string marker=Path.Combine(local,".galrilor-pair171");
// The existing marker is reused only for a drive pair with a known remote, when the file is at
// most 128 bytes and its text equals pairId; the size test keeps ReadAllText small.
bool sameMarker=drive&&existingRemote!=null&&File.Exists(marker)&&new FileInfo(marker).Length<=128&&File.ReadAllText(marker)==pairId;
// A directory with the marker's name, or a marker belonging to another pair, blocks registration.
if(Directory.Exists(marker)||File.Exists(marker)&&!sameMarker)throw new IOException("Folder masih memiliki penanda pasangan lain. Kelola melalui Pasangan folder.");
string account=identity,ws=workspace;
// With no existingRemote a new top-level cloud folder is created; otherwise the id is wrapped in a
// dictionary so T(folder,"id") reads both cases the same way.
var folder=existingRemote==null?await Api("/api/v1/folders/","POST",new{name=name,parent=(string)null},true):new Dictionary<string,object>{["id"]=existingRemote};
// The cloud folder may already exist at this point, but no local pair refers to it.
if(identity!=account||workspace!=ws)throw new IOException("Akun berubah. Folder cloud telah dibuat; sinkronisasi belum diaktifkan.");
// The checks are repeated because pairs77 or the folder may have changed while the request was
// awaited.
PairStore77.CheckNewLocal(pairs77,local);SyncEngine171.NoLinks(marker);
var pair=new SyncPair171{PairId=pairId,Account=account,Workspace=ws,RemoteRoot=T(folder,"id"),RemoteName=name,LocalRoot=local,Enabled=enabled,ComputerFolder87=true,Drive87=drive,Workspace99=wholeWorkspace};
// previous lets the failure path restore the selection that was active before.
var previous=pairs77.SelectedId;bool created=false;
try{
// CreateNew fails if a marker appeared in the meantime, and created becomes true only after this
// call opened the file, so cleanup never deletes a marker it did not write; Flush(true) puts the
// id on disk before the pair is saved.
if(!sameMarker){using(var stream=new FileStream(marker,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created=true;byte[] bytes=Encoding.UTF8.GetBytes(pairId);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}}
// If anything in this block throws, the catch removes the pair, restores the selection and deletes
// the marker only when this call created it and it still holds pairId.
File.SetAttributes(marker,FileAttributes.Hidden);pairs77.Pairs.Add(pair);pairs77.SelectedId=pairId;SavePairs77();syncPair=pair;
}catch{pairs77.Pairs.Remove(pair);pairs77.SelectedId=previous;if(created){try{SyncEngine171.NoLinks(marker);if(File.ReadAllText(marker)==pairId)File.Delete(marker);}catch(IOException){}catch(UnauthorizedAccessException){}}throw;}
// Once the pair is saved, setting nextSync to the current time makes the first sync due at once.
await PublishComputer118(true);WatchPairs77();nextSync=DateTime.UtcNow;UpdateSync171();Update29();
// A failure to enable startup does not undo the saved pair; it is only reported to the user.
if(startup){try{SetStartup171(true);if(startupToggle!=null)startupToggle.Checked=true;}catch(Exception ex){Note("Backup aktif selama aplikasi berjalan, tetapi mulai bersama Windows belum aktif: "+ex.Message);MessageBox.Show("Folder sudah ditambahkan. Mulai otomatis Windows belum berhasil: "+ex.Message,"GalriLor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
Note("Backup otomatis aktif: "+local+" → "+name+". Periksa Aktivitas untuk file yang belum tersinkron.");}
/// <summary>
/// Account and workspace are captured here and compared again after the dialog and each await.
/// </summary>
async Task ChooseComputerFolders90(){if(pairsFault77)throw new IOException("Pengaturan folder perlu diperiksa.");await Session();string account=identity,ws=workspace;
var choices=new List<KeyValuePair<string,string>>();
var folders=new[]{new KeyValuePair<string,string>("Desktop",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),new KeyValuePair<string,string>("Dokumen",Environment.GetFolderPath(Environment.SpecialFolder.Personal)),new KeyValuePair<string,string>("Unduhan",KnownFolders100.Downloads()),new KeyValuePair<string,string>("Gambar",Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),new KeyValuePair<string,string>("Musik",Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),new KeyValuePair<string,string>("Video",Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))};
var skipped=new List<string>();
// Earlier list entries win on overlap: if Documents is C:\Users\a\Documents and Pictures is
// C:\Users\a\Documents\Pictures, Pictures is skipped because it starts with the Documents path
// plus a separator, compared without regard to case.
foreach(var item in folders){try{if(String.IsNullOrEmpty(item.Value))continue;string value=PairStore77.Canonical(item.Value);ComputerScan87.CheckRoot(value);PairStore77.CheckNewLocal(pairs77,value);if(File.Exists(Path.Combine(value,".galrilor-pair171")))throw new IOException("sudah terdaftar untuk sinkronisasi");if(choices.Any(o=>String.Equals(o.Value,value,StringComparison.OrdinalIgnoreCase)||o.Value.StartsWith(value+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||value.StartsWith(o.Value+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))){skipped.Add(item.Key+": tercakup atau bertumpang tindih dengan folder pilihan lainnya");continue;}choices.Add(new KeyValuePair<string,string>(item.Key,value));}catch(IOException ex){skipped.Add(item.Key+": "+ex.Message);}catch(UnauthorizedAccessException){skipped.Add(item.Key+": izin folder belum tersedia");}}
if(choices.Count==0){MessageBox.Show(this,"Folder umum sudah dibackup atau belum tersedia. Folder lain dapat ditambahkan melalui Pilih folder lain.","GalriLor");return;}
KeyValuePair<string,string>[] selected;bool wholeStartup;
using(var frame=Frame29("Backup otomatis laptop",new Size(840,600))){var body=Body29(false);frame.Controls.Add(body);
body.Controls.Add(Label29("Pilih folder sekali",20,true));
body.Controls.Add(Label29("Akun: "+identity+" · "+workspaceName+"\n"+QuotaText88(),10.5f,false));
body.Controls.Add(Label29("Semua file dan subfolder pada pilihan ini akan dibackup otomatis selama GalriLor berjalan. Setelah disimpan, pilihan tidak perlu diulang. File baru menyusul otomatis; kuota diperiksa pada setiap unggahan.",10.5f,false));
var checks=new List<CheckBox>();foreach(var c in choices){var ch=DialogChoice110(c.Key+" — "+c.Value,true);ch.Tag=c;checks.Add(ch);body.Controls.Add(ch);}
body.Controls.Add(Label29("Folder sistem Windows dan data aplikasi tidak disertakan. Tautan, file yang tidak dapat dibaca, serta nama/jalur yang belum didukung akan dilaporkan. Penghapusan masuk Sampah bila dukungan server aktif.",9,false));
if(skipped.Count>0)body.Controls.Add(Label29(String.Join("\n",skipped),9,false));
var startup=DialogChoice110("Aktifkan mulai bersama Windows (opsional)",false);body.Controls.Add(startup);body.Controls.Add(Label29("Jika tidak dipilih, pengaturan mulai bersama Windows yang sudah ada tetap berlaku. Anda dapat mengubahnya melalui Pengaturan.",9,false));
var ok=DialogButton110("Mulai backup otomatis",DialogResult.OK,true);var cancel=DialogButton110("Batal",DialogResult.Cancel,false);body.Controls.Add(ok);body.Controls.Add(cancel);frame.AcceptButton=ok;frame.CancelButton=cancel;
// Cancelling the dialog returns before anything is changed.
if(frame.ShowDialog(this)!=DialogResult.OK)return;
selected=checks.Where(c=>c.Checked).Select(c=>(KeyValuePair<string,string>)c.Tag).ToArray();
wholeStartup=startup.Checked;}
if(selected.Length==0)return;
// The limit covers existing and new pairs together: 14 existing plus 3 selected is 17, which
// throws before any folder is registered.
if(pairs77.Pairs.Count+selected.Length>16)throw new IOException("Jumlah folder melebihi batas 16. Pilih lebih sedikit folder atau kelola pasangan yang sudah ada.");
// The paths are checked again because pairs or folders may have changed while the dialog was open.
foreach(var pick in selected){ComputerScan87.CheckRoot(pick.Value);PairStore77.CheckNewLocal(pairs77,pick.Value);}
if(identity!=account||workspace!=ws)throw new IOException("Akun berubah. Backup belum dimulai.");
await Session();
// Quota is checked once before the loop; the upload path is left to enforce it per file.
var start=quota88.Get(DriveBinding84);
if(identity!=account||workspace!=ws||start==null)throw new IOException("Kuota akun belum tersedia; backup belum dimulai.");
if(start.Free<=0)throw new IOException("Kuota penyimpanan penuh. File laptop tetap disimpan.");
int completed=0;try{
// Each pick gets a new pair id and a cloud name made unique by a timestamp and four characters of
// a GUID; startup is requested only on the first attempt, so it is set at most once.
foreach(var pick in selected){if(identity!=account||workspace!=ws)throw new IOException("Akun berubah.");string computerName="Laptop - "+pick.Key+" - "+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,4);await RegisterComputer87(pick.Value,computerName,Guid.NewGuid().ToString("N"),false,wholeStartup&&completed==0,null,false,true);completed++;}
}catch{
// Pairs registered before the failure stay saved; the note reports how many succeeded, then the
// error is passed on.
Note(completed+" dari "+selected.Length+" folder sudah diaktifkan. Folder yang berhasil tetap disimpan; folder lainnya belum aktif.");
throw;
}
await RefreshFiles();Note("Backup otomatis aktif untuk "+completed+" folder. Progres dan file yang perlu perhatian tersedia di Aktivitas.");}
async Task AddComputerFolder87(){if(pairsFault77)throw new IOException("Pengaturan pasangan perlu diperiksa.");await Session();
using(var dialog=new FolderBrowserDialog()){
dialog.Description="Pilih folder laptop yang ingin dibackup otomatis. Folder boleh sudah berisi file.";dialog.ShowNewFolderButton=true;
if(dialog.ShowDialog(this)!=DialogResult.OK)return;
string local=PairStore77.Canonical(dialog.SelectedPath);
 ComputerScan87.CheckRoot(local);
PairStore77.CheckNewLocal(pairs77,local);
if(File.Exists(Path.Combine(local,".galrilor-pair171")))throw new IOException("Folder sudah memiliki penanda sinkronisasi.");
// The scan runs off the UI thread, and its cancel callback always returns false, so it cannot be
// stopped.
Note("Memeriksa isi folder yang dipilih...");var scan=await Task.Run(()=>ComputerScan87.Read(local,()=>false));
// Long names are cut to 70 characters, e.g. a 90-character folder name keeps its first 70.
string name=Path.GetFileName(local);if(name.Length>70)name=name.Substring(0,70);
string computerName="Laptop - "+name+" - "+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,4);
// A false result from the review dialog aborts without registering anything; otherwise it supplies
// the startup choice.
if(!ReviewComputer87(local,computerName,scan,false,out bool startup))return;
// Passing null for existingRemote means a new cloud folder is always created for a browsed folder.
await RegisterComputer87(local,computerName,Guid.NewGuid().ToString("N"),false,startup,null,false,true);await RefreshFiles();
}}
}
