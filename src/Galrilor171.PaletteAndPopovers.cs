/*
 * Applies the light or dark palette to controls, builds the tray and menu popovers, and draws the
 * sync activity list and the line icons. ThemeDesign83 sets colors on one control at a time,
 * chosen by its type, its Tag string and its Name; the factory methods set those tags so the right
 * branch picks them up later. Colors are properties that read dark29 on every access, so restyling
 * after a mode change only means calling ThemeDesign83 again. Quota text and the quota bar are
 * found again by control name through RefreshQuota126, so open windows update in place. The
 * activity list stores plain strings and parses each one every time a row is painted.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using DokanNet;
using FileAccess = DokanNet.FileAccess;
using FileAttributes = System.IO.FileAttributes;
using System.Security.AccessControl;
using Drawing2D = System.Drawing.Drawing2D;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182{
    /// <summary>
    /// The checks are not exclusive, so one control can match several branches in order; for
    /// example, a DesignButton83 tagged nav126 is also styled by the button section at the end.
    /// Only the bg126 labels and the SearchBar99 children are styled here; any other child needs
    /// its own call.
    /// </summary>
    private void ThemeDesign83(Control root){
        // In high contrast the bar takes system colors rather than the palette; Invalidate
        // repaints it with the new pair.
        if(root is QuotaBar107){root.BackColor=SystemInformation.HighContrast?SystemColors.Control:Line83;root.ForeColor=SystemInformation.HighContrast?SystemColors.Highlight:Accent83;root.Invalidate();}
        // A Tag that is not a string gives null, so the string comparisons below just fail instead
        // of throwing.
        string design=root.Tag as string;
        if(design=="popover126"){root.BackColor=Line2126;}
        if(design=="divider126"){root.BackColor=Line83;}
        if(design=="bg126"){
            root.BackColor=Background29;
            foreach(Control label in root.Controls){if(label is Label)label.BackColor=Background29;}
        }
        if(design=="card83"||design=="cardActive126"||design=="cardLine126"||design=="cardWhite126"){
            // Fill per variant: cardActive126 gets Selected126, card83 gets Soft83, and
            // cardLine126 and cardWhite126 get Panel29; only the active card recolors its labels.
            FillCard126(root,design=="cardActive126"?Selected126:design=="card83"?Soft83:Panel29,design=="cardActive126");
            // Border: accent on the active card, Line83 on cardLine126, and Color.Empty for the
            // other two.
            var card=root as DesignCard83;if(card!=null){card.Border83=design=="cardActive126"?Accent83:design=="cardLine126"?Line83:Color.Empty;}
            var table=root as TableCard93;if(table!=null)table.Edge126=Line83;
        }
        var toggle=root as Switch126;
        if(toggle!=null){toggle.On126=Accent83;toggle.Off126=Line2126;toggle.Knob126=Panel29;toggle.Muted126=Muted29;toggle.Line126=Line83;toggle.Invalidate();}
        var circle=root as Circle126;
        if(circle!=null){circle.Fill126=Accent83;circle.ForeColor=OnAccent126;circle.Invalidate();}
        if(root.Name=="SearchBar99"){
            root.BackColor=Panel29;
            foreach(Control control in root.Controls){control.BackColor=Panel29;if(control is Button)((Button)control).FlatAppearance.BorderColor=Panel29;}
        }
        // Equals on object compares the Tag without a cast, so controls with non-string tags
        // simply do not match.
        if(Equals(root.Tag,"transfer-compact98")){
            root.BackColor=Soft83;ListHeader81.Apply((ListView)root,Soft83,Text29);
        }
        if(Equals(root.Tag,"muted83"))root.ForeColor=Muted29;
        // Titlebar and mode bar read as plain chrome, not as the app
        // surface; the muted variant also mutes the title.
        if(design=="chrome153"||design=="chromeMuted153"){root.BackColor=Chrome153;
            if(design=="chromeMuted153")root.ForeColor=Muted29;
        }
        if(root.Name=="markRead153"){
            LinkLabel link=(LinkLabel)root;link.LinkColor=link.ActiveLinkColor=link.VisitedLinkColor=Accent83;
        }
        // Everything below applies to DesignButton83 only; other controls stop here.
        var button=root as DesignButton83;if(button==null)return;
        bool start=Equals(root.Tag,"primary29");
        button.FlatAppearance.BorderColor=start?Accent83:Line2126;
        if(start){button.BackColor=Accent83;button.ForeColor=OnAccent126;}
        // This runs after the primary29 fill, so a tab button gets the tab colors even when it is
        // also tagged primary29.
        if(button.Tab83){button.BackColor=Panel29;button.ForeColor=button.Selected83?Text29:Muted29;button.FlatAppearance.BorderColor=button.Selected83?Accent83:Line83;}
        if(design=="selectedNav83"||design=="avatar126"){button.BackColor=Selected126;button.ForeColor=SelectedInk126;button.FlatAppearance.BorderSize=0;}
        // A nav button takes its parent's background so it blends in; Panel29 is used before it
        // has a parent.
        if(design=="nav126"){button.BackColor=button.Parent==null?Panel29:button.Parent.BackColor;button.ForeColor=Text29;button.FlatAppearance.BorderSize=0;}
        if(design=="row126"){button.BackColor=Background29;button.ForeColor=Text29;button.FlatAppearance.BorderSize=0;}
        if(design=="chromeIcon153"){button.BackColor=Chrome153;button.ForeColor=Text29;button.FlatAppearance.BorderSize=0;}
        if(button.AccessibleName=="Apple · Segera")button.BackColor=Color.FromArgb(226,241,252);
        button.Invalidate();
    }
    // Lines inside the popovers: their frame, switch tracks and button edges.
    private Color Line2126{get{return dark29?Color.FromArgb(46,66,86):Color.FromArgb(198,212,224);}}
    private Color Input126{get{return dark29?Color.FromArgb(24,37,50):Color.FromArgb(238,244,249);}}
    private Color Selected126{get{return ThemePalette93.Background(dark29,true);}}
    // Text on Selected126.
    private Color SelectedInk126{get{return ThemePalette93.Foreground(dark29,true);}}
    // Foreground meant to stay readable above an accent fill.
    private Color OnAccent126{get{return dark29?Color.FromArgb(3,32,47):Color.White;}}
    private Color Deep126{get{return dark29?Color.FromArgb(15,46,72):Color.FromArgb(11,43,69);}}
    // AppsUseLightTheme is 0 while apps run dark. A value that is not there
    // means light.
    private static bool SystemDark126(){
        try{
            // A DWORD registry value comes back as a boxed Int32, so Equals with 0 matches only a
            // stored zero; a missing key or value gives false, which means light.
            using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))return key!=null&&Equals(key.GetValue("AppsUseLightTheme"),0);
        }catch(System.Security.SecurityException){return false;
        }catch(UnauthorizedAccessException){return false;
        }catch(IOException){return false;}
    }
    /// <summary>
    /// Tones 2 and 1 have their own ink in each mode; every other tone, 0 included, falls back to
    /// Muted29.
    /// </summary>
    private Color Tone126(int tone){
        if(tone==2)return dark29?Color.FromArgb(242,194,107):Color.FromArgb(107,71,0);
        if(tone==1)return dark29?Color.FromArgb(143,221,176):Color.FromArgb(19,92,51);
        return Muted29;
    }
    // One borderless top layer for the tray and window-header menus. It hides
    // on Escape or when it loses focus.
    private Form Popover126(string title,Size size){
        Form popover=Frame29(title,size,new PopoverForm126());
        popover.FormBorderStyle=FormBorderStyle.None;popover.ShowInTaskbar=false;popover.StartPosition=FormStartPosition.Manual;
        // The Tag lets ThemeDesign83 paint the form Line2126, and the 1px padding leaves that
        // color showing as a frame around docked content.
        popover.Padding=new Padding(1);popover.Tag="popover126";popover.KeyPreview=true;
        // In preview mode it does not hide like a normal menu.
        popover.KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.Escape&&!previewMode182){e.Handled=true;popover.Hide();}};
        // The time of dismissal is recorded so TrayClick126 can tell a tray click that itself
        // caused this deactivation from a new request to open.
        popover.Deactivate+=delegate{if(previewMode182||!popover.Visible)return;
            ((PopoverForm126)popover).Dismissed126=DateTime.UtcNow;popover.Hide();};
        return popover;
    }
    // Opened from the tray, the popover sits at the corner of the primary
    // work area; otherwise it opens at the cursor.
    private void PlacePopover126(Form form){
        // From the tray, the anchor is 4 scaled pixels inside the bottom-right corner of the
        // primary work area. The flag is cleared so the next placement uses the cursor unless the
        // flag is set again.
        Point anchor=atTray152?new Point(Screen.PrimaryScreen.WorkingArea.Right-Px29(4),Screen.PrimaryScreen.WorkingArea.Bottom-Px29(4)):Cursor.Position;
        atTray152=false;form.Location=PopoverPlace126.At(anchor,form.Size,Screen.FromPoint(anchor).WorkingArea,Px29(12),Px29(24),Px29(16));
    }
    private void TrayClick126(){
        // In preview mode, or before a workspace is chosen, the tray icon opens the home window
        // instead of the popover.
        if(previewMode182||string.IsNullOrEmpty(workspace)){ShowHome29();return;}
        Form existing;
        if(windows29.TryGetValue("tray",out existing)&&!existing.IsDisposed){
            // A click on the tray icon first deactivates an open popover, which hides it and
            // stamps Dismissed126. When the click then arrives about 100 ms later, 100 < 400, so
            // the popover stays closed instead of opening again.
            var used=existing as PopoverForm126;if(existing.Visible||(used!=null&&(DateTime.UtcNow-used.Dismissed126).TotalMilliseconds<400)){existing.Hide();return;}
        }
        // Otherwise the popover is shown through ShowWindow29 under the "tray" key.
        ShowWindow29("tray",TrayView29);
    }
    // "X dari Y", or "Belum tersedia" while no quota is known.
    private string QuotaShort126(){
        // Null means no quota has been read yet for this drive binding.
        QuotaSnapshot88 stored=quota88.Get(DriveBinding84);
        return stored==null?"Belum tersedia":QuotaSnapshot88.Display(stored.Used)+" dari "+QuotaSnapshot88.Display(stored.Total);
    }
    private int QuotaShare126(){
        QuotaSnapshot88 stored=quota88.Get(DriveBinding84);
        // Share is in thousandths, 0 to 1000. Used 2.5 GB of 10 GB gives 250. Used above Total is
        // clamped to 1000, and a zero or negative Total gives 0 without dividing.
        return stored==null||stored.Total<=0?0:(int)Math.Max(0,Math.Min(1000,stored.Used*1000d/stored.Total));
    }
    private void RefreshQuota126(){
        // ToArray takes a snapshot of windows29 first; disposed forms are skipped. Find with true
        // searches every nested control.
        foreach(Form candidate in windows29.Values.ToArray()){
            if(candidate.IsDisposed)continue;
            foreach(Control label in candidate.Controls.Find("quotaShort126",true))label.Text=QuotaShort126();
            // OfType skips any control with this name that is not a QuotaBar107.
            foreach(QuotaBar107 bar in candidate.Controls.Find("quotaBar126",true).OfType<QuotaBar107>())bar.Value=QuotaShare126();
        }
    }
    // Label on the left, "X dari Y" on the right of the same row. The name is
    // kept so the value can be updated in place by RefreshQuota126.
    private TableLayoutPanel Usage126(){
        var row=new TableLayoutPanel{ColumnCount=2,RowCount=1,Height=Px29(22),Margin=Pad29(0,0,0,6)};
        // The label gets 42% of the row and the value 58%.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,42f));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,58f));
        row.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
        var left=Hint83("Penyimpanan");left.AutoSize=false;left.Dock=DockStyle.Fill;left.Margin=Pad29(0);left.TextAlign=ContentAlignment.MiddleLeft;
        row.Controls.Add(left,0,0);
        // The name must stay "quotaShort126" because RefreshQuota126 looks for it.
        var right=Label29(QuotaShort126(),9.75f,true);right.Name="quotaShort126";right.AutoSize=false;right.Dock=DockStyle.Fill;right.Margin=Pad29(0);right.TextAlign=ContentAlignment.MiddleRight;
        row.Controls.Add(right,1,0);
        return row;
    }
    // Named so RefreshQuota126 finds it without keeping a long-lived
    // reference that a disposed window could leave behind.
    private QuotaBar107 Bar126(){
        // The bar starts with the current share, so it is right even before the first refresh.
        return new QuotaBar107{Name="quotaBar126",Height=Px29(6),Value=QuotaShare126(),Margin=Pad29(0,0,0,12),AccessibleName="Pemakaian kuota akun"};
    }
    // Account menu avatar: a circle with the initials of the signed-in
    // account.
    private Button Avatar126(Func<Task> action){
        DesignButton83 button=(DesignButton83)Button29(Initials126.Of(identity),action,false,true);
        button.Tag="avatar126";button.AccessibleName="Menu profil";button.Compact126=true;
        // Radius99 is half of the 34-unit side, so the rounded button reads as a circle.
        button.Radius99=17;button.Width=button.Height=Px29(34);button.Margin=Pad29(0);
        button.Font=Fonts126.Make(9.75f,FontStyle.Bold);return button;
    }
    private void Row126Style(DesignButton83 row,string glyph){
        row.Tag="row126";row.Glyph83=glyph;row.TextAlign=ContentAlignment.MiddleLeft;
        // Left-aligned: a menu row reads from its leading icon.
        row.Height=Px29(46);row.Margin=Pad29(0);row.Radius99=10;
        row.Font=Fonts126.Make(11f,FontStyle.Regular);
    }
    // A menu row with a leading glyph.
    private Button Row126(string text,string glyph,Func<Task> action){
        // Shares Row126Style, so any row built here or elsewhere gets the same tag, glyph and
        // size.
        DesignButton83 button=(DesignButton83)Button29(text,action,false,true);Row126Style(button,glyph);return button;
    }
    // A 1px flat rule between menu rows.
    private TableLayoutPanel Divider126(){
        // Math.Max keeps the rule at least 1px when scaling rounds down; ThemeDesign83 paints it
        // through the divider126 tag.
        return new TableLayoutPanel{Height=Math.Max(1,Px29(1)),Margin=Pad29(12,4,12,4),Tag="divider126"};
    }
    // A switch, not a glyph in a parenthesis.
    private Switch126 SwitchRow126(string title,string detail,bool on){
        // The switch colors are not set here; ThemeDesign83 assigns them later.
        return new Switch126{Text=title,AccessibleName=title,Detail126=detail,Checked=on,Height=Px29(65),Font=Fonts126.Make(11.25f,FontStyle.Regular),Margin=Pad29(0,0,0,8)};
    }
    // Sync activity, owner-drawn with a fixed row height: an icon tile, the
    // title with an optional detail line, a progress bar and a status on the right.
    private ListBox ActivityList126(){
        // Items are strings that ActivityRow126.Parse reads again on every paint; OwnerDrawFixed
        // gives every row the same 58-unit height.
        var list=new ListBox{IntegralHeight=false,BorderStyle=BorderStyle.None,AccessibleName="Aktivitas sinkronisasi",Margin=Pad29(0),DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=Px29(58)};
        Font strong=Fonts126.Make(10.5f,FontStyle.Bold);
        Font small=Fonts126.Make(9.75f,FontStyle.Regular);
        Font status=Fonts126.Make(9.75f,FontStyle.Bold);
        // Every DrawItem call shares the three fonts, so they are released only when the list
        // itself is disposed.
        list.Disposed+=delegate{strong.Dispose();small.Dispose();status.Dispose();};
        list.DrawItem+=delegate(object s,DrawItemEventArgs e){
            // ListBox can raise DrawItem with index -1, for example when it is empty; such calls
            // draw nothing.
            if(e.Index<0||e.Index>=list.Items.Count)return;
            Graphics g=e.Graphics;Rectangle bounds=e.Bounds;
            ActivityRow126 row=ActivityRow126.Parse((string)list.Items[e.Index]);
            g.SmoothingMode=Drawing2D.SmoothingMode.AntiAlias;
            using(var back=new SolidBrush(Panel29))g.FillRectangle(back,bounds);
            int tileSize=Px29(36);
            // The tile is centered vertically: at 100% scale the row is 58 and the tile 36, so the
            // offset is 11.
            var tile=new Rectangle(bounds.X,bounds.Y+(bounds.Height-tileSize)/2,tileSize,tileSize);
            using(var tilePath=Round83(tile,Px29(10)))using(var tileBrush=new SolidBrush(Soft83))g.FillPath(tileBrush,tilePath);
            // Tone 2 shows an alert icon, a row with no status shows info, and any other row shows
            // a file icon.
            DrawGlyph83(g,row.Tone==2?"alert":row.Status.Length==0?"info":"file",Rectangle.Inflate(tile,-Px29(8),-Px29(8)),Muted29);
            int left=tile.Right+Px29(12);
            int right=bounds.Right-Px29(2);
            // The badge is the measured status width, capped at 132; it is 0 when there is no
            // status.
            int badge=row.Status.Length==0?0:Math.Min(Px29(132),TextRenderer.MeasureText(g,row.Status,status,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine).Width);
            // The text width leaves room for the badge plus an 8-unit gap and never drops below 1.
            int width=Math.Max(1,right-left-(badge==0?0:badge+Px29(8)));
            // A row with no status is a single wrapped message in the small font, shown in warn
            // ink for tone 2; it returns before any progress bar or badge is drawn.
            if(row.Status.Length==0){
                TextRenderer.DrawText(g,row.Title,small,new Rectangle(left,bounds.Y,width,bounds.Height),row.Tone==2?Tone126(2):Text29,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
                return;
            }
            TextFormatFlags line=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter;
            bool twoLines=row.Detail.Length>0;
            // With a detail line the title sits in a 22-unit band near the top; without one it is
            // centered in the full row.
            TextRenderer.DrawText(g,row.Title,strong,twoLines?new Rectangle(left,bounds.Y+Px29(8),width,Px29(22)):new Rectangle(left,bounds.Y,width,bounds.Height),Text29,line);
            if(twoLines)TextRenderer.DrawText(g,row.Detail,small,new Rectangle(left,bounds.Y+Px29(30),width,Px29(20)),Muted29,line);
            // A negative Progress means the row has no bar.
            if(row.Progress>=0f){
                var track=new Rectangle(left,bounds.Bottom-Px29(7),Math.Min(width,Px29(176)),Math.Max(2,Px29(4)));
                using(var trackPath=Round83(track,track.Height/2))using(var trackBrush=new SolidBrush(Line83))g.FillPath(trackBrush,trackPath);
                // Progress above 1 is clamped. With a 176-wide track and progress 0.5, done is 88.
                int done=(int)(track.Width*Math.Min(1f,row.Progress));
                // Fills narrower than the track height are skipped, since a pill with radius
                // height/2 needs at least that width. With a height of 4 and progress 0.01, done
                // is 1 and nothing is filled.
                if(done>=track.Height){
                    using(var donePath=Round83(new Rectangle(track.X,track.Y,done,track.Height),track.Height/2))using(var doneBrush=new SolidBrush(Accent83))g.FillPath(doneBrush,donePath);
                }
            }
            // The status is drawn in the badge area at the right edge, in its tone's ink.
            TextRenderer.DrawText(g,row.Status,status,new Rectangle(right-badge,bounds.Y,badge,bounds.Height),ToneInk153(row.Tone),line);
        };
        return list;
    }
    // Paints a card and its non-button children; on the active card the
    // labels take the selected ink.
    private void FillCard126(Control root,Color fill,bool active){
        root.BackColor=fill;
        foreach(Control child in root.Controls){
            if(Equals(child.Tag,"nav126"))child.BackColor=fill;
            if(child is Button||child is QuotaBar107)continue;
            child.BackColor=fill;
            if(active&&child is Label)child.ForeColor=SelectedInk126;
            if(child.Controls.Count>0)FillCard126(child,fill,active);
        }
    }
    private Color Chrome153{get{return Soft83;}}
    // Banner tones: 1 ok, 2 warn, 3 danger, 4 selected.
    private Color WarnFill153{get{return dark29?Color.FromArgb(58,47,20):Color.FromArgb(251,239,211);}}
    private Color DangerFill153{get{return dark29?Color.FromArgb(59,29,20):Color.FromArgb(252,228,220);}}
    private Color DangerInk153{get{return dark29?Color.FromArgb(244,168,140):Color.FromArgb(138,43,11);}}
    private Color OkFill153{get{return dark29?Color.FromArgb(18,48,31):Color.FromArgb(220,243,229);}}
    /// <summary>
    /// Tones 4 and 3 are handled here; tones 1 and 2 and all others go through Tone126.
    /// </summary>
    private Color ToneInk153(int tone){return tone==4?Accent83:tone==3?DangerInk153:Tone126(tone);}
    private Color ToneFill153(int tone){
        switch(tone){
        case 2:return WarnFill153;case 3:return DangerFill153;
        // An unknown tone, 0 included, gets the plain chrome fill.
        case 1:return OkFill153;case 4:return Selected126;default:return Chrome153;}
    }
    // Line icons drawn on a 24-unit grid with round strokes, scaled to the box.
    private static void DrawGlyph153(Graphics g,string glyph,Rectangle box,Color color){
        // Save and Restore keep the transform and smoothing from leaking into the caller's later
        // drawing.
        var state=g.Save();
        g.SmoothingMode=Drawing2D.SmoothingMode.AntiAlias;
        // A 16px box scales by 16/24, so grid point 12 lands at pixel 8 and the 1.9 pen shrinks to
        // about 1.27px.
        g.TranslateTransform(box.X,box.Y);g.ScaleTransform(box.Width/24f,box.Height/24f);
        bool drawn=true;
        using(var pen=new Pen(color,1.9f){StartCap=Drawing2D.LineCap.Round,EndCap=Drawing2D.LineCap.Round,LineJoin=Drawing2D.LineJoin.Round}){
            if(glyph=="bell"){
                using(var p=new Drawing2D.GraphicsPath()){
                    // Bell body: a half-circle top, curved shoulders down to a flat base, then
                    // closed; the arc below is the clapper.
                    p.AddArc(6,2,12,12,180,180);p.AddBezier(18,8,18,15,21,17,21,17);p.AddLine(21,17,3,17);
                    p.AddBezier(3,17,3,17,6,15,6,8);p.CloseFigure();g.DrawPath(pen,p);
                }
                g.DrawArc(pen,10.3f,19.3f,3.4f,3.4f,0,180);
            }else if(glyph=="shield"){
                g.DrawLines(pen,new[]{new PointF(12,3),new PointF(5,6),new PointF(5,11.5f),new PointF(7.5f,16.5f),new PointF(12,20),new PointF(16.5f,16.5f),new PointF(19,11.5f),new PointF(19,6),new PointF(12,3)});
            }else if(glyph=="check"){
                g.DrawEllipse(pen,3.5f,3.5f,17,17);g.DrawLines(pen,new[]{new PointF(8.5f,12),new PointF(11,14.5f),new PointF(15.5f,9.5f)});
            }else if(glyph=="alert"){
                g.DrawPolygon(pen,new[]{new PointF(12,4),new PointF(21,20),new PointF(3,20)});
                // The 0.2-long segment with round caps shows as a dot.
                g.DrawLine(pen,12,10,12,14);g.DrawLine(pen,12,17,12,17.2f);
            }else if(glyph=="info"){
                g.DrawEllipse(pen,3,3,18,18);g.DrawLine(pen,12,11,12,16);g.DrawLine(pen,12,8,12,8.2f);
            }else if(glyph=="sync"){
                g.DrawArc(pen,4,4,16,16,20,140);g.DrawArc(pen,4,4,16,16,200,140);
                g.DrawLines(pen,new[]{new PointF(18,3),new PointF(18,7),new PointF(14,7)});
                g.DrawLines(pen,new[]{new PointF(6,21),new PointF(6,17),new PointF(10,17)});
            }else if(glyph=="file"){
                g.DrawLines(pen,new[]{new PointF(14,3),new PointF(7,3),new PointF(7,21),new PointF(18,21),new PointF(18,7),new PointF(14,3)});
                g.DrawLines(pen,new[]{new PointF(14,3),new PointF(14,7),new PointF(18,7)});
            }else if(glyph=="users"){
                g.DrawEllipse(pen,5,4,7,7);g.DrawArc(pen,2.5f,13,12,10,180,180);
                g.DrawEllipse(pen,14,5,5.5f,5.5f);g.DrawArc(pen,13,13.5f,9,8,220,140);
            }else if(glyph=="folderplus"){
                g.DrawLines(pen,new[]{new PointF(3,7),new PointF(3,5),new PointF(9,5),new PointF(11,7),new PointF(21,7),new PointF(21,19),new PointF(3,19),new PointF(3,7)});
                g.DrawLine(pen,12,10,12,16);g.DrawLine(pen,9,13,15,13);
            }else if(glyph=="cloud"){
                g.DrawArc(pen,3,10,8,8,90,180);g.DrawArc(pen,7,5,10,10,180,180);
                g.DrawArc(pen,13,9,8,9,270,180);g.DrawLine(pen,7,18,17,18);
            }else if(glyph=="ban"){
                g.DrawEllipse(pen,3.5f,3.5f,17,17);g.DrawLine(pen,6.5f,6.5f,17.5f,17.5f);
            }else if(glyph=="download"){
                g.DrawLine(pen,12,4,12,15);g.DrawLines(pen,new[]{new PointF(7,10),new PointF(12,15),new PointF(17,10)});
                g.DrawLine(pen,5,20,19,20);
            }else if(glyph=="wifi"){
                g.DrawArc(pen,3,7,18,18,225,90);g.DrawArc(pen,7,11,10,10,225,90);g.DrawLine(pen,12,19,12,19.2f);
            }else if(glyph=="pause"){
                g.DrawLine(pen,9,5,9,19);g.DrawLine(pen,15,5,15,19);
            }else if(glyph=="play"){
                g.DrawPolygon(pen,new[]{new PointF(8,5),new PointF(19,12),new PointF(8,19)});
            }else if(glyph=="settings"){
                g.DrawEllipse(pen,9,9,6,6);
                var teeth=new List<PointF>();
                // Gear: 8 teeth spaced π/4 apart. Each tooth adds four points, as an angle offset
                // in radians and a radius: tip corners at ±0.16 and radius 9.8, root points at
                // 0.26 and 0.52 and radius 7.6. The 32 points form one closed outline.
                for(int tooth=0;tooth<8;tooth++){
                    double radians=tooth*Math.PI/4;
                    double[][] outline={new[]{-0.16,9.8},new[]{0.16,9.8},new[]{0.26,7.6},new[]{0.52,7.6}};
                    foreach(double[] vertex in outline){
                        double angle=radians+vertex[0];
                        teeth.Add(new PointF((float)(12+Math.Cos(angle)*vertex[1]),(float)(12+Math.Sin(angle)*vertex[1])));
                    }
                }
                g.DrawPolygon(pen,teeth.ToArray());
            }else{drawn=false;}
        }
        g.Restore(state);
        // Whatever the path table does not cover still gets a line icon rather than nothing.
        if(!drawn&&!Glyphs153.Contains(glyph))DrawGlyph83(g,glyph,box,color);
    }
    /// <summary>
    /// Notifications are kept as JSON in the app's Root folder.
    /// </summary>
    private string NoticeFile153{get{return Path.Combine(Root,"notifications153.json");}}
}
