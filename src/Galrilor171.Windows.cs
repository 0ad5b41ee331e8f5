/*
 * Builds the conflict window's behaviour and a preview checker that takes page screenshots and
 * validates their layout. ConflictBoard137 holds every control of the conflict window and a set of
 * delegate fields (refresh, selection, wrap, sizeColumns, current, expand). Its event handlers
 * call back through those delegates. Reload fills the list from the conflict store, and the
 * selection delegate then fills the cards, times and text previews. Apply resolves the chosen
 * record on a worker thread and reloads. PreviewCapture41 runs once when its timer ticks: it
 * checks the layout of the shown page, saves PNG frames, records a result entry or the exception,
 * and always closes the form.
 */
#region Source: Galrilor171.Windows.cs
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>
    /// Turns an async action into a plain Action for event wiring. The returned delegate does
    /// nothing while previewMode182 or busy is set, so clicks during a preview or a running job are
    /// ignored.
    /// </summary>
    Action RunSyncUi(Func<Task> action)
    {
        return async delegate
        {
            if(previewMode182||busy)return;
            await Run(action);
        };
    }
    /// <summary>
    /// Carries the conflict window's controls and callbacks. The handlers call the delegate fields
    /// instead of the methods directly, so the behaviour depends on what those delegates are set
    /// to.
    /// </summary>
    sealed class ConflictBoard137
    {
        public SyncPair171 pair;
        public Form form;
        public TableLayoutPanel shell;
        public ListView rows;
        public Action refresh;
        public Action expand;
        public Func<ConflictRecord41> current;
        public Panel tile;
        public Label title;
        public Label lead;
        public Label[] times;
        public Label[] facts;
        public Button[] open;
        public RadioButton[] radios;
        public Label[] notes;
        public FlowLayoutPanel[] cards;
        public Label notice;
        public Button more;
        public Button apply;
        public TableLayoutPanel detail;
        public Action sizeColumns;
        public TextBox currentText;
        public TextBox copyText;
        public Action wrap;
        public Action selection;
        public Galrilor171 app;
        /// <summary>
        /// Zero or several selected rows give null, and every caller treats null as having no
        /// conflict to act on.
        /// </summary>
        public ConflictRecord41 Selected()
        {
            if(rows==null||rows.SelectedItems.Count!=1)return null;
            return (ConflictRecord41)rows.SelectedItems[0].Tag;
        }
        public void PaintTile(object s,PaintEventArgs e)
        {
            Color back=app.dark29?Color.FromArgb(58,47,20):Color.FromArgb(251,239,211);
            Color fore=app.dark29?Color.FromArgb(242,194,107):Color.FromArgb(107,71,0);
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the tile, so the right and bottom edges of
            // the rounded fill stay inside the client area.
            using(GraphicsPath path=Round83(new Rectangle(0,0,tile.Width-1,tile.Height-1),app.Px29(12)))
            using(SolidBrush brush=new SolidBrush(back))e.Graphics.FillPath(brush,path);
            int glyph=app.Px29(24);
            // Centres the glyph: for a 48-pixel-wide tile and a 24-pixel glyph, x is (48-24)/2 =
            // 12.
            DrawGlyph83(e.Graphics,"alert",new Rectangle((tile.Width-glyph)/2,(tile.Height-glyph)/2,glyph,glyph),fore);
        }
        public void RadioChanged(object s,EventArgs e)
        {
            // The button being unchecked fires this handler as well; returning early means the
            // cards are restyled once per change.
            if(!((RadioButton)s).Checked)return;
            // Card i mirrors radio i: the checked one gets the active tag and the others the line
            // tag. Theming is then reapplied to the whole form.
            for(int i=0;i<3;i++)cards[i].Tag=radios[i].Checked?"cardActive126":"cardLine126";
            app.ApplyTheme29(form);
        }
        public Task Expand()
        {
            if(expand!=null)expand();
            return Task.FromResult(0);
        }
        public Task CloseForm()
        {
            form.Close();
            return Task.FromResult(0);
        }
        public async Task Apply()
        {
            // Refuses to resolve while a sync runs, or when this board's pair is no longer the
            // app's current pair, account or workspace.
            if(app.syncExecuting||pair==null||!object.ReferenceEquals(pair,app.syncPair)||app.identity!=pair.Account||app.workspace!=pair.Workspace)
            {
                notice.Text="Tunggu sinkronisasi selesai dan gunakan akun serta workspace pasangan ini.";
                return;
            }
            ConflictRecord41 r=current();
            if(r==null)return;
            // radios[0] keeps both versions, radios[1] keeps this computer's version, and
            // radios[2] keeps the remote one. Only the local flag reaches Resolve, so "both" and
            // "remote" differ here only in the message shown.
            bool local=radios[1].Checked;
            bool both=radios[0].Checked;
            apply.Enabled=false;
            try
            {
                // The store call runs off the UI thread. The continuation resumes on the form's
                // context, so refresh and the label updates touch controls safely.
                await Task.Run(()=>ConflictStore41.Resolve(pair,r.Id,local));
                refresh();
                notice.Text=local?"Versi komputer ini dipakai dan diunggah pada sinkronisasi berikutnya. Versi sebelumnya ada di riwayat lokal.":both?"Kedua versi disimpan.":"Versi GalriLor dipakai. Salinan versi Anda tetap di folder.";
            }
            catch(Exception ex){notice.Text=ex.Message;}
            finally{apply.Enabled=current()!=null&&!app.previewMode182;}
        }
        public void SizeColumns()
        {
            // Example: with a client width of 1002 and the scaled minimum below that, width is
            // 1000, giving columns of 500, 320 and 180. The last column takes any rounding
            // remainder.
            int width=Math.Max(app.Px29(620),rows.ClientSize.Width-2);
            rows.Columns[0].Width=(int)(width*0.5);
            rows.Columns[1].Width=(int)(width*0.32);
            rows.Columns[2].Width=width-rows.Columns[0].Width-rows.Columns[1].Width;
        }
        public void RowsResized(object s,EventArgs e){sizeColumns();}
        public Task Refresh()
        {
            refresh();
            return Task.FromResult(0);
        }
        public void ShowDetail()
        {
            // Runs only once: after the first call the detail is visible and the button is
            // disabled, so the form grows by 340 scaled pixels a single time.
            if(detail.Visible)return;
            detail.Visible=true;
            more.Enabled=false;
            form.Height+=app.Px29(340);
            sizeColumns();
        }
        public void Wrap()
        {
            int width=Math.Max(app.Px29(200),shell.ClientSize.Width-shell.Padding.Horizontal);
            // Titles and notes leave 64 scaled pixels beside the text. Facts get half the width
            // because they sit in the two side cards.
            title.MaximumSize=lead.MaximumSize=new Size(Math.Max(1,width-app.Px29(64)),0);
            notice.MaximumSize=new Size(width,0);
            foreach(Label note in notes)note.MaximumSize=new Size(Math.Max(1,width-app.Px29(64)),0);
            foreach(Label fact in facts)fact.MaximumSize=new Size(Math.Max(1,width/2-app.Px29(48)),0);
        }
        public void ShellResized(object s,EventArgs e){wrap();}
        public void FormResized(object s,EventArgs e){wrap();sizeColumns();}
        public void ShowSelection()
        {
            ConflictRecord41 r=current();
            apply.Enabled=r!=null&&!app.previewMode182;
            foreach(Button button in open)button.Enabled=r!=null&&!app.previewMode182;
            // The previews are cleared first, so a failed read never leaves the previous record's
            // text on screen.
            currentText.Text=copyText.Text="";
            if(r==null)
            {
                title.Text="Tidak ada konflik yang menunggu";
                foreach(Label label in times)label.Text="—";
                foreach(Label label in facts)label.Text="";
                foreach(Label label in notes)label.Text="";
                return;
            }
            title.Text=SyncEngine171.FileName(r.Original)+" diubah di dua tempat";
            // A missing file yields null, which shows as a dash and a not-found fact rather than
            // an error.
            FileInfo copy=Info137(pair,r.Copy);
            FileInfo original=Info137(pair,r.Original);
            times[0].Text=copy==null?"—":When137(copy.LastWriteTime);
            facts[0].Text=copy==null?"Salinan tidak ditemukan":Size137(copy.Length)+" · "+SyncEngine171.FileName(r.Copy);
            times[1].Text=original==null?"—":When137(original.LastWriteTime);
            facts[1].Text=(original==null?"":Size137(original.Length)+" · ")+"versi "+r.RemoteVersion;
            notes[0].Text="Versi Anda tetap tersimpan sebagai “"+SyncEngine171.FileName(r.Copy)+"”.";
            notes[1].Text="Isi file diganti versi Anda lalu diunggah. Versi GalriLor sebelumnya tetap ada di Riwayat versi.";
            notes[2].Text="File tetap memakai versi GalriLor. Salinan versi Anda tetap di folder sampai Anda menghapusnya.";
            try
            {
                currentText.Text=ConflictStore41.TextPreview(pair,r.Original);
                copyText.Text=ConflictStore41.TextPreview(pair,r.Copy);
            }
            catch{currentText.Text="Isi belum dapat dibaca. Buka folder untuk memeriksa file.";}
            // The count hint appears only when more than one conflict is open.
            notice.Text=rows.Items.Count>1?rows.Items.Count+" konflik menunggu pilihan. Pilih file lain di Detail.":"";
        }
        public void Reload()
        {
            // The list is emptied before the pair check, so a missing pair also leaves an empty
            // list.
            rows.Items.Clear();
            if(pair==null)
            {
                selection();
                notice.Text="Hubungkan pasangan folder terlebih dahulu melalui Pengaturan.";
                return;
            }
            try
            {
                // Only OPEN records are listed, newest first. Each row's Tag holds the record that
                // Selected later returns.
                foreach(ConflictRecord41 record in ConflictStore41.Read(pair).Records.Where(x=>x.Status=="OPEN").OrderByDescending(x=>x.CreatedUtc))
                {
                    ListViewItem item=new ListViewItem(new string[]{record.Original,BackupBridge32.Date(record.CreatedUtc),record.RemoteVersion.ToString()});
                    item.Tag=record;
                    rows.Items.Add(item);
                }
                // The newest row is preselected. selection is also called explicitly, so the cards
                // update even when the list is empty.
                if(rows.Items.Count>0)rows.Items[0].Selected=true;
                selection();
                if(rows.Items.Count==0)notice.Text="Tidak ada konflik yang menunggu pilihan. Salinan konflik lama tetap dapat dibuka dari folder.";
            }
            catch
            {
                // A failed read still resets the cards to the empty state before the message is
                // shown.
                selection();
                notice.Text="Daftar konflik belum dapat dibaca. File dan salinan tetap tersimpan di folder.";
            }
        }
        public void SelectionChanged(object s,EventArgs e){selection();}
        public void RefreshClicked(object s,EventArgs e){refresh();}
    }
    /// <summary>
    /// The local flag picks which of the two versions of the current record is opened.
    /// </summary>
    sealed class ConflictVersionOpener137
    {
        public ConflictBoard137 board;
        public bool local;
        public Task Open(){return board.app.OpenConflictVersion137(board.pair,board.current(),local);}
    }
    /// <summary>
    /// Clicking a card or its note checks radio number which, which in turn restyles the cards
    /// through RadioChanged.
    /// </summary>
    sealed class ConflictChoice137
    {
        public ConflictBoard137 board;
        public int which;
        public void CardClicked(object s,EventArgs e){board.radios[which].Checked=true;}
        public void NoteClicked(object s,EventArgs e){board.radios[which].Checked=true;}
    }
    sealed class PreviewCapture41
    {
        public Galrilor171 app;
        public string page;
        public bool narrow;
        public bool dark;
        public List<object> captures;
        public string destination;
        public Timer timer;
        public Form form;
        public bool done;
        public Exception failure;
        /// <summary>
        /// Capture waits for the timer tick, which gives the form time to lay out before it is
        /// measured.
        /// </summary>
        public void StartTimer(object s,EventArgs e){timer.Start();}
        public void Capture(object s,EventArgs e)
        {
            // Stopping first makes Capture run once per timer start.
            timer.Stop();
            try
            {
                PreviewSupport41.Progress(destination,"capture",page,dark,narrow,captures.Count);
                form.PerformLayout();
                form.Refresh();
                // On the physical page the notice is scrolled into view. Each of the three labels
                // must be at least 100 pixels wide and end inside the scroller.
                if(page=="physical")
                {
                    FlowLayoutPanel scroller=(FlowLayoutPanel)app.pages181.Pages["backup"].Controls[0];
                    scroller.ScrollControlIntoView(app.physicalNotice41);
                    form.Refresh();
                    foreach(Label label in new Label[]{app.physicalTitle41,app.physicalDetail41,app.physicalNotice41})
                        if(label.Width<100||label.Right>scroller.ClientSize.Width)throw new Exception("PHYSICAL_TEXT_CLIP");
                }
                // Only the conflicts page fails on clipping: a visible button fails if its
                // measured text plus 8 pixels exceeds its width.
                foreach(Button button in Desc41(form).OfType<Button>().Where(x=>x.Visible&&x.Text.Length>0))
                    if(page=="conflicts"&&TextRenderer.MeasureText(button.Text,button.Font).Width+8>button.Width)throw new Exception("CONFLICT_BUTTON_CLIP");
                string theme=dark?"dark":"light";
                string size=narrow?"narrow":"normal";
                // For example, "conflicts-dark-narrow.png".
                string file=page+"-"+theme+"-"+size+".png";
                FrameEvidence81 frame=NativePreview81.Capture(form,Path.Combine(destination,file));
                int columns=0;
                List<object> captions=new List<object>();
                if(page=="conflicts")
                {
                    // Requires exactly one label named conflictTitle137 and exactly three radio
                    // buttons before the detail view is checked.
                    if(Desc41(form).OfType<Label>().Count(x=>x.Name=="conflictTitle137")!=1||Desc41(form).OfType<RadioButton>().Count()!=3)throw new Exception("CONFLICT_BOARD_LAYOUT_MISSING");
                    // Expanding adds the detail panel, so the layout is refreshed and the buttons
                    // are checked again before the second frame is taken.
                    app.conflictExpand137();
                    form.PerformLayout();
                    form.Refresh();
                    foreach(Button button in Desc41(form).OfType<Button>().Where(x=>x.Visible&&x.Text.Length>0))
                        if(TextRenderer.MeasureText(button.Text,button.Font).Width+8>button.Width)throw new Exception("CONFLICT_BUTTON_CLIP");
                    columns=ValidateConflictColumns74(form);
                    if(columns<3)throw new Exception("CONFLICT_COLUMN_CHECK_MISSING");
                    string detailFile="conflicts-detail-"+theme+"-"+size+".png";
                    FrameEvidence81 detailFrame=NativePreview81.Capture(form,Path.Combine(destination,detailFile));
                    captions=ValidateConflictCaptions822(form);
                    captures.Add(new{file=detailFile,status="PASS",page="conflicts-detail",theme=theme,size=size,conflict_column_checks=columns,conflict_caption_checks=captions.Count,conflict_caption_metrics=captions,frame_checks=detailFrame});
                }
                // For conflicts, the detail entry is added before the main entry. Other pages
                // report zero column checks and no captions.
                captures.Add(new{file=file,status="PASS",page=page,theme=theme,size=size,conflict_column_checks=columns,conflict_caption_checks=captions.Count,conflict_caption_metrics=captions,frame_checks=frame});
                done=true;
            }
            catch(Exception ex){failure=ex;}
            finally{form.Close();}
        }
    }
    /// <summary>
    /// Yields every descendant depth-first, each parent before its children, excluding root itself.
    /// </summary>
    static IEnumerable<Control> Desc41(Control root)
    {
        foreach(Control child in root.Controls)
        {
            yield return child;
            foreach(Control nested in Desc41(child))yield return nested;
        }
    }
    /// <summary>
    /// Both wrappers await the same poll. As async void methods, they hand it off without returning
    /// a task to the caller.
    /// </summary>
    async void PollNetworkOnce76(){await PollNetwork76();}
    async void PollNetworkAgain76(){await PollNetwork76();}
}
#endregion
