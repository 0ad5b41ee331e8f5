/*
 * Superseded copies from Galrilor171.FileListAndPhotoSettings.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// CyclePhotos182: superseded; the build uses Galrilor171.PhotoUploadAndPairs.cs CyclePhotos182.
/// <summary>
/// Passes RunAsync a message mapper that swaps in the network message while the network is held, a
/// predicate that stays true only while backup may continue, and a progress callback marshalled to
/// the UI thread through BeginInvoke. A cancelled outcome only refreshes the label and skips the
/// save. A certificate stop halts the timer and shows a warning. A positive TooLarge count shows
/// its own warning.
/// </summary>
private async Task CyclePhotos182(){var outcome=await PhotoBackup186.RunAsync(client,workspace,workspaceName,Root,photos182,identity,message=>NetworkHeld76()?NetworkGate76.Message(networkGate76.State()):message,()=>photos182.Enabled&&!IsDisposed&&!PhotoTransfersPaused76&&!NetworkHeld76(),()=>this.BeginInvoke(new Action(delegate{SavePhotos182();UpdatePhotos182();})));if(outcome.Cancelled){if(!IsDisposed)UpdatePhotos182();return;}SavePhotos182();UpdatePhotos182();if(outcome.CertificateStop){photoTimer182.Stop();if(!IsDisposed)BeginInvoke(new Action(delegate{MsgBox183.Show(this,"Foto otomatis dihentikan karena sesi keamanan atau sertifikat tidak valid. Login ulang, pastikan waktu sistem benar, lalu tekan Lanjutkan foto.","Pemindaian foto dihentikan",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);}));return;}if(outcome.TooLarge>0 && !IsDisposed)BeginInvoke(new Action(delegate{MsgBox183.Show(this,outcome.TooLarge+" file foto tidak otomatis dibatalkan agar server lama GalriLor tetap aman. Kompres atau pindahkan file tersebut lalu susun ulang folder foto agar batas terbaru dapat dicoba.","Foto belum dapat dibatalkan",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);}));}
