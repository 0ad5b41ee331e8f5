/*
 * Superseded copies from Galrilor171.SyncSettingsPage.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// RegisterComputerMetadata118: superseded; the build uses Galrilor171.RegistrationAndMutations.cs RegisterComputerMetadata118.
 /// <summary>
 /// A registration failure whose message contains "404" falls back to the workspace connect call,
 /// with the workspace name escaped; any other HTTP error is rethrown.
 /// </summary>
 async Task<Dictionary<string,object>> RegisterComputerMetadata118(object body,CancellationToken cancellation){try{return await Json171(SignedJsonRequest171("POST",body,null,null,"system/machines/register"),cancellation).ConfigureAwait(false);}catch(HttpRequestException error){if(error.Message.IndexOf("404",StringComparison.Ordinal)<0)throw;return await Json171(SignedJsonRequest171("POST",body,null,null,"workspaces/"+Uri.EscapeDataString(workspace)+"/connect"),cancellation).ConfigureAwait(false);}}
// ReadFeatures99: superseded; the build uses Galrilor171.RegistrationAndMutations.cs ReadFeatures99 (was RefreshFeature99).
 async Task ReadFeatures99() {
  // Nothing is fetched in preview or without a workspace, so the stored flags file keeps its last
  // contents.
  if(previewMode182||workspace==null) return;
  var data = await Json171(Request171("GET", remote:"system/feature-flags"), default(CancellationToken)).ConfigureAwait(false);
  // The response is re-serialized and stored as returned, without checking its content here.
  FeatureFlags99.Store(Path.Combine(Root, "feature-flags-99.json"), json.Serialize(data));
}
// ISyncMutations99.TrashUnchanged99: superseded; the build uses Galrilor171.RegistrationAndMutations.cs ISyncMutations99.TrashUnchanged99 (was GoneHome).
 async Task ISyncMutations99.TrashUnchanged99(SyncItem171 item){
  // Refuses unless the item is not ignored and its local and remote kind and hash still match, so
  // nothing is sent for an item edited since approval.
  if(item.Ignored||!SyncEngine171.Equal171(item.LocalKind,item.RemoteKind)||!SyncEngine171.Equal171(item.LocalHash,item.RemoteHash))throw new InvalidOperationException("item changed before approved remove");
  string path=SyncEngine171.Combine171(parent,item.Name);var response=await Json171(Request171("POST",remote:"drive/file/revision",body:RevisionBody99(item,"trash")),default(CancellationToken)).ConfigureAwait(false);
  // The server's receipt must confirm a trash of the same path; otherwise the call throws even
  // though the request was sent.
  if(!ReceiptMatches182("trash",path,response))throw new InvalidOperationException("remote remove receipt mismatch");
 }
// ISyncMutations99.MoveUnchanged99: superseded; the build uses Galrilor171.RegistrationAndMutations.cs ISyncMutations99.MoveUnchanged99 (was MoveHome).
 async Task<SyncItem171> ISyncMutations99.MoveUnchanged99(SyncItem171 item,string parent,string name){
  // Same unchanged-item check as trash, applied before any rename request is sent.
  if(item.Ignored||!SyncEngine171.Equal171(item.LocalKind,item.RemoteKind)||!SyncEngine171.Equal171(item.LocalHash,item.RemoteHash))throw new InvalidOperationException("item changed before approved rename");
  // from and to share the same parent and differ only in name; parent and name are also sent as
  // the new location.
  string from=SyncEngine171.Combine171(parent,item.Name),to=SyncEngine171.Combine171(parent,name);var response=await Json171(Request171("POST",remote:"drive/file/revision",body:RevisionBody99(item,"move",parent,name)),default(CancellationToken)).ConfigureAwait(false);
  // A matching receipt must name both the old and the new path. The returned item is built from
  // the server response, not from the input item.
  if(!ReceiptMatches182("move",from,response,to))throw new InvalidOperationException("remote rename receipt mismatch");return PairItem182(response);
 }
