/*
 * Backs up the newest ready version of every workspace file into a new folder, and saves the
 * newest version of one selected file. Both paths go through Download, which streams into a
 * temporary partial file, checks its Hash against the expected checksum, and only then moves it to
 * the target name. Backup calls Session first and checks the manifest's workspace. It then
 * rewrites the backup manifest after every file, so a run that stops midway still leaves a record.
 * DownloadSelected needs exactly one non-folder list item selected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DokanNet;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
public sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
async Task Backup()
{
	await Session();
	using(FolderBrowserDialog dialog=new FolderBrowserDialog())
	{
		dialog.Description="Pilih lokasi offsite di komputer ini atau drive eksternal. Isi file disimpan di lokasi pilihan Anda.";
		if(dialog.ShowDialog()!=DialogResult.OK)return;
		// A UTC timestamp plus six hex characters of a new GUID make a name clash between runs
		// unlikely.
		string folder=Path.Combine(dialog.SelectedPath,"Galrilor_Drive_"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ")+"_"+Guid.NewGuid().ToString("N").Substring(0,6));
		Dictionary<string,object> mf=await Api("/api/v1/manifest/");
		// This throws before CreateDirectory runs, so a mismatched manifest leaves nothing on
		// disk.
		if(T(mf,"workspace")!=workspace)throw new Exception("Workspace manifest berbeda.");
		var files=RequireFileContent(mf["files"]);
		// Only non-folder entries count. Three files and one folder give total 3, although the
		// folder still goes into copy.
		int total=files.Count(n=>!B(n,"folder"));
		int done=0;
		var copy=new List<object>();
		var missing=new List<object>();
		Directory.CreateDirectory(folder);
		foreach(var n in files)
		{
			if(B(n,"folder")){copy.Add(n);continue;}
			if(T(n,"state")!="ready"){missing.Add(new{id=T(n,"id"),reason="not_ready"});continue;}
			// Versions numbered 1, 3, 2 sort as 3, 2, 1, so versions[0] is the highest.
			var versions=Rows(n["versions"]).OrderByDescending(versionItem=>N(versionItem,"number")).ToArray();
			if(versions.Length==0){missing.Add(new{id=T(n,"id"),reason="no_version"});continue;}
			var v=versions[0];
			// The name is the id in standard GUID form plus the version number, for example
			// "<guid>-3.bin" for version 3.
			string id=T(n,"id"),ver=N(v,"number").ToString(),sha=T(v,"sha256"),name=Guid.Parse(id).ToString()+"-"+ver+".bin";
			try
			{
				await Download(id,N(v,"number"),Path.Combine(folder,name),sha,N(v,"size"));
				// The entry is tagged with its backup file and version, and done counts only
				// verified copies.
				n["backup_file"]=name;n["backup_version"]=v;copy.Add(n);done++;
				Note("Backup terverifikasi: "+T(n,"name"));
			
			}
			catch
			{
				// Any failure here, including a checksum mismatch or an existing target, records
				// the file as skipped, and the loop goes on.
				missing.Add(new{id=id,reason="download_or_scan_failed"});
				Note("File dilewati; lihat manifest backup.");
			
			}
			// The manifest is written with complete=false after each file, so an interrupted run
			// shows its progress so far.
			Atomic(Path.Combine(folder,"manifest170.json"),Encoding.UTF8.GetBytes(json.Serialize(new{schema="galrilor-backup170",workspace=workspace,workspace_name=workspaceName,created=DateTime.UtcNow.ToString("o"),scope="latest accessible ready scanned versions only",complete=false,file_count=done,source_file_count=total,files=copy,skipped=missing})));
		
		}
		// Every counted file must be copied: with three files and one skipped, done is 2 and the
		// backup is partial.
		bool ok=BackupHasEvidence(done,missing.Count)&&done==total;
		Atomic(Path.Combine(folder,"manifest170.json"),Encoding.UTF8.GetBytes(json.Serialize(new{schema="galrilor-backup170",workspace=workspace,workspace_name=workspaceName,created=DateTime.UtcNow.ToString("o"),scope="latest accessible ready scanned versions only; older versions excluded",complete=ok,file_count=done,source_file_count=total,status=ok?"COPY_VERIFIED_RESTORE_PENDING":"PARTIAL_OR_NO_FILE_CONTENT",files=copy,skipped=missing})));
		Note((ok?"Backup isi tersalin: ":"BACKUP BELUM LENGKAP: ")+done+" file dari "+total+"; dilewati "+missing.Count+". Lokasi: "+folder+". Uji pemulihan masih diperlukan.");
	
	}

}
async Task DownloadSelected()
{
	if(list.SelectedItems.Count!=1)throw new Exception("Pilih satu file.");
	var f=(Dictionary<string,object> )list.SelectedItems[0].Tag;
	if(B(f,"folder"))throw new Exception("Pilih file.");
	var det=await Api("/api/v1/files/"+T(f,"id")+"/");
	// First throws if the file has no versions.
	var v=Rows(det["versions"]).OrderByDescending(versionItem=>N(versionItem,"number")).First();
	using(SaveFileDialog dialog=new SaveFileDialog())
	{
		dialog.FileName=T(f,"name");dialog.OverwritePrompt=true;
		if(dialog.ShowDialog()!=DialogResult.OK)return;
		await Download(T(f,"id"),N(v,"number"),dialog.FileName,T(v,"sha256"),N(v,"size"));
		Note("Unduhan PASS checksum.");
	
	}

}
async Task Download(string id,long version,string path,string sha,long size)
{
	RequireNetwork76();RequireBandwidth75();
	// Download also refuses a file the user confirmed overwriting in the save dialog.
	if(File.Exists(path))throw new Exception("File tujuan sudah ada; pilih nama baru.");
	string temp=path+"."+Guid.NewGuid().ToString("N")+".partial";
	await WaitForDownloadSlot157();
	HttpResponseMessage response;
	try
	{
		response=await Request("/api/v1/files/"+Uri.EscapeDataString(id)+"/download/?version="+version,"GET",null,true);
	
	}
	catch(ApiFailure173 ex)
	{
		// A 409 reply becomes the not-yet-scanned message, and other API failures pass through
		// unchanged.
		if(ex.Status==409)throw new Exception("File belum dipindai; unduhan otomatis dibatasi.");
		throw;
	
	}
	try
	{
		using(var r=response)
		using(Stream s=await r.Content.ReadAsStreamAsync())
		using(var fs=new FileStream(temp,FileMode.CreateNew,System.IO.FileAccess.Write,FileShare.None))
		{
			await DownloadStream75.Copy(s,fs,size,downloadPacer75,CancellationToken.None,()=>SetText(activity181,"Mengunduh"));
			fs.Flush();

		}
		// Hashing runs off the UI thread, and a mismatch throws before the move.
		if(await Task.Run(()=>Hash(temp))!=sha)throw new Exception("Checksum unduhan berbeda.");
		File.Move(temp,path);
	
	}
	finally
	{
		// After a successful move the temporary path is gone, so only failed or unverified partial
		// files are deleted.
		if(File.Exists(temp))File.Delete(temp);
	
	}

}
}
