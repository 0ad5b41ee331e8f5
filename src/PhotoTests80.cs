/*
 * Self-test runner that builds small images in memory and checks the photo editor against them. It
 * covers which names are accepted, header and size checks, camera orientation, edit history, crop
 * geometry, encoding and safe export. Pixels() is the shared 3×2 fixture: Bytes() encodes it, and
 * PngInsert, JpegExif and Tiff wrap it in crafted headers. Each check runs through the t delegate
 * in Run, which records PASS or FAIL and the exception text, then writes every result to one JSON
 * report. Fixture gives each test that touches disk its own temporary folder and deletes it on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
public static class PhotoTests80
{
 /// <summary>
 /// Throws a plain Exception rather than IOException, so a failed check is never mistaken for an
 /// expected rejection inside Reject.
 /// </summary>
 private static void Need(bool value) { if (!value) throw new Exception("ASSERTION_FAILED"); }
 /// <summary>
 /// Passes only when the action throws IOException. Any other exception type escapes and fails the
 /// test with its type name, and so does returning normally.
 /// </summary>
 private static void Reject(Action action)
 {
  bool rejected = false;
  try { action(); }
  catch (IOException) { rejected = true; }
  Need(rejected);
 }
 /// <summary>
 /// Row-major 3×2 image whose six pixels all differ: Red, Lime, Blue on row 0 and Yellow, Magenta,
 /// Cyan on row 1. Index i maps to (i % 3, i / 3), so for example index 4 is Magenta at (1, 1).
 /// </summary>
 private static Bitmap Pixels()
 {
  Bitmap image = new Bitmap(3, 2);
  Color[] colors = new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta, Color.Cyan };
  for (int i = 0; i < 6; i++) image.SetPixel(i % 3, i / 3, colors[i]);
  return image;
 }
 /// <summary>
 /// Encodes the fixture as PNG when png is true, otherwise as JPEG, and disposes the bitmap before
 /// returning the bytes.
 /// </summary>
 private static byte[] Bytes(bool png = true)
 {
  using (Bitmap image = Pixels()) return PhotoExport80.Encode(image, png);
 }
 private static PhotoDocument80 Doc() { return new PhotoDocument80("foto.png", Bytes(true)); }
 /// <summary>
 /// Flattens pixels into row-major ARGB values so that two images can be compared with
 /// SequenceEqual.
 /// </summary>
 private static int[] Colors(Bitmap image)
 {
  List<int> result = new List<int>();
  for (int y = 0; y < image.Height; y++)
   for (int x = 0; x < image.Width; x++) result.Add(image.GetPixel(x, y).ToArgb());
  return result.ToArray();
 }
 /// <summary>
 /// Builds a 26-byte TIFF block in either byte order that holds one entry carrying the given
 /// orientation value. Exif is expected to read it back at offset 0 with length 26.
 /// </summary>
 private static byte[] Tiff(int orientation, bool little = true)
 {
  byte[] b = new byte[26];
  b[0] = (byte)(little ? 0x49 : 0x4d);
  b[1] = b[0];
  if (little)
  {
   b[2] = 42;
   b[4] = 8;
   b[8] = 1;
   b[10] = 18;
   b[11] = 1;
   b[12] = 3;
   b[14] = 1;
   b[18] = (byte)orientation;
  }
  else
  {
   b[3] = 42;
   b[7] = 8;
   b[9] = 1;
   b[10] = 1;
   b[11] = 18;
   b[13] = 3;
   b[17] = 1;
   b[19] = (byte)orientation;
  }
  return b;
 }
 /// <summary>
 /// Writes n big-endian, the byte order that PNG lengths and CRCs use.
 /// </summary>
 private static void Put32(byte[] b, int p, uint n)
 {
  b[p] = (byte)(n >> 24);
  b[p + 1] = (byte)(n >> 16);
  b[p + 2] = (byte)(n >> 8);
  b[p + 3] = (byte)n;
 }
 /// <summary>
 /// Lays out a PNG chunk: 4-byte length, 4-byte kind, content, then a CRC over kind plus content.
 /// That is why the CRC covers content.Length + 4 bytes starting at offset 4.
 /// </summary>
 private static byte[] Chunk(string kind, byte[] content)
 {
  byte[] b = new byte[content.Length + 12];
  Put32(b, 0, (uint)content.Length);
  Encoding.ASCII.GetBytes(kind).CopyTo(b, 4);
  content.CopyTo(b, 8);
  Put32(b, b.Length - 4, PhotoHeader80.Crc(b, 4, content.Length + 4));
  return b;
 }
 private static byte[] PngInsert(string kind, byte[] content)
 {
  byte[] png = Bytes(true);
  // 33 bytes are the 8-byte PNG signature plus the 25-byte IHDR chunk, so the new chunk lands
  // right after IHDR.
  return png.Take(33).Concat(Chunk(kind, content)).Concat(png.Skip(33)).ToArray();
 }
 /// <summary>
 /// Inserts an APP1 segment right after the two-byte JPEG start marker. The segment holds the
 /// "Exif\0\0" prefix followed by a little-endian TIFF block.
 /// </summary>
 private static byte[] JpegExif(int orientation)
 {
  byte[] jpeg = Bytes(false);
  byte[] app1Content = Encoding.ASCII.GetBytes("Exif\0\0").Concat(Tiff(orientation, true)).ToArray();
  // JPEG segment lengths count their own two length bytes. With 6 prefix bytes and 26 TIFF bytes
  // the length is 34.
  int length = app1Content.Length + 2;
  return jpeg.Take(2).Concat(new byte[] { 0xff, 0xe1, (byte)(length >> 8), (byte)length }).Concat(app1Content).Concat(jpeg.Skip(2)).ToArray();
 }
 /// <summary>
 /// Draws a 640×360 scene (sky fill, sun ellipse, two hill polygons) and wraps its PNG encoding in
 /// a document. All drawing objects are disposed before return.
 /// </summary>
 public static PhotoDocument80 PreviewDocument()
 {
  using (Bitmap bitmap = new Bitmap(640, 360))
  using (Graphics g = Graphics.FromImage(bitmap))
  {
   g.Clear(Color.FromArgb(185, 224, 251));
   using (SolidBrush brush = new SolidBrush(Color.FromArgb(255, 209, 88))) g.FillEllipse(brush, 460, 36, 76, 76);
   using (SolidBrush brush = new SolidBrush(Color.FromArgb(53, 145, 119))) g.FillPolygon(brush, new[] { new Point(0, 300), new Point(190, 105), new Point(355, 300), new Point(500, 145), new Point(640, 300), new Point(640, 360), new Point(0, 360) });
   using (SolidBrush brush = new SolidBrush(Color.FromArgb(23, 93, 86))) g.FillPolygon(brush, new[] { new Point(0, 360), new Point(210, 240), new Point(380, 320), new Point(510, 265), new Point(640, 330), new Point(640, 360) });
   return new PhotoDocument80("Pemandangan.png", PhotoExport80.Encode(bitmap, true));
  }
 }
 /// <summary>
 /// Returns 0 when every check passed and 1 otherwise. The report is written first in either case.
 /// </summary>
 public static int Run(string destination)
 {
  bool all = true;
  List<object> tests = new List<object>();
  // Runs body at once. A throw of any type clears all and records the type name and message, so
  // later checks still run.
  Action<string, Action> t = delegate (string name, Action body)
  {
   try { body(); tests.Add(new { name = name, status = "PASS" }); }
   catch (Exception e) { all = false; tests.Add(new { name = name, status = "FAIL", error = e.GetType().Name + ": " + e.Message }); }
  };
  t("jpg_jpeg_png_names_supported", delegate () { foreach (string name in new[] { "a.JPG", "b.jpeg", "c.PNG" }) Need(PhotoDocument80.Supported(name)); });
  t("unsafe_active_and_other_formats_rejected", delegate ()
  {
   // The list covers active and non-listed formats, a double extension, a parent path, a reserved
   // device name, a stream suffix, a trailing space and a leading-dot name. The test expects every
   // one to be refused.
   foreach (string name in new[] { "a.svg", "a.gif", "a.bmp", "a.tiff", "a.webp", "a.png.exe", "../a.png", "CON.jpg", "a.png:zone", "a.png ", ".galrilor-a.png" }) Need(!PhotoDocument80.Supported(name));
  });
  t("source_size_limit_before_download", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    CloudCopy78 c = f.Copy();
    // 20971521 is one byte over 20 MiB (20 × 1048576 = 20971520). The source is expected to be
    // refused from its recorded size alone.
    c.File.Size = 20971521;
    Reject(delegate () { PhotoDocument80.CheckSource(c.File); });
   }
  });
  t("unsupported_source_before_download", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    CloudCopy78 c = f.Copy();
    c.File.Name = "a.svg";
    Reject(delegate () { PhotoDocument80.CheckSource(c.File); });
   }
  });
  // An all-zero buffer one byte over the limit must be refused even though its header is unknown.
  t("byte_limit_before_header_decode", delegate () { Reject(delegate () { new PhotoDocument80("a.png", new byte[20971521]); }); });
  t("short_and_unknown_header_rejected", delegate ()
  {
   // Empty, 7-byte and 64-byte all-zero buffers cover input too short for any signature and input
   // with no known signature.
   foreach (byte[] b in new[] { new byte[0], new byte[7], new byte[64] }) Reject(delegate () { new PhotoDocument80("a.png", b); });
  });
  t("extension_signature_mismatch_rejected", delegate ()
  {
   Reject(delegate () { new PhotoDocument80("a.jpg", Bytes(true)); });
   Reject(delegate () { new PhotoDocument80("a.png", Bytes(false)); });
  });
  t("png_crc_corruption_rejected", delegate ()
  {
   byte[] b = Bytes(true);
   // Byte 29 is the first CRC byte of IHDR, so this flips one CRC bit and leaves the chunk data
   // intact.
   b[29] ^= 1;
   Reject(delegate () { new PhotoDocument80("a.png", b); });
  });
  t("png_oversized_chunk_rejected", delegate ()
  {
   byte[] b = Bytes(true);
   // Offset 8 is the IHDR length field. A length of uint.MaxValue is far past the buffer end.
   Put32(b, 8, uint.MaxValue);
   Reject(delegate () { new PhotoDocument80("a.png", b); });
  });
  t("png_truncation_and_trailing_data_rejected", delegate ()
  {
   byte[] b = Bytes(true);
   // Dropping 4 bytes cuts the final CRC. Appending one zero byte adds data after the end chunk.
   Reject(delegate () { new PhotoDocument80("a.png", b.Take(b.Length - 4).ToArray()); });
   Reject(delegate () { new PhotoDocument80("a.png", b.Concat(new byte[] { 0 }).ToArray()); });
  });
  // An acTL chunk after IHDR marks the file as animated, and the test expects it to be refused.
  t("png_animation_rejected", delegate () { Reject(delegate () { new PhotoDocument80("a.png", PngInsert("acTL", new byte[] { 0, 0, 0, 2, 0, 0, 0, 0 })); }); });
  t("dimensions_bounded_without_allocation", delegate ()
  {
   // The accepted and refused pairs bracket a 8192-pixel side limit and a 16,000,000-pixel total.
   // 4001×4000 is 16,004,000, so it is refused. int.MaxValue on both sides must be refused without
   // building a bitmap.
   PhotoHeader80.Dimensions(4000, 4000);
   PhotoHeader80.Dimensions(8192, 1);
   foreach (Size size in new[] { new Size(0, 2), new Size(8193, 1), new Size(4001, 4000), new Size(int.MaxValue, int.MaxValue) }) Reject(delegate () { PhotoHeader80.Dimensions(size.Width, size.Height); });
  });
  t("png_huge_dimensions_blocked_in_header", delegate ()
  {
   byte[] b = Bytes(true);
   // Offset 16 is the IHDR width. The CRC over kind plus the 13 data bytes (offsets 12 to 28) is
   // recomputed, so only the dimension check can reject the file.
   Put32(b, 16, 9000u);
   Put32(b, 29, PhotoHeader80.Crc(b, 12, 17));
   Reject(delegate () { new PhotoDocument80("a.png", b); });
  });
  t("jpeg_missing_eoi_rejected", delegate ()
  {
   byte[] b = Bytes(false);
   // Removes the last two bytes, which hold the JPEG end marker.
   Reject(delegate () { new PhotoDocument80("a.jpg", b.Take(b.Length - 2).ToArray()); });
  });
  // The APP1 segment claims 0xFFFF bytes but only six bytes follow, so reading it would run past
  // the buffer.
  t("jpeg_segment_overrun_rejected", delegate () { Reject(delegate () { new PhotoDocument80("a.jpg", new byte[] { 0xff, 0xd8, 0xff, 0xe1, 0xff, 0xff, 0, 0, 0xff, 0xd9 }); }); });
  t("exif_little_and_big_endian", delegate ()
  {
   Need(PhotoHeader80.Exif(Tiff(6, true), 0, 26) == 6 && PhotoHeader80.Exif(Tiff(8, false), 0, 26) == 8);
  });
  t("exif_bad_offset_type_and_orientation_rejected", delegate ()
  {
   byte[] b = Tiff(6, true);
   // Raising byte 4 from 8 and changing byte 12 from 3 to 4 must each be refused, as must
   // orientation 9, one past the eight cases below.
   b[4] = 0xff;
   Reject(delegate () { PhotoHeader80.Exif(b, 0, b.Length); });
   b = Tiff(6, true);
   b[12] = 4;
   Reject(delegate () { PhotoHeader80.Exif(b, 0, b.Length); });
   Reject(delegate () { PhotoHeader80.Exif(Tiff(9, true), 0, 26); });
  });
  // For EXIF orientation n, orders[n - 1] lists, for each output pixel in row-major order, the
  // index of the Pixels() pixel that belongs there. For 6 the output is 2×3 with rows [3, 0], [4,
  // 1], [5, 2], which is Yellow then Red on the top row after a clockwise turn.
  int[][] orders = new[] { new[] { 0, 1, 2, 3, 4, 5 }, new[] { 2, 1, 0, 5, 4, 3 }, new[] { 5, 4, 3, 2, 1, 0 }, new[] { 3, 4, 5, 0, 1, 2 }, new[] { 0, 3, 1, 4, 2, 5 }, new[] { 3, 0, 4, 1, 5, 2 }, new[] { 5, 2, 4, 1, 3, 0 }, new[] { 2, 5, 1, 4, 0, 3 } };
  for (int order = 1; order <= 8; order++) { int o = order; t("exif_orientation_" + order + "_exact_pixels", delegate ()
  {
   using (Bitmap input = Pixels()) using (Bitmap actual = new PhotoDocument80("a.png", PngInsert("eXIf", Tiff(o, true))).Decode())
   {
    int[] x = Colors(input);
    Need(Colors(actual).SequenceEqual(orders[o - 1].Select(i => x[i])));
    // Orientations 5 to 8 swap the axes, so the decoded 3×2 fixture must come out 2×3.
    Need(actual.Size == (o >= 5 ? new Size(2, 3) : new Size(3, 2)));
   }
  }); }
  // Orientation 6 in a JPEG APP1 segment must already be applied by Decode, turning 3×2 into 2×3.
  t("jpeg_exif_applied_before_editor", delegate () { using (Bitmap actual = new PhotoDocument80("a.jpeg", JpegExif(6)).Decode()) Need(actual.Size == new Size(2, 3)); });
  t("decoded_pixels_detached_from_stream_and_input", delegate ()
  {
   byte[] b = Bytes(true);
   PhotoDocument80 doc = new PhotoDocument80("a.png", b);
   // Zeroing the caller's buffer after construction must not change what Decode returns.
   Array.Clear(b, 0, b.Length);
   using (Bitmap image = doc.Decode()) Need(image.GetPixel(0, 0).ToArgb() == Color.Red.ToArgb());
  });
  t("verified_source_unchanged_after_edit", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    CloudCopy78 c = f.Copy();
    // The cached file's bytes are read before editing and compared afterwards. Rotating and
    // cropping the decoded state must never write back to the source.
    byte[] before = File.ReadAllBytes(c.Path);
    using (PhotoState80 s = new PhotoState80(PhotoDocument80.ReadVerified(c)))
    {
     s.Transform(RotateFlipType.Rotate90FlipNone);
     s.Crop(new Rectangle(0, 0, 1, 2));
    }
    Need(before.SequenceEqual(File.ReadAllBytes(c.Path)));
   }
  });
  t("changed_cache_hash_rejected", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    CloudCopy78 c = f.Copy();
    byte[] b = File.ReadAllBytes(c.Path);
    // One flipped bit keeps the size the same, so only the hash check can catch it.
    b[40] ^= 1;
    File.WriteAllBytes(c.Path, b);
    Reject(delegate () { PhotoDocument80.ReadVerified(c); });
   }
  });
  t("changed_cache_size_rejected", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    CloudCopy78 c = f.Copy();
    // Appending one byte changes the size and must be refused.
    File.AppendAllText(c.Path, "x");
    Reject(delegate () { PhotoDocument80.ReadVerified(c); });
   }
  });
  t("clockwise_then_counterclockwise_restores_pixels", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    int[] original = Colors(state.Image);
    state.Transform(RotateFlipType.Rotate90FlipNone);
    Need(state.Image.Size == new Size(2, 3));
    // A clockwise turn followed by a counterclockwise turn must give back the exact original
    // pixels, not merely the original size.
    state.Transform(RotateFlipType.Rotate270FlipNone);
    Need(Colors(state.Image).SequenceEqual(original));
   }
  });
  t("horizontal_and_vertical_flip_exact_pixels", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    // Flipping X moves Blue to (0, 0). Rotate180FlipX then acts as a vertical flip, giving the
    // rows Cyan Magenta Yellow over Blue Lime Red, so (0, 0) becomes Cyan.
    state.Transform(RotateFlipType.RotateNoneFlipX);
    Color a = state.Image.GetPixel(0, 0);
    Need(a.ToArgb() == Color.Blue.ToArgb());
    state.Transform(RotateFlipType.Rotate180FlipX);
    Color b = state.Image.GetPixel(0, 0);
    Need(b.ToArgb() == Color.Cyan.ToArgb());
   }
  });
  t("crop_exact_region_pixels", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    // Cropping x 1 to 2 of both rows keeps Lime, Blue over Magenta, Cyan. The corners checked are
    // Lime at (0, 0) and Cyan at (1, 1).
    state.Crop(new Rectangle(1, 0, 2, 2));
    bool exact = state.Image.Size == new Size(2, 2);
    if (exact)
    {
     Color a = state.Image.GetPixel(0, 0);
     if (a.ToArgb() == Color.Lime.ToArgb()) { Color b = state.Image.GetPixel(1, 1); exact = b.ToArgb() == Color.Cyan.ToArgb(); }
     else exact = false;
    }
    Need(exact);
   }
  });
  t("invalid_crop_preserves_image_and_state", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    // Covers a negative origin, zero width, a region running past the right edge, and an origin
    // whose addition overflows int.
    foreach (Rectangle bad in new[] { new Rectangle(-1, 0, 1, 1), new Rectangle(0, 0, 0, 1), new Rectangle(2, 1, 2, 1), new Rectangle(int.MaxValue, 0, 2, 1) })
     Reject(delegate () { state.Crop(bad); });
    // A failed crop must leave the image and the clean, undo-free state untouched.
    Need(!state.Dirty && state.Image.Size == new Size(3, 2));
   }
  });
  t("whole_image_crop_is_noop", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    // A crop that covers the whole image must not add a history step or mark the state dirty.
    state.Crop(new Rectangle(0, 0, 3, 2));
    Need(!state.Dirty && !state.CanUndo);
   }
  });
  t("undo_one_step_preserves_saved_revision", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    state.Transform(RotateFlipType.Rotate90FlipNone);
    // Saved records the rotated image as the saved revision. Undoing the crop returns to it, so
    // the state is clean again, and no earlier step is expected to stay undoable.
    state.Saved();
    state.Crop(new Rectangle(0, 0, 1, 2));
    Need(state.Dirty);
    state.Undo();
    Need(!state.Dirty && !state.CanUndo && state.Image.Size == new Size(2, 3));
   }
  });
  t("reset_original_and_undo_reset", delegate ()
  {
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    state.Crop(new Rectangle(0, 0, 1, 1));
    state.Saved();
    // Reset returns to the decoded 3×2 original, which differs from the saved 1×1 crop, so the
    // state is dirty. Reset itself is expected to be undoable, back to the saved 1×1.
    state.Reset();
    Need(state.Dirty && !state.CanReset && state.Image.Size == new Size(3, 2));
    state.Undo();
    Need(!state.Dirty && state.Image.Size == new Size(1, 1));
   }
  });
  t("letterbox_fit_preserves_aspect", delegate ()
  {
   // A 400×200 image in a 200×200 box scales by 0.5 to 200×100 and is centred vertically at y 50.
   // The portrait case mirrors this horizontally.
   Need(PhotoGeometry80.Fit(new Size(400, 200), new Size(200, 200)) == new Rectangle(0, 50, 200, 100));
   Need(PhotoGeometry80.Fit(new Size(200, 400), new Size(200, 200)) == new Rectangle(50, 0, 100, 200));
  });
  t("crop_mapping_reverse_drag_and_clamp", delegate ()
  {
   Size image = new Size(400, 200);
   Rectangle frame = new Rectangle(0, 50, 200, 100);
   // Frame points map back at scale 2 after subtracting the frame origin: (150, 125) becomes (300,
   // 150) and (50, 75) becomes (100, 50). A reverse drag is normalised, and an end point outside
   // the frame is clamped to the image edge at (400, 200).
   Need(PhotoGeometry80.Selection(image, frame, new Point(150, 125), new Point(50, 75)) == new Rectangle(100, 50, 200, 100));
   Need(PhotoGeometry80.Selection(image, frame, new Point(50, 75), new Point(300, 300)) == new Rectangle(100, 50, 300, 150));
  });
  t("outside_and_empty_crop_gesture_ignored", delegate ()
  {
   Size image = new Size(400, 200);
   Rectangle frame = new Rectangle(0, 50, 200, 100);
   // A start at y 10 lies above the frame at y 50, and equal x values give zero width. Both
   // gestures yield an empty selection, as does fitting into an empty box.
   Need(PhotoGeometry80.Selection(image, frame, new Point(10, 10), new Point(50, 90)).IsEmpty);
   Need(PhotoGeometry80.Selection(image, frame, new Point(10, 60), new Point(10, 80)).IsEmpty);
   Need(PhotoGeometry80.Fit(image, Size.Empty).IsEmpty);
  });
  t("png_alpha_preserved", delegate ()
  {
   using (Bitmap input = new Bitmap(1, 1))
   {
    // Half alpha must survive PNG encoding exactly, with red and green allowed to differ by one.
    input.SetPixel(0, 0, Color.FromArgb(128, 240, 100, 40));
    using (MemoryStream source = new MemoryStream(PhotoExport80.Encode(input, true))) using (Bitmap actual = new Bitmap(source))
    {
     Color a = actual.GetPixel(0, 0);
     Need(a.A == 128 && Math.Abs(a.R - 240) <= 1 && Math.Abs(a.G - 100) <= 1);
    }
   }
  });
  t("jpeg_transparency_becomes_white", delegate ()
  {
   // The pixels of a new Bitmap are transparent, and JPEG encoding must turn them into near-white
   // opaque pixels. Each channel is allowed down to 250 because JPEG is lossy.
   using (Bitmap input = new Bitmap(20, 20))
    using (MemoryStream stream = new MemoryStream(PhotoExport80.Encode(input, false))) using (Bitmap actual = new Bitmap(stream))
    {
     Color a = actual.GetPixel(10, 10);
     Need(a.A == 255 && a.R >= 250 && a.G >= 250 && a.B >= 250);
    }
  });
  t("export_strips_camera_orientation_metadata", delegate ()
  {
   // The decoded image already carries the orientation as real pixels. The encoded copy must have
   // neither the EXIF orientation tag 0x112 nor property 0x8825, so a viewer does not rotate it a
   // second time.
   using (Bitmap bad = new PhotoDocument80("a.jpg", JpegExif(6)).Decode()) using (MemoryStream m = new MemoryStream(PhotoExport80.Encode(bad, true))) using (Image image = Image.FromStream(m))
    Need(!image.PropertyIdList.Contains(0x112) && !image.PropertyIdList.Contains(0x8825) && image.Size == new Size(2, 3));
  });
  t("png_copy_roundtrips_exact_pixels", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    string path = f.PathFor("copy.png");
    f.Save(path);
    // A PNG copy written to disk must give back the exact fixture pixels.
    using (Bitmap input = Pixels()) using (Bitmap actual = new Bitmap(path)) Need(Colors(input).SequenceEqual(Colors(actual)));
    f.Clean();
   }
  });
  t("jpeg_copy_format_and_dimensions", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    string path = f.PathFor("copy.jpeg");
    f.Save(path);
    // The .jpeg extension must pick the JPEG encoder, and the dimensions must stay 3×2.
    using (Image image = Image.FromFile(path)) Need(image.RawFormat.Guid == ImageFormat.Jpeg.Guid && image.Size == new Size(3, 2));
    f.Clean();
   }
  });
  t("existing_file_and_directory_not_replaced", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    string path = f.PathFor("keep.png");
    string folder = f.PathFor("folder.jpg");
    File.WriteAllText(path, "keep");
    Directory.CreateDirectory(folder);
    // Neither an existing file nor a directory whose name looks like an image may be overwritten
    // or replaced, and both rejections must leave them exactly as they were.
    Reject(delegate () { f.Save(path); });
    Reject(delegate () { f.Save(folder); });
    Need(File.ReadAllText(path) == "keep" && Directory.Exists(folder));
    f.Clean();
   }
  });
  t("cache_sync_photo_destinations_blocked", delegate ()
  {
   using (Fixture f = new Fixture())
   using (Bitmap image = Pixels())
   {
    foreach (string bad in new[] { "cache", "sync", "photos" })
    {
     string folder = f.PathFor(bad);
     Directory.CreateDirectory(folder);
     // Each folder is passed as an excluded root, so a save inside it must fail and leave the
     // folder empty.
     Reject(delegate () { PhotoExport80.SaveCopy(Path.Combine(folder, "copy.png"), image, new[] { folder }); });
     Need(!Directory.GetFiles(folder).Any());
    }
    f.Clean();
   }
  });
  t("sibling_of_excluded_root_allowed", delegate ()
  {
   using (Fixture f = new Fixture()) using (Bitmap image = Pixels())
   {
    string folder = f.PathFor("sync-other");
    Directory.CreateDirectory(folder);
    string path = Path.Combine(folder, "copy.png");
    // "sync-other" shares a prefix with the excluded "sync" but is a different directory, so a
    // plain string-prefix check would wrongly block it.
    PhotoExport80.SaveCopy(path, image, new[] { f.PathFor("sync") });
    Need(File.Exists(path));
   }
  });
  t("invalid_relative_network_and_active_export_blocked", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    // Relative paths, backslash and forward-slash network shares, and an .svg target must all be
    // refused.
    foreach (string bad in new[] { "relative.png", "\\\\server\\share\\a.png", "//server/share/a.png", f.PathFor("a.svg") }) Reject(delegate () { f.Save(bad); });
    f.Clean();
   }
  });
  t("missing_parent_not_created", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    string folder = f.PathFor("missing");
    // A destination whose parent folder does not exist must fail without the folder being created.
    Reject(delegate () { f.Save(Path.Combine(folder, "copy.png")); });
    Need(!Directory.Exists(folder));
   }
  });
  t("destination_race_preserves_other_writer", delegate ()
  {
   using (Fixture f = new Fixture()) using (Bitmap image = Pixels())
   {
    string path = f.PathFor("copy.png");
    // The last callback writes the destination itself. The save must then fail and keep the other
    // writer's content.
    Reject(delegate () { PhotoExport80.SaveCopy(path, image, new string[0], delegate (string stage) {}, delegate () { File.WriteAllText(path, "other"); }); });
    Need(File.ReadAllText(path) == "other");
    f.Clean();
   }
  });
  t("marker_failure_preserves_edit_and_cleans_stage", delegate ()
  {
   using (Fixture f = new Fixture())
   using (PhotoState80 state = new PhotoState80(Doc()))
   {
    state.Transform(RotateFlipType.Rotate90FlipNone);
    string path = f.PathFor("copy.png");
    // The stage callback throws. The in-memory edit must stay dirty and rotated, and nothing may
    // appear at the destination.
    Reject(delegate () { PhotoExport80.SaveCopy(path, state.Image, new string[0], delegate (string stage) { throw new IOException("marker failed"); }, delegate () {}); });
    Need(state.Dirty && state.Image.Size == new Size(2, 3) && !File.Exists(path));
    f.Clean();
   }
  });
  t("stage_tamper_rejected_before_publication", delegate ()
  {
   using (Fixture f = new Fixture()) using (Bitmap image = Pixels())
   {
    string path = f.PathFor("copy.png");
    // The stage callback overwrites the staged file. The save must detect the change and publish
    // nothing.
    Reject(delegate () { PhotoExport80.SaveCopy(path, image, new string[0], delegate (string stage) { File.WriteAllText(stage, "bad"); }, delegate () {}); });
    Need(!File.Exists(path));
    f.Clean();
   }
  });
  // Only runs on Windows. Elsewhere a NOT_RUN entry is recorded and all is left unchanged.
  if (Environment.OSVersion.Platform == PlatformID.Win32NT) t("native_windows_photo_export_preserves_internet_zone", delegate ()
  {
   using (Fixture f = new Fixture())
   {
    string path = f.PathFor("copy.png");
    f.Save(path);
    // The exported copy's zone record must contain ZoneId=3, the Internet zone, so Windows still
    // treats it as downloaded content.
    Need(CloudOrigin78.ReadZone(path).Contains("ZoneId=3"));
   }
  });
  else tests.Add(new { name = "native_windows_photo_export_preserves_internet_zone", status = "NOT_RUN_NON_WINDOWS" });
  // Serialised without a byte-order mark. Status is PASS only if every check that ran passed.
  File.WriteAllText(destination, new JavaScriptSerializer().Serialize(new { schema = "galrilor-photo80-tests", revision = "R80", status = all ? "PASS" : "FAIL", fixture_mode = true, network_enabled = false, shell_opened = false, tests = tests }), new UTF8Encoding(false));
  return all ? 0 : 1;
 }
 /// <summary>
 /// Each instance owns a fresh folder under the temp path, named with a GUID so that parallel runs
 /// never share files.
 /// </summary>
 private sealed class Fixture : IDisposable
 {
  public readonly string Root = Path.Combine(Path.GetTempPath(), "sk80-" + Guid.NewGuid().ToString("N"));
  public Fixture() { Directory.CreateDirectory(Root); }
  public string PathFor(string name) { return Path.Combine(Root, name); }
  /// <summary>
  /// Saves the fixture image with no excluded roots, so only the path rules apply.
  /// </summary>
  public void Save(string path) { using (Bitmap image = Pixels()) PhotoExport80.SaveCopy(path, image, new string[0]); }
  /// <summary>
  /// Fails the test if any file matching the staging-name pattern is left in the root after an
  /// export attempt.
  /// </summary>
  public void Clean() { Need(!Directory.GetFiles(Root, ".galrilor-photo80-*").Any()); }
  public CloudCopy78 Copy()
  {
   byte[] b = Bytes(true);
   string p = PathFor("source.png");
   File.WriteAllBytes(p, b);
   // The record's size and hash come from the same bytes just written, so ReadVerified passes
   // until the file is changed on disk.
   return new CloudCopy78 { Path = p, File = new CloudFile78 { Origin = "https://my.galrilor.example", Account = "fixture@example.invalid", Workspace = "w", Id = "p", Name = "source.png", Version = 1, Size = b.Length, Sha256 = TextDocument79.Hash(b) } };
  }
  public void Dispose()
  {
   // Attributes are reset first because a read-only file would make the recursive delete throw.
   foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories)) File.SetAttributes(file, FileAttributes.Normal);
   Directory.Delete(Root, true);
  }
 }
}
