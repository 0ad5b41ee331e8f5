/*
 * Resumes restoring archived file versions into a cloud folder. It loads a chosen report and the
 * manifest beside it, checks both against the active workspace and the server manifest, and plans
 * which items to reuse and which to upload. It then walks each item's versions in number order:
 * versions already on the server are reverified, and the rest are uploaded one at a time, each
 * confirmed by a roundtrip download checked against the archived hash and size. A shared closure
 * rewrites the report at every stage change, so an interruption still leaves a record. The other
 * methods queue clicks while busy, open sign-in or profile, enable photo syncing and open the
 * tools page.
 */
using System;

using System.Drawing;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;
using DokanOps = DokanNet.DokanOptions;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
    {
        async Task ResumeAll175()
        {
            await Session();
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "test");
            using (var open = new OpenFileDialog())
            {
                open.Filter = "Laporan pemulihan|restore173-*.json;resume175-*.json"; open.Title = "Lanjutkan laporan pemulihan ke folder cloud yang SAMA"; open.InitialDirectory = directory;
                if (open.ShowDialog() != DialogResult.OK) return;
                // Both the report and the manifest must pass NoLinks and be at most 33554432 bytes
                // (32 MiB) before either is read. The manifest is always taken from the report's
                // own folder.
                string oldPath = open.FileName; string local = Path.GetDirectoryName(oldPath); string manifestPath=Path.Combine(local,"manifest173.json"); foreach(string path in new[]{oldPath,manifestPath}){SyncEngine171.NoLinks(path); if(new FileInfo(path).Length>33554432L)throw new IOException("Laporan/manifest terlalu besar.");}
                ArchiveManifest173 backup=json.Deserialize<ArchiveManifest173>(File.ReadAllText(manifestPath));
                RestoreReport175 old=json.Deserialize<RestoreReport175>(File.ReadAllText(oldPath));
                // A null manifest or one from another workspace stops the resume before anything
                // on the server is touched.
                if(backup==null||backup.Workspace!=workspace)throw new IOException("Backup bukan milik workspace aktif.");
                await Task.Run(delegate{ArchiveValidator173.ValidateFiles(backup,local);SyncEngine171.NoLinks(local);});
                ResumePlanner175.Report(backup,old); Dictionary<string,object> live=await Api("/api/v1/manifest/","GET",null,true);
                if(T(live,"workspace")!=workspace)throw new IOException("Workspace manifest server berbeda.");
                // Plan pairs each archived node with any remote node already in the destination,
                // which fills item.Existing.
                List<ResumeItem175> work=ResumePlanner175.Plan(backup,old,Rows(live["files"]).Select(RemoteNode175).ToList());
                string report=Path.Combine(local,"resume175-"+Guid.NewGuid().ToString("N")+".json"); string manifestSha=ArchiveValidator173.Hash(manifestPath);
                List<RestoreProof175> proofs=new List<RestoreProof175>();string status="RUNNING"; string stage="REVERIFY_EXISTING"; string errorDetail=null;
                // The closure captures status, stage, errorDetail, reused and uploaded as
                // variables, so every call writes their current values. The report name gets a new
                // GUID, so each resume writes its own file.
                int reused = 0, uploaded = 0; Action persist = delegate
                {
                    object report_root = ResumePlanner175.Root(old, manifestSha, backup.ExpectedVersions, proofs, work.Count, status);
                    var report_order = new System.Collections.Specialized.OrderedDictionary(); foreach (KeyValuePair<string, object> one in (Dictionary<string, object>)report_root) report_order[one.Key] = one.Value;
                    // "stage" is inserted just before the root's last key, and
                    // restore_mutations_made is always written as false.
                    report_order.Insert(report_order.Count - 1, "stage", stage); report_order["reused_existing"] = reused; report_order["re_uploaded"] = uploaded; if (errorDetail != null) report_order["error_detail"] = errorDetail; report_order["restore_mutations_made"] = false;
                    new RestoreReportFile183().Write(report, report_order, report_root);
                };
                persist(); Note("Melanjutkan folder pemulihan " + old.folder + ". Memeriksa ulang hasil sebelumnya.");
                try{
                    foreach(ResumeItem175 item in work){
                        ArchiveNode173 n=item.Source;ArchiveVersion173[] ordered=n.Versions.OrderBy(v=>v.Number).ToArray();SyncItem171 local_item=null;int prefix=0;
                        // prefix counts how many archived versions the existing node already
                        // holds, and local_item starts at that version. Example: with 2 of 4
                        // versions present, prefix is 2, so indices 0 and 1 are reverified and 2
                        // and 3 are uploaded.
                        if(item.Existing!=null){ArchiveNode173 act=await RemoteNode175(item.Existing.Id);if(act.Parent!=item.Destination||act.Name!=item.Existing.Name)throw new IOException("Lokasi/nama hasil berubah.");prefix=ResumePlanner175.Prefix(n,act);local_item=new SyncItem171{Id=act.Id,Parent=act.Parent,Name=act.Name,State=act.State,Version=prefix,Size=ordered[prefix-1].Size,Hash=ordered[prefix-1].Sha256};}
                        for(int index=0;index<ordered.Length;index++){
                            // The report is saved before each upload, so an interruption shows
                            // which stage was reached.
                            var version=ordered[index];if(index<prefix)stage="REVERIFY_EXISTING";else{stage="RESUME_OR_UPLOAD_MISSING";persist();
                                // The server node must still hold exactly index versions; a
                                // concurrent change aborts rather than stacking versions out of
                                // order.
                                if(local_item!=null){ArchiveNode173 cur=await RemoteNode175(local_item.Id);if(ResumePlanner175.Prefix(n,cur)!=index || cur.Parent!=item.Destination)throw new IOException("Versi server berubah sebelum unggah.");}
                                else{Dictionary<string,object> pre=await Api("/api/v1/manifest/","GET",null,true);Dictionary<string,object> g=pre;if(T(g,"workspace")!=workspace)throw new IOException("Workspace berubah.");if(Rows(g["files"]).Any(x=>T(x,"parent")==item.Destination&&NameKey(T(x,"name"))==NameKey(n.Name)))throw new IOException("File muncul setelah pemeriksaan. Klik Lanjutkan pemulihan lagi untuk mengadopsi hasil yang sama.");}
                                // When local_item is null the upload creates a new node; otherwise
                                // it adds a version to that node.
                                Dictionary<string,object> got=await Upload(Path.Combine(local,version.File),item.Destination,n.Name,local_item,false);
                                string node=T(got,"node");ArchiveNode173 committed=await RemoteNode175(node);
                                // The committed node must hold exactly index+1 matching versions,
                                // and must keep the same id when a version was added.
                                if(committed.Parent!=item.Destination||committed.Name!=n.Name||ResumePlanner175.Prefix(n,committed)!=index+1||(local_item!=null&&local_item.Id!=node))throw new IOException("Hasil unggahan lanjutan berbeda.");
                                local_item=new SyncItem171{Id=node,Parent=item.Destination,Name=n.Name,State="ready",Version=index+1,Size=version.Size,Hash=version.Sha256};
                            }
                            string check=Path.Combine(local,"resume-check175-"+Guid.NewGuid().ToString("N")+".tmp");
                            // The temporary check file is deleted in finally, whether or not the
                            // download or its hash check throws.
                            try{stage="ROUNDTRIP_DOWNLOAD";persist();await Download(local_item.Id,index+1,check,version.Sha256,version.Size);}finally{if(File.Exists(check))File.Delete(check);}
                            proofs.Add(new RestoreProof175{source=n.Id,source_version=version.Number,restored=local_item.Id,restored_version=index+1,sha256=version.Sha256,status="PASS_ROUNDTRIP"});
                            // Each proof counts as reused when its version was below prefix,
                            // otherwise as uploaded.
                            if(index<prefix)reused++;else uploaded++;persist();Note("PEMULIHAN LANJUT: "+proofs.Count+"/"+backup.ExpectedVersions+" versi terverifikasi.");
                        }
                    }
                    // PASS is reported only when the proofs match the manifest's expected count
                    // exactly; otherwise the status is PARTIAL.
                    status=proofs.Count==backup.ExpectedVersions?"PASS_SAVED_VERSIONS_ROUNDTRIP":"PARTIAL";stage="COMPLETE";persist();Note(status+": "+proofs.Count+" versi. Laporan: "+report);
                }
                catch(Exception ex){status="PARTIAL_INTERRUPTED";errorDetail=Network175.Detail(ex);persist();Note("Lanjutan terhenti pada "+stage+". Laporan: "+report);throw;}
                // Only reached on success, because the catch above rethrows after saving the
                // report.
                await RefreshFiles();
            }
        }
        /// <summary>
        /// Wraps an action as a click handler: clicks are ignored in preview mode, queued while
        /// another action is busy, and otherwise run.
        /// </summary>
        EventHandler QueuedClick(Func<Task> action)
        {
            return async delegate(object s, EventArgs e)
            {
                if (previewMode182) return;
                if (busy) { Queue157(action); return; }
                await Run(action);
            };
        }
        async Task ShowProfile29()
        {
            // With no tokens the user is sent to sign in; otherwise the profile window opens.
            if (tokens == null) await Login("");
            else ShowWindow29("profile", ProfileView29);
        }
        async Task EnablePhotos182()
        {
            await Session();
            // Photo syncing turns on only when a folder is set for the current account and
            // workspace; the setting is saved before the view updates.
            if (photos182.Folder == "" || photos182.Account != identity || photos182.Workspace != workspace) throw new IOException("Atur folder foto untuk akun dan workspace ini.");
            photos182.Enabled = true;
            SavePhotos182();
            UpdatePhotos182();
        }
        async Task OpenTools()
        {
            ProcessStartInfo start = new ProcessStartInfo("https://my.galrilor.example/tools/");
            start.UseShellExecute = true;
            Process.Start(start);
            // Awaits a completed task only so the method matches the async Func<Task> shape.
            await Task.FromResult(0);
        }
    }
