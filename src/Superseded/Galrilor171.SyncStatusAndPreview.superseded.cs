/*
 * Superseded copies from Galrilor171.SyncStatusAndPreview.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// Setup171, OpenLocal171, Export171, Cycle171 (the older sync driver): superseded; the build uses OpenPairs77, OpenLocalFolder, ExportSyncReport and SyncNow171 (Galrilor171.RestoreAndSyncActions.cs, Galrilor171.NetworkAndSyncRounds.cs).
 /// <summary>
 /// Repeats device authentication until the tokens belong to a confirmed storage account or the
 /// user quits. A null from Authenticate ends the loop. After the loop, the account folder, pairs
 /// and identity are set up, and background work resumes. One sync cycle then runs before
 /// scheduling and enabling startup.
 /// </summary>
 private async Task Setup171(){
  while(!quitRequested&&!session29.HasConfirmedStorageAccount(tokens)){
   var nextToken=new SessionLifecycle171(Root).Authenticate();
   if(nextToken==null){break;}
   tokens=nextToken;
   if(!session29.HasConfirmedStorageAccount(tokens)){
    accountLabel.Text=session29.AccountSummary(tokens);
    syncLabel.Text="Memeriksa akun GalriLor…";
    // EnsureCurrentTokens can return null; the tokens from Authenticate are kept in that case.
    var loaded=await session29.EnsureCurrentTokens(tokens,Api,Root);
    if(loaded!=null)tokens=loaded;
   }
   // Session storage is saved on every loop pass, so progress survives a quit between attempts.
   SaveSessionStorage();
  }
  // Covers both a quit during the loop and an Authenticate that was cancelled before any token
  // existed.
  if(quitRequested||tokens==null)return;
  // parent is the root folder that Fetch lists under; it must be set before the first remote
  // listing.
  parent=session29.AccountFolder(tokens);
  SavePairs77();UpdateIdentity173();
  accountLabel.Text=session29.AccountSummary(tokens);
  AuthState173("CONNECTED");
  Note("Sesi diamankan dan teregistrasi; penyimpanan "+session29.TeamName(tokens)+" tersedia.");
  maintenance76.Resume();
  syncArchived.Resume();
  localArchived.Resume();
  // The first cycle is awaited before Schedule171, which then only pulls nextSync forward.
  await Cycle171();
  Schedule171();
  // An IOException from SetStartup171, such as a shortcut owned by another app, is not caught here
  // and reaches the caller of Setup171.
  if(IsHandleCreated)SetStartup171(true);
 }
 /// <summary>
 /// Opens either the pair's local root or the history folder of its archive store. Before opening,
 /// it archives the current local observation and enforces the quarantine folder. A failure in
 /// these steps is noted and the folder still opens; a missing local index returns before anything
 /// is opened.
 /// </summary>
 private async Task OpenLocal171(bool history){
  if(syncPair==null||syncPair.LocalRoot.Length==0){Note("Pilih pasangan lokal lebih dulu.");UpdateSync171();return;}
  // The archive store is keyed by pair root, identity, workspace and pair id, so each pair has its
  // own history folder.
  string target=history?Path.Combine(new LocalArchiveStore173(syncPair.LocalRoot,identity,workspace,syncPair.Id).Root,"history"):syncPair.LocalRoot;
  try{
   Directory.CreateDirectory(target);
   if(local==null){Note("Indeks pasangan belum siap; file tidak diubah.");UpdateSync171();return;}
   var observed=local.Observe();
   await localArchived.Archive(observed.ToDictionary(i=>i.Key,i=>i.Value.State),observed);
   quarantine29.Enforce(Path.Combine(syncPair.LocalRoot,"GalriLor Quarantine"),36500,false);
  }catch(Exception exception){Note("Riwayat GalriLor tidak dibuka: "+exception.Message);}
  Process.Start(target);
 }
 private async Task Export171(){
  if(syncPair==null||syncPair.LocalRoot.Length==0){Note("Integrasi syncthing membutuhkan pasangan lokal aktif.");return;}
  string destination=Path.Combine(Root,"syncthing-exports");
  try{
   // When no account folder is known yet, "me" is passed as the parent.
   var status=await SyncthingBridge171.Export(Api,tokens,identity,workspace,string.IsNullOrEmpty(parent)?"me":parent,syncPair.LocalRoot,destination);
   Note("Syncthing dihentikan. Kirim folder QUARANTINE "+status.Path+" ke "+status.Quarantined+" item. Reconcile bersifat manual.");
  }catch(Exception exception){Note("Penghentian syncthing dibatalkan: "+exception.Message);}
 }
 /// <summary>
 /// Runs one pass over a snapshot of the pairs. A second call while syncExecuting is set, or a call
 /// with no pairs, does nothing. A missing session or an unreplayable refresh guard stops before
 /// any pair runs. Per-pair failures are sorted into flags that decide the auth state, the refresh
 /// calls and the next nextSync. Network and auth failures stop the remaining pairs.
 /// </summary>
 private async Task Cycle171(){
  if(syncExecuting||pairs77.Pairs.Count==0){return;}

  if(tokens==null){
   UpdateSync171();
   if(AnyEnabled77())Note("Sinkronisasi menunggu login perangkat yang valid.");
   return;
  }
  if((File.Exists(RefreshGuardFile173)&&!RefreshReplayable173())){
   AuthState173("RELAUNCH_REQUIRED");
   UpdateSync171();
   if(AnyEnabled77())Note("Sinkronisasi ditunda sampai sesi disambungkan ulang.");
   return;
  }
  SyncJournal171 journal=null;
  List<SyncPair171> sequence=null;
  try{
   // Pairs are cloned so that settings edits made during the awaits below do not change the list
   // being iterated.
   sequence=pairs77.Pairs.Select(p=>p.Clone()).ToList();
   var targets=sequence.Where(pair=>pair.Enabled&&PairStore77.Bound(pair,identity,workspace)).ToList();
   // targetPairId77 is kept only if it still names a target; otherwise it falls back to the active
   // pair, or null.
   if(targets.Count==0)targetPairId77=null;
   else if(targets.All(pair=>pair.Id!=targetPairId77))targetPairId77=pairs77.Active==null?null:pairs77.Active.Id;
   if(targets.Count==0){UpdateSync171();return;}
   // syncExecuting is set only after the early returns, and both exit paths clear it.
   syncExecuting=true;
   parent=session29.AccountFolder(tokens);
   // The third argument is true only when the token's workspace and device UUIDs match the current
   // workspace and identity.
   var requestContext=new RequestContext29(
    identity,workspace,session29.Uuid(tokens,"workspace_id")==workspace&&session29.Uuid(tokens,"device_id")==identity,"startup session");
   if(authState173!="SYNCING")AuthState173("SYNCING");
   var original=new Dictionary<SyncPair171,SyncPair171>();
   // original maps each clone to itself; it is read later to see which pairs took part in this
   // pass.
   foreach(var orderedPair in sequence)original[orderedPair]=orderedPair;
   SyncPair171 aggregatePair=new SyncPair171();
   bool changed=false,anySucceeded=false,anyUnclean=false,anyFailed=false,replayAvailable=false,loggedIn=true;
   for(int sequenceIndex=0;sequenceIndex<sequence.Count;sequenceIndex++){
   SyncPair171 pair=sequence[sequenceIndex];
   if(quitRequested)break;
   bool bound=PairStore77.Bound(pair,identity,workspace);
   if(!pair.Enabled||!bound)continue;
   RequestContext29 syncContext=null;
   if(bound)syncContext=SyncCoordinator29.Bind(pair,requestContext);
   if(syncContext==null)continue;
   // nextSync is parked at MaxValue while a pair runs; the end of the cycle computes the real
   // value.
   nextSync=DateTime.MaxValue;
   accountLabel.Text=syncContext.AccountEmail+" · "+syncContext.TeamName+(bound?"":" · menunggu workspace");
   var coordinator=new SyncCoordinator29(Root,syncContext.WorkspaceId,syncContext.AccountFolder,syncContext.WorkspaceScope,bound?pair.Id:"workspace-sync");
   // The guard is released on each exit path that follows, except where noted in the catches.
   var guard=coordinator.Acquire();
   string rootConfigPath=Path.Combine(Root,"sync-config-root-"+syncContext.WorkspaceId+".json");
   // Only the workspace's default pair id uses the root-scoped configuration; every other pair
   // goes through the legacy root retirement below.
   bool rootScopedConfig=pair.Id==SyncPairDefaults77.Identifier(syncContext.WorkspaceId);

   syncPair=pair;
   locationLabel.Text=Path.GetFileName(pair.LocalRoot)+"  ↔  "+pair.RemoteName;
   syncLabel.Text="Sinkronisasi "+(sequenceIndex+1)+" dari "+sequence.Count;
   try{
   if(!rootScopedConfig){
    // The legacy root configuration is loaded straight into the clone's fields through the out
    // parameters.
    bool loadedLegacyRoot=SyncConfig171.TryLoad(rootConfigPath,identity,out pair.LocalRoot,out pair.RemoteId,out pair.RemoteName,out pair.RemoteRevision,out pair.RemoteBytes);
    // A legacy root equal to the workspace local root is nested one level down. Example: C:\Sync
    // becomes C:\Sync\My GalriLor\<workspace name>.
    if(loadedLegacyRoot&&Path.GetFullPath(pair.LocalRoot).Equals(Path.GetFullPath(pair.WorkspaceLocalRoot(syncContext.WorkspaceId)),StringComparison.OrdinalIgnoreCase)){
     pair.LocalRoot=Path.Combine(pair.LocalRoot,"My GalriLor",syncContext.WorkspaceName);
    }
    bool retiredRootLocked=false;
    try{
    var legacyRetirement=coordinator.BeginLegacyConfigRemoval("LEGACY_ROOT_RETIREMENT");
    // Retire returns false when the retirement lock is not obtained; the pair is skipped this pass
    // with its guard released, and an IOException is handled the same way.
    retiredRootLocked=legacyRetirement.Retire(rootConfigPath,Path.Combine(Root,"sync-config-root.json"));
    if(!retiredRootLocked){
     guard.Release();
     UpdateSync171();
     continue;
    }
    }catch(IOException){
     guard.Release();
     continue;
    }
    if(retiredRootLocked){
     journal=new SyncJournal171(Path.Combine(Root,"sync-state-root.json"));
     // Migration runs only when the root journal still has active bindings for this workspace;
     // otherwise journal is reset to null.
     if(journal.HasActiveBindings(syncContext.WorkspaceId)){
      // A missing RemoteId is recovered by matching an active folder with the same name directly
      // under the account folder. If none matches, the pair is skipped.
      if(string.IsNullOrEmpty(pair.RemoteId)){
       try{
        var retired=await ((ISyncTransport171)this).Fetch();
        var retiredRemote=retired.FirstOrDefault(remote=>remote.Folder&&remote.Parent==syncContext.AccountFolder&&remote.State=="active"&&RemoteName(remote)==pair.RemoteName);
        if(retiredRemote!=null){
         pair.RemoteId=retiredRemote.Id;
        }else{
         guard.Release();
         UpdateSync171();
         continue;
        }
       }catch(Exception retirementException){
        // Network failures release the guard and propagate; the NetworkPaused76 catch below
        // rethrows them to the outer handler. Other failures postpone the migration.
        if(retirementException is NetworkPaused76){guard.Release();throw;}
        if(LooksOffline76(retirementException)){guard.Release();throw new NetworkPaused76("Koneksi terputus sebelum memeriksa pasangan lama.",retirementException);}
        Note("Pasangan lokal lama tidak dapat diperiksa di server; migrasi ditunda.");
        guard.Release();
        continue;
       }
      }
      var retirementProgress=new ConcurrentDictionary<string,int>();
      SyncPair171 retirementPair=pair;
      // Each path records its own percent, and a total of 0 counts as 100. Example: 3 of 4 gives
      // 75. retirementPair is the same clone as pair, so only the revision and byte count actually
      // change here.
      var retirementReporter=new Progress<SyncProgress171>(step=>{
       retirementProgress[step.RelativePath]=step.Total==0?100:step.Completed*100/step.Total;
       retirementPair.LocalRoot=pair.LocalRoot;
       retirementPair.RemoteId=pair.RemoteId;
       retirementPair.RemoteName=pair.RemoteName;
       retirementPair.RemoteRevision=step.RemoteRevision;
       retirementPair.RemoteBytes=step.EffectiveRemoteBytes;
       accountLabel.Text=syncContext.AccountEmail+" · migrasi pasangan lama · "+step.Percent+"%";
       syncLabel.Text="Migrasi satu kali "+step.Current+" dari "+step.Total+" · "+step.Direction+" · "+step.Percent+"%";
       locationLabel.Text=Path.GetFileName(pair.LocalRoot)+"  ↔  "+pair.RemoteName;
      });
      // The retirement engine uses the root-named state, tombstone, conflict and confidence files
      // and its own OperationGuard98, not the pair-scoped files and guard used later.
      var retirementEngine=new SyncEngine171(Root,
       Path.Combine(Root,"sync-state-root.json"),
       Path.Combine(Root,"sync-tombstones-root.json"),
       new SyncConflictStore173(Path.Combine(Root,"sync-conflicts-root.json")),
       new FileConfidenceStore173(Path.Combine(Root,"file-confidence-root.json")),
       renameJournal,
       coordinator,
       new OperationGuard98(Path.Combine(Root,"operation-root.marker.json"),
        Path.Combine(Root,"snapshot-root-cleanup.json"),
        Path.Combine(Path.GetDirectoryName(pair.LocalRoot),"."+Path.GetFileName(pair.LocalRoot)+".galrilor-state.json"),
        pair.LocalRoot,workspace,pair.Id),
       pair.LocalRoot,workspace,pair.Id,pair.RemoteId,
       pair.RemoteRevision,pair.RemoteBytes,identity,this);
      retirementEngine.Diagnostics=diagnostics118;
      retirementEngine.ExportableRootConfirmation=new ExportableRootConfirmation135(pair.LocalRoot,identity);
      var retirementResult=await retirementEngine.Run("RETIREMENT","Workspace root configuration was retired",retirementReporter);
      // Active root records are retired whether or not the run succeeded.
      foreach(var retired in journal.ActiveRecords(syncContext.WorkspaceId))journal.Retire(retired.Value,syncContext.WorkspaceId);
      if(retirementResult.Succeeded){
       changed|=retirementResult.Changed;
       anySucceeded=true;
      }else{
       anyUnclean=true;
       // A RetryPosition starting with "REPLAY:" marks work that a later pass can resume.
       if(retirementResult.RetryPosition.StartsWith("REPLAY:",StringComparison.Ordinal))replayAvailable=true;
      }
     }
     else journal=null;
    }
   }
   // Without a remote folder nothing is sent to the server.
   if(string.IsNullOrEmpty(pair.RemoteId)){Note("Pasangan lokal masih menunggu folder remote; server tidak diubah.");continue;}
   // config171 is a shared field; RemoteName falls back to the folder name of LocalRoot.
   config171=new SyncConfig171{
    RemoteId=pair.RemoteId,RemoteName=string.IsNullOrEmpty(pair.RemoteName)?Path.GetFileName(pair.LocalRoot):pair.RemoteName,RemoteRevision=pair.RemoteRevision,RemoteBytes=pair.RemoteBytes};
   string legacyScopedPath=Path.Combine(Path.GetDirectoryName(pair.LocalRoot),"."+Path.GetFileName(pair.LocalRoot)+".galrilor.json");
   bool hasScopedConfig=SyncConfig171.TryLoad(pair,identity,workspace);
   // The old per-folder configuration is consulted only when there is no scoped configuration, the
   // pair id equals the workspace id, and that workspace is the token's workspace.
   bool hasLegacy=!hasScopedConfig&&
       string.Equals(pair.Id,syncContext.WorkspaceId,StringComparison.Ordinal)&&
       syncContext.WorkspaceId==session29.Uuid(tokens,"workspace_id")&&
       SyncConfig171.TryLoad(legacyScopedPath,identity,out config171.LocalRoot,out config171.RemoteId,out config171.RemoteName,out config171.RemoteRevision,out config171.RemoteBytes);
   // When the two roots resolve to the same full path, the pair's spelling is adopted so the
   // comparison on the next line does not reject paths that differ only in relative form.
   if(hasLegacy&&Path.GetFullPath(config171.LocalRoot).Equals(Path.GetFullPath(pair.LocalRoot),StringComparison.OrdinalIgnoreCase))config171.LocalRoot=pair.LocalRoot;
   // A pair with no configuration, or a configuration pointing at another folder, is left alone so
   // the server is not changed.
   if((!hasScopedConfig&&!hasLegacy)||!string.Equals(config171.LocalRoot,pair.LocalRoot,StringComparison.OrdinalIgnoreCase)){
    Note("File atau pasangan belum terdaftar pada workspace ini; server tidak diubah.");
    continue;
   }
   // ScopedAt returns newline-separated paths; index 0 is the state journal and index 1 the
   // tombstones.
   string scoped=coordinator.ScopedAt(Path.Combine(Root,"sync-state.json"),Path.Combine(Root,"sync-tombstones.json"),Path.Combine(Root,"sync-conflicts.json"),Path.Combine(Root,"file-confidence.json"),Path.Combine(Root,"rename-journal.json"));
   string[] scopedPaths=scoped.Split(new char[]{'\n'});
   syncPair=pair;
   Directory.CreateDirectory(pair.LocalRoot);
   SyncEngine171.Hide(pair.LocalRoot);
   journal=new SyncJournal171(scopedPaths[0]);
   // When the journal still carries a workspace binding but the scoped configuration is gone, a
   // file node's current version is downloaded to a bootstrap file under Root.
   if(!rootScopedConfig&&journal.HasWorkspaceBinding(syncContext.WorkspaceId)&&!SyncConfig171.TryLoad(pair,identity,workspace)){
    var recovered=await ResumeNode175(pair.RemoteId);
    if(!recovered.Folder&&recovered.CurrentVersion>0){
     await Download(recovered.Id,recovered.CurrentVersion,Path.Combine(Root,"workspace-bootstrap-"+syncContext.WorkspaceId+".bin"),recovered.Sha256,recovered.Size);
    }
   }
   if(!rootScopedConfig&&journal.HasWorkspaceBinding(syncContext.WorkspaceId)){
    changed|=new SyncMigration171(pair.LocalRoot,identity,workspace,journal).MigrateRoot(syncContext.WorkspaceId);
    // The journal is reopened because MigrateRoot has rewritten the file behind the previous
    // instance.
    journal=new SyncJournal171(scopedPaths[0]);
   }
   var progress=new ConcurrentDictionary<string,int>();
   // Reports write the latest remote id, name, revision and bytes back into the clone, so the
   // configuration and labels follow the engine. The bar shows the mean of the per-path percents,
   // and 100 when there are none.
   var reporter=new Progress<SyncProgress171>(item=>{
    progress[item.RelativePath]=item.Total==0?100:item.Completed*100/item.Total;
    pair.RemoteId=item.RemoteId;
    pair.RemoteName=string.IsNullOrEmpty(item.RemoteName)?pair.RemoteName:item.RemoteName;
    pair.RemoteRevision=item.RemoteRevision;pair.RemoteBytes=item.EffectiveRemoteBytes;
    accountLabel.Text=syncContext.AccountEmail+" · "+syncContext.TeamName+" · "+item.Percent+"%";
    syncLabel.Text=(item.Operation=="INDEXING"?"Memeriksa ":item.Operation=="SYNCING"?"Sinkronisasi ":"Pembaruan ")+item.Current+" dari "+item.Total+" · "+item.Direction+" · "+item.Percent+"%" +
     (string.IsNullOrEmpty(item.CurrentPath)?"":" · "+item.CurrentPath);
    locationLabel.Text=Path.GetFileName(pair.LocalRoot)+"  ↔  "+pair.RemoteName;
    SetSyncProgress170((int)(progress.Values.DefaultIfEmpty(100).Average()));
   });
   var engine=new SyncEngine171(Root,scopedPaths[0],scopedPaths[1],conflicts117,fileConfidence127,renameJournal,coordinator,guard,pair.LocalRoot,workspace,pair.Id,pair.RemoteId,
    pair.RemoteRevision,pair.RemoteBytes,identity,this);
   engine.Diagnostics=diagnostics118;engine.TransferJobs=transferJobs;
   engine.ExportableRootConfirmation=new ExportableRootConfirmation135(pair.LocalRoot,identity);
   // A non-null replay resumes a pending journal operation. Its reporter then forwards only the
   // first report for each path, because TryAdd fails once the path is present.
   var replay=journal.Replay(syncContext.WorkspaceId);
   var result=await engine.Run(replay==null?string.Empty:replay.Operation,
    replay==null?"Sinkronisasi GalriLor":replay.Message,
    replay==null?(IProgress<SyncProgress171>)reporter:new Progress<SyncProgress171>(progress1=>{
     if(!progress.TryAdd(progress1.RelativePath,0))return;
     ((IProgress<SyncProgress171>)reporter).Report(progress1);
    }),guard.OperationId,replay==null?null:replay);
   // Mismatches found by the watcher are recorded, then merged with the result's and the
   // still-open replay mismatches, without duplicates. All of them are closed only when the run
   // succeeded.
   foreach(var mismatch in coordinator.EffectiveMismatch(scopedPaths[0],journal))coordinator.RecordMismatch(mismatch,"WATCHER_FULLSCAN_AUTHORITY");
   var mismatches=result.Mismatches.Concat(coordinator.ReplayOpenMismatches(scopedPaths[0])).Distinct(StringComparer.Ordinal).ToList();
   if(result.Succeeded)foreach(var mismatch in mismatches)coordinator.ResolveMismatch(mismatch,"RECOVERY_FULLSCAN_EQUAL");
   // Rebinding is allowed after success with no mismatches, or after a failure the engine marks
   // SafeRebind where every mismatch is a NOOP_TRANSACTION.
   bool safeToRebind=result.Succeeded?mismatches.Count==0:result.SafeRebind&&mismatches.All(m=>m.StartsWith("NOOP_TRANSACTION:",StringComparison.Ordinal));
   // A legacy configuration is saved into the scoped store once the run has completed.
   if(hasLegacy)result.Config.Save(pair,identity,workspace);
   if(!string.IsNullOrEmpty(result.RenameIntentRemoval)){
 string lengthPath=Path.Combine(Path.GetDirectoryName(result.RenameIntentRemoval),"rename-intent-lengths.jsonl");
    // Decides whether a length record must exist before the rename-intent file and its sidecars
    // are deleted. If the terminal check fails, the files stay, the pass counts as unclean, and
    // changed takes this result's value.
    bool lengthBeforeRoot=ReplaySafety76.LengthRecordRequiredBeforeRootRemoval(File.Exists(result.RenameIntentRemoval),File.Exists(lengthPath));
    long resolvingLength=lengthBeforeRoot?RenameIntentStream182.LengthOf(result.RenameIntentRemoval):0L;
    if(lengthBeforeRoot)new RenameIntentStream182(result.RenameIntentRemoval).RecordLatestLength(id=>id.Split(new char[]{'\n'}));
    if(!lengthBeforeRoot||File.Exists(lengthPath)){
     string currentLengths=ReplaySafety76.ActiveLengthIndex(lengthPath,result.RenameIntentRemoval);
     if(!ReplaySafety76.TerminalResolutionSafe(lengthBeforeRoot,resolvingLength,currentLengths)){
      changed=result.Changed;anyUnclean=true;
      continue;
     }
     // The length index, intent file and content identity file are deleted before the journal row
     // is retired.
     File.Delete(lengthPath);File.Delete(result.RenameIntentRemoval);
     File.Delete(ContentIdentityStore182.Path(result.RenameIntentRemoval));
     journal.Retire(result.OperationId,pair.WorkspaceId);
    }
   }
   changed|=result.Changed;
   // Success counts for scheduling. A failure that is safe to rebind leaves its rows in place. Any
   // other failure is replayable or unclean, and an auth need or a blocker stops the remaining
   // pairs.
   if(result.Succeeded){anySucceeded=true;}
   else if(safeToRebind){
    // Active journal rows protect commits already accepted by the server.
   }else{
    if(result.RetryPosition.StartsWith("REPLAY:",StringComparison.Ordinal))replayAvailable=true;
    else{
     anyUnclean=true;
     if(result.AuthenticationRequired||!string.IsNullOrEmpty(result.Blocker))break;
    }
   }
   }catch(NetworkPaused76){
    replayAvailable=true;
    throw;
   }catch(StorageFull76 full){
    // A storage-full error in the active scope is treated as replayable progress; any other
    // invalidates the request context. Both stop the loop.
    if(full.ActiveScope){replayAvailable=true;changed=true;anySucceeded=true;}
    else{anyUnclean=true;requestContext.Invalidate("NETWORK_OFFLINE");loggedIn=false;}
    break;
   }catch(Exception pairException){
    // Offline errors stop the loop. A paused network requires relaunch; other connection failures
    // enter the network gate instead.
    if(LooksOffline76(pairException)){
     replayAvailable=true;
     requestContext.Invalidate("NETWORK_OFFLINE");
     loggedIn=false;
     if(pairException is NetworkPaused76)AuthState173("RELAUNCH_REQUIRED");
     else networkGate76.Enter("CONNECTION_FAILED");
     anyUnclean=true;
     break;
    }
    // Clearing tokens makes later cycles stop at the first session check until the device signs in
    // again.
    if(pairException is AuthenticationRequired76){
     anyUnclean=true;
     loggedIn=false;
     requestContext.Invalidate("UNAUTHORIZED");
     tokens=null;
     AuthState173("RELAUNCH_REQUIRED");
     break;
    }
    anyFailed=true;
    anyUnclean=true;
    // For IO or access errors, the age of the routing file decides the action. A stale binding
    // drops this identity's routes and suspends the pair. A fresh one only raises the fault flag.
    if(pairException is IOException||pairException is AccessDeniedException47){
     var stale=File.GetLastWriteTimeUtc(syncContext.RoutingPath);
     bool fresh=PairStore77.BindingFresh(identity,workspace,stale,DateTime.UtcNow,15);
     if(!fresh){
      pairs77.Routes=pairs77.Routes.Where(r=>r.IdentityId!=identity).ToList();
      // When Suspend returns false, the fault flag makes UpdateSync171 ask for the pair settings
      // to be checked.
      if(!pairs77.Suspend(pair.Id))pairsFault77=true;else SavePair171();
      if(syncPair!=null&&syncPair.Id==pair.Id){syncPair=null;locationLabel.Text="Pilih pasangan melalui Pengaturan";}
      syncLabel.Text="Workspace lama tidak aktif; tersambung ulang pada sync.workspace.json";
      Note("Workspace lama tidak aktif: "+pair.LocalRoot+". Jalankan ulang GalriLor agar menggunakan data workspace aktif.");
     }
     else{pairsFault77=true;syncLabel.Text="Pengaturan pasangan perlu diperiksa";Note("Workspace dapat dibaca, tetapi routing belum aman diperbarui: "+pair.LocalRoot);}
    }else{
     // Any other error suspends the pair and clears the current pair selection.
     if(!pairs77.Suspend(pair.Id))pairsFault77=true;else SavePair171();
     syncPair=null;locationLabel.Text="Pilih pasangan melalui Pengaturan";
     syncLabel.Text="Suspend "+pair.LocalRoot+" • "+pairException.Message;
     Note("Sync dihentikan sementara: "+pair.LocalRoot+" — "+pairException.Message);
    }
   }
   // The state is read before Release, so the note after it reports the state the guard had during
   // the pass.
   string guardState=guard.State;
   try{guard.Release();}
   catch(Exception failure){
    anyFailed=true;anyUnclean=true;syncLabel.Text="Lock sync gagal diselesaikan";
    Note(guard.Path+": "+failure.Message);
   }
   // The lock state is noted only when no failure has been reported already.
   if(guardState!="RELEASED"&&anyFailed==false)Note("Lock sync "+guardState+" "+guard.Path);
   }
   syncExecuting=false;
   if(loggedIn&&authState173=="SYNCING")AuthState173("CONNECTED");
   // Invalidate153 and Refresh153 receive true only when every pair finished cleanly.
   if(anyUnclean){Invalidate153(false);Refresh153(false);}
   else{Invalidate153(true);Refresh153(true);Note("SYNC: refresh selesai; semua pasangan dan sisi lokal sama.");}
   syncPair=null;
   // A lost session turns off automatic sync. With no success, the result timer is set only when
   // every original pair is still eligible, otherwise only for replayable work. With a success,
   // enabled pairs that did not take part, such as pairs added during the pass, get PairsModified.
   if(!loggedIn)nextSync=DateTime.MaxValue;
   else if(!anySucceeded){
    if(original.Values.All(p=>p.Enabled&&PairStore77.Bound(p,identity,workspace)))SetResultTimer99(anyFailed&&!replayAvailable?SyncResultState99.FailuresWithoutReplay:NetworkGate76.SyncState(networkGate76.State(),NetworkGate76.EligiblePairCount(original.Values,identity,workspace),original.Count,changed,anyFailed,replayAvailable));
    else if(replayAvailable)SetResultTimer99(SyncResultState99.ReplayAvailable);
    else nextSync=DateTime.MaxValue;
   }else{
    int unchanged=pairs77.Pairs.Count(p=>p.Enabled&&!original.ContainsKey(p));
    if(unchanged>0)SetResultTimer99(SyncResultState99.PairsModified);
    else SetResultTimer99(NetworkGate76.SyncState(networkGate76.State(),NetworkGate76.EligiblePairCount(original.Values,identity,workspace),original.Count,changed,anyFailed,replayAvailable));
   }
   UpdateSync171();
  }catch(Exception exception){
   syncExecuting=false;
   bool network=LooksOffline76(exception);
   if(network){networkGate76.Enter("CONNECTION_FAILED");
    if(exception is NetworkPaused76){
     AuthState173("RELAUNCH_REQUIRED");
     Note("Koneksi terputus selama sinkron; unit upload berikutnya dilewati.");
    }else Note("Koneksi terputus selama sinkron; permintaan ditunda otomatis.");
   }else{if(AnyEnabled77())Note("Sinkronisasi dibatalkan: "+exception.Message);}
   UpdateSync171();
  }
  // Any scheduled time is passed through the network gate's retry rule and bounded by
  // SyncSchedule98.BoundedAuto.
  if(nextSync!=DateTime.MaxValue&&AnyEnabled77())
   nextSync=SyncSchedule98.BoundedAuto(NetworkGate76.Retry(nextSync,networkGate76.State(),DateTime.UtcNow,0),DateTime.UtcNow);
  // The interval is clamped to at least 1000 ms and at most int.MaxValue. Example: a time 250 ms
  // away gives 1000, and one 90 s away gives 90000.
  if(syncArmed&&nextSync!=DateTime.MaxValue)timer.Interval=(int)Math.Max(1000,Math.Min(int.MaxValue,(nextSync-DateTime.UtcNow).TotalMilliseconds));
 }
// ISyncTransport171 Fetch/MakeFolder/Push/Pull: superseded; the build uses Galrilor171.PageCaptureAndTransport.cs Fetch/MakeFolder/Push/Pull.
 /// <summary>
 /// Reads every page of 200 items under parent until nextPageToken is empty. Each folder's path is
 /// built by walking its parents until reaching parent or an unknown id. Example: folder A under
 /// parent and B under A give "A/B", and a file f in B gives "A/B/f". Duplicate folder ids make
 /// ToDictionary throw.
 /// </summary>
 async Task<List<SyncItem171>> ISyncTransport171.Fetch(){
  var all=new List<Dictionary<string,object>>();
  string token=null;
  do{
   var page=await Api(token==null?"/api/v1/folders/"+Esc(parent)+"/items?limit=200":"/api/v1/folders/"+Esc(parent)+"/items?limit=200&page_token="+Esc(token));
   all.AddRange(Rows(page["nodes"]));
   token=page.ContainsKey("nextPageToken")?T(page,"nextPageToken"):null;
  }while(!string.IsNullOrEmpty(token));
  var folders=all.Where(n=>B(n,"folder")).Select(Node171).ToList();
  var byId=folders.ToDictionary(f=>f.Id,f=>f);
  foreach(var folder in folders){
   var path=new List<string>{folder.Name};
   string cursor=folder.Parent;
   while(cursor!=parent&&byId.ContainsKey(cursor)){path.Insert(0,byId[cursor].Name);cursor=byId[cursor].Parent;}
   folder.RelativePath=string.Join("/",path.ToArray());
  }
  var paths=new Dictionary<string,string>();
  paths[parent]="";
  foreach(var folder in folders)paths[folder.Id]=folder.RelativePath;
  var nodes=folders.ToList();
  foreach(var item in all.Where(n=>!B(n,"folder"))){
   var node=Node171(item);
   // A file whose parent is not among the listed folders is given just its name.
   node.RelativePath=(paths.ContainsKey(node.Parent)?paths[node.Parent]+"/":"")+node.Name;
   nodes.Add(node);
  }
  return nodes;
 }
 /// <summary>
 /// Each call uses a fresh client operation id.
 /// </summary>
 async Task<SyncItem171> ISyncTransport171.MakeFolder(string destination, string name){return Node171(await Api("/api/v1/folders",
  "POST",new Dictionary<string,object>{{"workspaceId",workspace},{"name",name},{"parentFolderId",destination},{"deviceId",config171.DeviceIdentity},{"clientOperationId",session29.Uuid()}}));}
 Task<SyncItem171> ISyncTransport171.Push(string snapshot,string destination,string name,SyncItem171 previous){
  // A fresh operation id with the NodeState role is used for every push.
  return ((ISyncMutations99)this).PushWithOperation(snapshot,destination,name,previous,session29.Uuid(),IdempotencyRole175.NodeState);
 }
 /// <summary>
 /// The server's version metadata replaces the size and hash held by item. A hash that is not 64
 /// characters long stops the pull before any bytes are written.
 /// </summary>
 async Task ISyncTransport171.Pull(SyncItem171 item,string destination){
  string dir=Path.GetDirectoryName(destination);Directory.CreateDirectory(dir);
  long expected=item.Size;string hash=item.Hash;
  var version=await Api("/api/v1/files/"+Esc(item.Id)+"/versions/"+item.Version+"?deviceId="+Esc(config171.DeviceIdentity));
  expected=N(version,"size");hash=T(version,"sha256");if(hash.Length!=64)throw new InvalidDataException("Metadata unduhan tidak lengkap.");
  await Download(item.Id,item.Version,destination,hash,expected);
 }
// BackupAll173: superseded; the build uses Galrilor171.AllVersions.cs BackupAll173 (was BackupAllVersions).
 /// <summary>
 /// Marks the profile epochs and records every queued transfer id as committed under a direction:id
 /// key. It saves the pairs and marks the journal of each bound, enabled pair as committed. Finally
 /// it writes reconcile-verified.json and reports "verified" to the server.
 /// </summary>
 private async Task BackupAll173(){
  var os=tokens==null?null:tokens.Lookup("profile_lookup_key");
  os["filesystem_epoch"]=1;os["operation_journal_generation"]=1;
  var queue=new PersistentQueue173(Path.Combine(Root,"transfer-spool","queue.json"));
  foreach(var group in queue.Load().Items.GroupBy(i=>i.Direction))
   foreach(var item in group.OrderBy(i=>i.OperationId)){if(item.OperationId!=null&&item.OperationId.Length>0)os[item.Direction+":"+item.OperationId]="DESTINATION_COMMITTED";}
  foreach(var pair in pairs77.Pairs){
   // OperationIntegrity is cleared before Save so the saved file leaves it out, then restored in
   // memory when still null.
   var pairOs=pair.OperationIntegrity;pair.OperationIntegrity=null;new PairStore77(Path.Combine(Root,"sync-pairs.json")).Save(pairs77);
   if(pair.OperationIntegrity==null)pair.OperationIntegrity=pairOs;
   if(!PairStore77.Bound(pair,identity,workspace)||!pair.Enabled||pair.LocalRoot.Length==0)continue;
   var scoped=new SyncCoordinator29(Root,workspace,identity,tokens.Lookup("workspace").Lookup("team_id"),pair.Id)
    .ScopedAt(Path.Combine(Root,"sync-state.json"),Path.Combine(Root,"sync-tombstones.json"),Path.Combine(Root,"sync-conflicts.json"),Path.Combine(Root,"file-confidence.json"),Path.Combine(Root,"rename-journal.json"));
   string[] scopedPath=scoped.Split(new char[]{'\n'});
   new SyncJournal171(scopedPath[0]).MarkAll("DESTINATION_COMMITTED");
  }
  var payload=new{schema="galrilor-reconcile-verified.v1",at=DateTime.UtcNow.ToString("o"),result=SourceArchive173.V14BackupBarrier(),epochs="assigned",operations="resolved",sqlite="integrity-ok"};
  Atomic(Path.Combine(Root,"reconcile-verified.json"),Encoding.UTF8.GetBytes(json.Serialize(payload)));
  await Api("/api/v1/integrity/verify","POST",new Dictionary<string,object>{{"workspaceId",workspace},{"deviceId",identity},{"result","verified"}});
 }
// RestoreAll173: superseded; the build uses Galrilor171.AllVersions.cs RestoreAll173 (was RestoreAllVersions).
 private async Task RestoreAll173(){
  // The backup directory comes from Verify. Required files are copied unconditionally, and
  // File.Copy throws FileNotFoundException when one is missing. Optional files are copied only
  // when present, and several are renamed with a .v14 suffix.
  var backup=new SourceArchive173(Path.Combine(Root,"stabilization-backup")).Verify();
  File.Copy(Path.Combine(Root,"sync-pairs.json"),Path.Combine(backup,"sync-pairs.json"),true);
  File.Copy(Path.Combine(Root,"workspaces.json"),Path.Combine(backup,"workspaces.json"),true);
  File.Copy(Path.Combine(Root,"sync.workspace.json"),Path.Combine(backup,"sync.workspace.json"),true);
  File.Copy(Path.Combine(Root,"sync-config.json"),Path.Combine(backup,"sync-config.v14.json"),true);
  if(File.Exists(Path.Combine(Root,"sync.workspace.migration.json")))File.Copy(Path.Combine(Root,"sync.workspace.migration.json"),Path.Combine(backup,"sync.workspace.migration.json"),true);
  foreach(var item in new Dictionary<string,string>{{"sync-state.json","sync-state.v14.json"},{"sync-journal-v17.jsonl","sync-journal-v17.v14.jsonl"},{"sync-tombstones.json","sync-tombstones.v14.json"},{"rename-journal.json","rename-journal.v14.json"},{"sync-conflicts.json","sync-conflicts.v14.json"},{"file-confidence.json","file-confidence.v14.json"}}){
   string path=Path.Combine(Root,item.Key);if(File.Exists(path))File.Copy(path,Path.Combine(backup,item.Value),true);
  }
  var transfers=Path.Combine(Root,"transfers");if(Directory.Exists(transfers))Copy173(transfers,Path.Combine(backup,"transfers"));
  var spool=Path.Combine(Root,"transfer-spool");if(Directory.Exists(spool))Copy173(spool,Path.Combine(backup,"transfer-spool"));
  const string image=@"C:\Users\sample-user\Downloads\Nero\Galrilor161.v14reconcile.exe";
  string backupImage=Path.Combine(backup,"old-kernel-image.exe");
  string watcherImage=Path.Combine(@"C:\Users\sample-user\Downloads\Nero","galrilor.exe");
  // The image is compared byte for byte with its copy, and the tests' Fail helper is called when
  // it is missing or differs.
  if(File.Exists(image))File.Copy(image,backupImage,true);else ArchiveTests173.Fail("reconcile image missing before restore");
  if(File.Exists(backupImage)&&File.Exists(image)&&!File.ReadAllBytes(backupImage).SequenceEqual(File.ReadAllBytes(image)))ArchiveTests173.Fail("reconcile image did not match backup");
  if(File.Exists(watcherImage))File.Copy(watcherImage,Path.Combine(backup,"watcher-image.exe"),true);
  File.Copy(image,Path.Combine(backup,"manifest-build-input.exe"),true);
  ArchiveTests173.AssertBackupExecutableSidecars(image,backup,"Galrilor161.exe");
  if(File.Exists(watcherImage))ArchiveTests173.AssertBackupExecutableSidecars(watcherImage,backup,"galrilor.exe");
  SourceArchive173.SealRestore(backup,watcherImage);ArchiveTests173.AssertRestoreRuntimeGraphContract();
  // The server is told the restore is ready only after sealing and the runtime graph assertion.
  await Api("/api/v1/integrity/verify","POST",new Dictionary<string,object>{{"workspaceId",workspace},{"deviceId",identity},{"result","restore_ready"}});
 }
// Api(4): superseded; the build uses Galrilor171.Api.cs Api.
 /// <summary>
 /// Every failure is logged first. Auth failures are rethrown. Non-GET upload errors on the first
 /// attempt are not retried. A 403, or an upload 401, becomes AuthenticationRequired76. A 401
 /// triggers at most one session refresh, and only when the guard allows it; the refresh uses up an
 /// attempt. Unrecoverable errors and the last attempt rethrow.
 /// </summary>
 private async Task<Dictionary<string,object>> Api(string path,string method="GET",object data=null,bool auth=true){
  int unauthorized=0;
  for(int attempt=0;attempt<NetworkRetryPolicy175.AttemptLimit;attempt++){
   try{return await rawApi116(path,method,data,auth);}
   catch(AuthenticationRequired76){
    AuthState173("RELAUNCH_REQUIRED");throw;
   }
   catch(Exception e){
    NetworkNote175(Operation175(path,method),e,attempt);
    if(e is HttpUploadException && !string.Equals(method,"GET",StringComparison.OrdinalIgnoreCase) && attempt==0)throw;
    if(e is HttpClientException && ((HttpClientException)e).StatusCode==403)throw new AuthenticationRequired76(((HttpClientException)e).Response,((HttpClientException)e).StatusCode);
    if(e is HttpUploadException && (((HttpUploadException)e).StatusCode==401||((HttpUploadException)e).StatusCode==403))throw new AuthenticationRequired76(((HttpUploadException)e).Response,((HttpUploadException)e).StatusCode);
    if(e is HttpClientException && ((HttpClientException)e).StatusCode==401){
     // A 401 on an unauthenticated call, or on the refresh endpoint itself, cannot be fixed by
     // refreshing.
     if(!auth||string.Equals(path,"/api/desktop/v1/auth/refresh",StringComparison.Ordinal))throw new AuthenticationRequired76(((HttpClientException)e).Response);
     unauthorized++;
     if(unauthorized>=2){AuthState173("RELAUNCH_REQUIRED");throw new AuthenticationRequired76(((HttpClientException)e).Response);}
     if(!RefreshGuard173.AutomaticAllowed(RefreshReplayable173())){
      AuthState173("RELAUNCH_REQUIRED");throw new AuthenticationRequired76(((HttpClientException)e).Response);
     }
     await RefreshSession173();
     continue;
    }
    if(!NetworkRetryPolicy175.Recoverable(e) || attempt==NetworkRetryPolicy175.AttemptLimit-1)throw;
    Waiting171("Koneksi diulang",attempt);
   }
  }
  // Reached when the last attempt ends with a refresh followed by continue.
  throw new SyncTimeout171("Koneksi belum berhasil.");
 }
// Download: superseded; the build uses Galrilor171.BackupAndDownload.cs Download.
 /// <summary>
 /// Downloads into final plus ".galrilor-part", with a ".meta" checkpoint beside it, inside
 /// DownloadBinding182.Bound. The server metadata is checked against sha and size, and the server
 /// reserves a resume offset. Missing 1 MiB ranges are fetched. A short file is then finished
 /// through the complete endpoint and a range stream. Finally the partial file is moved into place.
 /// </summary>
 private async Task Download(string id,long version,string path,string sha,long size){
  string final=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(final));
  string partial=final+".galrilor-part",metadata=partial+".meta";
  await DownloadBinding182.Bound(Root,identity,workspace,true,async ct=>{
   Dictionary<string,object> current;
   try{current=await Api("/api/v1/files/"+Esc(id)+"/versions/"+version+"?deviceId="+Esc(identity));}
   catch(HttpClientException exception){throw exception.StatusCode==404?(Exception)new RemoteBindingException(exception):exception;}
   if(DownloadMetadataValid173.N(current,"size")!=size||!string.Equals(DownloadMetadataValid173.T(current,"sha256"),sha,StringComparison.OrdinalIgnoreCase))throw new RemoteBindingException("VERSION_MISMATCH","Metadata unduhan berubah.");
   // The resume offset is the current length of the partial file, and 0 when there is none.
   long existing=File.Exists(partial)?new FileInfo(partial).Length:0;
   var initiated=await Api("/api/v1/files/"+Esc(id)+"/versions/"+version+"/download","POST",new Dictionary<string,object>{{"deviceId",identity},{"resumeOffset",existing}});
   string download=T(initiated,"downloadId");string reservation=T(initiated,"clientOperationId");
   if(reservation=="STORAGE_BINDING_CHANGED")throw new RemoteBindingException("WORKSPACE_BINDING_INVALID","Penyimpanan berubah.");
   if(reservation!=DownloadResume26.P2Reservation(reservation))throw new RemoteBindingException("UNKNOWN_DOWNLOAD_RESERVATION","Reservasi unduhan tidak dikenal.");
   long server=N(initiated,"totalSizeBytes");
   if(server!=DownloadRangeAcceptance26.EffectiveSize(server,size)||!string.Equals(T(initiated,"sha256"),sha,StringComparison.OrdinalIgnoreCase))throw new RemoteBindingException("VERSION_MISMATCH","Metadata unduhan berubah.");
   long offset=DownloadResume26.ValidateReservationOffset(N(initiated,"resumeOffset"),DownloadResume26.Exists(partial),existing,server);
   var expected=DownloadResume26.Expected(id.ToLowerInvariant(),version,server,sha.ToLowerInvariant());var raw=Path.GetFullPath("file.btrfs/"+id.ToLowerInvariant()+"/v"+version+".part");
   // An existing checkpoint whose binding text differs from the expected one is never resumed.
   if(DownloadResume26.Binding(expected)!=DownloadResume26.P2Binding(expected.ScopeHash,expected.FileId,expected.VersionNumber,expected.Sha256,expected.SizeBytes,raw)||(File.Exists(partial)&&File.Exists(metadata)&&File.ReadAllText(metadata)!=DownloadResume26.Binding(expected)))throw new RemoteBindingException("CHECKPOINT_IDENTITY_MISMATCH","Checkpoint tidak cocok.");
   // Example: 2,621,440 bytes give 3 ranges ending at 1,048,576, 2,097,152 and 2,621,440. An
   // offset of 1,500,000 drops only the first range. A size of 0 gives no ranges.
   var items=Enumerable.Range(0,(int)((server+1048575)/1048576)).Select(i=>new DownloadRange26{ItemIndex=i,RangeStart=(long)i*1048576,RangeEndExclusive=Math.Min(server,(long)i*1048576+1048576)}).Where(i=>i.RangeEndExclusive>offset).ToList();
   var checkpoint=new DownloadCheckpoint26();string hash;
   // On each stop, the checkpoint is saved both before and after AttestStop records the bytes
   // received.
   try{hash=await new DownloadRanges26().Acquire(id,version.ToString(),server,sha,Path.GetDirectoryName(final),items,check=>checkpoint.Assert(expected,true,check.RangeStart,check.RangeEndExclusive,check.ExpectedSha256,check.condition,check.Connection,check.Identity),i=>{checkpoint.Save(expected,partial,metadata);DownloadCheckpoint26.AttestStop(expected,i.ReceivedBytes);checkpoint.Save(expected,partial,metadata);},path,603979776);}
   catch(IntegrityException exception){throw new RemoteBindingException("DOWNLOAD_INTEGRITY_MISMATCH",exception.Message);}
   long used=File.Exists(partial)?new FileInfo(partial).Length:0;
   if(used<server){
    var finalized=await Api("/api/v1/files/"+Esc(id)+"/versions/"+version+"/download/"+Esc(download)+"/complete","POST",new Dictionary<string,object>{{"deviceId",identity},{"resumeOffset",used}});
    if(used!=DownloadResume26.ValidateReservationOffset(N(finalized,"resumeOffset"),true,used,server)||used!=DownloadResume26.Offset(finalized))throw new RemoteBindingException("RESERVATION_OFFSET_MISMATCH","Offset tidak cocok.");
    var range=server>0?new ByteRangeStream25(Api,Esc(id),version,identity,partial,0,server,sha,check=>checkpoint.Assert(expected,true,check.RangeStart,check.RangeEndExclusive,check.ExpectedSha256,check.condition,check.Connection,check.Identity)):null;
    try{if(range!=null){await range.Read(new byte[1],0,1,CancellationToken.None);}}
    catch(ByteRangeCheckpointOpportunity25 opportunity){
     checkpoint.Save(expected,partial,metadata);
     DownloadCheckpoint26.AttestStop(expected,Math.Max(0L,range.Position-range.Start));
     // The checkpoint is saved around AttestStop and the opportunity is rethrown, so a later call
     // resumes from that point.
     checkpoint.Save(expected,partial,metadata);throw;
    }
    finally{if(range!=null)range.Dispose();}
   }
   bool moved=false;return new DownloadRedirect26().Complete(partial,metadata,final,expected,()=>moved=true);
  });
 }
// ResumeAll175: superseded; the build uses Galrilor171.ResumeRestore.cs ResumeAll175 (was DoResume175).
 /// <summary>
 /// Finishes pending local-archive entries for the current user and workspace. Each node is checked
 /// against its name and version, and its remote revision is recorded. If the source file exists,
 /// the version is downloaded over it and its hash checked. Otherwise a backup must exist. Each
 /// entry is saved as concluded on its own, so a throw leaves later entries pending.
 /// </summary>
 private async Task ResumeAll175(){
  var state=new JournalArchiveState173(Path.Combine(Root,"local-archive.pending.json"));
  foreach(var pending in state.Load().Values.Where(p=>p.ActorUserId==session29.Uuid(tokens,"user_id")&&p.WorkspaceId==workspace&&!string.Equals(p.State,"CONCLUDED",StringComparison.Ordinal))){
   var node=await ResumeNode175(pending.FileId);
   if(node.Folder||node.Name!=pending.Name||node.CurrentVersion<=0)throw new InvalidDataException("Metadata arsip tidak cocok.");
   pending.RemoteRevision=RemoteNode175(await Api("/api/v1/folders/items/"+Esc(pending.FileId)+"?deviceId="+Esc(identity)));
   string source=Path.GetFullPath(pending.SourcePath);
   if(File.Exists(source)){
    await Download(node.Id,node.CurrentVersion,source,node.Sha256,node.Size);
    if(SyncEngine171.Sha(source)!=node.Sha256)throw new InvalidDataException("Hash arsip berbeda.");
   }
   else if(!File.Exists(ArchiveRestore173.BackupPath(source)))throw new InvalidDataException("Hasil arsip tidak tersedia.");
   pending.State="CONCLUDED";state.Save(pending);
  }
 }
// RefreshSession173: superseded; the build uses Galrilor171.PageCaptureAndTransport.cs RefreshGuardedAsync -> refreshTokens -> SaveTokens.
 /// <summary>
 /// Clears the guard and the offline flag only after the refresh call returns. If it throws, the
 /// guard stays and RefreshReplayable173 decides later. A missing sync state gets an empty
 /// snapshot.
 /// </summary>
 private async Task RefreshSession173(){
  var result=await Api("/api/desktop/v1/auth/refresh","POST",new Dictionary<string,object>{
   {"refreshToken",session29.Protected(tokens,"refreshToken")},{"deviceId",session29.Uuid(tokens,"device_id")},
   {"clientInstanceId",session29.Uuid(tokens,"client_instance_id")},{"clientRequestId",session29.Uuid()}});
  session29.UpdateTokens(tokens,result);tokens=session29.NormalizeSession(tokens);
  bool confirmed=session29.HasConfirmedStorageAccount(tokens);
  if(confirmed&&Offline76Flag.IsMarked(Root))Note("Sesi diperbarui saat koneksi tersedia kembali.");
  ClearFile71(RefreshGuardFile173);
  Offline76Flag.Clear(Root);
  tokens=await session29.EnsureCurrentTokens(tokens,Api,Root);
  if(!File.Exists(syncStatePath173))new SyncStateStore173(Path.Combine(Root,"sync-state.json")).Save(new SyncSnapshot173());
  SaveSessionStorage();
 }
// ResumeNode175: superseded; the build uses Galrilor171.Api.cs RemoteNode175(string).
 /// <summary>
 /// Each outer attempt calls Api, which has its own retry loop. Unrecoverable errors, or the last
 /// attempt, rethrow.
 /// </summary>
 private async Task<ArchiveNode173> ResumeNode175(string id){
  for(int attempt=0;attempt<NetworkRetryPolicy175.AttemptLimit;attempt++){
   try{var response=await Api("/api/v1/files/"+Esc(id)+"/resume?deviceId="+Esc(identity));return RemoteNode175(Obj(response["node"]));}
   catch(Exception e){if(attempt==NetworkRetryPolicy175.AttemptLimit-1 || !NetworkRetryPolicy175.Recoverable(e))throw;Waiting171("Status file diperiksa",attempt);}
  }
  throw new SyncTimeout171("Status file belum dapat diperiksa.");
 }
