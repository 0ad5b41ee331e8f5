/*
 * Loads a checked local copy of a plain-text cloud file (TXT, MD, CSV, JSON, LOG), lets the user
 * edit it, and saves the result as a new file. TextDocument79 keeps the verified original bytes,
 * accepts strict UTF-8 only (an optional UTF-8 BOM, no UTF-16, no control characters other than
 * tab and line breaks) with one newline style, shows the text with CRLF line breaks and exports an
 * edit in the source's own newline style and BOM, within 1 MiB. TextEditState79 compares the
 * current text with the last saved snapshot for the dirty flag. TextExport79 writes a temporary
 * file beside the target, marks and verifies it, then renames it into place, never overwriting.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public sealed class TextDocument79 {
 public const int MaxBytes = 1024 * 1024;
 static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };
 /// <summary>
 /// Newline is the source's line-break style ("\r\n", "\n" or "\r"), or null when the source has
 /// none, in which case an added break is written as CRLF.
 /// </summary>
 private readonly byte[] original; private readonly string newline; public readonly string Name, InitialText; public readonly bool HasBom;
 public static bool Supported(string name) { return SyncEngine171.SafeName(name) && new[]{".txt",".md",".csv",".json",".log"}.Contains(Path.GetExtension(name).ToLowerInvariant()); }
 private static void Need(bool ok, string message) { if (!ok) throw new IOException(message); }
 public static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// Checks only the cloud metadata (declared size, then name), so it can run before any bytes are
 /// read.
 /// </summary>
 public static void CheckSource(CloudFile78 file) { CloudCache78.Validate(file); Need(file.Size <= MaxBytes, "Batas ukuran teks untuk editor adalah 1 MiB."); Need(Supported(file.Name), "Editor teks mendukung TXT, MD, CSV, JSON dan LOG."); }
 /// <summary>
 /// Tab, CR and LF are the only control characters allowed; a surrogate must be part of a pair.
 /// </summary>
 private static void CheckText(string text) {
  Need(text != null, "Teks belum tersedia.");
  for (int i = 0; i < text.Length; i++) {
   char c = text[i];
   if (char.IsHighSurrogate(c)) { Need(i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]), "Teks berisi karakter Unicode yang tidak valid."); i++; continue; }
   Need(!char.IsLowSurrogate(c), "Teks berisi karakter Unicode yang tidak valid.");
   Need(!char.IsControl(c) || c == '\t' || c == '\r' || c == '\n', "Teks berisi karakter kontrol atau data biner. Editor hanya menerima teks biasa.");
  }
 }
 public TextDocument79(string name, byte[] bytes) {
  Need(Supported(name), "Nama atau jenis file teks belum didukung."); Need(bytes != null && bytes.Length <= MaxBytes, "Batas ukuran teks adalah 1 MiB.");
  // The bytes are cloned so later changes to the caller's array cannot change the document.
  Name = name; original = (byte[])bytes.Clone();
  Need(!(original.Length >= 2 && ((original[0] == 0xFF && original[1] == 0xFE) || (original[0] == 0xFE && original[1] == 0xFF))), "Teks UTF-16 belum didukung. Simpan file sebagai UTF-8.");
  HasBom = original.Length >= 3 && original[0] == Bom[0] && original[1] == Bom[1] && original[2] == Bom[2]; int start = HasBom ? 3 : 0;
  string text;
  // The strict decoder throws on invalid or truncated sequences; encoding the text again must give
  // the same bytes, so overlong forms and encoded surrogates are refused as well.
  try { UTF8Encoding strict = new UTF8Encoding(false, true); text = strict.GetString(original, start, original.Length - start); Need(strict.GetBytes(text).SequenceEqual(original.Skip(start)), "Teks bukan UTF-8 yang valid."); }
  catch (ArgumentException) { throw new IOException("Teks bukan UTF-8 yang valid."); }
  CheckText(text);
  int crlf = 0, lf = 0, cr = 0;
  for (int i = 0; i < text.Length; i++) { if (text[i] == '\r') { if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; } else cr++; } else if (text[i] == '\n') lf++; }
  Need((crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0) <= 1, "File memakai gaya baris baru campuran. Editor belum membukanya agar isi tidak berubah.");
  newline = crlf > 0 ? "\r\n" : lf > 0 ? "\n" : cr > 0 ? "\r" : null;
  InitialText = newline == null || newline == "\r\n" ? text : text.Replace(newline, "\r\n");
 }
 public string FormatLabel { get { return "UTF-8" + (HasBom ? " dengan BOM" : "") + " · " + (newline == "\r\n" ? "CRLF" : newline == "\n" ? "LF" : newline == "\r" ? "CR" : "baris baru CRLF"); } }
 /// <summary>
 /// Every line break of the edit (CRLF, LF or CR) is written in the source's style, the BOM is kept,
 /// and the encoded result including the BOM must fit in 1 MiB. Returns a fresh array.
 /// </summary>
 public byte[] Export(string text) {
  CheckText(text);
  string body = text.Replace("\r\n", "\n").Replace("\r", "\n"); string target = newline ?? "\r\n"; if (target != "\n") body = body.Replace("\n", target);
  byte[] encoded;
  try { encoded = new UTF8Encoding(false, true).GetBytes(body); } catch (ArgumentException) { throw new IOException("Teks berisi karakter Unicode yang tidak valid."); }
  Need(encoded.LongLength + (HasBom ? 3 : 0) <= MaxBytes, "Hasil edit melebihi batas 1 MiB.");
  return HasBom ? Bom.Concat(encoded).ToArray() : encoded;
 }
 public static TextDocument79 ReadVerified(CloudCopy78 copy) {
  Need(copy != null && copy.File != null, "Salinan teks belum tersedia."); CheckSource(copy.File); SyncEngine171.NoLinks(copy.Path);
  byte[] all;
  using (FileStream input = new FileStream(copy.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
   // The local length must equal the size recorded for the cloud file, so a truncated or grown
   // copy is refused before the buffer is allocated; the loop fills the buffer completely.
   Need(input.Length == copy.File.Size && input.Length <= MaxBytes, "Ukuran salinan teks berubah."); all = new byte[(int)input.Length]; int offset = 0;
   while (offset < all.Length) { int read = input.Read(all, offset, all.Length - offset); Need(read > 0, "Salinan teks belum lengkap."); offset += read; }
  }
  Need(Hash(all) == copy.File.Sha256, "Checksum teks berbeda. Teks belum dibuka."); return new TextDocument79(copy.File.Name, all);
 }
}

public sealed class TextEditState79 {
 public readonly TextDocument79 Document;
 private string saved;
 public string Text { get; set; }
 /// <summary>
 /// Compares values, so typing the last saved text back clears the flag.
 /// </summary>
 public bool Dirty { get { return !string.Equals(Text, saved, StringComparison.Ordinal); } }
 public TextEditState79(TextDocument79 document) { Document = document; Text = saved = document.InitialText; }
 public void Saved(string snapshot) { saved = snapshot; }
}

public static class TextExport79 {
 private static void Need(bool value, string message) { if (!value) throw new IOException(message); }
 private static void Destination(string path, string[] excluded) {
  // Rules out empty, relative and double-slash paths, names the editor cannot reopen, paths over
  // 235 characters, missing folders, any existing file or folder of that name and excluded roots.
  Need(!string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && !path.StartsWith("\\\\") && !path.StartsWith("//"), "Pilih lokasi lokal dengan jalur lengkap."); Need(TextDocument79.Supported(Path.GetFileName(path)), "Simpan sebagai TXT, MD, CSV, JSON atau LOG dengan nama yang valid."); Need(path.Length <= 235, "Lokasi terlalu panjang. Pilih folder yang lebih pendek."); SyncEngine171.NoLinks(path); Need(Directory.Exists(Path.GetDirectoryName(path)), "Folder tujuan belum tersedia."); Need(!File.Exists(path) && !Directory.Exists(path), "Nama itu sudah ada. Pilih nama baru; file yang ada tidak ditimpa.");
  foreach (string folder in excluded ?? new string[0]) if (!string.IsNullOrWhiteSpace(folder)) Need(!PairStore77.Overlap(folder, path), "Pilih folder di luar cache, pasangan sinkronisasi, dan folder foto otomatis Galrilor.");
 }
 /// <summary>
 /// Uses CloudOrigin78.Mark for the temp file and an empty hook before publishing.
 /// </summary>
 public static void SaveCopy(string path, TextDocument79 document, string text, string[] excluded) { SaveCopy(path, document, text, excluded, CloudOrigin78.Mark, delegate() { }); }
 internal static void SaveCopy(string path, TextDocument79 document, string text, string[] excluded, Action<string> mark, Action beforePublish) {
  // The edit is encoded before any file is created, so an invalid text leaves the folder untouched.
  Destination(path, excluded); path = Path.GetFullPath(path); byte[] bytes = document.Export(text);
  string temp = Path.Combine(Path.GetDirectoryName(path), ".galrilor-text79-" + Guid.NewGuid().ToString("N") + ".tmp"); Need(temp.Length <= 235, "Folder tujuan terlalu panjang."); bool keep = false;
  try {
   using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { keep = true; output.Write(bytes, 0, bytes.Length); output.Flush(true); }
   // The written file must match the exported bytes; Destination runs again just before the move,
   // so a name that appeared meanwhile is refused rather than overwritten.
   mark(temp); SyncEngine171.NoLinks(temp); Need(new FileInfo(temp).Length == bytes.Length && SyncEngine171.HashFile(temp) == TextDocument79.Hash(bytes), "Salinan teks belum terverifikasi."); beforePublish(); Destination(path, excluded); SyncEngine171.NoLinks(temp); File.Move(temp, path); keep = false;
  } finally { if (keep) { try { SyncEngine171.NoLinks(temp); if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
 }
}
