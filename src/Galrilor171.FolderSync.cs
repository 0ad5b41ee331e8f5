/*
 * Part of the main form for folder sync: the rename capability of the transport (RenameItem99),
 * the stop test and report predicates SyncNow171 hands to PairStore77.Run, the engine's save
 * callback, the folder-pairs window "Kelola folder backup" (the Preferences window, refreshed by
 * Update29 and checked by the preview), the computer-folder
 * menu actions, and the small helpers the conflict window uses (its records, the certainty of a
 * record, leaf names, the radio/apply state, sizing and centring, and SetWindowPos, which runs
 * only on Windows).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
 Task<SyncItem171> IRenameTransport182.RenameUnchanged(SyncItem171 e,string n){return RenameItem99(e,n);}

 // SYNC77: PairStore77.Run stops before the next pair on a saved-state fault, a yield or an exit.
 bool SyncStopRequested77(){return pairsFault77||syncYield100||exitRequested107;}
 static bool HasFailure171(SyncReport171 r){return r.Status=="RETRY_PENDING"||r.Status=="ROOT_UNAVAILABLE";}
 /// <summary>A paused pair, items still waiting for the server, or a failure ask for an early next round.</summary>
 static bool NeedsFollowUp171(SyncReport171 r){return r.Status=="PAUSED"||r.Status=="WAITING_SERVER"||r.Pending100>0||HasFailure171(r);}
 /// <summary>The engine's save callback after a journal change: the pairs file is written at once.</summary>
 void SyncChanged171(){SavePairs77();}

 /// <summary>"open" opens the computer folder, "pause"/"resume" flip it through ToggleSelected77.</summary>
 async Task MenuComputerFolder170(string pairId,string action){var pair=pairs77.Pairs.FirstOrDefault(p=>p.PairId==pairId);if(pair==null)throw new IOException("Folder tidak lagi terdaftar.");syncPair=pair;if(action=="open")await OpenLocalFolder(false);else if((action=="pause")==pair.Enabled)ToggleSelected77();}
 IEnumerable<string> paths87(){return KnownComputer118().Select(k=>k.Value);}
 /// <summary>Computer folders are applied to the window when they lie in the user's profile.</summary>
 string GroupPath96(){return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);}
 void SafeApplyPair(SyncPair171 pair){try{syncPair=pair;WatchPairs77();nextSync=DateTime.UtcNow;UpdateSync171();Update29();}catch(Exception ex){Note(ex.Message);}}
 IEnumerable<string> Paths171(){return pairs77.Pairs.Where(p=>PairStore77.Bound(p,identity,workspace)).Select(p=>p.LocalRoot);}

 // PAIRS77 window.
 Form PairsView77(){return Preferences();}
 /// <summary>Rebuilds the pairs window's list through the refresh that Preferences keeps in its Tag.</summary>
 void RefreshPairsView77(Form form){var refresh=form.Tag as Action;if(refresh!=null&&!form.IsDisposed)refresh();}
 /// <summary>Preview self-check: the list and the eight buttons are visible and not clipped; returns 2.</summary>
 static int ValidatePairsView77(Form form){var list=Desc41(form).OfType<ListView>().SingleOrDefault();if(list==null||!list.Visible||list.Columns.Count!=3)throw new Exception("PAIRS_LIST_LAYOUT");var buttons=Desc41(form).OfType<Button>().Where(x=>x.Visible&&x.Parent==list.Parent).ToArray();if(buttons.Length!=8||buttons.Any(b=>TextRenderer.MeasureText(b.Text,b.Font).Width+8>b.Width))throw new Exception("PAIRS_BUTTON_CLIP");return 2;}

 // CONFLICT window helpers.
 List<ConflictRecord41> Records41(SyncPair171 pair){return ConflictStore41.Read(pair).Records.Where(r=>r.Status=="OPEN").ToList();}
 /// <summary>Certain when the original still holds the cloud version and the copy this computer's, as Resolve requires.</summary>
 bool IsCertain141(SyncPair171 pair,ConflictRecord41 record){try{if(pair==null)return false;string original=SyncEngine171.LocalPath(pair.LocalRoot,record.Original),copy=SyncEngine171.LocalPath(pair.LocalRoot,record.Copy);return File.Exists(original)&&File.Exists(copy)&&SyncEngine171.HashFile(original)==record.RemoteHash&&SyncEngine171.HashFile(copy)==record.LocalHash;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
 static string LeafName83(string path){return SyncEngine171.FileName(path??"");}
 /// <summary>Restyles the conflict windows' choice cards after the checked radio and enables Terapkan only with one selected record.</summary>
 void RefreshFamilyState126(){foreach(Form form in Application.OpenForms.Cast<Form>().Where(f=>f.Text=="GalriLor · Konflik file").ToArray()){foreach(var radio in Desc41(form).OfType<RadioButton>())if(radio.Parent!=null)radio.Parent.Tag=radio.Checked?"cardActive126":"cardLine126";var rows=Desc41(form).OfType<ListView>().FirstOrDefault();var apply=Desc41(form).OfType<Button>().FirstOrDefault(b=>b.Text=="Terapkan");if(apply!=null)apply.Enabled=!previewMode182&&rows!=null&&rows.Items.Cast<ListViewItem>().Count(i=>i.Selected)==1;ApplyTheme29(form);}}
 Size Minimum186(Size logical){Rectangle area=Screen.PrimaryScreen.WorkingArea;Size size=Size29(logical.Width,logical.Height);return new Size(Math.Min(size.Width,area.Width),Math.Min(size.Height,area.Height));}
 void Center186(Form form,int width,int height){Rectangle area=Screen.FromControl(form).WorkingArea;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(area.Left+Math.Max(0,(area.Width-width)/2),area.Top+Math.Max(8,(area.Height-height)/2));}
 [DllImport("user32.dll",EntryPoint="SetWindowPos")] static extern bool SetWindowPos186(IntPtr hWnd,IntPtr after,int x,int y,int cx,int cy,int flags);
 /// <summary>user32 exists only on Windows; elsewhere the managed sizing that follows the call does the work.</summary>
 static bool SetWindowPos(IntPtr hWnd,IntPtr after,int x,int y,int cx,int cy,int flags){if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return false;return SetWindowPos186(hWnd,after,x,y,cx,cy,flags);}
}
