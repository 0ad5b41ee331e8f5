/*
 * Part of the main form for cloud files opened from verified local copies: the shared cache under
 * Root, the binding check that stops work when the account or workspace changes, the descriptor
 * built from a cloud node, the cached-copies window (list and "Hapus salinan lokal"), the text
 * editor window, and the preview-only windows with sample data for the file actions and both
 * editors, with the static checks the preview run applies to them. Preview mode never reads the
 * cache folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182 {
 CloudCache78 cache78;
 /// <summary>
 /// One cache instance per form, so its gate serialises every Get and Release of this app.
 /// </summary>
 CloudCache78 Cache78(){if(cache78==null)cache78=new CloudCache78(Path.Combine(Root,"cloud78"));return cache78;}
 /// <summary>
 /// Throws when the file was described for another account or workspace than the active one.
 /// </summary>
 void CheckCloudBinding78(CloudFile78 file){if(file==null||tokens==null||string.IsNullOrEmpty(identity)||file.Account!=identity||file.Workspace!=workspace)throw new IOException("Akun atau workspace berubah. Muat ulang daftar dan pilih file kembali.");}
 /// <summary>
 /// The origin is the service identity the cache key is built on, not the API base address.
 /// </summary>
 CloudFile78 CloudDescriptor78(SyncItem171 item,string account,string workspace){return new CloudFile78{Origin="https://my.galrilor.example",Account=account,Workspace=workspace,Id=item.Id,Name=item.Name,Version=item.Version,Size=item.Size,Sha256=item.Hash};}
 /// <summary>
 /// Thread-safe Text setter; a missing or closed control is skipped.
 /// </summary>
 void SetText(Control target,string text){if(target==null||target.IsDisposed)return;if(target.InvokeRequired){target.BeginInvoke(new Action<Control,string>(SetText),target,text);return;}target.Text=text;}

 /// <summary>
 /// Lists the local copies of the active account and workspace; CacheViewScope refreshes the list
 /// and releases the selected copy.
 /// </summary>
 Form CloudView78(){var form=Frame29("Salinan file cloud GalriLor",new Size(760,620),null);var body=Body29(false);form.Controls.Add(body);
  body.Controls.Add(Label29("Salinan lokal file cloud",20,true));
  body.Controls.Add(Label29("Buka file cloud dan editor memakai salinan terverifikasi di PC ini. Menghapus salinan lokal tidak menghapus file cloud; salinan yang telah berubah tidak dihapus.",10.5f,false));
  var box=new ListBox{Name="cloud-copies78",Height=Px29(200),IntegralHeight=false,HorizontalScrollbar=true,AccessibleName="Daftar salinan lokal",Margin=Pad29(0,0,0,14)};body.Controls.Add(box);
  var status=Label29("",9,false);status.Name="cloud-status78";body.Controls.Add(status);
  var scope=new CacheViewScope{box=box,form=form,owner=this};
  var release=Button29("Hapus salinan lokal",scope.ReleaseSelected,true,true);release.Name="cloud-release78";body.Controls.Add(release);
  var refresh=Button29("Muat ulang daftar",scope.Refresh,false,true);refresh.Name="cloud-refresh78";body.Controls.Add(refresh);
  RefreshCloudView78(form);return form;}
 void RefreshCloudView78(Form form){if(form==null||form.IsDisposed)return;var box=Desc41(form).OfType<ListBox>().Single(x=>x.Name=="cloud-copies78");var status=Desc41(form).OfType<Label>().Single(x=>x.Name=="cloud-status78");
  List<CloudFile78> files=new List<CloudFile78>();string issue=null;
  if(previewMode182)files=PreviewFiles78();
  else if(tokens!=null&&!string.IsNullOrEmpty(workspace)){try{files=Cache78().List(identity,workspace);}catch(IOException ex){issue=ex.Message;}}
  box.BeginUpdate();try{box.Items.Clear();foreach(var file in files)box.Items.Add(new CacheChoice78{File=file});}finally{box.EndUpdate();}
  status.Text=(previewMode182?"DATA CONTOH · ":"")+(issue??(files.Count==0?"Belum ada salinan lokal untuk akun dan workspace ini.":files.Count+" salinan lokal · "+files.Sum(x=>x.Size).ToString("N0")+" byte"))+" · Batas cache 200 salinan dan 2 GiB.";}
 static int ValidateCloudView78(Form form){var box=Desc41(form).OfType<ListBox>().Single(x=>x.Name=="cloud-copies78");if(!box.Visible||box.Items.Count<1||box.ClientSize.Height<Math.Min(box.Items.Count,3)*box.ItemHeight)throw new Exception("CLOUD_COPIES_LIST");
  foreach(var name in new[]{"cloud-release78","cloud-refresh78"}){var button=Desc41(form).OfType<Button>().Single(x=>x.Name==name);if(!button.Visible||!button.Enabled||!button.Parent.ClientRectangle.Contains(button.Bounds))throw new Exception("CLOUD_COPIES_ACTION: "+name);}
  if(!Desc41(form).OfType<Label>().Single(x=>x.Name=="cloud-status78").Text.StartsWith("DATA CONTOH"))throw new Exception("CLOUD_COPIES_FIXTURE_STATUS");return 4;}

 /// <summary>
 /// Sample cloud files for the preview windows only; nothing here is read from or written to disk.
 /// </summary>
 List<CloudFile78> PreviewFiles78(){Func<string,long,CloudFile78> make=(name,size)=>new CloudFile78{Origin="https://my.galrilor.example",Account="contoh@galrilor.example",Workspace="contoh",Id="contoh-"+name,Name=name,Version=1,Size=size,Sha256=TextDocument79.Hash(Encoding.UTF8.GetBytes(name))};
  return new List<CloudFile78>{make("Catatan rapat.txt",2048),make("Anggaran 2024.csv",18432),make("Foto kegiatan.jpg",1843200),make("Laporan tahunan.pdf",524288)};}
 /// <summary>
 /// Preview of the cloud file actions: sample rows as the files page shows them and the open and
 /// edit actions. Preview mode ignores the clicks.
 /// </summary>
 Form PreviewCloudFiles78(){var form=Frame29("File cloud GalriLor",new Size(860,680),null);var body=Body29(false);form.Controls.Add(body);
  body.Controls.Add(Label29("Buka dan edit file cloud",20,true));
  body.Controls.Add(Label29("Pilih satu file pada File saya, lalu buka dengan aplikasi di PC atau edit teks dan foto. File dibuka dari salinan terverifikasi; perubahan disimpan sebagai salinan baru di PC dan tidak diunggah otomatis.",10.5f,false));
  var files=new ListView{Name="cloud-files78",View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,Width=Px29(740),Height=Px29(190),Margin=Pad29(0,0,0,14),AccessibleName="Contoh file cloud"};
  files.Columns.Add("Nama",Px29(300));files.Columns.Add("Jenis",Px29(150));files.Columns.Add("Ukuran",Px29(110));files.Columns.Add("Status",Px29(150));
  foreach(var file in PreviewFiles78()){var item=new ListViewItem(file.Name);item.SubItems.Add(DesktopDisplay181.Kind(file.Name,false));item.SubItems.Add(DesktopDisplay181.Size(file.Size));item.SubItems.Add(DesktopDisplay181.State("ready"));files.Items.Add(item);}
  body.Controls.Add(files);
  var open=Button29("Buka file cloud",OpenCloudFile78,true,true);open.Name="cloud-open78";body.Controls.Add(open);
  var text=Button29("Edit teks",OpenCloudTextEditor80,false,true);text.Name="cloud-text79";body.Controls.Add(text);
  var photo=Button29("Edit foto",EditSelectedPhoto80,false,true);photo.Name="cloud-photo80";body.Controls.Add(photo);
  body.Controls.Add(Label29("DATA CONTOH · Jenis yang dapat dibuka mengikuti daftar Buka file cloud; batas 512 MiB per file. Editor teks: TXT, MD, CSV, JSON, LOG sampai 1 MiB. Editor foto: JPG dan PNG sampai 20 MiB.",9,false));
  return form;}
 static int ValidateCloudFiles78(Form form){var files=Desc41(form).OfType<ListView>().Single(x=>x.Name=="cloud-files78");if(!files.Visible||!files.Parent.ClientRectangle.Contains(files.Bounds)||files.Items.Count<4||files.Columns.Count!=4||files.ClientSize.Height<files.Items.Count*files.Font.Height)throw new Exception("CLOUD_FILES_LIST");
  foreach(var name in new[]{"cloud-open78","cloud-text79","cloud-photo80"}){var button=Desc41(form).OfType<Button>().Single(x=>x.Name==name);if(!button.Visible||!button.Parent.ClientRectangle.Contains(button.Bounds))throw new Exception("CLOUD_FILES_ACTION: "+name);}return 4;}

 /// <summary>
 /// Builds the text editor around a loaded document: a heading, a hint, the text field, a status
 /// line and a footer with save, undo and close. TextEditorScope holds the state its handlers share.
 /// </summary>
 Form TextEditorView79(TextDocument79 document,bool fixture){
  var form=Frame29("Editor teks GalriLor · "+document.Name,new Size(960,760),null);form.KeyPreview=true;form.MinimumSize=new Size(form.MinimumSize.Width,Math.Min(form.Height,Px29(560)));
  var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=Pad29(18),Margin=Pad29(0)};shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var row in new RowStyle[]{new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,100),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize)})shell.RowStyles.Add(row);form.Controls.Add(shell);
  var heading=Label29("Edit teks · "+document.Name,18,true);heading.Dock=DockStyle.Fill;shell.Controls.Add(heading,0,0);
  var hint=Label29("Simpan sebagai salinan baru di PC. File cloud dan salinan terverifikasi tidak diubah, dan editor tidak mengunggah salinan. Gaya baris baru dan BOM file asal dipertahankan.",10,false);hint.Dock=DockStyle.Fill;shell.Controls.Add(hint,0,1);
  var field=new TextBox{Name="text-field79",Multiline=true,AcceptsReturn=true,AcceptsTab=true,WordWrap=false,ScrollBars=ScrollBars.Both,MaxLength=int.MaxValue,Dock=DockStyle.Fill,Margin=Pad29(0,0,0,10),Font=Fonts126.Make(10.5f,FontStyle.Regular),AccessibleName="Isi teks",Text=document.InitialText};shell.Controls.Add(field,0,2);
  var status=Label29("",9,false);status.Name="text-status79";status.Dock=DockStyle.Fill;shell.Controls.Add(status,0,3);
  var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=Pad29(0)};shell.Controls.Add(footer,0,4);
  Func<string,string,int,Button> make=(name,title,width)=>new DesignButton83{Name="text-"+name+"79",Text=title,AccessibleName=title,UseMnemonic=false,Width=Px29(width),Height=Px29(42),Margin=Pad29(0,0,8,8),Font=Fonts126.Make(10,FontStyle.Regular),FlatStyle=FlatStyle.Flat,Tag="action29"};
  var save=make("save","Simpan salinan ke PC",240);save.Tag="primary29";var undo=make("undo","Urungkan",158);var close=make("close","Tutup",130);footer.Controls.AddRange(new Control[]{save,undo,close});
  var scope=new TextEditorScope{state=new TextEditState79(document),form=form,shell=shell,heading=heading,hint=hint,field=field,status=status,save=save,undo=undo,close=close,owner=this,document=document,fixture=fixture};scope.update=scope.UpdateView;
  field.TextChanged+=scope.TextChanged;form.KeyDown+=scope.KeyDown;undo.Click+=scope.UndoClick;close.Click+=scope.CloseClick;save.Click+=scope.SaveClick;form.FormClosing+=scope.Closing;shell.Layout+=scope.LayoutChanged;form.Shown+=scope.Shown;
  scope.UpdateView();LiteralCaptions182(form);return form;}
 /// <summary>
 /// Types one character into the sample text and takes it back: the title must gain and lose the
 /// "* " mark, and the status must name the encoding.
 /// </summary>
 static int ValidateTextView79(Form form){var field=Desc41(form).OfType<TextBox>().Single(x=>x.Name=="text-field79");var buttons=Desc41(form).OfType<Button>().Where(x=>x.Name.StartsWith("text-")).ToDictionary(x=>x.Name,x=>x);var status=Desc41(form).OfType<Label>().Single(x=>x.Name=="text-status79");
  if(!field.Visible||field.ClientSize.Width<240||field.ClientSize.Height<100||field.TextLength==0)throw new Exception("TEXT_VIEWPORT_OR_FIXTURE");
  if(buttons.Count!=3||!buttons["text-save79"].Enabled||!buttons["text-close79"].Enabled||form.Text.StartsWith("* ")||!status.Text.StartsWith("UTF-8"))throw new Exception("TEXT_INITIAL_STATE");
  var original=field.Text;field.AppendText("x");if(!form.Text.StartsWith("* ")||!status.Text.Contains("· Perubahan belum disimpan"))throw new Exception("TEXT_EDIT_EVENT");
  field.Text=original;if(form.Text.StartsWith("* "))throw new Exception("TEXT_REVERT_EVENT");return 4;}

 Form PreviewText79(){var document=new TextDocument79("catatan-contoh.txt",new UTF8Encoding(false).GetBytes("DATA CONTOH · Catatan rapat tim\n\n1. Jadwal rilis: Jumat\n2. Anggaran:\tRp10.000.000\n3. Tindak lanjut: kirim ringkasan ke semua peserta.\n"));return TextEditorView79(document,true);}
 /// <summary>
 /// Builds a 640x360 sample PNG in memory; ValidatePhotoView80 expects exactly that size. The
 /// state is disposed with the window.
 /// </summary>
 Form PreviewPhoto80(){byte[] bytes;using(var image=new Bitmap(640,360,PixelFormat.Format32bppArgb)){using(var g=Graphics.FromImage(image)){g.Clear(Color.FromArgb(37,99,235));using(var sun=new SolidBrush(Color.FromArgb(250,204,21)))g.FillEllipse(sun,460,50,110,110);using(var hill=new SolidBrush(Color.FromArgb(22,163,74)))g.FillPolygon(hill,new[]{new Point(0,360),new Point(0,250),new Point(200,150),new Point(420,270),new Point(640,200),new Point(640,360)});}using(var data=new MemoryStream()){image.Save(data,ImageFormat.Png);bytes=data.ToArray();}}
  var state=new PhotoState80(new PhotoDocument80("foto-contoh.png",bytes));var form=PhotoEditorView80(state,true);form.Disposed+=delegate{state.Dispose();};return form;}
}
