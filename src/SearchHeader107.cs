/*
 * Builds the main window's top header and an owner-drawn usage bar. The header holds a search
 * field, which contains a find button and a text box, followed by pause, settings and account
 * buttons. Every size comes from UiMetrics107.Px at the header's Dpi. On each layout pass the
 * header pins the action buttons to the right edge and gives the search field the remaining width.
 * The bar stores usage in tenths of a percent and reports the same figure to accessibility
 * clients.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class SearchHeader107 : Panel {
  private readonly Control search, find, text, pause, settings, account;
  /// <summary>
  /// Set while OnLayout runs. Assigning Height and child bounds inside a layout pass can raise
  /// further layout events, and this flag makes those nested calls return at once.
  /// </summary>
  private bool arranging;
  public SearchHeader107(Control search, Control find, Control text, Control pause,
      Control settings, Control account) {
    this.search = search;
    this.find = find;
    this.text = text;
    this.pause = pause;
    this.settings = settings;
    this.account = account;
    AutoSize = false;
    Dock = DockStyle.Top;
    Margin = Padding.Empty;
    search.Controls.Add(find);
    search.Controls.Add(text);
    Controls.Add(search);
    Controls.Add(pause);
    Controls.Add(settings);
    Controls.Add(account);
  }
  public override Size GetPreferredSize(Size proposedSize) {
    return new Size(proposedSize.Width, UiMetrics107.Px(72, UiMetrics107.Dpi(this)));
  }
  protected override void OnLayout(LayoutEventArgs e) {
    if (arranging) return;
    arranging = true;
    try {
      base.OnLayout(e);
      if (search == null) return;
      int dpi = UiMetrics107.Dpi(this), field = UiMetrics107.Px(52, dpi),
          button = UiMetrics107.Px(40, dpi), gap = UiMetrics107.Px(12, dpi);
      // The size limits are cleared first so the Height assignment is not clamped by a previously
      // set minimum or maximum.
      MinimumSize = Size.Empty; MaximumSize = Size.Empty; Height = UiMetrics107.Px(72, dpi);
      // When the account control's text is "Masuk", it gets the 72-unit width instead of the
      // 40-unit square used by the other buttons.
      int actionWidth = UiMetrics107.Px(account.Text == "Masuk" ? 72 : 40, dpi);
      // For example, if Px gives button 40, gap 12 and action 40, a 400-wide header starts the
      // actions at 400-40-80-36 = 244, and the field is 232 wide. Math.Max keeps the start at 0 on
      // very narrow headers.
      int actionStart = Math.Max(0, ClientSize.Width - actionWidth - button * 2 - gap * 3);
      int fieldWidth = Math.Max(1, actionStart - gap);
      UiMetrics107.Bounds(search, new Rectangle(0, 0, fieldWidth, field));
      // (field - button) / 2 centres each button vertically within the field's height.
      UiMetrics107.Bounds(find, new Rectangle(gap, (field - button) / 2, button, button));
      int textHeight = text.Font.Height + UiMetrics107.Px(4, dpi);
      // The text box starts after the find button with a gap on each side, and it leaves one more
      // gap before the field's right edge.
      UiMetrics107.Bounds(text, new Rectangle(button + gap * 2, (field - textHeight) / 2,
          Math.Max(1, fieldWidth - button - gap * 3), textHeight));
      UiMetrics107.Bounds(pause, new Rectangle(actionStart, (field - button) / 2, button, button));
      UiMetrics107.Bounds(settings, new Rectangle(actionStart + button + gap,
          (field - button) / 2, button, button));
      UiMetrics107.Bounds(account, new Rectangle(actionStart + (button + gap) * 2,
          (field - button) / 2, actionWidth, button));
    } finally { arranging = false; }
  }
}

public sealed class QuotaBar107 : Control {
  private sealed class QuotaAccessible107 : ControlAccessibleObject {
    private readonly QuotaBar107 owner;
    public QuotaAccessible107(QuotaBar107 owner) : base(owner) { this.owner = owner; }
    /// <summary>
    /// Value is in tenths, so 625 reads as "62.5% terpakai". The setter is empty, so assistive
    /// tools cannot change the value.
    /// </summary>
    public override string Value { get { return (owner.Value / 10d).ToString("0.0") + "% terpakai"; } set { } }
  }
  private int value;
  public QuotaBar107() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    AccessibleRole = AccessibleRole.ProgressBar;
  }
  public int Value { get { return value; } set {
    // Input is clamped to 0..1000, and a repaint is requested only when the stored value actually
    // changes.
    int next = Math.Max(0, Math.Min(1000, value)); if (this.value != next) { this.value = next; Invalidate(); } } }
  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.Clear(BackColor);
    // Any non-zero value paints at least one pixel. For example, a width of 200 with value 3 gives
    // 0.6, which rounds to 1. A value of 0 paints only the background.
    int width = value == 0 ? 0 : Math.Max(1, (int)Math.Round(ClientSize.Width * value / 1000.0));
    if (width > 0) using (SolidBrush fill = new SolidBrush(ForeColor))
      e.Graphics.FillRectangle(fill, 0, 0, width, ClientSize.Height);
  }
  protected override AccessibleObject CreateAccessibilityInstance() { return new QuotaAccessible107(this); }
}
