/*
 * Reads the display DPI for a control, scales 96-DPI logical sizes to it, and pins a control to
 * exact bounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Small, testable display-scale and layout assignment helpers.</summary>
public static class UiMetrics107 {
  public static int Dpi(Control control){
    // A handle can be absent while a page is building.  The desktop DC is read
    // instead so that the child's handle is not created early.
    using(Graphics g=control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(96, (int)Math.Round(g.DpiX));
  }
  /// <summary>
  /// At 144 DPI, 40 becomes 60; exact halves round to even, so 2 at 120 DPI gives 2.5, which rounds
  /// to 2.
  /// </summary>
  public static int Px(int logical,int dpi){return (int)Math.Round(logical*dpi/96.0);}
  public static int ButtonHeight(int dpi,int textHeight){return Math.Max(Px(40,dpi),textHeight+Px(16,dpi));}
  /// <summary>
  /// Docking, anchoring, size limits, spacing and AutoSize are all cleared first so that none of
  /// them moves or resizes the control away from the given rectangle.
  /// </summary>
  public static void Bounds(Control control, Rectangle rectangle){
    control.Dock=DockStyle.None; control.Anchor=AnchorStyles.Top|AnchorStyles.Left;
    control.MinimumSize=Size.Empty; control.MaximumSize=Size.Empty;
    control.Margin=Padding.Empty; control.Padding=Padding.Empty; control.AutoSize=false;
    control.Bounds=rectangle;
  }
}
