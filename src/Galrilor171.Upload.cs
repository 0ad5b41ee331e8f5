/*
 * Uploads user-chosen files to the server in resumable chunks, at most two at a time, and then
 * refreshes the file list. Each upload keeps a JSON journal under Root, named from a digest of its
 * parameters, so choosing the same file again continues the same server session. After the last
 * chunk, the file is re-checked and the upload finalized. The server state is then polled until it
 * is complete, held or cancelled, or until a deadline passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    private async Task<Dictionary<string,object>> Upload(string file, string destination, string name, SyncItem171 previous = null, bool photo = false) {
        RequireNetwork76(); RequireBandwidth75();
        // An empty file uploads only if ReadFeatures99 sets serverSync99. Any other size goes
        // through CheckLength against uploadMax73 first.
        long size = new FileInfo(file).Length; if (size == 0L) { await ReadFeatures99(); if (!serverSync99) throw new IOException("Server perlu pembaruan agar file kosong dapat disinkronkan."); } else DesktopReliability73.CheckLength(size, uploadMax73);
        // The digest covers identity, workspace, destination, name, content checksum, the photo
        // flag and the replaced item's id and version. Changing any of these starts a new journal
        // instead of resuming the old one.
        Note("Menghitung checksum: " + name); string checksum = await Task.Run(() => Hash(file)); string digest; using (SHA256 sha = SHA256.Create()) digest = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(identity+"|"+workspace+"|"+destination+"|"+name+"|"+checksum+"|photo:"+photo+(previous==null?"":"|replace:"+previous.Id+":"+previous.Version))));
        string persisted = Path.Combine(Root, "upload-"+digest+".json");
        // The journal is written with a fresh request_id before any server call. A crash before
        // the session exists still reuses that request_id on retry.
        Dictionary<string,object> saved = File.Exists(persisted)? Obj(json.DeserializeObject(File.ReadAllText(persisted))) : new Dictionary<string,object>{{"request_id",Guid.NewGuid().ToString()}}; if(!File.Exists(persisted)) Atomic(persisted,Encoding.UTF8.GetBytes(json.Serialize(saved)));
        // A session is created only when the journal has no id. The id is written back at once, so
        // later runs take the GET branch.
        Dictionary<string,object> session; if (!saved.ContainsKey("id")) { session = new Dictionary<string,object>{{"name",name},{"size",size},{"sha256",checksum},{"parent",destination},{"transport","relay164"},{"request_id",T(saved,"request_id")}}; if(previous!=null){session["replace"]=previous.Id;session["replace_version"]=previous.Version;} session=await Api(photo?"/api/v1/photos/uploads/":"/api/v1/uploads/","POST",session,true); saved["id"]=T(session,"id"); Atomic(persisted,Encoding.UTF8.GetBytes(json.Serialize(saved))); }
        else { session=await Api("/api/v1/uploads/"+T(saved,"id")+"/","GET",null,true); }
        // A resumed offset must lie between 0 and size. A 100-byte file accepts 0 through 100.
        string upload=T(saved,"id"); DesktopReliability73.CheckUploadIdentity(session,upload,workspace,destination,size,checksum); long offset=N(session,"offset"); if(offset<0||offset>size) throw new Exception("Offset tidak valid.");
        // The chunk is filled completely. A read of zero bytes before it is full means the file
        // shrank since it was sized.
        if (T(session,"state")=="open") { using (FileStream input=File.OpenRead(file)) { while(offset<size) { RequireNetwork76();RequireSyncActive100(); input.Position=offset; byte[] chunk=new byte[BandwidthSettings75.UploadChunkSize(size-offset,bandwidth75.UploadKib)]; int fill=0; while(fill<chunk.Length){int got=await input.ReadAsync(chunk,fill,chunk.Length-fill);if(got==0)throw new Exception("File lokal berubah saat unggah.");fill+=got;}
 // The reply must advance exactly by the chunk length. From offset 0 with a 65536-byte chunk, only
 // 65536 is accepted.
 HttpResponseMessage r=await Request("/api/v1/uploads/"+upload+"/","PUT",null,true,chunk,offset); using(r){ string raw=await r.Content.ReadAsStringAsync(); Dictionary<string,object> s=Obj(json.DeserializeObject(raw)); long actual=N(s,"offset"); if(actual!=offset+chunk.Length)throw new Exception("Offset balasan berbeda; pilih file yang sama untuk melanjutkan."); offset=actual; UploadProgress100(name,offset,size,"Mengunggah"); } } }
        // The file is re-hashed before finalizing, so an edit during the upload stops here and the
        // journal is kept.
        if(new FileInfo(file).Length!=size || await Task.Run(()=>Hash(file))!=checksum) throw new Exception("File berubah; unggahan belum difinalisasi."); await Api("/api/v1/uploads/"+upload+"/","POST",new Dictionary<string,object>(),true); }
        // The deadline is 6 seconds while syncExecuting and 1800 otherwise. The journal is deleted
        // only when the state is complete.
        DateTime barrierDeadline=DateTime.UtcNow.AddSeconds(syncExecuting?6:1800); while(true){ RequireSyncActive100();UploadProgress100(name,size,size,"Menunggu pemeriksaan server");session=await Api("/api/v1/uploads/"+upload+"/","GET",null,true);DesktopReliability73.CheckUploadIdentity(session,upload,workspace,destination,size,checksum);string state=T(session,"state");if(state=="complete"){ File.Delete(persisted); Note("Tersimpan: "+name); return session; }
 // The status is polled every 3 seconds. On timeout the journal stays, so a later run resumes the
 // same upload.
 if(state=="held"||state=="cancelled") throw new IOException("Unggahan perlu perhatian: "+(T(session,"error")==""?state:T(session,"error"))); await Task.Delay(3000); if(DateTime.UtcNow>=barrierDeadline){ if(syncExecuting) throw new SyncPending100("Menunggu pemeriksaan server; file berikutnya tetap diproses."); throw new Exception("Pemeriksaan masih berlangsung; transfer akan dilanjutkan dengan jurnal yang sama. Status tersedia di Pusat transfer."); } }
    }
    /// <summary>
    /// The semaphore allows at most two Upload calls at once. Release sits in finally, so a failed
    /// upload still frees its slot.
    /// </summary>
    private async Task UploadSelected() { await Session(); using(OpenFileDialog open=new OpenFileDialog { Multiselect=true, Title="Pilih file untuk diunggah" }) { if(open.ShowDialog()!=DialogResult.OK) return; var slots=new SemaphoreSlim(2,2); await Task.WhenAll(open.FileNames.Select(async path=>{ await slots.WaitAsync(); try { await Upload(path, parent, Path.GetFileName(path), null, false); } finally { slots.Release(); } })); }
      // This runs only if every upload finished without throwing, because WhenAll rethrows.
      await RefreshFiles(); }
}
