/*
 * Keeps one verified local copy for each exact cloud file version under a root folder, and names
 * each copy's folder by a SHA-256 key over the file's identity fields. Get validates and clones
 * the request and runs all work through one semaphore. It then either re-verifies an existing
 * entry, or downloads into a staging folder, checks size and hash, writes entry.json and renames
 * the stage into place. List reads the metadata of every key-named entry, and Release deletes an
 * entry only when its layout and contents match exactly. A marker file, written when the root is
 * created, must match before any of these touch the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
public sealed class CloudCache78 {
/// <summary>
/// 536870912 bytes is 512 MiB per file and 2147483648 is the 2 GiB default for the whole cache;
/// Usage walks everything under the root, so that total includes metadata and stages.
/// </summary>
public const long MaxFileBytes=536870912, DefaultMaxBytes=2147483648;
public const int MaxCopies=200; const string Marker=".galrilor-cloud78", MarkerText="galrilor-cloud78-owned-v1";
/// <summary>
/// gate admits one Get or Release at a time on this instance, so the count and space checks in Get
/// cannot interleave with another call here.
/// </summary>
readonly string root; readonly long maxBytes; readonly SemaphoreSlim gate=new SemaphoreSlim(1,1);
static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=16384,RecursionLimit=16};}
static void Need(bool value,string message){if(!value)throw new IOException(message);}
public CloudCache78(string directory):this(directory,DefaultMaxBytes){}
/// <summary>
/// Rejects relative paths, paths starting with two slashes of either kind, and a non-positive
/// limit; the root is kept in the normalized form GetFullPath returns.
/// </summary>
public CloudCache78(string directory,long limit){Need(Path.IsPathRooted(directory)&&!directory.StartsWith("\\\\")&&!directory.StartsWith("//")&&limit>0,"Lokasi atau batas cache tidak valid.");root=Path.GetFullPath(directory);maxBytes=limit;}
/// <summary>
/// Extensions are compared against this allow-list in lower case, and a name that fails SafeName is
/// refused before its extension is looked at.
/// </summary>
public static bool CanOpen(string name){if(!SyncEngine171.SafeName(name))return false;return new[]{".txt",".csv",".md",".log",".json",".pdf",".jpg",".jpeg",".png",".gif",".bmp",".webp",".tif",".tiff",".docx",".xlsx",".pptx",".odt",".ods",".odp",".mp3",".mp4",".wav",".m4a",".mov",".webm",".ogg",".flac"}.Contains(Path.GetExtension(name).ToLowerInvariant());}
/// <summary>
/// Sha256 must be exactly 64 lowercase hex characters, the same form Verify compares HashFile
/// against; Size 0 is allowed, Version 0 is not.
/// </summary>
public static void Validate(CloudFile78 file){Need(file!=null&&file.Origin=="https://my.galrilor.example","Asal file cloud tidak valid.");Need(!string.IsNullOrWhiteSpace(file.Account)&&file.Account.Length<=320&&!string.IsNullOrWhiteSpace(file.Workspace)&&file.Workspace.Length<=180&&!string.IsNullOrWhiteSpace(file.Id)&&file.Id.Length<=180,"Identitas file atau akun tidak lengkap.");Need(CanOpen(file.Name),"Jenis atau nama file ini belum didukung untuk buka langsung. Gunakan Unduh pilihan.");Need(file.Version>0&&file.Size>=0&&file.Size<=MaxFileBytes&&file.Sha256!=null&&Regex.IsMatch(file.Sha256,"\\A[0-9a-f]{64}\\z"),"Versi file tidak valid atau ukurannya melebihi 512 MiB. Gunakan Unduh pilihan.");}
/// <summary>
/// Serializing the fields as one JSON array keeps their boundaries fixed, so account "a" with
/// workspace "bc" hashes differently from "ab" with "c". Any change in version, size or checksum
/// gives a new key and thus a new folder.
/// </summary>
public static string Key(CloudFile78 file){Validate(file);string canonical=Json().Serialize(new[]{file.Origin,file.Account,file.Workspace,file.Id,file.Name,file.Version.ToString(CultureInfo.InvariantCulture),file.Size.ToString(CultureInfo.InvariantCulture),file.Sha256});using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-","").ToLowerInvariant();}
/// <summary>
/// A JSON round trip builds a separate object, so later steps work on values the caller's instance
/// can no longer change after validation.
/// </summary>
static CloudFile78 Copy(CloudFile78 file){return Json().Deserialize<CloudFile78>(Json().Serialize(file));}
/// <summary>
/// Only a 64-character lowercase hex key may become a path segment, so the result is always a
/// direct child of root.
/// </summary>
string Entry(string key){Need(Regex.IsMatch(key,"\\A[0-9a-f]{64}\\z"),"Identitas cache tidak valid.");return Path.Combine(root,key);}
/// <summary>
/// The 235-character cap applies to the full payload path, so a long file name is refused here
/// rather than later on disk.
/// </summary>
string Payload(string directory,CloudFile78 file){string file2=Path.Combine(Path.Combine(directory,"data"),file.Name);Need(file2.Length<=235,"Lokasi cache terlalu panjang. Gunakan Unduh pilihan dengan nama yang lebih pendek.");SyncEngine171.NoLinks(file2);return file2;}
/// <summary>
/// An existing root is used only if its marker holds exactly MarkerText, so a folder this code did
/// not create is never filled or emptied. With create false, a missing root returns false.
/// FileMode.CreateNew makes the marker write fail instead of overwriting.
/// </summary>
bool Ensure(bool create){SyncEngine171.NoLinks(root);Need(!File.Exists(root),"Lokasi cache bukan folder.");if(!Directory.Exists(root)){if(!create)return false;Directory.CreateDirectory(root);using(FileStream s=new FileStream(Path.Combine(root,Marker),FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] b=Encoding.ASCII.GetBytes(MarkerText);s.Write(b,0,b.Length);s.Flush(true);}}string marker=Path.Combine(root,Marker);SyncEngine171.NoLinks(marker);Need(File.Exists(marker)&&new FileInfo(marker).Length<128&&File.ReadAllText(marker)==MarkerText,"Penanda cache tidak cocok. Isi folder tetap dipertahankan.");return true;}
static string ReadText(string path){SyncEngine171.NoLinks(path);Need(File.Exists(path)&&new FileInfo(path).Length<=16384,"Metadata salinan lokal tidak lengkap.");return File.ReadAllText(path,Encoding.UTF8);}
/// <summary>
/// Serializer errors become IOException, so callers see one exception type. The stored key must
/// equal both the key recomputed from the stored file and the folder name, so a renamed or edited
/// entry is rejected.
/// </summary>
CloudRecord78 Record(string directory){SyncEngine171.NoLinks(directory);CloudRecord78 record;try{record=Json().Deserialize<CloudRecord78>(ReadText(Path.Combine(directory,"entry.json")));}catch(IOException){throw;}catch(ArgumentException){throw new IOException("Metadata salinan lokal tidak valid.");}catch(InvalidOperationException){throw new IOException("Metadata salinan lokal tidak valid.");}Need(record!=null&&record.Schema=="galrilor-cloud-copy78"&&record.File!=null,"Format salinan lokal tidak valid.");Need(record.Key==Key(record.File)&&record.Key==Path.GetFileName(directory),"Identitas salinan lokal berbeda.");return record;}
static void Verify(string path,CloudFile78 file){SyncEngine171.NoLinks(path);Need(File.Exists(path)&&new FileInfo(path).Length==file.Size&&SyncEngine171.HashFile(path)==file.Sha256,"Salinan lokal berubah atau belum lengkap. File dipertahankan; simpan perubahan di luar cache sebelum membersihkannya.");}
/// <summary>
/// The folder must hold exactly entry.json and data, and data must hold exactly the expected
/// payload; anything extra blocks reuse and deletion.
/// </summary>
void ExactEntry(string directory,CloudFile78 file){SyncEngine171.NoLinks(directory);string data=Path.Combine(directory,"data");SyncEngine171.NoLinks(data);Need(Directory.Exists(data)&&Directory.GetFileSystemEntries(directory).Length==2&&File.Exists(Path.Combine(directory,"entry.json"))&&Directory.GetFileSystemEntries(data).Length==1&&File.Exists(Payload(directory,file)),"Folder cache berisi data tambahan atau belum lengkap; tidak dihapus otomatis.");}
/// <summary>
/// Walks the tree with an explicit stack and sums lengths with checked arithmetic; a 10001st entry
/// throws instead of continuing.
/// </summary>
long Usage(){long total=0;int count=0;Stack<string> folders=new Stack<string>();folders.Push(root);while(folders.Count>0)foreach(string path in Directory.GetFileSystemEntries(folders.Pop())){Need(++count<=10000,"Jumlah isi cache perlu diperiksa.");SyncEngine171.NoLinks(path);if(Directory.Exists(path))folders.Push(path);else total=checked(total+new FileInfo(path).Length);}return total;}
/// <summary>
/// Only folders named as 64-hex keys are read, which skips stages and the marker. One bad entry
/// makes the whole call throw. Account and workspace are compared ordinally and case-sensitively.
/// </summary>
public List<CloudFile78> List(string account,string workspace){List<CloudFile78> result=new List<CloudFile78>();if(!Ensure(false))return result;foreach(string directory in Directory.GetDirectories(root).OrderBy(x=>x,StringComparer.Ordinal)){SyncEngine171.NoLinks(directory);if(!Regex.IsMatch(Path.GetFileName(directory),"\\A[0-9a-f]{64}\\z"))continue;CloudRecord78 record=Record(directory);if(record.File.Account==account&&record.File.Workspace==workspace)result.Add(record.File);}return result;}
/// <summary>
/// authorize runs before any disk work, again before a reused copy is returned, and after download;
/// check runs between awaits. With the 2 GiB default and 1.95 GiB already used, a 100 MiB file
/// fails the space check, because 1996.8 + 100 MiB plus 16 KiB exceeds 2048 MiB. Directory.Move
/// publishes the whole entry in one rename. Setting incoming to null afterwards keeps the finally
/// block from cleaning up the published folder.
/// </summary>
public async Task<CloudCopy78> Get(CloudFile78 request,Func<Task> authorize,Func<string,Task> download,Action check){Validate(request);CloudFile78 file=Copy(request);string key=Key(file);await gate.WaitAsync();string incoming=null;try{check();await authorize();check();Ensure(true);string final=Entry(key);string path=Payload(final,file);if(Directory.Exists(final)){CloudRecord78 record=Record(final);Need(Key(record.File)==key,"Identitas salinan lokal berubah.");ExactEntry(final,file);await authorize();check();await Task.Run(delegate(){Verify(path,file);});check();CloudOrigin78.Mark(path);return new CloudCopy78{File=file,Path=path,Reused=true};}Need(!File.Exists(final),"Lokasi salinan terhalang file lain.");Need(Directory.GetDirectories(root).Length<MaxCopies,"Cache berisi 200 salinan. Hapus salinan lokal yang tidak diperlukan melalui Kelola salinan cloud.");Need(Usage()+file.Size+16384<=maxBytes,"Ruang cache 2 GiB hampir penuh. Hapus salinan lokal yang tidak diperlukan melalui Kelola salinan cloud.");incoming=Path.Combine(root,".incoming-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(incoming);Directory.CreateDirectory(Path.Combine(incoming,"data"));string staged=Payload(incoming,file);check();await download(staged);check();await authorize();check();await Task.Run(delegate(){Verify(staged,file);});check();string metaPath=Path.Combine(incoming,"entry.json");File.WriteAllText(metaPath,Json().Serialize(new CloudRecord78{Key=key,File=file}),new UTF8Encoding(false));ExactEntry(incoming,file);CloudOrigin78.Mark(staged);File.SetAttributes(staged,File.GetAttributes(staged)|FileAttributes.ReadOnly);SyncEngine171.NoLinks(final);Directory.Move(incoming,final);incoming=null;return new CloudCopy78{File=file,Path=path,Reused=false};}finally{try{if(incoming!=null)CleanupStage(incoming,file);}finally{gate.Release();}}}
/// <summary>
/// The stage is deleted only when it holds nothing beyond data, the payload and entry.json;
/// otherwise it is left alone. The read-only flag is cleared first because File.Delete fails on
/// read-only files. IO and access errors are swallowed so a failed cleanup cannot replace the
/// exception that Get is already throwing.
/// </summary>
void CleanupStage(string stage,CloudFile78 file){try{SyncEngine171.NoLinks(stage);string data=Path.Combine(stage,"data");string meta=Path.Combine(stage,"entry.json");SyncEngine171.NoLinks(data);SyncEngine171.NoLinks(meta);string payload=Payload(stage,file);if(Array.Exists(Directory.GetFileSystemEntries(stage),delegate(string x){return x!=data&&x!=meta;}))return;if(Directory.Exists(data)&&Array.Exists(Directory.GetFileSystemEntries(data),delegate(string x){return x!=payload;}))return;if(File.Exists(payload)){File.SetAttributes(payload,File.GetAttributes(payload)&~FileAttributes.ReadOnly);File.Delete(payload);}if(File.Exists(meta))File.Delete(meta);if(Directory.Exists(data))Directory.Delete(data);Directory.Delete(stage);}catch(IOException){}catch(UnauthorizedAccessException){}}
/// <summary>
/// Account and workspace must match before the gate is taken, and a missing root or entry returns
/// false. The payload is rehashed first, so a locally edited copy throws instead of being deleted.
/// Files are removed before their folders, so each Directory.Delete finds its folder empty.
/// </summary>
public async Task<bool> Release(CloudFile78 request,string account,string workspace){Validate(request);CloudFile78 file=Copy(request);Need(file.Account==account&&file.Workspace==workspace,"Salinan ini milik akun atau workspace lain.");await gate.WaitAsync();try{if(!Ensure(false))return false;string directory=Entry(Key(file));if(!Directory.Exists(directory))return false;CloudRecord78 record=Record(directory);Need(Key(record.File)==Key(file),"Identitas salinan berbeda.");ExactEntry(directory,file);string path=Payload(directory,file);await Task.Run(delegate(){Verify(path,file);});File.SetAttributes(path,File.GetAttributes(path)&~FileAttributes.ReadOnly);File.Delete(path);File.Delete(Path.Combine(directory,"entry.json"));Directory.Delete(Path.Combine(directory,"data"));Directory.Delete(directory);return true;}finally{gate.Release();}}
}
