/*
 * Loads a checked local copy of a JPG or PNG photo, lets the user edit it, and saves the result as
 * a new file. PhotoDocument80 keeps the verified original bytes and decodes them into an upright
 * 32bpp bitmap. PhotoState80 owns the current and previous bitmaps and tracks edit ids for undo,
 * reset and the dirty flag. PhotoCanvas80 turns mouse drags into crop rectangles in image pixels
 * through PhotoGeometry80. PhotoExport80 encodes the current bitmap, writes a temporary file
 * beside the target, verifies it, then renames it into place.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public sealed class PhotoDocument80 {
 public const int MaxBytes = 20 * 1024 * 1024;
 private readonly byte[] original; private readonly PhotoHeader80 header; public readonly string Name;
 public static bool Supported(string name) { return SyncEngine171.SafeName(name) && new[]{".jpg",".jpeg",".png"}.Contains(Path.GetExtension(name).ToLowerInvariant()); }
 private static void Need(bool ok, string message) { if (!ok) throw new IOException(message); }
 /// <summary>
 /// Checks only the cloud metadata (name, declared size), so it can run before any bytes are read.
 /// </summary>
 public static void CheckSource(CloudFile78 file) { CloudCache78.Validate(file); Need(Supported(file.Name), "Editor foto mendukung JPG, JPEG dan PNG statis."); Need(file.Size <= MaxBytes, "Batas ukuran foto untuk editor adalah 20 MiB."); }
 public PhotoDocument80(string name, byte[] bytes) {
  Need(Supported(name), "Nama atau jenis foto belum didukung."); Need(bytes != null && bytes.Length <= MaxBytes, "Batas ukuran foto adalah 20 MiB.");
  // The bytes are cloned so later changes to the caller's array cannot change what Decode reads.
  Name = name; original = (byte[])bytes.Clone(); header = PhotoHeader80.Parse(name, original);
 }
 public static PhotoDocument80 ReadVerified(CloudCopy78 copy) {
  Need(copy != null && copy.File != null, "Salinan foto belum tersedia."); CheckSource(copy.File); SyncEngine171.NoLinks(copy.Path);
  byte[] all;
  using (FileStream input = new FileStream(copy.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
   // The local length must equal the size recorded for the cloud file, so a truncated or grown
   // copy is refused before the buffer is allocated.
   Need(input.Length == copy.File.Size && input.Length <= MaxBytes, "Ukuran salinan foto berubah."); all = new byte[(int)input.Length]; int offset = 0;
   // Read may return fewer bytes than asked, so this loops until the buffer is full; a zero return
   // before then means the file ended early.
   while (offset < all.Length) { int read = input.Read(all, offset, all.Length - offset); Need(read > 0, "Salinan foto belum lengkap."); offset += read; }
  }
  // The whole buffer is hashed and compared with the cloud checksum before any decoding is
  // attempted.
  Need(TextDocument79.Hash(all) == copy.File.Sha256, "Checksum foto berbeda. Foto belum dibuka."); return new PhotoDocument80(copy.File.Name, all);
 }
 internal static void Orient(Bitmap image, int orientation) {
  // Values 1 to 8 each map to exactly one RotateFlip; 1 leaves the image unchanged and any other
  // value throws.
  switch (orientation) { case 1: return; case 2: image.RotateFlip(RotateFlipType.RotateNoneFlipX); return; case 3: image.RotateFlip(RotateFlipType.Rotate180FlipNone); return; case 4: image.RotateFlip(RotateFlipType.Rotate180FlipX); return; case 5: image.RotateFlip(RotateFlipType.Rotate90FlipX); return; case 6: image.RotateFlip(RotateFlipType.Rotate90FlipNone); return; case 7: image.RotateFlip(RotateFlipType.Rotate270FlipX); return; case 8: image.RotateFlip(RotateFlipType.Rotate270FlipNone); return; default: throw new IOException("Orientasi foto tidak didukung."); }
 }
 public Bitmap Decode() {
  Bitmap full = null;
  try {
   using (MemoryStream input = new MemoryStream(original, false)) using (Image raw = Image.FromStream(input, true, true)) {
    // The decoded size must match the parsed header, the real format must match the extension, and
    // every frame dimension must hold exactly one frame.
    Need(raw.Width == header.Width && raw.Height == header.Height, "Dimensi foto berbeda dari header."); Need(raw.RawFormat.Guid == (header.Png ? ImageFormat.Png : ImageFormat.Jpeg).Guid, "Format foto berbeda dari nama file."); foreach (Guid item in raw.FrameDimensionsList) Need(raw.GetFrameCount(new FrameDimension(item)) == 1, "Foto multi-frame belum didukung.");
    full = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppArgb);
    // SourceCopy writes alpha values as they are instead of blending them onto the empty bitmap.
    using (Graphics g = Graphics.FromImage(full)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(raw, new Rectangle(0, 0, full.Width, full.Height), 0, 0, raw.Width, raw.Height, GraphicsUnit.Pixel); }
    // The orientation is applied after the checks above, which compare against the unrotated
    // header size.
    Bitmap copy = (Bitmap)full.Clone(); full.Dispose(); full = copy; Orient(full, header.Orientation); return full;
   }
  } catch (Exception ex) {
   if (full != null) full.Dispose();
   // Errors already raised as IOException, including the Need checks and Orient, pass through with
   // their own message; anything else from GDI+ is wrapped.
   if (ex is IOException) throw;
   throw new IOException("Foto gagal dibaca. Format atau data gambar belum didukung.", ex);
  }
 }
}

public sealed class PhotoState80 : IDisposable {
 public readonly PhotoDocument80 Document;
 /// <summary>
 /// Each edit gets a new id from counter; id 0 means the freshly decoded original, and saved holds
 /// the id from the last Saved call.
 /// </summary>
 private Bitmap previous; private long counter; private long current, saved, previousId;
 public Bitmap Image { get; private set; }
 /// <summary>
 /// Example: rotate (current 1), Saved (saved 1), Undo (current 0), so Dirty is true again although
 /// nothing new was drawn.
 /// </summary>
 public bool Dirty { get { return current != saved; } }
 public bool CanUndo { get { return previous != null; } }
 public bool CanReset { get { return current != 0; } }
 public PhotoState80(PhotoDocument80 document) { Document = document; Image = document.Decode(); }
 /// <summary>
 /// Only one earlier image is kept: the older previous is disposed and the image being replaced
 /// becomes the new undo target together with its id.
 /// </summary>
 private void Replace(Bitmap next, long id) { if (previous != null) previous.Dispose(); previous = Image; previousId = current; Image = next; current = id; }
 /// <summary>
 /// The rotation runs on a clone, so a failure leaves Image untouched and the clone is disposed.
 /// </summary>
 public void Transform(RotateFlipType operation) { Bitmap next = (Bitmap)Image.Clone(); try { next.RotateFlip(operation); } catch { next.Dispose(); throw; } Replace(next, ++counter); }
 /// <summary>
 /// The right and bottom edges are summed as long so a huge width or height cannot overflow past
 /// the bounds test. A crop that covers the whole photo changes nothing and uses no undo slot.
 /// </summary>
 public void Crop(Rectangle area) { if (area.Width < 1 || area.Height < 1 || area.X < 0 || area.Y < 0 || area.X + (long)area.Width > Image.Width || area.Y + (long)area.Height > Image.Height) throw new IOException("Pilih area potong di dalam foto."); if (area == new Rectangle(Point.Empty, Image.Size)) return; Bitmap next = Image.Clone(area, PixelFormat.Format32bppArgb); Replace(next, ++counter); }
 /// <summary>
 /// Undo is one step: previous is cleared afterwards, so a second Undo does nothing until another
 /// edit.
 /// </summary>
 public void Undo() { if (previous == null) return; Image.Dispose(); Image = previous; previous = null; current = previousId; }
 /// <summary>
 /// Reset decodes the original again under id 0 and goes through Replace, so Undo can still return
 /// to the edited image.
 /// </summary>
 public void Reset() { if (current != 0) Replace(Document.Decode(), 0); }
 public void Saved() { saved = current; }
 public void Dispose() { if (Image != null) { Image.Dispose(); Image = null; } if (previous != null) { previous.Dispose(); previous = null; } }
}

public static class PhotoGeometry80 {
 /// <summary>
 /// Scales by the smaller ratio so the image fits in both directions, then centres it. Example: a
 /// 400x200 image in a 300x300 viewport gives scale 0.75, so 300x150 at (0,75).
 /// </summary>
 public static Rectangle Fit(Size image, Size viewport) { if (image.Width < 1 || image.Height < 1 || viewport.Width < 1 || viewport.Height < 1) return Rectangle.Empty; double scale = Math.Min((double)viewport.Width / image.Width, (double)viewport.Height / image.Height); int w = Math.Max(1, (int)Math.Floor(image.Width * scale)), h = Math.Max(1, (int)Math.Floor(image.Height * scale)); return new Rectangle((viewport.Width - w) / 2, (viewport.Height - h) / 2, w, h); }
 public static Rectangle Selection(Size image, Rectangle display, Point start, Point end) {
  // A drag must start on the shown photo; the end point is then clamped to its edges.
  if (display.Width < 1 || display.Height < 1 || !display.Contains(start)) return Rectangle.Empty;
  int cx = Math.Max(display.Left, Math.Min(display.Right, end.X)), cy = Math.Max(display.Top, Math.Min(display.Bottom, end.Y));
  if (cx == start.X || cy == start.Y) return Rectangle.Empty;
  // The start edges are floored and the end edges ceiled so every image pixel the drag touches is
  // included. Example: image 400x200 shown at (0,75,300,150), drag (30,90) to (60,400) clamps y to
  // 225 and gives pixels 40,20 to 80,200.
  int x1 = (int)Math.Floor((Math.Min(start.X, cx) - display.Left) * (double)image.Width / display.Width), y1 = (int)Math.Floor((Math.Min(start.Y, cy) - display.Top) * (double)image.Height / display.Height);
  int x2 = (int)Math.Ceiling((Math.Max(start.X, cx) - display.Left) * (double)image.Width / display.Width), y2 = (int)Math.Ceiling((Math.Max(start.Y, cy) - display.Top) * (double)image.Height / display.Height);
  return Rectangle.FromLTRB(Math.Max(0, x1), Math.Max(0, y1), Math.Min(image.Width, x2), Math.Min(image.Height, y2));
 }
}

public static class PhotoExport80 {
 private static void Need(bool value, string message) { if (!value) throw new IOException(message); }
 private static void Destination(string path, string[] excluded) {
  // Rules out empty, relative and double-slash paths, names the editor cannot reopen, paths over
  // 235 characters, missing folders, and any existing file or folder of that name.
  Need(!string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && !path.StartsWith("\\\\") && !path.StartsWith("//"), "Pilih lokasi lokal dengan jalur lengkap."); Need(PhotoDocument80.Supported(Path.GetFileName(path)), "Simpan sebagai JPG, JPEG atau PNG dengan nama yang valid."); Need(path.Length <= 235, "Lokasi terlalu panjang. Pilih folder yang lebih pendek."); SyncEngine171.NoLinks(path); Need(Directory.Exists(Path.GetDirectoryName(path)), "Folder tujuan belum tersedia."); Need(!File.Exists(path) && !Directory.Exists(path), "Nama itu sudah ada. Pilih nama baru; file yang ada tidak ditimpa.");
  // Each listed folder that is not blank is compared with the target path, and any overlap stops
  // the save.
  foreach (string folder in excluded ?? new string[0]) if (!string.IsNullOrWhiteSpace(folder)) Need(!PairStore77.Overlap(folder, path), "Pilih folder di luar cache, pasangan sinkronisasi, dan folder foto otomatis Galrilor.");
 }
 public static byte[] Encode(Bitmap image, bool png) {
  PhotoHeader80.Dimensions(image.Width, image.Height);
  using (Bitmap output = new Bitmap(image.Width, image.Height, png ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb))
  using (MemoryStream data = new MemoryStream()) {
   // PNG output copies alpha as it is; JPEG has no alpha, so the canvas is filled white first and
   // transparent pixels come out white.
   using (Graphics g = Graphics.FromImage(output)) { if (png) g.CompositingMode = CompositingMode.SourceCopy; else g.Clear(Color.White); g.DrawImage(image, new Rectangle(0, 0, output.Width, output.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel); }
   if (png) output.Save(data, ImageFormat.Png); else {
    // Single throws if the system lists no JPEG encoder or more than one.
    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().Single(x => x.FormatID == ImageFormat.Jpeg.Guid);
    using (EncoderParameters parameters = new EncoderParameters(1)) { parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L); output.Save(data, codec, parameters); }
   }
   return data.ToArray();
  }
 }
 /// <summary>
 /// Uses CloudOrigin78.Mark for the temp file and an empty hook before publishing.
 /// </summary>
 public static void SaveCopy(string path, Bitmap image, string[] excluded) { SaveCopy(path, image, excluded, CloudOrigin78.Mark, delegate() { }); }
 internal static void SaveCopy(string path, Bitmap image, string[] excluded, Action<string> mark, Action beforePublish) {
  Destination(path, excluded); path = Path.GetFullPath(path);
  // The temporary name is random and in the target folder, so the final File.Move is a rename
  // within one folder.
  byte[] bytes = Encode(image, Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)); string temp = Path.Combine(Path.GetDirectoryName(path), ".galrilor-photo80-" + Guid.NewGuid().ToString("N") + ".tmp"); Need(temp.Length <= 235, "Folder tujuan terlalu panjang."); bool keep = false;
  try {
   // CreateNew never opens a file that already exists; keep turns true only once this call has
   // created the temp file, and Flush(true) writes it through to disk before it is checked.
   using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { keep = true; output.Write(bytes, 0, bytes.Length); output.Flush(true); }
   // The written file must match the encoded bytes in length and hash. Destination runs again just
   // before the move, so a name that appeared meanwhile is refused rather than overwritten.
   mark(temp); SyncEngine171.NoLinks(temp); Need(new FileInfo(temp).Length == bytes.Length && SyncEngine171.HashFile(temp) == TextDocument79.Hash(bytes), "Salinan foto belum terverifikasi."); beforePublish(); Destination(path, excluded); SyncEngine171.NoLinks(temp); File.Move(temp, path); keep = false;
  } finally { if (keep) { try { SyncEngine171.NoLinks(temp); if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
 }
}

public sealed class PhotoCanvas80 : Control {
 private Bitmap photo; private Point anchor; private bool dragging; private Rectangle selection;
 public event EventHandler SelectionChanged;
 public PhotoCanvas80() { DoubleBuffered = true; ResizeRedraw = true; TabStop = true; AccessibleName = "Foto: seret area untuk dipotong"; Cursor = Cursors.Cross; }
 /// <summary>
 /// The canvas only displays the bitmap; the code here never disposes it. A new photo always clears
 /// the old selection.
 /// </summary>
 public Bitmap Photo { get { return photo; } set { photo = value; ClearSelection(); Invalidate(); } }
 /// <summary>
 /// In image pixels, not screen pixels.
 /// </summary>
 public Rectangle Selection { get { return selection; } }
 private void Changed() { Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); }
 public void ClearSelection() { dragging = false; Capture = false; selection = Rectangle.Empty; Changed(); }
 internal void SelectArea(Point start, Point end) { selection = photo == null ? Rectangle.Empty : PhotoGeometry80.Selection(photo.Size, PhotoGeometry80.Fit(photo.Size, ClientSize), start, end); Changed(); }
 /// <summary>
 /// Capturing the mouse keeps move and up events coming when the drag leaves the control.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left || photo == null) return; Focus(); Rectangle display = PhotoGeometry80.Fit(photo.Size, ClientSize); if (!display.Contains(e.Location)) { ClearSelection(); return; } anchor = e.Location; dragging = true; Capture = true; selection = Rectangle.Empty; Changed(); }
 protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) SelectArea(anchor, e.Location); }
 protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left && dragging) { SelectArea(anchor, e.Location); dragging = false; Capture = false; } }
 /// <summary>
 /// Losing capture, for example to another window, ends the drag but keeps the selection made so
 /// far.
 /// </summary>
 protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragging = false; }
 /// <summary>
 /// A resize moves the photo on screen, so a drag anchored in the old layout is dropped.
 /// </summary>
 protected override void OnResize(EventArgs e) { base.OnResize(e); if (dragging) ClearSelection(); }
 protected override void OnPaint(PaintEventArgs e) {
  base.OnPaint(e); if (photo == null) return; Rectangle display = PhotoGeometry80.Fit(photo.Size, ClientSize); if (display.IsEmpty) return;
  // The checkerboard is drawn under the photo so transparent areas are visible.
  using (HatchBrush background = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.FromArgb(210, 210, 210), Color.FromArgb(245, 245, 245))) e.Graphics.FillRectangle(background, display);
  e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(photo, display, 0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel);
  if (!selection.IsEmpty) {
   // Converts the selection from image pixels back to screen coordinates with the same scale Fit
   // used.
   float sx = display.Width / (float)photo.Width, sy = display.Height / (float)photo.Height; RectangleF rect = new RectangleF(display.Left + selection.X * sx, display.Top + selection.Y * sy, selection.Width * sx, selection.Height * sy);
   using (SolidBrush shade = new SolidBrush(Color.FromArgb(45, 30, 140, 255))) e.Graphics.FillRectangle(shade, rect); using (Pen white = new Pen(Color.White, 3)) e.Graphics.DrawRectangle(white, rect.X, rect.Y, rect.Width, rect.Height); using (Pen blue = new Pen(Color.FromArgb(20, 100, 230), 1) { DashStyle = DashStyle.Dash }) e.Graphics.DrawRectangle(blue, rect.X, rect.Y, rect.Width, rect.Height);
  }
 }
}
