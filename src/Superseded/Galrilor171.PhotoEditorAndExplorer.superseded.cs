/*
 * Superseded copies from Galrilor171.PhotoEditorAndExplorer.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// DownloadExplorer82: superseded; the build uses Galrilor171.StartupAndExplorer.cs DownloadExplorer82 (was DownloadExplorerFile82).
    /// <summary>
    /// Works like SupplyExplorer82, but always copies the local copy, cached or new, into
    /// destination instead of returning its path.
    /// </summary>
    async Task DownloadExplorer82(CloudFile78 file,string destination,CancellationToken stop){
        ExplorerCatalog82.CacheEntry cache=explorer82.Cache(file.Name);
        string reusable=ExplorerStore82.Validate(cache.Temporary,cache.Key,cache.Kind,cache.Size);
        if(reusable!=null){await StreamFile84(reusable,destination,stop).ConfigureAwait(false);return;}
        // released and markedOpening are set only after the slot is granted, so the finally block
        // undoes only the steps that actually happened.
        BackgroundTransferQueue901.Normal();bool released=false,markedOpening=false;try{var release=TransferControl901.BeginNormal(stop);try{await release.WaitAsync(stop).ConfigureAwait(false);}catch(Exception exception){BackgroundTransferQueue901.Release(false);if(release.Cancelled)throw new TransferCancelledException463();if(TransferControl901.PreferenceChanged())throw new BackgroundWorkDeferred901();throw new TransferCancelledException463();}
        released=true;markedOpening=true;ExplorerNative82.Diagnostic("requested path="+cache.Temporary+"; exists="+File.Exists(cache.Temporary)+"; finalExists="+File.Exists(cache.Final)+"; deleting="+explorer82.IsDeleting(file.Name)+"; canceled="+stop.IsCancellationRequested+"; action=download");
        var downloaded=await Task.Run(()=>ExplorerStore82.Download(cache,m=>ApiBytes(HttpMethod.Get,"cloud/files/"+Uri.EscapeDataString(file.Name)+"/download",m),(c,d)=>Progress(d>0?(double)c/d:0),_=>{},stop),stop).ConfigureAwait(false);
        await StreamFile84(downloaded,destination,stop).ConfigureAwait(false);
        }finally{if(released)BackgroundTransferQueue901.Release(false);if(markedOpening)TransferControl901.EndOpen(stop);}
    }
// PrepareExplorerCatalog82: superseded; the build uses Galrilor171.StartupAndExplorer.cs PrepareExplorerCatalog82.
    /// <summary>
    /// Same refresh as PrepareExplorer82 but without the drive-letter check or the mirror
    /// conversion. It suspends the connection only when the catalog differs, and it does not resume
    /// on failure.
    /// </summary>
    async Task PrepareExplorerCatalog82(){MirrorScope154.CancelFor98(CurrentMirrorPair(), "Daftar baca-saja {pair} dijalankan.", Note);CheckExplorerLocation82();if(explorer82==null||explorerSaved82==null)throw new InvalidOperationException("Belum ada tampilan Explorer yang dapat disiapkan.");var work=explorer82;if(explorer82!=work)throw new InvalidOperationException("Tindakan disusul perubahan akun.");ExplorerCatalog82 catalog=await ApiJson(HttpMethod.Get,"cloud/files?q=",null,45000);if(explorer82!=work)throw new InvalidOperationException("Tindakan disusul perubahan akun.");bool unchanged=explorerSaved82.Catalog.Equals(catalog);if(!unchanged){ExplorerNative82.Suspend(work.Directory,false);CheckExplorerLocation82();ExplorerSaved82 staged=new ExplorerSaved82{Schema="galrilor-explorer82-saved",Account=identity,Workspace=workspace,Directory=work.Directory,Catalog=catalog,Stage="PREPARING",PreparedAt=DateTimeOffset.UtcNow};explorerSaved82=staged;SaveExplorer82();ExplorerNative82.Replace(work,catalog,SupplyExplorer82,Note);}
        if(explorer82!=work)throw new InvalidOperationException("Tindakan disusul perubahan akun.");if(!unchanged){CheckExplorerLocation82();ExplorerSaved82 updated=new ExplorerSaved82{Schema="galrilor-explorer82-saved",Account=identity,Workspace=workspace,Directory=work.Directory,Catalog=catalog,Stage="READY",PreparedAt=DateTimeOffset.UtcNow};explorerSaved82=updated;SaveExplorer82();}
        explorerMessage82=(unchanged?"Daftar tidak berubah · ":"Disiapkan · ")+work.Files.Count+" file siap dibuka · metadata lokal.";ShowForm("explorer");UiRefresh();WarmFolderDeck88();LogOperation(unchanged?"Daftar Explorer tetap terbaru":"Explorer cloud read-only disiapkan",work.Files.Count+" file");}
// AutoPrepareDrive84: superseded; the build uses Galrilor171.StartupAndExplorer.cs AutoPrepareDrive84.
    /// <summary>
    /// Skipped in preview mode. A workspace mirror is resumed instead when configured; otherwise
    /// the blocked status is refreshed and the drive status text is set.
    /// </summary>
    async Task AutoPrepareDrive84() {
        if (previewMode182) return;
        if (ConfiguredMirror87()!=null && ConfiguredMirror87().Workspace99) { TryResumeMirror87(); return; }
        try { driveBlocked91=DriveStatus91.IsBlocked(Application.StartupPath); } catch(Exception e) { Note("Catatan drive belum terbaca: "+e.Message); }
        if (driveBlocked91) { driveStatus84="Windows memblokir komponen drive (kode 1275). Aplikasi dan backup folder tetap tersedia. Huruf drive dan kapasitas GalriLor di This PC belum aktif; kuota akun dapat dilihat di aplikasi."; Note(driveStatus84); }
        // This assignment replaces the blocked message set just above, so in that case the blocked
        // text appears only in the log.
        driveStatus84="Katalog cloud adalah tampilan baca-saja. Buka folder GalriLor untuk menyalin dan menyinkronkan file.";
        await Task.FromResult(0);
    }
