/*
 * Builds and drives the main window: a fixed-width sidebar with navigation buttons, a quota label
 * and bar, and a main column holding a search header, a sync status panel, the page host and a
 * one-line activity label. Initialize181 creates everything in one suspended-layout pass,
 * registering pages in pages181 and sidebar buttons in nav181 keyed by page name. SelectPage181
 * switches pages, and UpdatePageSelection96, also run by the host's PageChanged event, refreshes
 * the heading, the nav highlight and which status areas show. ResizeFiles181 fits the file list's
 * columns to the display scale, with resizingColumns182 blocking re-entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

    public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
    {
        /// <summary>
        /// Returns a fill-docked, auto-sizing, wrapping panel with no margin or padding; callers
        /// override Dock or MaximumSize afterwards when they need top docking or a width cap.
        /// </summary>
        static FlowLayoutPanel Flow181()
        {
            return new FlowLayoutPanel {Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=new Padding(0),Padding=new Padding(0)};
        }
        /// <summary>
        /// Refreshes the chrome directly as well as through PageChanged; a second run is harmless
        /// because UpdatePageSelection96 only assigns properties.
        /// </summary>
        void SelectPage181(string name)
        {
            pages181.SelectPage(name); UpdatePageSelection96();
        }

        void UpdatePageSelection96()
        {
            // With no active page nothing is changed, so the heading and highlight keep their
            // previous state.
            DesktopPage96 currentPage = pages181.ActivePage; if (currentPage==null){return;}
            string name=currentPage.Name;
            heading181.Text=currentPage.Text;
            Text="GalriLor — "+currentPage.Text;
            // Details remains a subordinate route of Activity, so the Activity
            // navigation entry stays highlighted instead of becoming a separate nav tree.
            string main=name=="details"?"activity":name;
            // The null checks matter during construction: PageChanged is wired and pages are added
            // before activity181 is created, so a page change then would find that label null.
            if(legacyStatus93!=null){legacyStatus93.Visible=name=="settings";}
            if(activity181!=null){activity181.Visible=(name=="details");}
            // nav181 holds the three looped buttons plus the files button; with details mapped to
            // activity, the technical page highlights the Activity entry, and pages without an
            // entry, such as backup or settings, leave every button inactive.
            foreach(KeyValuePair<string,Button> pair in nav181){
                pair.Value.Tag=pair.Key==main?"main-nav-active93":"main-nav93";
                ThemeMainNavigation93(pair.Value,pair.Key==main);
            }
        }
        void Initialize181()
        {
            // Layout stays suspended until ResumeLayout(true) at the end, so the many property
            // changes below cause one layout pass instead of one each; Controls.Clear means the
            // window is always built from empty.
            SuspendLayout(); AutoScaleDimensions=new SizeF(96F,96F); AutoScaleMode=AutoScaleMode.Dpi; MinimumSize=new Size(960,640); Size=new Size(1240,790); StartPosition=FormStartPosition.CenterScreen;
            Font=Fonts126.Make(10F); BackColor=surface181; Icon=Branding84.LoadIcon(); Controls.Clear();
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new Padding(0),Padding=new Padding(0)};
            // The sidebar column is a fixed 250 pixels and the content column takes all remaining
            // width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,250)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            Controls.Add(root);
            var s=new FlowLayoutPanel{Name="Sidebar182",Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=ink,Padding=new Padding(16,24,16,16),Margin=new Padding(0)}; root.Controls.Add(s,0,0);
            // A PictureBox does not dispose its Image, so the wordmark bitmap is released
            // explicitly when the box is disposed.
            var wordmark=new PictureBox{Name="GalrilorWordmark93",AccessibleName="Logo GalriLor",Image=Asset29("galrilor-wordmark.png"),SizeMode=PictureBoxSizeMode.Zoom,Width=210,Height=58,Margin=new Padding(0,0,0,8)}; wordmark.Disposed+=delegate{wordmark.Image?.Dispose();}; s.Controls.Add(wordmark);
            s.Controls.Add(new Label{Text="GalriLor Desktop · Windows",AutoSize=true,Font=Fonts126.Make(8F),ForeColor=Color.FromArgb(148,163,184),Margin=new Padding(6,0,0,26)});
            // The cast assumes FolderAction100 returns a DesignButton83; any other button type
            // would throw InvalidCastException here.
            var folder=FolderAction100(); folder.Width=210; folder.AutoSize=false; folder.Height=58; ((DesignButton83)folder).Glyph83="folder"; folder.AccessibleName="Buka folder GalriLor"; folder.Margin=new Padding(0,0,0,22); s.Controls.Add(folder);
            // Each entry pairs a page id with its label; the glyph comes from the id: home gives
            // home, activity gives sync, and anything else gives info. id is declared inside the
            // loop, so each click handler selects its own page.
            foreach(var entry in new[]{new[]{"home","Beranda"},new[]{"activity","Aktivitas"},new[]{"notifications","Notifikasi"}})
            { var id=entry[0]; var b=new DesignButton83{Glyph83=id=="home"?"home":id=="activity"?"sync":"info",Text=entry[1],AccessibleName=entry[1],Width=210,Height=43,FlatStyle=FlatStyle.Flat,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(12,0,0,0),ForeColor=Color.White,BackColor=Color.FromArgb(30,41,59),Margin=new Padding(0,0,0,8),Cursor=Cursors.Hand}; b.FlatAppearance.BorderSize=0; b.Click+=delegate{SelectPage181(id);}; nav181.Add(id,b); s.Controls.Add(b); }
            // Registered in nav181 so the files entry is highlighted like the looped buttons; the
            // fixed width matches them.
            var files=SafeAction100("File saya",delegate(){SelectPage181("files");}); files.Width=210; files.AutoSize=false; s.Controls.Add(files); nav181.Add("files",files);
            // MaximumSize with height 0 lets the quota text wrap within the 210-pixel sidebar
            // width; the text is computed once here.
            var q=new Label{Name="quota88",Text=QuotaText88(),AutoSize=true,MaximumSize=new Size(210,0),Font=Fonts126.Make(9F),Tag="muted83",Margin=new Padding(0,26,0,10)};
            s.Controls.Add(q);
            homeQuota93=new QuotaBar107{Width=210,Height=8,Margin=new Padding(0,0,0,12),AccessibleName="Pemakaian kuota akun"};
            s.Controls.Add(homeQuota93);
            var main=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(24,20,24,14),Margin=new Padding(0)};
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // header
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // status
            main.RowStyles.Add(new RowStyle(SizeType.Percent,100)); // pages (fills)
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // activity
            root.Controls.Add(main,1,0);
            // The button starts labelled Masuk and awaits HeaderAccount89 on click;
            // headerAccount93 keeps the reference for later use.
            Button account=Action181("Masuk",async()=>await ShowProfile29());
            headerAccount93=account;
            main.Controls.Add(SearchHeader95(account),0,0);
            // Stored as legacyStatus93 so UpdatePageSelection96 can show it only on the settings
            // page.
            var status=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=1,RowCount=2,Padding=new Padding(16,13,16,13),BackColor=Color.FromArgb(232,240,255),Margin=new Padding(0,0,0,16)};
            syncLabel=new Label{AutoSize=true,Text="Sinkronisasi belum diatur",Font=Fonts126.Make(11F,FontStyle.Bold),ForeColor=blue,Margin=new Padding(0,0,0,7)}; locationLabel=new Label{AutoSize=false,Height=24,Dock=DockStyle.Top,Text="Pilih folder melalui Pengaturan > Atur sinkronisasi.",ForeColor=muted,AutoEllipsis=true,Margin=new Padding(0)};
            legacyStatus93=status; status.Controls.Add(syncLabel,0,0); status.Controls.Add(locationLabel,0,1); main.Controls.Add(status,0,1);
            pages181=new DesktopPages96{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty};
            // Wired before any page is added, so every later selection change refreshes the
            // chrome.
            pages181.PageChanged+=delegate{UpdatePageSelection96();};
            main.Controls.Add(pages181,0,2);
            // The Name is the key SelectPage181 and UpdatePageSelection96 compare against.
            var files181=new DesktopPage96("File saya"){Name="files",BackColor=surface181,Padding=new Padding(0)}; pages181.Pages.Add(files181);
            var stack=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Margin=new Padding(0),Padding=new Padding(0)}; stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Rows are toolbar, folder caption with search, the list filling the rest, and the
            // totals caption.
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); stack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); stack.RowStyles.Add(new RowStyle(SizeType.Percent,100)); stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            files181.Controls.Add(stack);
            // bar is reused, so its old children are cleared before the toolbar buttons are added
            // in fixed order.
            bar.Controls.Clear(); bar.AutoSize=true; bar.AutoSizeMode=AutoSizeMode.GrowAndShrink; bar.Dock=DockStyle.Fill; bar.WrapContents=true; bar.AutoScroll=false; bar.Margin=new Padding(0,0,0,2); bar.Padding=new Padding(0);
            // Existing181 supplies each button by its label; only the upload button gets the
            // primary style.
            foreach(string label in new[]{"Unggah file","Unduh pilihan","Buka file cloud","Edit teks","Edit foto","Kelola salinan cloud","Folder induk","Muat ulang"}) { var b=Existing181(label); if(label=="Unggah file"){StyleButton181(b,true);} bar.Controls.Add(b); }
            stack.Controls.Add(bar,0,0);
            // The folder caption column flexes while the search column stays 270 pixels; the
            // search hint sits above the box in row 0.
            var controls=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,AutoSize=true,Margin=new Padding(0,4,0,12)}; controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,270));
            folder181=Caption181("Folder: File saya",muted,9F); controls.Controls.Add(folder181,0,1);
            controls.Controls.Add(new Label{Text="Cari nama di folder ini",AutoSize=true,ForeColor=muted,Font=Fonts126.Make(9F),Margin=new Padding(0,0,0,5)},1,0);
            // Every text change re-renders the list, and MaxLength caps the query at 160
            // characters.
            search181=new TextBox{Dock=DockStyle.Top,MaxLength=160,Margin=new Padding(0)}; search181.TextChanged+=delegate{RenderFiles181();}; controls.Controls.Add(search181,1,1); stack.Controls.Add(controls,0,1);
            // Exactly four columns are added, which ResizeFiles181 requires before it will size
            // anything.
            list.BackColor=Color.White; list.ForeColor=ink; list.BorderStyle=BorderStyle.None; list.HeaderStyle=ColumnHeaderStyle.Nonclickable; list.HideSelection=false; list.MultiSelect=false; list.Dock=DockStyle.Fill; list.Margin=new Padding(0); list.Columns.Clear(); list.Columns.Add("Nama",360); list.Columns.Add("Jenis",105); list.Columns.Add("Ukuran",100); list.Columns.Add("Status",140); list.SmallImageList=Icons181();
            // Resizing is hooked to several events because ResizeFiles181 returns early until the
            // handle exists; HandleCreated and Shown give it later chances once measuring is
            // possible.
            list.ShowItemToolTips=true; list.Resize+=delegate{ResizeFiles181();}; list.FontChanged+=delegate{ResizeFiles181();}; list.HandleCreated+=delegate{ResizeFiles181();}; Shown+=delegate{ResizeFiles181();};
            list.SelectedIndexChanged+=delegate{UpdateTotals181();}; stack.Controls.Add(list,0,2);
            totals181=Caption181("Belum ada file yang dimuat",muted,9F); totals181.Margin=new Padding(0,10,0,0); stack.Controls.Add(totals181,0,3);
            var backup=Page181("backup","Backup & pemulihan"); backup.Controls.Add(Caption181("Cadangkan isi workspace dan pulihkan file beserta versinya.",ink,11F));
            var actions=Flow181(); actions.Dock=DockStyle.Top; actions.MaximumSize=new Size(850,0); foreach(var label in new[]{"Backup isi workspace","Backup semua versi","Pulihkan backup","Pulihkan semua versi","Lanjutkan pemulihan"}) actions.Controls.Add(Existing181(label)); backup.Controls.Add(actions); backup.Controls.Add(Caption181("Laporan mencatat file yang berhasil diverifikasi. Simpan cadangan dan kunci pemulihan di lokasi terpisah.",muted,10F));
            // Built by hand rather than with Page181 so the log fills the remaining height instead
            // of sitting in a scrolling flow.
            var activityPage=new DesktopPage96("Rincian teknis"){Name="details",BackColor=surface181}; pages181.Pages.Add(activityPage);
            var technical=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2}; technical.RowStyles.Add(new RowStyle(SizeType.AutoSize)); technical.RowStyles.Add(new RowStyle(SizeType.Percent,100)); activityPage.Controls.Add(technical);
            var activityActions=Flow181(); activityActions.Controls.Add(Action181("Ekspor laporan",ExportSyncReport)); technical.Controls.Add(activityActions,0,0);
            log.Dock=DockStyle.Fill; log.BorderStyle=BorderStyle.FixedSingle; log.BackColor=Color.White; log.ForeColor=muted; log.Font=new Font("Consolas",9F); technical.Controls.Add(log,0,1);
            var settings=Page181("settings","Pengaturan"); settings.Controls.Add(Caption181("Sinkronisasi folder",ink,13F));
            var settingsActions=Flow181(); settingsActions.Dock=DockStyle.Top; settingsActions.MaximumSize=new Size(850,0); settingsActions.Controls.Add(Action181("Atur sinkronisasi",OpenPairs77)); settingsActions.Controls.Add(Action181("Buka folder lokal",delegate(){return OpenLocalFolder(false);})); settingsActions.Controls.Add(Action181("Sinkron sekarang",SyncNow171));
            // The pause button is kept in pauseButton and calls Toggle171 directly instead of
            // going through Action181.
            pauseButton=new DesignButton83{Text="Jeda sinkronisasi"}; StyleButton181(pauseButton,false); pauseButton.Click+=delegate{Toggle171();}; settingsActions.Controls.Add(pauseButton);
            settingsActions.Controls.Add(Action181("Riwayat lokal",delegate(){return OpenLocalFolder(true);})); settings.Controls.Add(settingsActions);
            settings.Controls.Add(Caption181("Jaringan",ink,13F));
            settings.Controls.Add(Action181("Batas kecepatan unggah / unduh",delegate(){return ShowTask29(delegate(){ShowWindow29("bandwidth",BandwidthView75);});}));
            settings.Controls.Add(Action181("Jeda otomatis jaringan",delegate(){return ShowTask29(delegate(){ShowWindow29("network-pause",NetworkView76);});}));
            // The initial value is set before CheckedChanged is subscribed, so construction never
            // calls SetStartup171; preview mode always starts unchecked. A failure is shown
            // through Note and the box returns to its previous state.
            bool revertingStartup=false;
            startupToggle=new CheckBox{Text="Jalankan di latar belakang saat masuk Windows",AutoSize=true,Checked=!previewMode182 && File.Exists(StartupFile),Margin=new Padding(0,12,0,20)}; startupToggle.CheckedChanged+=delegate{if(revertingStartup){return;}try{SetStartup171(startupToggle.Checked);}catch(Exception error){revertingStartup=true;startupToggle.Checked=!startupToggle.Checked;revertingStartup=false;Note(error.Message);}}; settings.Controls.Add(startupToggle);
            // The backup page has no sidebar entry and is reached from here.
            settings.Controls.Add(Action181("Backup arsip & pemulihan",delegate(){return ShowTask29(delegate(){SelectPage181("backup");});}));
            settings.Controls.Add(Action181("Tampilan dan tema",delegate(){return ShowTask29(delegate(){ShowWindow29("settings",SettingsView29);});}));
            settings.Controls.Add(Caption181("Akun perangkat",ink,13F));
            // The shared sign-out button is relabelled for this page.
            Button signOut=Existing181("Keluar"); signOut.Text="Keluar dari akun"; settings.Controls.Add(signOut);
            settings.Controls.Add(Caption181("Keluar mencabut sesi perangkat dan menjeda sinkronisasi. File lokal tetap tersimpan.",muted,10F));
            // Placed in the last row of the main column; UpdatePageSelection96 shows it only on
            // the details page.
            activity181=new Label{Text="Siap",AutoSize=false,Height=22,Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=muted,Font=Fonts126.Make(9F),Margin=new Padding(0,10,0,0)}; main.Controls.Add(activity181,0,3);
            // Home and notifications are built after pages181 exists, since their pages go into
            // that host.
            BuildHome93();
            BuildNotifications95();
            var actPage=new DesktopPage96("Aktivitas"){Name="activity"}; pages181.Pages.Add(actPage);
            var actStack=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3}; actStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); actStack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); actStack.RowStyles.Add(new RowStyle(SizeType.Percent,100)); actStack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); actPage.Controls.Add(actStack);
            activityProgress100=HomeLabel93("Menunggu sinkronisasi",false);
            // Leave enough width for a longer progress status so it is not
            // replaced with ellipses after the first refresh.
            activityProgress100.MaximumSize=new Size(700,0);
            actStack.Controls.Add(activityProgress100,0,0);
            var activityTransfers=TransferList98(false); activityTransfers.Dock=DockStyle.Fill; actStack.Controls.Add(activityTransfers,0,1);
            actStack.Controls.Add(SafeAction100("Rincian teknis",delegate(){SelectPage181("details");}),0,2);
            // Restyle153 runs once every control exists, home becomes the start page, and a single
            // layout pass follows.
            Restyle153(); SelectPage181("home"); ResumeLayout(true);
        }

        /// <summary>
        /// Registers a page under id and returns its scrolling top-down body; callers add content
        /// in display order.
        /// </summary>
        FlowLayoutPanel Page181(string id,string title)
        {
            var page=new DesktopPage96(title){Name=id,BackColor=surface181}; pages181.Pages.Add(page);
            var body=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(10),Margin=new Padding(0)};
            body.SizeChanged+=delegate{
                // The target width is the client width minus 38, never below 200: a 700-pixel body
                // gives 662, a 220-pixel body gives 200. Flow panels get that exact width, and
                // labels only a cap so they wrap; controls added after the last resize are not
                // adjusted until the next one.
                int width=Math.Max(200,body.ClientSize.Width-38);
                foreach(Control control in body.Controls){
                    if(control is FlowLayoutPanel){control.MaximumSize=new Size(width,0);control.Width=width;}
                    else if(control is Label){control.MaximumSize=new Size(width,0);}
                }
            };
            page.Controls.Add(body); return body;
        }
        /// <summary>
        /// Draws two 20×20 icons at runtime: image 0 is a blue folder and image 1 a grey document.
        /// Each is cloned into the list because the drawn bitmap is disposed by its using block.
        /// </summary>
        static ImageList Icons181()
        {
            var icons=new ImageList{ImageSize=new Size(20,20),ColorDepth=ColorDepth.Depth32Bit};
            using(var folder=new Bitmap(20,20)){using(var g=Graphics.FromImage(folder)){g.Clear(Color.Transparent);using(var b=new SolidBrush(Color.FromArgb(79,137,238))){g.FillRectangle(b,1,5,8,3);g.FillRectangle(b,1,8,18,10);} icons.Images.Add((Bitmap)folder.Clone());}}
            using(var document=new Bitmap(20,20)){using(var g=Graphics.FromImage(document)){g.Clear(Color.Transparent);using(var p=new Pen(Color.FromArgb(100,116,139),1.5F)){g.DrawRectangle(p,4,2,12,16);g.DrawLine(p,7,7,13,7);g.DrawLine(p,7,11,13,11);} icons.Images.Add((Bitmap)document.Clone());}}
            return icons;
        }
        void ResizeFiles181()
        {
            // The flag blocks re-entry from events raised while widths change; the other checks
            // skip work when the column layout is unexpected or there is no live handle to measure
            // with.
            if(resizingColumns182 || list.Columns.Count!=4 || !list.IsHandleCreated || list.IsDisposed){return;}
            resizingColumns182=true;
            try
            {
                using(Graphics graphics=list.CreateGraphics())
                {
                    // Sizes scale with the list's DPI: at 144 DPI the scale is 1.5 and the padding
                    // is ceil(16 × 1.5) = 24.
                    float scale=graphics.DpiX/96F; int padding=(int)Math.Ceiling(16F*scale); int fixedWidth=0;
                    int[] minimumMetadataWidth={105,100,140};
                    for(int i=1;i<4;i++)
                    {
                        list.AutoResizeColumn(i,ColumnHeaderAutoResizeStyle.ColumnContent);
                        int content=list.Columns[i].Width+padding;
                        int header=TextRenderer.MeasureText(graphics,list.Columns[i].Text,list.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding).Width+padding;
                        // Keep each metadata column wide enough for both its header and its values.
                        list.Columns[i].Width=Math.Max((int)Math.Ceiling(minimumMetadataWidth[i-1]*scale),Math.Max(content,header));
                        fixedWidth+=list.Columns[i].Width;
                    }
                    // The name column takes the remaining width, with a scaled minimum
                    // so high display scaling cannot make it unusably narrow.
                    list.Columns[0].Width=Math.Max((int)Math.Ceiling(200F*scale),list.ClientSize.Width-fixedWidth-2);
                }
            }
            finally { resizingColumns182=false; }
        }
    }
