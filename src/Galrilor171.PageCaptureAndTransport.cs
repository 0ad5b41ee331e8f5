/*
 * Runs an automated screenshot check of the window's pages and implements the sync transport over
 * the web API. CaptureStep is driven by a WinForms timer. It visits every page twice, first at the
 * current width and then at a narrower one, checks visibility, captions and sidebar state, saves a
 * PNG and appends a result record to the shared CaptureRun. Any failure records the message in
 * that run and closes the form. The transport methods re-check account, workspace and server
 * versions after each await before trusting a result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DokanNet;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
 /// <summary>
 /// Shared outcome of a capture run: complete is set only after the last capture, and error holds
 /// the message of whatever stopped the run.
 /// </summary>
 sealed class CaptureRun { public bool complete; public string error; public List<object> captures; public string destination; }
 sealed class CaptureOwner { public Galrilor171 form; }
 sealed class CaptureTimer { public CaptureOwner owner; public CaptureRun run; public System.Windows.Forms.Timer timer; public void Restart(object sender, EventArgs args) { timer.Start(); } }
 sealed class CaptureStep {
  public CaptureTimer timerState; public CaptureOwner owner; public CaptureRun run; public string[] pages; public int current; public int wideWidth;
  /// <summary>
  /// The timer is stopped first and restarted only after the next page is selected, so each tick
  /// handles exactly one page and a slow capture cannot overlap the next.
  /// </summary>
  public void Tick(object sender, EventArgs args) {
   timerState.timer.Stop();
   try {
    owner.form.PerformLayout();
    owner.form.ResizeFiles181();
    owner.form.Refresh();
    // current counts across both passes; with 3 pages, values 0 to 2 are "normal" and 3 to 5 are
    // "narrow", mapping back to page indexes 0 to 2.
    int index=current%pages.Length; string width=current<pages.Length?"normal":"narrow"; DesktopPage96 page=owner.form.pages181.ActivePage; Control sidebar=owner.form.Controls.Find("Sidebar182",true).Single();
    if(!owner.form.Visible||page==null||page.Name!=pages[index]||!page.Visible||!sidebar.Visible) throw new Exception("Halaman pratinjau belum terlihat.");
    if(owner.form.pages181.Pages.Count(p=>p.Visible)!=1||owner.form.heading181.Text!=page.Text||!owner.form.Text.EndsWith(" — "+page.Text,StringComparison.Ordinal)) throw new Exception("PAGE_CAPTION_OR_VISIBILITY_MISMATCH");
    // The details page is expected to highlight the activity button, and every other button must
    // be inactive.
    string activeNav=page.Name=="details"?"activity":page.Name;
    foreach(KeyValuePair<string,Button> item in owner.form.nav181) if(Convert.ToString(item.Value.Tag)=="main-nav-active93"!=(item.Key==activeNav)) throw new Exception("PAGE_SIDEBAR_MISMATCH");
    // Only the first capture uses the destination path itself; a later one such as the narrow
    // "files" page of "out/shot.png" becomes "out/shot-narrow-files.png".
    int visibleControls=Galrilor171.VisibleControls182(page); string path=current==0?run.destination:Path.Combine(Path.GetDirectoryName(run.destination)??"",Path.GetFileNameWithoutExtension(run.destination)+"-"+width+"-"+pages[index]+".png");
    object columns=null; bool columnsValid=true; bool literals=Galrilor171.LiteralCaptionsValid182(owner.form); if(pages[index]=="files") columns=owner.form.ColumnProof182(out columnsValid);
    using(Bitmap b=new Bitmap(owner.form.Width,owner.form.Height)) {
     NativePreview81.Draw(owner.form,b);
     int sidebarInk=Galrilor171.PreviewInk182(b,Galrilor171.PreviewBounds182(owner.form,sidebar)); int pageInk=Galrilor171.PreviewInk182(b,Galrilor171.PreviewBounds182(owner.form,page));
     // The PNG is saved and its record added even when ok is false, so a failing capture still
     // appears in the results before the exception ends the run.
     bool ok=sidebarInk>=100&&pageInk>=30&&visibleControls>=4&&columnsValid&&literals; float dpi; using(Graphics graphics=owner.form.CreateGraphics()) dpi=graphics.DpiX; b.Save(path,System.Drawing.Imaging.ImageFormat.Png);
     run.captures.Add(new{page=pages[index],window_size=width,status=ok?"PASS":"FAIL",file=Path.GetFileName(path),width=b.Width,height=b.Height,dpi=dpi,sidebar_ink=sidebarInk,page_ink=pageInk,visible_controls=visibleControls,columns=columns,columns_fit=columnsValid,literal_captions=literals});
     if(!ok) throw new Exception("Render/kolom belum lengkap pada halaman "+pages[index]+"; sidebar="+sidebarInk+", isi="+pageInk+", kontrol="+visibleControls);
    }
    current++;
    if(current==pages.Length*2){ run.complete=true; run.error=null; owner.form.Close(); }
    else {
     // Entering the second pass narrows the window to 80% of its width but not below MinimumSize,
     // e.g. 1200 becomes 960.
     if(current==pages.Length){ wideWidth=owner.form.Width; owner.form.Width=Math.Max(owner.form.MinimumSize.Width,(int)Math.Round(wideWidth*.8)); }
     owner.form.SelectPage181(pages[current%pages.Length]); timerState.timer.Start();
    }
   } catch(Exception error){ run.error=error.GetType().Name+": "+error.Message; owner.form.Close(); }
  }
 }
 async Task RefreshGuardedAsync() { await RefreshGuard173.Run(()=>File.Exists(RefreshGuardFile173),RefreshReplayable173,()=>Atomic(RefreshGuardFile173,Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"))),refreshTokens,()=>ClearFile71(RefreshGuardFile173),()=>{tokens=null;ForgetSession164();},AuthState173); }
 /// <summary>
 /// Posts the stored refresh token and hands the whole response to SaveTokens.
 /// </summary>
 async Task refreshTokens() { Dictionary<string,object> next=await Api("/api/desktop/refresh/","POST",new{refresh_token=T(tokens,"refresh_token")},false); SaveTokens(next); }
 /// <summary>
 /// Identity and workspace are captured before the await. If either changes during the fetch, or
 /// the running pair is no longer bound to them, this throws instead of returning another account's
 /// manifest. Remote roots are validated last.
 /// </summary>
 async Task<List<SyncItem171>> ISyncTransport171.Fetch() { string account=identity; string space=workspace; List<SyncItem171> remote=await manifestBatch108.Get(DriveBinding84,tokens,async()=>{ Galrilor171 owner=this; List<SyncItem171> items=await owner.ManifestItems163(space); if(owner.identity!=account||owner.workspace!=space) throw new IOException("Akun atau workspace manifest berubah."); return items; }); if(runningPair77==null||!PairStore77.Bound(runningPair77,account,space)||identity!=account||workspace!=space) throw new IOException("Pasangan manifest berubah."); PairStore77.ValidateRemoteRoots(pairs77,remote,identity,workspace); return remote; }
 async Task<SyncItem171> ISyncTransport171.MakeFolder(string destination,string name) { Dictionary<string,object> node=await Api("/api/v1/folders/","POST",new{name=name,parent=destination},true); return Node171(node); }
 /// <summary>
 /// When replacing a file, the server node is read first, and a change in version, hash or ready
 /// state aborts the upload. Afterwards the node id returned by the upload is re-read, so the
 /// result reflects server state.
 /// </summary>
 async Task<SyncItem171> ISyncTransport171.Push(string snapshot,string destination,string name,SyncItem171 previous) { if(previous!=null) { Dictionary<string,object> current=await Api("/api/v1/files/"+Uri.EscapeDataString(previous.Id)+"/","GET",null,true); SyncItem171 version=Node171(current); if(version.Version!=previous.Version||version.Hash!=previous.Hash||version.State!="ready") throw new IOException("Versi server berubah; diperiksa kembali pada siklus berikut."); } Dictionary<string,object> result=await Upload(snapshot,destination,name,previous,false); Dictionary<string,object> file=await Api("/api/v1/files/"+Uri.EscapeDataString(T(result,"node"))+"/","GET",null,true); return Node171(file); }
 async Task ISyncTransport171.Pull(SyncItem171 item,string destination) { await Download(item.Id,item.Version,destination,item.Hash,item.Size); }
 /// <summary>
 /// Commit serializes m with the form's JSON serializer and writes the UTF-8 bytes to the manifest
 /// path through Atomic.
 /// </summary>
 sealed class ManifestCommit { public ArchiveManifest173 m; public string manifest; public Galrilor171 form; public void Commit(){ Atomic(manifest,Encoding.UTF8.GetBytes(form.json.Serialize(m))); } }
}
