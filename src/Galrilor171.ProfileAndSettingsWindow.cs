/*
 * Builds the profile popover and the paged settings window, runs layout checks over a finished
 * form, and refreshes the tray's activity lists. Both windows are assembled from shared helpers
 * such as Body29, Card83, Row126 and Button29. Menu rows route their actions through ShowTask29,
 * which opens other windows or pages. Settings keeps one show closure that clears and rebuilds the
 * content pane for each page. ValidateDesign83 and ValidateViewport831 walk the controls Desc41
 * returns and throw coded exceptions on the first violation; otherwise they return how many checks
 * passed.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Http;
using System.Runtime.Versioning;
using DokanNet;
using System.Web.Script.Serialization;
using System.Linq;
public sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
Form Profile83(){
// The popover is fixed at 380 by 700, and every child below is stacked into the single body panel.
var f=Popover126("GalriLor · Menu profil",new Size(380,700));
var stack=Body29(false);stack.Padding=Pad29(11);stack.Tag="bg126";
f.Controls.Add(stack);
var back=(DesignButton83)Row126("‹  GalriLor Desktop","",()=>ShowTask29(()=>{f.Hide();}));back.AccessibleName="Kembali";back.Height=Px29(36);back.Margin=Pad29(0,0,0,6);back.Font=Fonts126.Make(10.5f,FontStyle.Bold);
stack.Controls.Add(back);
var user=Card83();user.Tag="cardWhite126";user.Padding=Pad29(18);user.Margin=Pad29(0,0,0,6);
var head=new TableLayoutPanel{ColumnCount=2,RowCount=2,Height=Px29(56),Margin=Pad29(0,0,0,14)};head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(70)));head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));head.RowStyles.Add(new RowStyle(SizeType.Percent,50));head.RowStyles.Add(new RowStyle(SizeType.Percent,50));
// The avatar spans both header rows, so the name sits in the top-right cell and the workspace in
// the bottom-right cell, each clipped with an ellipsis.
var avatar=new Circle126{Text=Initials126.Of(identity),AccessibleName="Inisial akun",Width=Px29(56),Height=Px29(56),Margin=Pad29(0),Font=Fonts126.Make(15,FontStyle.Bold)};head.Controls.Add(avatar,0,0);head.SetRowSpan(avatar,2);
var name=Label29(string.IsNullOrEmpty(identity)?"Belum terhubung":identity,11.25f,true);name.AutoSize=false;name.AutoEllipsis=true;name.Dock=DockStyle.Fill;name.Margin=Pad29(0);name.TextAlign=ContentAlignment.BottomLeft;head.Controls.Add(name,1,0);
var workspace=Hint83(workspaceName);workspace.AutoSize=false;workspace.AutoEllipsis=true;workspace.Dock=DockStyle.Fill;workspace.Margin=Pad29(0);workspace.TextAlign=ContentAlignment.TopLeft;head.Controls.Add(workspace,1,1);
user.Controls.Add(head);user.Controls.Add(Usage126());user.Controls.Add(Bar126());
var manage=Button29("Kelola paket",()=>OpenWebPage149("billing"),true,true);manage.Height=Px29(44);manage.Margin=Pad29(0);user.Controls.Add(manage);
stack.Controls.Add(user);
stack.Controls.Add(Row126("Kelola profil","user",()=>OpenWebPage149("profile")));
stack.Controls.Add(Row126("File saya","folder",()=>ShowTask29(()=>{Show171();SelectPage181("files");})));
stack.Controls.Add(Row126("Konflik file","alert",()=>ShowTask29(()=>ShowWindow29("conflicts",ConflictView29))));
stack.Controls.Add(Row126("Pengaturan aplikasi","settings",()=>ShowTask29(()=>ShowWindow29("settings",SettingsView29))));
stack.Controls.Add(Row126("Bantuan & masukan","info",()=>ShowTask29(()=>{Show171();SelectPage181("activity");})));
stack.Controls.Add(Divider126());
stack.Controls.Add(Row126("Keluar","logout",async()=>{
// Cancelling the confirmation returns before the busy state is set, so nothing needs undoing.
if(!await ConfirmDialog29("Keluar akun ini dari Desktop?","Antrean sinkron dinonaktifkan. Berkas lokal tetap tersimpan."))return;
SetBusy151(true,"Mengeluarkan akun");
// Environment.Exit runs only after logout and the audit record both succeed. A failure in either
// is reported by the catch, and the app stays open. The tray icon is disposed here first: left to
// its finalizer during Exit under Mono, it waits for this UI thread and the process never ends.
try{await Logout();AuditRecord129.Complete("desktop.auth.logout");tray.Dispose();Environment.Exit(0);}
catch(Exception error){await Alert29("Keluar gagal",Message135.Safe(error));}
finally{SetBusy151(false);}
}));
// Unlike the other rows, this button does nothing when previewMode182 is set. Otherwise it sets
// quitRequested before Close, so closing is treated as a real quit.
var quit=new DesignButton83{Text="Tutup aplikasi",AccessibleName="Tutup aplikasi",Width=Px29(340),FlatStyle=FlatStyle.Flat,UseMnemonic=false,Cursor=Cursors.Hand};Row126Style(quit,"power");quit.Click+=(s,e)=>{if(previewMode182)return;quitRequested=true;Close();};
stack.Controls.Add(quit);
var quitHint=Hint83("Kelola profil dan paket dibuka di browser. Keluar mencabut sesi; file lokal tetap tersimpan.");quitHint.AccessibleName="Keterangan keluar akun";quitHint.Margin=Pad29(4,6,4,0);stack.Controls.Add(quitHint);
return f;}
Form Settings83(string initialPage="Sinkronisasi"){var f=Frame29("Pengaturan GalriLor",new Size(1100,720),null);var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,Px29(208)));shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));f.Controls.Add(shell);
var nav=new Panel{Dock=DockStyle.Fill,Margin=Pad29(0),Padding=Pad29(10,0,10,12)};shell.Controls.Add(nav,0,0);var list=Body29(false);list.Padding=Pad29(0,12,0,0);list.AutoScroll=false;nav.Controls.Add(list);
var host=Body29(false);host.Padding=Pad29(28,20,28,28);shell.Controls.Add(host,1,0);int content152=640;
// The right padding grows with the window so the content column stays content152 wide. For
// example, a 1000 px host with 640 gives max(28, 1000-28-640) = 332.
host.Resize+=(s,e)=>{var p=new Padding(Px29(28),Px29(20),Math.Max(Px29(28),host.Width-Px29(28)-Px29(content152)),Px29(28));if(host.Padding!=p)host.Padding=p;};
var buttons=new Dictionary<string,Button>();
// show is declared as null first because the closure refers to itself when the sync page passes it
// as a refresh callback.
Action<string> show=null;
show=name=>{
// Suspending layout, paired with ResumeLayout in the finally, makes the rebuild lay out once, even
// when a page builder throws.
host.SuspendLayout();
try{
// Rebuild the selected content from scratch.
foreach(var oldControl in host.Controls.Cast<Control>().ToArray()){host.Controls.Remove(oldControl);oldControl.Dispose();}
foreach(var entry in buttons){entry.Value.Tag=entry.Key==name?"selectedNav83":"nav126";entry.Value.Font=Fonts126.Make(11,entry.Key==name?FontStyle.Bold:FontStyle.Regular);}
// Only the sync page uses the wider 840 column. The padding is recomputed here because a page
// switch does not raise Resize.
content152=name=="Sinkronisasi"?840:640;
host.Padding=new Padding(Px29(28),Px29(20),Math.Max(Px29(28),host.Width-Px29(28)-Px29(content152)),Px29(28));
// The sync page gets no title label, and any name not matched below falls through to the about
// content.
if(name!="Sinkronisasi")host.Controls.Add(Label29(name,16.5f,true));
if(name=="Sinkronisasi"){
SyncBoard152(host,()=>show("Sinkronisasi"));
// first records the control index right after the sync board, so Advanced152 knows where the
// preference sections begin.
int first=host.Controls.Count;
PreferencesLaptop119(host,()=>show("Sinkronisasi"));
PreferencesCloud119(host);
Advanced152(host,first);
}else if(name=="Jaringan"){
var transfer=Card83();
transfer.Controls.Add(Label29("Batas unggah dan unduh",11.25f,true));transfer.Controls.Add(Hint83(BandwidthSummary75()));transfer.Controls.Add(Button29("Atur batas kecepatan",()=>ShowTask29(()=>ShowWindow29("bandwidth",BandwidthView75)),false,false));
host.Controls.Add(transfer);
var gateHost=Card83();gateHost.Controls.Add(Label29("Jeda otomatis jaringan",11.25f,true));gateHost.Controls.Add(Hint83("Atur jeda untuk jaringan berbiaya dan saat koneksi tidak tersedia."));gateHost.Controls.Add(Button29("Atur jeda jaringan",()=>ShowTask29(()=>ShowWindow29("network-pause",NetworkView76)),false,false));
host.Controls.Add(gateHost);
}else if(name=="Umum"){
// The switch starts on only when the startup file exists and previewMode182 is not set.
var startup=SwitchRow126("Buka saat komputer menyala","Berjalan di latar belakang saat masuk Windows, disarankan agar sinkron tidak tertinggal.",!previewMode182&&File.Exists(StartupFile));bool changing=false;
// When SetStartup171 fails, the checkbox is reset to match the file on disk. The changing flag
// stops that reset from re-entering this handler.
startup.CheckedChanged+=(s,e)=>{if(previewMode182||changing)return;try{SetStartup171(startup.Checked);}catch(Exception error){changing=true;startup.Checked=File.Exists(StartupFile);changing=false;Note(error.Message);}};
host.Controls.Add(startup);
var notify157=SwitchRow126("Notifikasi","Konflik, file perlu perhatian, kuota hampir penuh",Settings157().Notifications);
// The in-memory Notifications value is restored when saving fails, so memory never disagrees with
// what was last saved.
notify157.CheckedChanged+=(s,e)=>{if(previewMode182)return;var next=Settings157();var before=next.Notifications;next.Notifications=notify157.Checked;try{SaveSettings157();}catch(Exception error){next.Notifications=before;Note(error.Message);}};
host.Controls.Add(notify157);
var themeLabel=Label29("Tema",11.25f,true);themeLabel.Margin=Pad29(0,8,0,8);host.Controls.Add(themeLabel);
var theme=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Tema",Margin=Pad29(0,0,0,10)};theme.Items.AddRange(new object[]{"Putih","Hitam"});theme.SelectedIndex=dark29?1:0;
// dark29 reverts if writing the theme file fails. The theme is then reapplied either way, to this
// form and to every open child window, using a snapshot of windows29 taken before iterating.
theme.SelectedIndexChanged+=(s,e)=>{var before=dark29;dark29=theme.SelectedIndex==1;try{if(!previewMode182){SyncEngine171.NoLinks(ThemeFile29);Atomic(ThemeFile29,Encoding.UTF8.GetBytes(dark29?"dark":"light"));}}catch(Exception error){dark29=before;Note(error.Message);}ApplyTheme29(this);foreach(Form child in windows29.Values.ToArray())if(!child.IsDisposed)ApplyTheme29(child);};
host.Controls.Add(theme);host.Controls.Add(Hint83("Pilihan tema tersimpan pada komputer ini."));
}else if(name=="Akun"){
var account=Card83();account.Controls.Add(Label29(string.IsNullOrEmpty(identity)?"Belum terhubung":identity,11.25f,true));account.Controls.Add(Hint83(workspaceName));account.Controls.Add(Button29("Buka akun di web",OpenWeb,true,true));host.Controls.Add(account);
host.Controls.Add(Button29("Menu profil",()=>ShowTask29(()=>ShowWindow29("profile",ProfileView29)),false,false));
}else{
host.Controls.Add(Logo29("galrilor-logo.png",72,72));host.Controls.Add(Label29("GalriLor Desktop 182.3.66",13.5f,true));host.Controls.Add(Hint83("Windows · R127"));host.Controls.Add(Label29("Kelola file, sinkronisasi folder, konflik dan kecepatan transfer dari komputer ini.",10.5f,false));host.Controls.Add(Hint83("Cerminan File saya menggunakan ruang disk lokal. Streaming writable sesuai permintaan, QR, dan macOS belum tersedia."));host.Controls.Add(Button29("Aktivitas dan laporan",()=>ShowTask29(()=>{Show171();SelectPage181("activity");}),false,false));}
}finally{host.ResumeLayout(true);}ApplyTheme29(f);Update29();};
foreach(var entry in new[]{"Akun","Sinkronisasi","Jaringan","Umum","Tentang"}){var navButton=(DesignButton83)Button29(entry,()=>ShowTask29(()=>show(entry)),false,true);navButton.Height=Px29(38);navButton.Margin=Pad29(0,0,0,2);navButton.Radius99=19;navButton.TextAlign=ContentAlignment.MiddleLeft;buttons[entry]=navButton;list.Controls.Add(navButton);}
var bottom=Card83();bottom.Dock=DockStyle.Bottom;bottom.Padding=Pad29(12);bottom.Margin=Pad29(0);var who=Label29(string.IsNullOrEmpty(identity)?"Belum terhubung":identity,10.5f,true);who.Margin=Pad29(0,0,0,4);bottom.Controls.Add(who);var workspace=Hint83(workspaceName);workspace.Margin=Pad29(0,0,0,4);bottom.Controls.Add(workspace);
var profile=(DesignButton83)Button29("Kelola profil",()=>ShowTask29(()=>ShowWindow29("profile",ProfileView29)),false,false);profile.Tag="nav126";profile.Height=Px29(30);profile.Margin=Pad29(0);profile.Radius99=8;profile.TextAlign=ContentAlignment.MiddleLeft;profile.Compact126=true;bottom.Controls.Add(profile);nav.Controls.Add(bottom);
// The aliases "Laptop saya" and "GalriLor" open the sync page, and any other name is passed to
// show unchanged.
show(initialPage=="Laptop saya"||initialPage=="GalriLor"?"Sinkronisasi":initialPage);return f;}
static int ValidateDesign83(Form form,string view){
// The control list is materialised once and reused by every check below.
var controls=Desc41(form).ToArray();int checks=0;
foreach(var button in controls.OfType<DesignButton83>()){
 // A button with a glyph must carry an accessible name, because its visible text may not describe
 // it.
 if(button.Glyph83.Length>0&&string.IsNullOrWhiteSpace(button.AccessibleName))throw new Exception("DESIGN_ICON_NAME_MISSING");
 if(button.Mark83!=null&&button.Text.Length>0){
  using(var g=button.CreateGraphics()){
   // DPI-scale the icon and caption gap before comparing the intrinsic text box.
   var textSize=TextRenderer.MeasureText(g,button.Text,button.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);
   // The caption must fit alongside 64 px of icon and gap scaled by DPI. At 144 DPI that is 96, so
   // a 120 px caption needs a client width of at least 216.
   var minimum=textSize.Width+(int)Math.Ceiling(64f*g.DpiX/96f);
   if(minimum>button.ClientSize.Width)throw new Exception("DESIGN_PROVIDER_CAPTION_CLIPPED: "+button.Text);
  }
 }
 // checks counts every DesignButton83 examined, including those without a caption check.
 checks++;
}
if(view=="masuk"||view=="daftar"){
 // Sign-in views need exactly one enabled auth-signin95 button. Zero or a duplicate both fail.
 if(controls.OfType<Button>().Count(x=>x.Name=="auth-signin95"&&x.Enabled)!=1)throw new Exception("AUTH_SIGNIN_ACTION_MISSING");
 if(controls.OfType<Button>().Any(x=>Equals(x.Tag,"soon29")))throw new Exception("AUTH_UNAVAILABLE_OPTIONS_VISIBLE");
 if(controls.OfType<TextBox>().Any(x=>x.UseSystemPasswordChar))throw new Exception("DESIGN_PASSWORD_FIELD_FORBIDDEN");
 checks+=3;
}
if(view=="tray"||view=="tray-ringkas"){
 if(controls.OfType<DesignButton83>().Count(x=>x.AccessibleName=="Menu profil")!=1||controls.OfType<ListBox>().Count(x=>x.AccessibleName=="Aktivitas sinkronisasi")!=1)throw new Exception("DESIGN_TRAY_STRUCTURE_INVALID");
 checks+=2;
}
return checks;
}
static int ValidateViewport831(Form form,string view){
// Only the two tray views and the profile view are measured, and any other view reports zero
// checks.
if(view!="tray"&&view!="tray-ringkas"&&view!="profil")return 0;
int checks=0;
var surface=Desc41(form).OfType<ActivitySurface93>().FirstOrDefault();
// Resetting the scroll to the top makes the containment test start from the same position on every
// run.
if(surface!=null){surface.AutoScrollPosition=Point.Empty;surface.PerformLayout();}
// progress151 is skipped, so a hidden or zero-size progress control never fails the check.
foreach(Control control in Desc41(form).Where(x=>(x is Button||x is Label||x is PictureBox||x is ListBox)&&x.Name!="progress151")){
 if(!control.Visible||control.Width<1||control.Height<1)throw new Exception("VIEWPORT_CONTROL_HIDDEN: "+control.AccessibleName);
 // Each control is scrolled into view before it is measured, so content below the fold is judged
 // at its reachable position, not its clipped one.
 if(surface!=null){surface.ScrollControlIntoView(control);surface.PerformLayout();}
 var bounds=control.RectangleToScreen(control.ClientRectangle);
 // The control's screen rectangle must fit inside every ancestor's client area, not just its
 // direct parent.
 for(Control parent=control.Parent;parent!=null;parent=parent.Parent){
  var containerBounds=parent.RectangleToScreen(parent.ClientRectangle);
  if(!containerBounds.Contains(bounds))throw new Exception("VIEWPORT_CONTROL_CLIPPED: "+control.GetType().Name+" / "+(control.AccessibleName??control.Text)+"; control="+bounds+"; parent="+parent.GetType().Name+" "+parent.RectangleToScreen(parent.ClientRectangle));
 }
 var label=control as Label;
 // A label fails when the height it needs at its current width is more than its actual height,
 // which catches wrapped text that is cut off.
 if(label!=null){var height=label.GetPreferredSize(new Size(label.Width,0)).Height;if(height>label.Height)throw new Exception("VIEWPORT_LABEL_CLIPPED: "+label.Text);}
 checks++;
}
if(view=="tray"||view=="tray-ringkas"){
 // Single throws unless exactly one activity list exists.
 var list=Desc41(form).OfType<ListBox>().Single(x=>x.AccessibleName=="Aktivitas sinkronisasi");
 // The minimum height of 48 px is scaled with DpiX.
 using(var g=form.CreateGraphics()){if(list.Height<48f*g.DpiX/96f)throw new Exception("ACTIVITY_VIEWPORT_TOO_SMALL");}
 foreach(Control other in list.Parent.Controls){if(!ReferenceEquals(other,list)&&other.Visible&&other.Bounds.IntersectsWith(list.Bounds))throw new Exception("ACTIVITY_VIEWPORT_OVERLAP");}
 checks++;
 if(surface!=null){
  // A missing plan fails. So does any case where the header runs into the activity area, the
  // activity runs into the footer, or the footer extends past the content height.
  var plan=surface.LastPlan;if(plan==null||plan.Footer.Bottom>plan.ContentHeight||plan.Header.Bottom>plan.Activity.Top||plan.Activity.Bottom>plan.Footer.Top)throw new Exception("ACTIVITY_SCROLL_CONTENT_INVALID");
  // The scroll position is restored to the top after the checks have moved it.
  surface.AutoScrollPosition=Point.Empty;surface.PerformLayout();checks++;
 }
}
return checks;
}
void UpdateDesign83(){
// Disposed lists are pruned first, so later updates only touch live windows.
activities83.RemoveAll(x=>x.IsDisposed);
// When TrayRows153 yields nothing, the log's lines are used instead. They are reversed so the
// newest come first, mapped through HomeState93.Activity, stripped of nulls and capped at 12.
var source=TrayRows153();if(source.Length<=0)source=log.Text.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries).Reverse().Select(x=>HomeState93.Activity(x)).Where(x=>x!=null).Take(12).ToArray();
var rows=source.ToArray();if(rows.Length==0)rows=new[]{"Belum ada aktivitas pada sesi ini."};
// A list is refilled only when its items differ from the new rows, and BeginUpdate and EndUpdate
// batch the clear and add into one repaint.
foreach(var list in activities83)if(!list.Items.Cast<string>().SequenceEqual(rows)){list.BeginUpdate();try{list.Items.Clear();list.Items.AddRange(rows.Cast<object>().ToArray());}finally{list.EndUpdate();}}
}
}
