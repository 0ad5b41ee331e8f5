/*
 * Lets the user open one selected cloud photo in a modal editor and prepares cached copies of
 * cloud files for Explorer requests. EditSelectedPhoto80 rechecks the account, confirms the
 * fetched node's id, takes a copy from the shared cache, decodes it off the UI thread, and
 * disposes the PhotoState80 once the editor closes. Each editor window has one
 * PhotoEditorSession80, and its handlers share that session's state and its saving flag.
 * OpenExplorer82 can be called from any thread: it moves the work onto the UI thread, holds the
 * busy flag while it runs, and reports the result through a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web;
using DokanNet;
using FileAccess = DokanNet.FileAccess;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
 sealed class PhotoEditorSession80
 {
  public Form form;
  /// <summary>
  /// True while a save runs in the background. It blocks edits and Escape, disables every control,
  /// and cancels closing the window.
  /// </summary>
  public bool saving;
  public TableLayoutPanel shell;
  public Label heading;public Label hint;public PhotoCanvas80 canvas;public Label status;
  public Button crop;public Button undo;public Button save;public Button reset;public Button[] all;
  public Action update;public Action<Action> edit;public Galrilor171 owner;public PhotoState80 state;
  /// <summary>
  /// When set, edit errors are rethrown, save and close do nothing, and closing never asks the
  /// user.
  /// </summary>
  public bool fixture;
  /// <summary>
  /// All buttons are enabled first, then crop, undo and reset are narrowed. For example, with an
  /// empty selection Crop stays disabled even when nothing is saving.
  /// </summary>
  public void UpdateView(){
   form.Text=(state.Dirty?"* ":"")+"Editor foto GalriLor · "+state.Document.Name;
   status.Text=state.Image.Width+" × "+state.Image.Height+" piksel · "+(state.Dirty?"Perubahan belum disimpan":"Tidak ada perubahan yang belum disimpan")+(canvas.Selection.IsEmpty?"":" · Pilihan "+canvas.Selection.Width+" × "+canvas.Selection.Height)+" · Urungkan: satu langkah";
   foreach(Button b in all)b.Enabled=!saving;
   crop.Enabled=!saving&&!canvas.Selection.IsEmpty;undo.Enabled=!saving&&state.CanUndo;reset.Enabled=!saving&&state.CanReset;canvas.Enabled=!saving;
  }
  /// <summary>
  /// The canvas and view update only after the operation succeeds, so an operation that throws
  /// leaves the displayed photo unchanged.
  /// </summary>
  public void ApplyEdit(Action operation){
   if(saving)return;
   try{operation();canvas.Photo=state.Image;update();}
   catch(Exception e){if(fixture)throw;MessageBox.Show(form,e.Message,"Foto belum diubah",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
  }
  public void RotateLeft(object s,EventArgs e){edit(delegate{state.Transform(RotateFlipType.Rotate270FlipNone);});}
  public void RotateRight(object s,EventArgs e){edit(delegate{state.Transform(RotateFlipType.Rotate90FlipNone);});}
  public void FlipHorizontal(object s,EventArgs e){edit(delegate{state.Transform(RotateFlipType.RotateNoneFlipX);});}
  /// <summary>
  /// Rotate180FlipX gives the same result as a vertical flip.
  /// </summary>
  public void FlipVertical(object s,EventArgs e){edit(delegate{state.Transform(RotateFlipType.Rotate180FlipX);});}
  public void CropClicked(object s,EventArgs e){edit(delegate{state.Crop(canvas.Selection);});}
  public void UndoClicked(object s,EventArgs e){edit(state.Undo);}
  public void ResetClicked(object s,EventArgs e){edit(state.Reset);}
  public void SelectionChanged(object s,EventArgs e){update();}
  public void CloseClicked(object s,EventArgs e){if(!fixture)form.Close();}
  /// <summary>
  /// Exceptions are caught inside this method, which matters because it is async void. The excluded
  /// folders are the sync pair roots, Root and the photos folder. The state is marked saved only
  /// after the write succeeds.
  /// </summary>
  public async void SaveClicked(object s,EventArgs e)
  {
   if(fixture||saving)return;
   SaveFileDialog picker=new SaveFileDialog();
   picker.Title="Simpan salinan foto baru";picker.FileName=Path.GetFileNameWithoutExtension(state.Document.Name)+"-edit";
   picker.Filter="PNG (*.png)|*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg";picker.DefaultExt="png";
   picker.AddExtension=true;picker.OverwritePrompt=false;picker.CheckPathExists=true;
   using(picker){
    if(picker.ShowDialog(form)!=DialogResult.OK)return;
    saving=true;update();
    try{
     string[] excluded;
     if(owner.pairsFault77)throw new IOException("Daftar pasangan sinkronisasi perlu diperiksa sebelum memilih lokasi salinan.");
     excluded=owner.pairs77.Pairs.Select(delegate(SyncPair171 p){return p.LocalRoot;}).Concat(new string[]{Root,owner.photos182.Folder}).ToArray();
     // The clone gives the background thread its own bitmap, and it is disposed once the write
     // finishes.
     using(Bitmap snapshot=(Bitmap)state.Image.Clone())await Task.Run(delegate{PhotoExport80.SaveCopy(picker.FileName,snapshot,excluded);});
     state.Saved();
     MessageBox.Show(form,"Salinan foto tersimpan:\n"+picker.FileName+"\n\nGunakan Unggah file setelah menutup editor jika ingin mengunggahnya.","Salinan foto tersimpan",MessageBoxButtons.OK,MessageBoxIcon.Information);
    }catch(Exception ex){MessageBox.Show(form,ex.Message+"\n\nHasil edit tetap tersedia di jendela ini.","Salinan belum tersimpan",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    finally{saving=false;update();}
   }
  }
  /// <summary>
  /// PerformClick means the shortcuts obey each button's enabled state.
  /// </summary>
  public void EditorKeyDown(object s,KeyEventArgs e){
   if(e.Control&&e.KeyCode==Keys.S){e.SuppressKeyPress=true;save.PerformClick();return;}
   if(e.Control&&e.KeyCode==Keys.Z){e.SuppressKeyPress=true;undo.PerformClick();return;}
   if(e.KeyCode==Keys.Escape&&!saving){canvas.ClearSelection();e.SuppressKeyPress=true;}
  }
  /// <summary>
  /// The prompt defaults to Cancel, so pressing Enter keeps the unsaved edits.
  /// </summary>
  public void EditorClosing(object s,FormClosingEventArgs e){
   if(fixture)return;
   if(saving){e.Cancel=true;return;}
   if(state.Dirty&&MessageBox.Show(form,"Perubahan belum disimpan ke PC. Tutup editor dan buang perubahan ini?","Perubahan belum disimpan",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)e.Cancel=true;
  }
  /// <summary>
  /// The state itself is disposed by the method that opened the editor.
  /// </summary>
  public void EditorClosed(object s,FormClosedEventArgs e){canvas.Photo=null;}
  /// <summary>
  /// The wrap width is the client width minus horizontal padding and Px29(8), but never less than
  /// Px29(180). MaximumSize is assigned only when it has changed.
  /// </summary>
  public void ShellLayout(object s,LayoutEventArgs e){int wrap=Math.Max(owner.Px29(180),shell.ClientSize.Width-shell.Padding.Horizontal-owner.Px29(8));foreach(Label l in new Label[]{heading,hint,status})if(l.MaximumSize.Width!=wrap)l.MaximumSize=new Size(wrap,0);}
 }

 async Task EditSelectedPhoto80()
 {
  if(list.SelectedItems.Count!=1)throw new IOException("Pilih satu foto pada File saya.");
  Dictionary<string,object> remote=(Dictionary<string,object>)list.SelectedItems[0].Tag;
  if(B(remote,"folder"))throw new IOException("Pilih foto, bukan folder.");
  string id=T(remote,"id");
  // These are captured before Session() runs, so a switch of account or workspace during that
  // await is caught on the next check.
  string identity=this.identity;
  string workspace=this.workspace;
  await Session();
  if(this.identity!=identity||this.workspace!=workspace)throw new IOException("Akun berubah. Pilih kembali foto dari akun aktif.");
  Dictionary<string,object> node=await Api("/api/v1/files/"+Uri.EscapeDataString(id)+"/","GET",null,true);
  // Rejects a response whose node id differs from the id selected in the list.
  SyncItem171 remoteItem=Node171(node);if(remoteItem.Id!=id)throw new IOException("Identitas foto cloud berbeda.");
  CloudFile78 file=CloudDescriptor78(remoteItem,identity,workspace);PhotoDocument80.CheckSource(file);Note("Menyiapkan foto terverifikasi: "+file.Name);
  // This download is not cancellable, and RefreshQuotaLabels88 is passed as the progress
  // callback.
  CloudCopy78 copy=await Cache78().Get(file,delegate{return AuthorizeCloud78(file);},delegate(string path){return DownloadExplorer82(file,path,CancellationToken.None);},new Action(RefreshQuotaLabels88));
  // Decoding happens on the thread pool so the form stays responsive.
  PhotoState80 state=await Task.Run(new Func<PhotoState80>(delegate{return new PhotoState80(PhotoDocument80.ReadVerified(copy));}));
  try{
   // The binding is checked again because the account could have changed while the copy loaded.
   CheckCloudBinding78(file);
   Form editor=PhotoEditorView80(state,false);
   try{ApplyTheme29(editor);editor.ShowDialog(this);}
   finally{editor.Dispose();}
  }finally{state.Dispose();}
  Note("Editor foto ditutup. Salinan yang disimpan ke PC tidak diunggah oleh editor.");
 }
/// <summary>
/// Returns the cached copy's path, or fails if the app is closed, another operation is running, or
/// cancellation is requested.
/// </summary>
public async Task<string> OpenExplorer82(CloudFile78 file,CancellationToken cancellation)
{
 TaskCompletionSource<string> result=new TaskCompletionSource<string>();
 // BeginInvoke needs a window handle, so a closed or closing form fails here. Cancellation
 // completes the result at once, even if the UI work is still queued.
 using(cancellation.Register(delegate{result.TrySetCanceled();})){if(IsDisposed||Disposing||!IsHandleCreated)throw new IOException("Aplikasi GalriLor sudah ditutup.");
 BeginInvoke(new Action(async delegate{
  bool started=false;string copyPath=null;Exception failure=null;
  try{
   // started is set only after busy is taken, so the finally block releases only a busy flag this
   // call acquired.
   try{cancellation.ThrowIfCancellationRequested();if(busy)throw new IOException("GalriLor sedang menjalankan operasi lain. Buka file lagi setelah selesai.");busy=true;started=true;foreach(Button b in buttons)b.Enabled=false;Update29();
    // progress throws on cancellation and rechecks the cloud binding. It runs before and after the
    // download and is also passed to the cache.
    Action progress=delegate{cancellation.ThrowIfCancellationRequested();CheckCloudBinding78(file);};progress();CheckExplorerLocation82();Note("Menyiapkan isi Explorer: "+file.Name);
    CloudCopy78 copy=await Cache78().Get(file,delegate{return AuthorizeCloud78(file);},delegate(string path){return DownloadExplorer82(file,path,cancellation);},progress);
    progress();copyPath=copy.Path;
   }catch(Exception e){failure=e;}
  }finally{if(started){busy=false;foreach(Button b in buttons)b.Enabled=true;Update29();}}
  // The result is completed on the thread pool so the caller's continuations do not run inline on
  // the UI thread.
  await Task.Run(delegate{if(failure!=null)result.TrySetException(failure);else result.TrySetResult(copyPath);});
 }));
 return await result.Task.ConfigureAwait(false);}
}
}
