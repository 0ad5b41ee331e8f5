/*
 * Draws the rows of the sync, attention, activity and notification lists at a DPI scale factor s.
 * Each row method places a glyph or tile on the left, text in the middle and a status, pill or
 * time on the right. The text width shrinks to whatever the right-hand pieces leave, and
 * Math.Max(1, …) keeps every text rectangle at least one pixel wide. Two card controls each host a
 * RowList153, size themselves from its measured height in Arrange and paint a rounded chrome panel
 * behind it. LocalAction wraps an async action with a busy flag and disabled buttons, then
 * restores both before reporting or rethrowing a failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171:Form,ISyncTransport171,ISyncMutations99,IRenameTransport182{
 private sealed partial class RowList153:Control{
  /// <summary>
  /// The status column takes half the row, capped at 170*s. At s=1 and a box width of 400 the
  /// status is 170 wide, and the name gets 400-19-20-170 = 191.
  /// </summary>
  private void PaintSyncRow(Graphics g,float s,MainRow153 row,Rectangle box,TextFormatFlags line){
   int size=(int)(19*s);DrawGlyph153(g,"file",new Rectangle(box.X,box.Y+(box.Height-size)/2,size,size),app.Muted29);
   int statusWidth=Math.Min(box.Width/2,(int)(170*s));
   TextRenderer.DrawText(g,row.Name,name,new Rectangle(box.X+size+(int)(12*s),box.Y,box.Width-size-(int)(20*s)-statusWidth,box.Height),app.Text29,line);
   Status(g,s,row,new Rectangle(box.Right-statusWidth,box.Y,statusWidth,box.Height),true);
  }
  /// <summary>
  /// A coloured tone gets its own fill, while None and Info get a neutral that differs from the
  /// surface behind it. ToArgb is compared because Color equality also compares names.
  /// </summary>
  private Color Circle(MainRow153 row,Color surface){
   if(row.Tone!=MainRow153.None&&row.Tone!=MainRow153.Info)return app.ToneFill153(row.Tone);
   return surface.ToArgb()!=app.Panel29.ToArgb()?app.Panel29:app.Chrome153;
  }
  private void PaintAttentionRow(Graphics g,float s,MainRow153 row,Rectangle box,TextFormatFlags line){
   int size=(int)(36*s);
   Tile(g,s,new Rectangle(box.X,box.Y+(box.Height-size)/2,size,size),row.Glyph,true,Circle(row,app.Chrome153),app.ToneInk153(row.Tone));
   int textX=box.X+size+(int)(12*s);int textRight=box.Right;
   // Pill is drawn first because it returns its rectangle, so the text stops 10*s short of the
   // pill's left edge.
   if(!string.IsNullOrEmpty(row.Action))textRight=Pill(g,s,row,box.Right,box.Y+box.Height/2).X-(int)(10*s);
   TextRenderer.DrawText(g,row.Name,name,new Rectangle(textX,box.Y+(int)(8*s),Math.Max(1,textRight-textX),(int)(22*s)),app.Text29,line);
   TextRenderer.DrawText(g,row.Sub,small,new Rectangle(textX,box.Y+(int)(29*s),Math.Max(1,textRight-textX),(int)(20*s)),app.Muted29,line);
  }
  private void PaintActivityRow(Graphics g,float s,MainRow153 row,Rectangle box,TextFormatFlags line){
   int size=(int)(36*s);
   Tile(g,s,new Rectangle(box.X+(int)(4*s),box.Y+(box.Height-size)/2,size,size),"file",false,app.Chrome153,app.Muted29);
   // The status column always starts at 60% of the row width, and a 110*s time column is kept free
   // at the right.
   int textX=box.X+size+(int)(18*s);int statusX=box.X+(int)(box.Width*.60);int timeWidth=(int)(110*s);
   TextRenderer.DrawText(g,row.Name,name,new Rectangle(textX,box.Y+(int)(9*s),Math.Max(1,statusX-textX-(int)(12*s)),(int)(22*s)),app.Text29,line);
   TextRenderer.DrawText(g,row.Sub,small,new Rectangle(textX,box.Y+(int)(30*s),Math.Max(1,statusX-textX-(int)(12*s)),(int)(20*s)),app.Muted29,line);
   // A negative Progress hides the bar. Otherwise Progress is scaled by the bar width, so a
   // 220-wide bar at 0.5 fills 110.
   if(row.Progress>=0){
    Rectangle bar=new Rectangle(textX,box.Y+box.Height-(int)(11*s),Math.Min((int)(220*s),Math.Max(1,statusX-textX-(int)(20*s))),Math.Max(2,(int)(4*s)));
    using(GraphicsPath path=Round83(bar,bar.Height/2))using(SolidBrush brush=new SolidBrush(app.Line83))g.FillPath(brush,path);
    int fill=(int)(bar.Width*row.Progress);
    // The fill is drawn only once it is at least as wide as the bar is tall, so its rounded ends
    // fit. A smaller fill shows only the track.
    if(fill>=bar.Height)using(GraphicsPath path=Round83(new Rectangle(bar.X,bar.Y,fill,bar.Height),bar.Height/2))using(SolidBrush brush=new SolidBrush(app.Accent83))g.FillPath(brush,path);
   }
   Status(g,s,row,new Rectangle(statusX,box.Y,Math.Max(1,box.Right-timeWidth-statusX),box.Height),false);
   // A pill takes the place of the right-hand time text, so a row never shows both.
   if(!string.IsNullOrEmpty(row.Action))Pill(g,s,row,box.Right-(int)(4*s),box.Y+box.Height/2);
   else if(!string.IsNullOrEmpty(row.Right))TextRenderer.DrawText(g,row.Right,small,new Rectangle(box.Right-timeWidth,box.Y,timeWidth-(int)(4*s),box.Height),app.Muted29,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
   using(Pen pen=new Pen(app.Line83))g.DrawLine(pen,box.X,box.Bottom-1,box.Right,box.Bottom-1);
  }
  private void PaintNoticeRow(Graphics g,float s,MainRow153 row,Rectangle box,TextFormatFlags line){
   // Unread rows get a highlighted rounded background and an accent dot at the left.
   if(row.Unread){using(GraphicsPath path=Round83(new Rectangle(box.X,box.Y,box.Width-1,box.Height-1),(int)(14*s)))using(SolidBrush brush=new SolidBrush(app.Selected126))g.FillPath(brush,path);}
   if(row.Unread){int dot=(int)(8*s);using(SolidBrush brush=new SolidBrush(app.Accent83))g.FillEllipse(brush,box.X+(int)(12*s),box.Y+(box.Height-dot)/2,dot,dot);}
   // Circle is given the row's actual background, so a neutral tile still contrasts on unread
   // rows.
   int size=(int)(36*s);Tile(g,s,new Rectangle(box.X+(int)(36*s),box.Y+(box.Height-size)/2,size,size),row.Glyph,true,Circle(row,row.Unread?app.Selected126:app.Panel29),app.ToneInk153(row.Tone));
   int textX=box.X+(int)(88*s);int right=box.Right-(int)(14*s);
   // The right edge moves left in steps: first the pill, then the measured time text plus a 12*s
   // gap. Name and subtitle get what remains.
   if(!string.IsNullOrEmpty(row.Action))right=Pill(g,s,row,right,box.Y+box.Height/2).X-(int)(14*s);
   if(!string.IsNullOrEmpty(row.Right)){int width=TextRenderer.MeasureText(g,row.Right,small).Width;TextRenderer.DrawText(g,row.Right,small,new Rectangle(right-width,box.Y,width,box.Height),app.Muted29,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);right-=width+(int)(12*s);}
   TextRenderer.DrawText(g,row.Name,name,new Rectangle(textX,box.Y+(int)(12*s),Math.Max(1,right-textX),(int)(22*s)),app.Text29,line);
   TextRenderer.DrawText(g,row.Sub,small,new Rectangle(textX,box.Y+(int)(35*s),Math.Max(1,right-textX),(int)(20*s)),app.Muted29,line);
  }
 }
 /// <summary>
 /// The card shows a header, an optional progress bar, the sync list and a link below it. The
 /// link's rectangle is recomputed in OnPaint and then used for hover and click hit tests.
 /// </summary>
 private sealed class SyncCard153:Control{
  private readonly Galrilor171 app;public readonly RowList153 List;public Action Open;
  /// <summary>
  /// A Fraction below zero hides the bar. link stays empty until the first paint, so clicks before
  /// that do nothing.
  /// </summary>
  public string Title153="";public string Sub153="";public float Fraction=-1;private Rectangle link;
  public SyncCard153(Galrilor171 owner){
   app=owner;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);
   List=new RowList153(owner){Kind="sync",Empty="Belum ada transfer pada sesi ini."};Controls.Add(List);
  }
  public int Arrange(){
   // The header takes 20+46 units. A further 16 leaves room for the bar painted at 74*s, or 4 when
   // there is no bar.
   int x=app.Px29(22); int top=app.Px29(20)+app.Px29(46)+(Fraction>=0?app.Px29(16):app.Px29(4));
   List.SetBounds(x,top,Math.Max(1,Width-2*x),List.Measure());
   // The height is the list bottom plus the link gap, the link and the bottom padding. Height is
   // assigned only when it changes, and the value is returned so the caller can stack cards.
   int wanted=List.Bottom+app.Px29(10)+app.Px29(22)+app.Px29(16);if(Height!=wanted)Height=wanted;Invalidate();return wanted;
  }
  /// <summary>
  /// This keeps the list width in step with the card between Arrange calls; the list height is left
  /// as Arrange set it.
  /// </summary>
  protected override void OnResize(EventArgs e){base.OnResize(e);List.Width=Math.Max(1,Width-2*app.Px29(22));}
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);Cursor=link.Contains(e.Location)?Cursors.Hand:Cursors.Default;}
  /// <summary>
  /// Preview mode shows the link but ignores clicks on it.
  /// </summary>
  protected override void OnMouseClick(MouseEventArgs e){base.OnMouseClick(e);if(!app.previewMode182&&link.Contains(e.Location)&&Open!=null)Open();}
  protected override void OnPaint(PaintEventArgs e){
   // Clearing with the parent's colour makes the corners outside the rounded panel match the
   // surroundings.
   Graphics g=e.Graphics;float s=g.DpiX/96;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Parent==null?BackColor:Parent.BackColor);
   using(GraphicsPath path=Round83(new Rectangle(0,0,Width-1,Height-1),(int)(20*s)))using(SolidBrush brush=new SolidBrush(app.Chrome153))g.FillPath(brush,path);
   // The list background is set to the card colour on each paint, so it blends into the panel.
   List.BackColor=app.Chrome153;
   int x=(int)(22*s);
   int glyph=(int)(24*s);DrawGlyph153(g,"sync",new Rectangle(x,(int)(26*s),glyph,glyph),app.Accent83);
   using(Font titleFont=Fonts126.Make(12.75f,FontStyle.Bold))using(Font subFont=Fonts126.Make(9.75f,FontStyle.Regular)){
    TextRenderer.DrawText(g,Title153,titleFont,new Rectangle(x+glyph+(int)(12*s),(int)(18*s),Width-x*2-glyph-(int)(12*s),(int)(26*s)),app.Text29,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
    TextRenderer.DrawText(g,Sub153,subFont,new Rectangle(x+glyph+(int)(12*s),(int)(44*s),Width-x*2-glyph-(int)(12*s),(int)(20*s)),app.Muted29,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
   }
   if(Fraction>=0){
    Rectangle bar=new Rectangle(x,(int)(74*s),Width-2*x,Math.Max(3,(int)(6*s)));using(GraphicsPath path=Round83(bar,bar.Height/2))using(SolidBrush brush=new SolidBrush(app.Line83))g.FillPath(brush,path);
    // Math.Min caps overfull fractions at the bar width, and the same minimum-width rule applies
    // as for row bars.
    int amount=(int)(bar.Width*Math.Min(1,Fraction));if(amount>=bar.Height)using(GraphicsPath path=Round83(new Rectangle(bar.X,bar.Y,amount,bar.Height),bar.Height/2))using(SolidBrush brush=new SolidBrush(app.Accent83))g.FillPath(brush,path);
   }
   using(Font linkFont=Fonts126.Make(10.5f,FontStyle.Bold)){
    string text="Lihat semua aktivitas sinkron";
    Size size=TextRenderer.MeasureText(g,text,linkFont,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
    // The link sits 8*s below the list, inside the space Arrange reserved below the list bottom.
    link=new Rectangle(x,List.Bottom+(int)(8*s),size.Width,(int)(24*s));
    TextRenderer.DrawText(g,text,linkFont,link,app.Accent83,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
   }
  }
 }
 /// <summary>
 /// This card has the same layout as the sync card but with a fixed title, no progress bar and no
 /// link.
 /// </summary>
 private sealed class AttentionCard153:Control{
  private readonly Galrilor171 app;public readonly RowList153 List;
  public AttentionCard153(Galrilor171 owner){
   app=owner;SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);
   List=new RowList153(owner){Kind="attention",Empty="Tidak ada yang perlu perhatian. Konflik dan file yang ditahan muncul di sini."};Controls.Add(List);
  }
  public int Arrange(){
   int x=app.Px29(22); int top=app.Px29(20)+app.Px29(32);
   List.SetBounds(x,top,Math.Max(1,Width-2*x),List.Measure());
   // The card ends 14 units below the list, and Height is only assigned when it changes.
   int wanted=List.Bottom+app.Px29(14);if(Height!=wanted)Height=wanted;Invalidate();return wanted;
  }
  protected override void OnResize(EventArgs e){base.OnResize(e);List.Width=Math.Max(1,Width-2*app.Px29(22));}
  protected override void OnPaint(PaintEventArgs e){
   Graphics g=e.Graphics;float s=g.DpiX/96;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Parent==null?BackColor:Parent.BackColor);
   using(GraphicsPath path=Round83(new Rectangle(0,0,Width-1,Height-1),(int)(20*s)))using(SolidBrush brush=new SolidBrush(app.Chrome153))g.FillPath(brush,path);
   List.BackColor=app.Chrome153;
   using(Font f=Fonts126.Make(12.75f,FontStyle.Bold))TextRenderer.DrawText(g,"Perlu perhatian saya",f,new Rectangle((int)(22*s),(int)(18*s),Width-(int)(44*s),(int)(28*s)),app.Text29,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
  }
 }
 /// <summary>
 /// RemoteName appends the pair's state, Aktif or Dijeda, after a middle dot.
 /// </summary>
 sealed class PairChoice77{public SyncPair171 Pair;public string RemoteName{get{return Pair.RemoteName+"  ·  "+(Pair.Enabled?"Aktif":"Dijeda");}}}
 /// <summary>
 /// The size is formatted with N0, so it shows thousand separators for the current culture.
 /// </summary>
 sealed class CacheChoice78{public CloudFile78 File;public override string ToString(){return File.Name+"  ·  versi "+File.Version+"  ·  "+File.Size.ToString("N0")+" byte";}}

 /// <summary>
 /// This runs only when not busy and exactly one item is selected, and only if B(n,"folder") holds.
 /// The current parent is pushed onto parents before switching, so going back can pop it.
 /// </summary>
 async void MakeFolder(){if(busy||list.SelectedItems.Count!=1)return;var n=(Dictionary<string,object>)list.SelectedItems[0].Tag;if(B(n,"folder"))await Run(async()=>{parents.Push(parent);parent=T(n,"id");await RefreshFiles();});}
 /// <summary>
 /// This returns at once in preview mode or while busy. NetworkPaused76 shows its own message, and
 /// other exceptions are shown with the "BELUM LULUS" prefix and Network175.Detail. An exception
 /// raised while reporting is captured, so busy and the buttons are restored first. It is then
 /// rethrown with its original stack after closing on a pending exit or after DrainUi100.
 /// </summary>
 async Task LocalAction(string title,string subject,Func<Task> action){if(previewMode182||busy)return;busy=true;foreach(var b in buttons)b.Enabled=false;Update29();ExceptionDispatchInfo error=null;try{try{await action();}catch(NetworkPaused76 x){Note(x.Message);}catch(Exception x){Note("BELUM LULUS: "+x.Message+" ["+Network175.Detail(x)+"]");}}catch(Exception failure){error=ExceptionDispatchInfo.Capture(failure);}busy=false;foreach(var b in buttons)b.Enabled=true;Update29();if(exitRequested107){quitRequested=true;Close();}else await DrainUi100();if(error!=null)error.Throw();}
}
