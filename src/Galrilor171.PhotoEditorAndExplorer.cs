/*
 * Builds the photo editor window and its scripted self-check, and manages a read-only cloud file
 * list shown in Windows Explorer, along with drive status and single-instance activation. Explorer
 * state is saved as JSON, one file per account and workspace, under a folder the app owns, and it
 * is validated on every load and save. Preparing a list moves Stage from PREPARING to READY, and
 * detaching sets DETACHED. Files open on demand through SupplyExplorer82, which either reuses a
 * validated cached copy or waits for a transfer slot and downloads. A second launch sets a named
 * per-user event that a timer polls to bring the window forward, and a separate one-shot timer
 * reconnects the saved Explorer list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
    /// <summary>
    /// Builds the editor form around the loaded PhotoState80: a heading, a hint, a row of edit
    /// actions, the canvas, a status line and a footer with save, reset and close.
    /// </summary>
    Form PhotoEditorView80(PhotoState80 state, bool fixture) {
        // The minimum height is the smaller of the form's own height and 650 scaled pixels, so a
        // short screen never forces the form taller than it opened; the minimum width stays as the
        // frame set it.
        var form=Frame29("Editor foto GalriLor",new Size(1040,800),null);form.KeyPreview=true;form.MinimumSize=new Size(form.MinimumSize.Width,Math.Min(form.Height,Px29(650)));bool saving=false;
        // Of the six rows only the fourth, the canvas, takes a percentage height, so the photo
        // gets all the height left over and every other row sizes to its content.
        var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=Pad29(18),Margin=Pad29(0)};shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var row in new RowStyle[]{new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,100),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize)})shell.RowStyles.Add(row);form.Controls.Add(shell);
        var heading=Label29("Edit foto · "+state.Document.Name,18,true);heading.Dock=DockStyle.Fill;shell.Controls.Add(heading,0,0);
        var hint=Label29("Seret pada foto, lalu pilih Potong pilihan. Simpan sebagai salinan baru di PC. Metadata kamera tidak disertakan; JPG memakai latar putih untuk area transparan.",10,false);hint.Dock=DockStyle.Fill;shell.Controls.Add(hint,0,1);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=Pad29(0)};shell.Controls.Add(actions,0,2);
        var canvas=new PhotoCanvas80{Name="photo-canvas80",Dock=DockStyle.Fill,Margin=Pad29(0,0,0,10),Photo=state.Image};shell.Controls.Add(canvas,0,3);
        var status=Label29("",9,false);status.Name="photo-status80";status.Dock=DockStyle.Fill;shell.Controls.Add(status,0,4);
        var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=Pad29(0)};shell.Controls.Add(footer,0,5);
        // Button names follow the pattern "photo-<name>80", which ValidatePhotoView80 relies on to
        // find each button; the Tag selects the button's style role.
        Func<string,string,int,Button> make=(name,title,width)=>new DesignButton83{Name="photo-"+name+"80",Text=title,AccessibleName=title,UseMnemonic=false,Width=Px29(width),Height=Px29(42),Margin=Pad29(0,0,8,8),Font=Fonts126.Make(10,FontStyle.Regular),FlatStyle=FlatStyle.Flat,Tag="action29"};
        var left=make("left","Putar kiri 90°",158);var right=make("right","Putar kanan 90°",158);var horizontal=make("horizontal","Balik horizontal",158);var vertical=make("vertical","Balik vertikal",158);var crop=make("crop","Potong pilihan",158);var undo=make("undo","Urungkan",158);
        actions.Controls.AddRange(new Control[]{left,right,horizontal,vertical,crop,undo});
        // The save button's Tag is changed to "primary29" to mark it as the main action, replacing
        // the "action29" that make assigned.
        var save=make("save","Simpan salinan ke PC",240);save.Tag="primary29";var reset=make("reset","Kembalikan awal",200);var close=make("close","Tutup",130);footer.Controls.AddRange(new Control[]{save,reset,close});
        var all=new[]{left,right,horizontal,vertical,crop,undo,save,reset,close};
        // One PhotoEditorSession80 per window: its handlers share the state and the saving flag, and its
        // UpdateView keeps the title, status and buttons current after every edit.
        var session=new PhotoEditorSession80{form=form,shell=shell,heading=heading,hint=hint,canvas=canvas,status=status,crop=crop,undo=undo,save=save,reset=reset,all=all,owner=this,state=state,fixture=fixture};session.update=session.UpdateView;session.edit=session.ApplyEdit;
        left.Click+=session.RotateLeft;right.Click+=session.RotateRight;horizontal.Click+=session.FlipHorizontal;vertical.Click+=session.FlipVertical;crop.Click+=session.CropClicked;undo.Click+=session.UndoClicked;reset.Click+=session.ResetClicked;save.Click+=session.SaveClicked;close.Click+=session.CloseClicked;canvas.SelectionChanged+=session.SelectionChanged;form.KeyDown+=session.EditorKeyDown;form.FormClosing+=session.EditorClosing;form.FormClosed+=session.EditorClosed;shell.Layout+=session.ShellLayout;
        // Enables every button only while not saving. Crop needs a selection at least 1 by 1. Undo
        // needs undo history or any non-zero selection. Reset needs the document to differ from
        // the source, or a selection to exist. Running update once here makes the opening state
        // match, for example crop, undo and reset all disabled on a fresh photo.
        Action update=()=>{bool b=!saving;left.Enabled=b;right.Enabled=b;horizontal.Enabled=b;vertical.Enabled=b;crop.Enabled=b&&canvas.Selection.Width>=1&&canvas.Selection.Height>=1;undo.Enabled=b&&(state.CanUndo||canvas.Selection.Width>0||canvas.Selection.Height>0);save.Enabled=b;reset.Enabled=b&&(state.CanReset||canvas.Selection.Width>0||canvas.Selection.Height>0);close.Enabled=b;};update();session.UpdateView();LiteralCaptions182(form);return form;
    }
    /// <summary>
    /// Runs a scripted pass over a 640x360 fixture photo, clicking buttons and checking the photo
    /// size and the "* " title prefix. It throws an Exception naming the first step that fails and
    /// returns 6, the number of checks that passed.
    /// </summary>
    static int ValidatePhotoView80(Form form) {
        var canvas=Desc41(form).OfType<PhotoCanvas80>().Single();var buttons=Desc41(form).OfType<Button>().Where(x=>x.Name.StartsWith("photo-")).ToDictionary(x=>x.Name,x=>x);Func<string,Button> b=n=>buttons["photo-"+n+"80"];
        if(!canvas.Visible||canvas.ClientSize.Width<240||canvas.ClientSize.Height<100||canvas.Photo.Size!=new Size(640,360))throw new Exception("PHOTO_VIEWPORT_OR_FIXTURE");
        // A fresh editor must show exactly nine photo buttons, with save enabled and crop, undo
        // and reset disabled, since there are no edits and no selection yet.
        if(buttons.Count!=9||!b("save").Enabled||b("crop").Enabled||b("undo").Enabled||b("reset").Enabled)throw new Exception("PHOTO_INITIAL_ACTIONS");
        // Rotating right swaps the dimensions from 640x360 to 360x640, marks the title dirty and
        // makes undo available.
        b("right").PerformClick();if(canvas.Photo.Size!=new Size(360,640)||!form.Text.StartsWith("* ")||!b("undo").Enabled)throw new Exception("PHOTO_ROTATE_EVENT");
        b("undo").PerformClick();if(canvas.Photo.Size!=new Size(640,360)||form.Text.StartsWith("* "))throw new Exception("PHOTO_UNDO_EVENT");
        // Selects the middle half of the image rectangle as it is fitted into the canvas, from one
        // quarter to three quarters on each axis. If the fitted image were 400x225, the drag would
        // cover about 200x113 screen pixels.
        var image=PhotoGeometry80.Fit(canvas.Photo.Size,canvas.ClientSize);canvas.SelectArea(new Point(image.Left+image.Width/4,image.Top+image.Height/4),new Point(image.Left+image.Width*3/4,image.Top+image.Height*3/4));
        // The crop result is compared with Selection.Size, so this check expects Selection to be
        // held in photo pixels rather than screen pixels.
        if(!b("crop").Enabled||canvas.Selection.IsEmpty)throw new Exception("PHOTO_SELECT_EVENT");var expected=canvas.Selection.Size;b("crop").PerformClick();if(canvas.Photo.Size!=expected||!form.Text.StartsWith("* "))throw new Exception("PHOTO_CROP_EVENT");
        // Reset must restore 640x360, clear the dirty mark and disable itself, because the
        // document again equals the source.
        b("reset").PerformClick();if(canvas.Photo.Size!=new Size(640,360)||form.Text.StartsWith("* ")||b("reset").Enabled)throw new Exception("PHOTO_RESET_EVENT");return 6;
    }
    static string ExplorerBase82 { get { return Path.Combine(Root,"explorer82"); } }
    /// <summary>
    /// The index name is a digest of identity and workspace joined by a newline, so each account
    /// and workspace pair reads and writes its own file.
    /// </summary>
    string ExplorerIndex82 { get { return Path.Combine(ExplorerBase82,"account-"+ExplorerCatalog82.Digest(identity+"\n"+workspace)+".json"); } }
    /// <summary>
    /// Refuses the Explorer folder if the sync pair store failed to load, or if any sync root or
    /// the automatic photo folder overlaps it, and then runs the link check on the base folder.
    /// </summary>
    void CheckExplorerLocation82(){if(pairsFault77||pairs77.Pairs.Any(p=>PairStore77.Overlap(p.LocalRoot,ExplorerBase82))||(!string.IsNullOrEmpty(photos182.Folder)&&PairStore77.Overlap(photos182.Folder,ExplorerBase82)))throw new IOException("Folder Explorer bertumpang tindih dengan sinkronisasi atau foto otomatis.");SyncEngine171.NoLinks(ExplorerBase82);}
    /// <summary>
    /// Accepts only state for the active account and workspace whose directory has the form
    /// &lt;base&gt;\&lt;32 lowercase hex&gt;\Files. An uppercase hex name or an extra folder level
    /// fails. The catalog is then checked against that directory, and Stage must be PREPARING,
    /// READY or DETACHED.
    /// </summary>
    void ValidateExplorerSaved82(ExplorerSaved82 state){ExplorerCatalog82.Need(state!=null&&state.Schema=="galrilor-explorer82-saved"&&state.Catalog!=null&&state.Catalog.Account==identity&&state.Catalog.Workspace==workspace,"Pengaturan Explorer bukan untuk akun aktif.");string fullDirectory=Path.GetFullPath(state.Directory??""),parent=Path.GetDirectoryName(fullDirectory);ExplorerCatalog82.Need(Path.GetFileName(fullDirectory)=="Files"&&Path.GetDirectoryName(parent)==Path.GetFullPath(ExplorerBase82)&&Regex.IsMatch(Path.GetFileName(parent)??"","\\A[0-9a-f]{32}\\z"),"Lokasi Explorer di luar direktori milik aplikasi.");SyncEngine171.NoLinks(parent);state.Catalog.Validate(fullDirectory);ExplorerCatalog82.Need(new[]{"PREPARING","READY","DETACHED"}.Contains(state.Stage),"Tahap Explorer tidak dikenal.");}
    /// <summary>
    /// Validating before the atomic write means a state that fails these rules is never persisted.
    /// </summary>
    void SaveExplorer82(){ValidateExplorerSaved82(explorerSaved82);string path=ExplorerIndex82;SyncEngine171.NoLinks(path);Atomic(path,Encoding.UTF8.GetBytes(json.Serialize(explorerSaved82)));}
    /// <summary>
    /// The field is cleared before Dispose, so a Dispose that throws still leaves no connection;
    /// the error goes to the status message and the log instead of propagating.
    /// </summary>
    void StopExplorer82(){StopDrive84();var current=explorer82;explorer82=null;if(current!=null){try{current.Dispose();}catch(Exception exception){explorerMessage82=exception.Message;Note("Explorer: "+exception.Message);}}}
    /// <summary>
    /// Exits in preview mode, when signed out, or when already connected, and a workspace mirror
    /// that resumes takes precedence. explorerAttempt82 records the account and workspace, so each
    /// one is tried once until something clears it, as ResumeExplorer82 does.
    /// </summary>
    void TryResumeExplorer82(){if(previewMode182||tokens==null||string.IsNullOrEmpty(identity)||string.IsNullOrEmpty(workspace)||explorer82!=null)return;if(TryResumeMirror87())return;string attempt=identity+"\n"+workspace;if(explorerAttempt82==attempt)return;explorerAttempt82=attempt;
        // A missing index returns quietly. Files over 8388608 bytes (8 MiB) are refused before
        // they are read, and the parsed state is adopted only after validation.
        try{CheckExplorerLocation82();string path=ExplorerIndex82;SyncEngine171.NoLinks(path);if(!File.Exists(path))return;if(new FileInfo(path).Length>8388608L)throw new IOException("Metadata Explorer terlalu besar.");var parsed=json.Deserialize<ExplorerSaved82>(File.ReadAllText(path,Encoding.UTF8));ValidateExplorerSaved82(parsed);explorerSaved82=parsed;
            // Only READY reconnects. With PREPARING or DETACHED the saved state is still kept, so
            // Detach can act on it, but no connection is made.
            if(parsed.Stage!="READY"){explorerMessage82=parsed.Stage=="DETACHED"?"Tampilan sudah dilepas. Siapkan daftar baru.":"Penyiapan sebelumnya terputus. Lepaskan tampilan sebelum menyiapkan ulang.";return;}
            // The connection calls SupplyExplorer82 whenever Explorer opens a placeholder, and the
            // drive is re-attached after connecting.
            explorer82=new ExplorerNative82.Connection(parsed.Directory,parsed.Catalog,SupplyExplorer82,Note,false);explorerMessage82="Aktif · "+parsed.Catalog.Files.Count+" file pada daftar tersimpan.";AttachDrive84();
        }catch(Exception exception){explorerMessage82=exception.Message;Note("Explorer: "+exception.Message);}}
    /// <summary>
    /// Returns the local path of a file Explorer requested. A cached copy that passes validation is
    /// returned without any transfer; otherwise the method waits for a normal-priority transfer
    /// slot and downloads.
    /// </summary>
    async Task<string> SupplyExplorer82(CloudFile78 file,CancellationToken cancellation){
        ExplorerCatalog82.CacheEntry cache=explorer82.Cache(file.Name);string reusable=ExplorerStore82.Validate(cache.Temporary,cache.Key,cache.Kind,cache.Size);
        if(reusable!=null)return reusable;
        // If waiting for the slot fails, the queue slot is released here, because released is
        // still false and finally will skip it. The failure becomes a cancellation, or a deferral
        // when the transfer preference changed.
        BackgroundTransferQueue901.Normal();bool released=false,markedOpening=false;try{var release=TransferControl901.BeginNormal(cancellation);try{await release.WaitAsync(cancellation).ConfigureAwait(false);}catch(Exception exception){BackgroundTransferQueue901.Release(false);if(release.Cancelled)throw new TransferCancelledException463();if(TransferControl901.PreferenceChanged())throw new BackgroundWorkDeferred901();throw new TransferCancelledException463();}
        // Progress is bytes received over total, so 25 of 100 gives 0.25; an unknown total of 0
        // reports 0 rather than dividing by zero.
        released=true;markedOpening=true;ExplorerNative82.Diagnostic("requested path="+cache.Temporary+"; exists="+File.Exists(cache.Temporary)+"; finalExists="+File.Exists(cache.Final)+"; deleting="+explorer82.IsDeleting(file.Name)+"; canceled="+cancellation.IsCancellationRequested+"; action=download");return await Task.Run(()=>ExplorerStore82.Download(cache,(path,stop)=>DownloadExplorer82(file,path,stop),(c,d)=>Progress(d>0?(double)c/d:0),_=>{},cancellation),cancellation).ConfigureAwait(false);}
        finally{if(released)BackgroundTransferQueue901.Release(false);if(markedOpening)TransferControl901.EndOpen(cancellation);}
    }
    /// <summary>
    /// Rebuilds the read-only list from the current cloud catalog. Any mirror run for the current
    /// pair is cancelled first, and the live connection is suspended while the work runs.
    /// </summary>
    async Task PrepareExplorer82(){MirrorScope154.CancelFor98(CurrentMirrorPair(), "Daftar baca-saja {pair} dijalankan.", Note);CheckExplorerLocation82();
        var existingWork=explorer82;if(existingWork!=null && !explorer82.Closed)ExplorerNative82.Suspend(existingWork.Directory,false);
        // With no list yet, the list is built from the manifest instead of refreshed.
        if(explorer82==null){await PrepareExplorerCatalog82();return;}
        if(explorer82==null||explorerSaved82==null)throw new InvalidOperationException("Belum ada tampilan Explorer yang dapat disiapkan.");
        // Captures the connection so that, after each await, a different explorer82 shows that an
        // account change replaced it and the work must stop.
        var work=explorer82;
        if(explorer82!=work)throw new InvalidOperationException("Tindakan disusul perubahan akun.");
        try{
            ExplorerNative82.Suspend(work.Directory,false);
            if(drive84==null)drive84=DriveMount84.ForUser();
            // When the drive letter is taken, the attempt marker is cleared and the connection
            // resumed and re-attached before the error is thrown, so the old list keeps working.
            if(drive84.Occupied()){explorerAttempt82="";ExplorerNative82.Resume(work.Directory);if(explorer82==work)explorerMessage82="Huruf drive sedang dipakai.";AttachDrive84();throw new IOException("Huruf drive GalriLor sedang dipakai. Lepaskan drive atau pilih huruf lain.");}
            // Fetches the full listing with an empty query and converts it for the mirror.
            ExplorerCatalog82 catalog=CatalogForMirror89(await ApiJson(HttpMethod.Get,"/api/v1/manifest/",null,45000));
            // A connection swapped during the fetch is resumed and the method returns without
            // changing anything.
            if(explorer82!=work){ExplorerNative82.Resume(work.Directory);return;}
            bool unchanged=explorerSaved82.Catalog.Equals(catalog);
            // A changed catalog is first saved as PREPARING. If the replace is interrupted, the
            // next start sees PREPARING and refuses to reconnect until the list is detached.
            if(!unchanged){CheckExplorerLocation82();ExplorerSaved82 staged=new ExplorerSaved82{Schema="galrilor-explorer82-saved",Account=identity,Workspace=workspace,Directory=work.Directory,Catalog=catalog,Stage="PREPARING",PreparedAt=DateTimeOffset.UtcNow};explorerSaved82=staged;SaveExplorer82();}
            // An unchanged catalog only resumes the connection; a changed one replaces the
            // placeholders with the new catalog.
            if(unchanged){ExplorerNative82.Resume(work.Directory);explorerAttempt82="";}else{ExplorerNative82.Replace(work,catalog,SupplyExplorer82,Note);}
            if(explorer82!=work)throw new InvalidOperationException("Tindakan disusul perubahan akun.");
            // Only after Replace succeeds is the same catalog saved again as READY, finishing the
            // two-step write.
            if(!unchanged){CheckExplorerLocation82();ExplorerSaved82 updated=new ExplorerSaved82{Schema="galrilor-explorer82-saved",Account=identity,Workspace=workspace,Directory=work.Directory,Catalog=catalog,Stage="READY",PreparedAt=DateTimeOffset.UtcNow};explorerSaved82=updated;SaveExplorer82();}
            explorerMessage82=(unchanged?"Daftar tidak berubah · ":"Disiapkan · ")+work.Files.Count+" file siap dibuka · metadata lokal.";ShowForm("explorer");UiRefresh();WarmFolderDeck88();LogOperation(unchanged?"Daftar Explorer tetap terbaru":"Explorer cloud read-only disiapkan",work.Files.Count+" file");
        }catch(Exception exception){if(explorer82==work)ExplorerNative82.Resume(work.Directory);throw;}
    }
    /// <summary>
    /// Clearing the attempt marker forces TryResumeExplorer82 to retry even for the same account,
    /// and any open Explorer window is refreshed afterwards.
    /// </summary>
    Task ResumeExplorer82(){explorerAttempt82="";TryResumeExplorer82();RefreshExplorerWindows82();return Task.FromResult(0);}
    /// <summary>
    /// A configured mirror opens instead. Otherwise saved state for this account is required and
    /// its root must pass the ownership check. A bare drive root such as "R:\" is passed unquoted;
    /// other paths are quoted so spaces survive.
    /// </summary>
    Task OpenExplorer82(){if(ConfiguredMirror87()!=null)return OpenMirror87();if(explorer82==null||explorerSaved82==null||explorerSaved82.Catalog.Account!=identity||explorerSaved82.Catalog.Workspace!=workspace)throw new IOException("Hubungkan tampilan Explorer untuk akun ini terlebih dahulu.");ExplorerNative82.OwnedRoot(explorerSaved82.Directory,explorerSaved82.Catalog.RootIdentity);string target=ExplorerOpenPath84();Process.Start(new ProcessStartInfo("explorer.exe",target.Length==3?target:"\""+target+"\""){UseShellExecute=true});return Task.FromResult(0);}
    /// <summary>
    /// Validates the saved state and returns at once if it is already DETACHED; otherwise it asks
    /// for confirmation first.
    /// </summary>
    Task DetachExplorer82(){if(explorerSaved82==null)throw new IOException("Belum ada tampilan Explorer tersimpan.");ValidateExplorerSaved82(explorerSaved82);if(explorerSaved82.Stage=="DETACHED")return Task.FromResult(0);
        if(MessageBox.Show("Lepaskan daftar Explorer ini?\n\nSalinan yang sudah terunduh tetap di PC. Placeholder yang belum terunduh akan dihapus dari PC. File cloud tidak diubah. Anda dapat menyiapkan daftar terbaru setelahnya.","Lepaskan tampilan Explorer",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK)return Task.FromResult(0);
        // The connection and drive are stopped before the native detach, and only then is DETACHED
        // saved and the window refreshed.
        StopExplorer82();ExplorerNative82.Detach(explorerSaved82.Directory,explorerSaved82.Catalog,false);explorerSaved82.Stage="DETACHED";SaveExplorer82();explorerMessage82="Tampilan dilepas. Salinan yang sudah terunduh tetap tersimpan.";RefreshExplorerWindows82();return Task.FromResult(0);
    }
    /// <summary>
    /// Builds the Explorer window. When the drive component is blocked, the title, the explanation
    /// and the disabled activate button say so.
    /// </summary>
    Form ExplorerView82(){var form=Frame29("File Explorer GalriLor",new Size(860,700),null);var body=Body29(false);form.Controls.Add(body);body.Controls.Add(Label29(driveBlocked91?"GalriLor · mode folder":"Drive GalriLor di This PC",20,true));if(driveBlocked91){body.Controls.Add(Label29("Windows memblokir komponen drive (kode 1275). Aplikasi dan backup folder tetap tersedia. Huruf drive dan kapasitas GalriLor di This PC belum aktif; kuota akun dapat dilihat di aplikasi.",10,true));}body.Controls.Add(Label29("Drive sinkron menerima file baru dan perubahan dari File Explorer, lalu menyinkronkannya ke folder cloud khusus. Salinan lokal tersedia offline. Pilih Backup folder laptop untuk Documents, Desktop, foto, atau folder lainnya.",10.5f,false));
        var state=Label29("",10,true);state.Name="explorer-state82";body.Controls.Add(state);
        var prepare=Button29(driveBlocked91?"Drive belum tersedia (1275)":"Aktifkan drive sinkron",ActivateMirror87,true,true);prepare.Enabled=!driveBlocked91;prepare.Name="explorer-prepare82";body.Controls.Add(prepare);
        var backup=Button29("Backup folder utama",ChooseComputerFolders90,false,true);backup.Name="explorer-backup87";body.Controls.Add(backup);
        body.Controls.Add(Button29("Pilih folder lain",AddComputerFolder87,false,true));var snapshot=Button29("Buka daftar cloud baca-saja",PrepareExplorer82,false,true);snapshot.Name="explorer-snapshot87";body.Controls.Add(snapshot);var resume=Button29("Hubungkan daftar tersimpan",ResumeExplorer82,false,true);resume.Name="explorer-resume82";body.Controls.Add(resume);var open=Button29("Buka File Explorer",OpenExplorer82,false,true);open.Name="explorer-open82";body.Controls.Add(open);
        var detach=Button29("Lepaskan tampilan Explorer",DetachExplorer82,false,true);detach.Name="explorer-detach82";body.Controls.Add(detach);
        body.Controls.Add(Label29("Mode daftar cloud baca-saja tetap tersedia terpisah. Daftarnya mengikuti saat penyiapan dan perlu disiapkan ulang untuk diperbarui. Mode ini belum mendukung unggahan melalui Explorer. Penghapusan dan pemindahan antar-folder pada drive sinkron belum diteruskan otomatis.",9,false));
        var quotaLabel=Label29(QuotaText88(),9,false);quotaLabel.Name="quota88";body.Controls.Add(quotaLabel);
        body.Controls.Add(Label29("Kapasitas drive mengikuti kuota workspace GalriLor. Ruang tersedia = kuota total − pemakaian server, termasuk versi dan sampah. Angka diperbarui setiap 30 detik saat terhubung. File offline tetap memerlukan ruang disk laptop.",9,false));
        body.Controls.Add(Label29("Daftar cloud baca-saja: Windows 10/11 64-bit dan NTFS; 2.000 entri, 512 MiB per file, cache 2 GiB/200 salinan; jenis file mengikuti Buka file cloud. Pembukaan pertama memerlukan koneksi dan aplikasi aktif. Pemutaran sebelum unduhan lengkap belum tersedia.",9,false));RefreshExplorerView82(form);return form;}
    /// <summary>
    /// Preview mode shows fixed sample text. Otherwise it shows the mirror line or the Explorer
    /// message, followed by the drive status on a new line when one is set.
    /// RefreshExplorerWindows82 updates only an open, undisposed window.
    /// </summary>
    void RefreshExplorerView82(Form form){var state=Desc41(form).OfType<Label>().Single(x=>x.Name=="explorer-state82");state.Text=previewMode182?"DATA CONTOH · 3 file pada daftar tersimpan · Belum terhubung ke cloud.":(ConfiguredMirror87()!=null?"Drive sinkron · file lokal dan cloud khusus":explorerMessage82)+(string.IsNullOrEmpty(driveStatus84)?"":"\n"+driveStatus84);}void RefreshExplorerWindows82(){if(windows29.TryGetValue("explorer",out var form)&&!form.IsDisposed)RefreshExplorerView82(form);}
    /// <summary>
    /// Expects exactly six visible, enabled "explorer-" buttons, so the activate button must be
    /// enabled, which means the drive is not blocked. The state label must show the preview text;
    /// the method returns 2.
    /// </summary>
    static int ValidateExplorerView82(Form form){if(Desc41(form).OfType<Button>().Count(x=>x.Name.StartsWith("explorer-")&&x.Visible&&x.Enabled)!=6)throw new Exception("EXPLORER_ACTIONS_LAYOUT");var state=Desc41(form).OfType<Label>().Single(x=>x.Name=="explorer-state82");if(!state.Visible||!state.Text.StartsWith("DATA CONTOH"))throw new Exception("EXPLORER_FIXTURE_LABEL");return 2;}
    /// <summary>
    /// Uses the same digest as the index file name, so the served drive is bound to the same
    /// account and workspace.
    /// </summary>
    string DriveBinding84 { get { return ExplorerCatalog82.Digest(identity+"\n"+workspace); } }
    /// <summary>
    /// Refreshes the blocked status, then cleans up the drive mount and recovers the virtual drive;
    /// a failure is kept as the drive status rather than thrown.
    /// </summary>
    void RecoverDrive84() { if (previewMode182) return; try { driveBlocked91=DriveStatus91.IsBlocked(Application.StartupPath); } catch(Exception e) { Note("Catatan drive belum terbaca: "+e.Message); } if (driveBlocked91) { driveStatus84="Windows memblokir komponen drive (kode 1275). Aplikasi dan backup folder tetap tersedia. Huruf drive dan kapasitas GalriLor di This PC belum aktif; kuota akun dapat dilihat di aplikasi."; Note(driveStatus84); } drive84=DriveMount84.ForUser(); try{drive84.Cleanup(); VirtualDrive88.ForUser().Recover();}catch(Exception e){driveStatus84="Drive belum dapat dipulihkan: "+e.Message;Note(driveStatus84);}}
    void AttachDrive84() {
        // A workspace mirror takes over the drive when configured; otherwise only the read-only
        // status text is set.
        if (ConfiguredMirror87()!=null && ConfiguredMirror87().Workspace99) { TryResumeMirror87(); return; }
        driveStatus84="Katalog cloud adalah tampilan baca-saja. Buka folder GalriLor untuk menyalin dan menyinkronkan file.";
    }
    void StopDrive84() {
        if (previewMode182) return;
        // The served volume is cleared from the field before it stops, so no other code can reach
        // a volume that is shutting down.
        var served=volume88;volume88=null;if(served!=null)served.Stop(Note);
        try {
            if (drive84==null) drive84=DriveMount84.ForUser();
            // Cleanup resets the drive path, the status and the mirror, so later code treats the
            // drive as unmounted.
            drive84.Cleanup();drivePath84="";driveStatus84="";mirror87=null;
        } catch (Exception e) {
            driveStatus84="Drive belum dapat dilepas: "+e.Message;Note(driveStatus84);
        }
    }
    /// <summary>
    /// Returns the drive letter only while the served volume still matches that path, the saved
    /// directory and this account's binding; otherwise it returns the Files directory.
    /// </summary>
    string ExplorerOpenPath84() { if(volume88!=null&&!string.IsNullOrEmpty(drivePath84)&&volume88.IsCurrent(drivePath84,explorerSaved82.Directory,DriveBinding84))return drivePath84; return explorerSaved82.Directory; }
    /// <summary>
    /// The Local\ prefix scopes the event to the current session, and adding the user name gives
    /// each user their own.
    /// </summary>
    static string ActivationName85 { get { return @"Local\Galrilor-Activate85-"+Environment.UserName; } }
    /// <summary>
    /// Opening succeeds only if a first instance already created the event. Setting it asks that
    /// instance to come forward, and true tells the caller a window already runs; false means this
    /// process is the first.
    /// </summary>
    static bool SignalExisting85() { try { using (var evt=EventWaitHandle.OpenExisting(ActivationName85)) evt.Set(); return true; } catch(WaitHandleCannotBeOpenedException) { return false; } }
    void ListenForActivation85() {
        if (!previewMode182) { try { driveBlocked91=DriveStatus91.IsBlocked(Application.StartupPath); } catch(Exception e) { Note("Catatan drive belum terbaca: "+e.Message); } }
        try {
            // The event auto-resets, so each Set is consumed by one successful WaitOne. The timer
            // polls with WaitOne(0), which never blocks, and reports any failure in PresentHome85
            // rather than letting it escape.
            activateEvent85=new EventWaitHandle(false,EventResetMode.AutoReset,ActivationName85);
            activateTimer85.Tick+=delegate { if(activateEvent85!=null&&activateEvent85.WaitOne(0)) { try{PresentHome85();}catch(Exception fault){GalrilorEntry85.Report(fault);} } };
            activateTimer85.Start();
        } catch(Exception exception) { StartupTrace85.Failure("activation_listener",exception); }
        // The timer stops itself first, so each Start triggers exactly one resume; errors are
        // logged rather than thrown.
        explorerStartTimer85.Tick+=async delegate {
            explorerStartTimer85.Stop();
            try { await ResumeExplorer82().ConfigureAwait(false); } catch(Exception exception) { Note("Explorer: "+exception.Message); }
        };
        // On close, both timers are stopped and disposed and the event is released, so later
        // launches can no longer signal this window.
        FormClosed+=delegate { activateTimer85.Stop();activateTimer85.Dispose();explorerStartTimer85.Stop();explorerStartTimer85.Dispose();if(activateEvent85!=null){activateEvent85.Dispose();activateEvent85=null;}};
    }
    /// <summary>
    /// Returns true only when signed in, a workspace mirror is configured and quota is known for
    /// this binding. It resumes the mirror only when no drive path is mounted yet.
    /// </summary>
    bool MountMirrorNow154() {
        if (previewMode182 || tokens==null || string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(workspace)) return false;
        var pair=ConfiguredMirror87();
        if (pair==null || !pair.Workspace99 || quota88.Get(DriveBinding84)==null) return false;
        if (string.IsNullOrEmpty(drivePath84)) TryResumeMirror87();
        return true;
    }
    /// <summary>
    /// Starts the one-shot resume timer unless in preview mode or while the form is disposing or
    /// disposed.
    /// </summary>
    void ScheduleExplorer85() { if(!previewMode182&&!IsDisposed&&!Disposing)explorerStartTimer85.Start(); }
}
