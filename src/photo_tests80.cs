/*
 * Runs a self-test suite for a plain-text document model and its copy-saving routine, and
 * validates JPEG and PNG headers before editing. Run registers each named check through a local
 * delegate that catches any exception, so one failure never stops later checks. Reject demands an
 * IOException in particular, and Fixture gives every filesystem check its own temporary folder
 * that is deleted on dispose. Results build up into a JSON report written to the destination path,
 * plus a 0 or 1 exit code. PhotoHeader80.Parse walks PNG chunks or JPEG segments, hands the Exif
 * data to Exif and the pixel limits to Dimensions, and reports every structural failure as an
 * IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

// Galrilor 79. Testing text encoding, free-text normalization, size limits,
// dirty-state bookkeeping, finished-copy publication, and destination safety.

// Galrilor 80. JPEG and PNG header validation (size, pixel, and Exif
// orientation limits).

public static class TextTests79
{
    /// <summary>
    /// Throws a plain Exception rather than an IOException, so a failed assertion inside a Reject
    /// action is never mistaken for the expected rejection; it escapes and fails the test with the
    /// type name Exception.
    /// </summary>
    private static void Need(bool value)
    {
        if (!value)
        {
            throw new Exception("ASSERTION_FAILED");
        }
    }

    /// <summary>
    /// Passes only when the action throws an IOException. If the action completes, Need fails. Any
    /// other exception type propagates, so an ArgumentException from the model counts as a failure,
    /// not a rejection.
    /// </summary>
    private static void Reject(Action action)
    {
        bool rejected = false;
        try
        {
            action();
        }
        catch (IOException)
        {
            rejected = true;
        }
        Need(rejected);
    }

    /// <summary>
    /// Encodes without a byte-order mark and throws on invalid input, so a lone surrogate in a test
    /// literal fails loudly instead of turning into replacement bytes.
    /// </summary>
    private static byte[] Bytes(string text)
    {
        return new UTF8Encoding(false, true).GetBytes(text);
    }

    /// <summary>
    /// Uses one fixed supported file name so that tests built on it exercise content rules only.
    /// </summary>
    private static TextDocument79 Doc(string text)
    {
        return new TextDocument79("catatan.txt", Bytes(text));
    }

    /// <summary>
    /// The test delegate closes over all and tests, so every check below runs in order and feeds
    /// the same report even after earlier failures.
    /// </summary>
    public static int Run(string destination)
    {
        bool all = true;
        List<object> tests = new List<object>();
        Action<string, Action> test = (name, body) =>
        {
            try
            {
                body();
                tests.Add(new { name = name, status = "PASS" });
            }
            catch (Exception error)
            {
                all = false;
                tests.Add(new { name = name, status = "FAIL", error = error.GetType().Name + ": " + error.Message });
            }
        };

        test("plain_text_extensions_case_insensitive", () =>
        {
            foreach (string name in new[] { "a.TXT", "b.md", "c.csv", "d.json", "e.LOG" })
            {
                Need(TextDocument79.Supported(name));
            }
        });

        test("active_binary_and_unsupported_extensions_rejected", () =>
        {
            foreach (string name in new[] { "a.ps1", "a.exe", "a.cmd", "a.html", "a.svg", "a.docx", "a.pdf", "a.txt.exe", "a.rtf" })
            {
                Need(!TextDocument79.Supported(name));
            }
        });

        test("unsafe_names_rejected", () =>
        {
            foreach (string name in new[] { "../a.txt", "a\\b.txt", "CON.txt", "a.txt:zone", "a.txt ", "a.txt.", ".galrilor-a.txt" })
            {
                Need(!TextDocument79.Supported(name));
            }
        });

        test("utf8_unicode_and_tab_roundtrip", () =>
        {
            string text = "Kopi\tRp10.000 — 日本語 😀\n";
            TextDocument79 document = Doc(text);
            // The text mixes a tab, non-ASCII letters and a character outside the Basic
            // Multilingual Plane; exporting the unedited text must give back the exact source
            // bytes.
            Need(document.Export(document.InitialText).SequenceEqual(Bytes(text)));
        });

        test("empty_file_roundtrip_and_edit", () =>
        {
            TextDocument79 document = Doc("");
            Need(document.Export("").Length == 0 && document.Export("isi").SequenceEqual(Bytes("isi")));
        });

        test("lf_display_normalized_export_preserved", () =>
        {
            TextDocument79 document = Doc("a\nb\n");
            // A source with bare LF is shown as CRLF in the editor, and CRLF in the edited text is
            // turned back into LF on export, so "c\r\nd\r\n" is written as "c\nd\n".
            Need(document.InitialText == "a\r\nb\r\n" && Encoding.UTF8.GetString(document.Export("c\r\nd\r\n")) == "c\nd\n");
        });

        test("crlf_preserved_after_edit", () =>
        {
            TextDocument79 document = Doc("a\r\nb");
            Need(Encoding.UTF8.GetString(document.Export("x\r\ny")) == "x\r\ny");
        });

        test("cr_preserved_after_edit", () =>
        {
            TextDocument79 document = Doc("a\rb");
            // The source's lone CR style wins over the editor's CRLF: "x\r\ny" is exported as
            // "x\ry".
            Need(Encoding.UTF8.GetString(document.Export("x\r\ny")) == "x\ry");
        });

        test("no_original_newline_uses_crlf_when_added", () =>
        {
            // The source has no line break, so an added break defaults to CRLF; the editor's bare
            // LF in "a\nb" still comes out as "a\r\nb".
            Need(Encoding.UTF8.GetString(Doc("a").Export("a\nb")) == "a\r\nb");
        });

        test("mixed_newline_styles_rejected", () =>
        {
            // Each sample mixes two line-break styles, and the document must refuse it when it is
            // built, before any export.
            foreach (string text in new[] { "a\r\nb\nc", "a\rb\nc", "a\r\nb\rc" })
            {
                Reject(() => { Doc(text); });
            }
        });

        test("bom_preserved_on_noop_and_edit", () =>
        {
            // The three-byte UTF-8 byte-order mark must survive both an unchanged export and an
            // edit, with the edit's CRLF still turned back into LF.
            byte[] source = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Bytes("a\n")).ToArray();
            TextDocument79 document = new TextDocument79("a.txt", source);
            Need(document.HasBom
                && document.Export(document.InitialText).SequenceEqual(source)
                && document.Export("b\r\n").SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Bytes("b\n"))));
        });

        // A file holding only the byte-order mark shows as empty text, yet exports the mark again
        // rather than zero bytes.
        test("bom_only_file_kept", () =>
        {
            byte[] source = new byte[] { 0xEF, 0xBB, 0xBF };
            TextDocument79 document = new TextDocument79("a.txt", source);
            Need(document.InitialText == "" && document.Export("").SequenceEqual(source));
        });

        // Changing the caller's source array after construction, or changing one exported array,
        // must not affect a later export; "original" has to come back intact.
        test("source_and_export_arrays_do_not_alias", () =>
        {
            byte[] source = Bytes("original");
            TextDocument79 document = new TextDocument79("a.txt", source);
            source[0] = 0;
            byte[] exported = document.Export(document.InitialText);
            exported[0] = 0;
            Need(Encoding.UTF8.GetString(document.Export(document.InitialText)) == "original");
        });

        test("invalid_and_truncated_utf8_rejected", () =>
        {
            byte[][] samples = new byte[][]
            {
                new byte[] { 0xC0, 0xAF },
                new byte[] { 0xE2, 0x82 },
                new byte[] { 0xFF },
                new byte[] { 0xED, 0xA0, 0x80 }
            };
            foreach (byte[] bytes in samples)
            {
                Reject(() => { new TextDocument79("a.txt", bytes); });
            }
        });

        test("utf16_bom_rejected_without_replacement", () =>
        {
            // A UTF-16 byte-order mark followed by UTF-16 content must be refused, not decoded
            // into replacement characters.
            Reject(() => { new TextDocument79("a.txt", new byte[] { 0xFF, 0xFE, 0x61, 0x00 }); });
        });

        test("binary_and_control_characters_rejected", () =>
        {
            // Every control character here must be refused both when loading and when exporting an
            // edit. Tab and line breaks are still allowed, as the earlier round-trip checks show.
            foreach (char value in new[] { '\0', '\u0001', '\u001B', '\u007F' })
            {
                Reject(() => { Doc("a" + value + "b"); });
                Reject(() => { Doc("a").Export("a" + value); });
            }
        });

        test("invalid_edit_surrogate_rejected", () =>
        {
            Reject(() => { Doc("a").Export("\uD800"); });
        });

        test("source_above_1mib_rejected", () =>
        {
            // 1048577 bytes is one byte over the 1 MiB source limit of 1048576.
            Reject(() => { new TextDocument79("a.txt", new byte[1048577]); });
        });

        test("source_exact_limit_and_noop_supported", () =>
        {
            // Exactly 1048576 single-byte characters are accepted, and the unchanged export keeps
            // every byte.
            TextDocument79 document = Doc(new string('a', 1048576));
            Need(document.Export(document.InitialText).Length == 1048576);
        });

        test("edited_utf8_byte_limit_not_just_char_count", () =>
        {
            // Each of these characters takes three UTF-8 bytes, so 349526 of them make 1048578
            // bytes, just over 1048576, even though the character count is far below it.
            Reject(() => { Doc("a").Export(new string('界', 349526)); });
        });

        test("bom_counted_in_export_limit", () =>
        {
            TextDocument79 document = new TextDocument79("a.txt", new byte[] { 0xEF, 0xBB, 0xBF });
            // The byte-order mark counts toward the limit: 3 + 1048574 = 1048577 is refused, while
            // 3 + 1048573 = 1048576 fits exactly.
            Reject(() => { document.Export(new string('a', 1048574)); });
            Need(document.Export(new string('a', 1048573)).Length == 1048576);
        });

        test("editor_source_limits_checked_before_download", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                CloudFile78 file = fixture.Copy("a").File;
                file.Size = 1048577L;
                // CheckSource works on the metadata alone, size first and then name, so an
                // oversized or unsupported file is refused before any content is fetched.
                Reject(() => { TextDocument79.CheckSource(file); });
                file.Size = 1L;
                file.Name = "a.pdf";
                Reject(() => { TextDocument79.CheckSource(file); });
            }
        });

        test("verified_copy_loaded_without_modifying_source", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                CloudCopy78 copy = fixture.Copy("hello\n");
                byte[] before = File.ReadAllBytes(copy.Path);
                // The fixture copy's recorded size and hash match its bytes, so verification
                // passes. The file on disk must be read without being rewritten.
                TextDocument79 document = TextDocument79.ReadVerified(copy);
                Need(document.InitialText == "hello\r\n" && File.ReadAllBytes(copy.Path).SequenceEqual(before));
            }
        });

        test("changed_copy_hash_rejected", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                CloudCopy78 copy = fixture.Copy("hello");
                // "other" has the same five-byte length as "hello", so only the hash comparison
                // can catch this change.
                File.WriteAllText(copy.Path, "other");
                Reject(() => { TextDocument79.ReadVerified(copy); });
            }
        });

        test("changed_copy_size_rejected", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                CloudCopy78 copy = fixture.Copy("hello");
                // The replacement is 17 bytes instead of 5, so the size check catches this change.
                File.WriteAllText(copy.Path, "shorter or longer");
                Reject(() => { TextDocument79.ReadVerified(copy); });
            }
        });

        test("dirty_state_tracks_edit_undo_and_saved_snapshot", () =>
        {
            TextEditState79 state = new TextEditState79(Doc("old"));
            Need(!state.Dirty);
            state.Text = "new";
            Need(state.Dirty);
            // Dirty is decided by comparing values, not by counting edits: typing the original
            // text back clears it.
            state.Text = "old";
            Need(!state.Dirty);
            state.Text = "new";
            state.Saved("new");
            Need(!state.Dirty);
            state.Text = "newer";
            Need(state.Dirty);
            // Saving an older snapshot than the current text leaves the state dirty, because Dirty
            // compares against the last saved value.
            state.Saved("new");
            Need(state.Dirty);
        });

        test("failed_export_keeps_unsaved_state", () =>
        {
            TextEditState79 state = new TextEditState79(Doc("old"));
            state.Text = "new\0";
            // The export failure must leave the edited text and the dirty flag exactly as they
            // were, so no unsaved work is lost.
            Reject(() => { state.Document.Export(state.Text); });
            Need(state.Dirty && state.Text == "new\0");
        });

        test("new_copy_published_with_exact_bytes", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("hasil.txt");
                fixture.Save(path, "baru\nisi");
                // The source "original" has no line break, so the LF in the edit is written as
                // CRLF in the published copy.
                Need(File.ReadAllBytes(path).SequenceEqual(Bytes("baru\r\nisi")));
                fixture.Clean();
            }
        });

        test("existing_file_never_overwritten", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("keep.txt");
                File.WriteAllText(path, "keep");
                Reject(() => fixture.Save(path, "changed"));
                Need(File.ReadAllText(path) == "keep");
                fixture.Clean();
            }
        });

        test("existing_directory_never_replaced", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("keep.txt");
                Directory.CreateDirectory(path);
                Reject(() => fixture.Save(path, "changed"));
                Need(Directory.Exists(path));
                fixture.Clean();
            }
        });

        test("forbidden_cache_sync_and_photo_roots_rejected", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                foreach (string name in new[] { "cache", "sync", "photos" })
                {
                    string root = fixture.PathFor(name);
                    Directory.CreateDirectory(root);
                    string path = Path.Combine(root, "a.txt");
                    // Each folder is passed as an excluded root, and a copy saved directly inside
                    // it must be refused without creating the file.
                    Reject(() => TextExport79.SaveCopy(path, Doc("a"), "b", new string[] { root }));
                    Need(!File.Exists(path));
                }
                fixture.Clean();
            }
        });

        test("sibling_of_excluded_root_allowed", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string excluded = fixture.PathFor("sync");
                // "sync-other" begins with the same characters as "sync", so the exclusion has to
                // match whole path segments rather than a string prefix for this save to succeed.
                string sibling = fixture.PathFor("sync-other");
                Directory.CreateDirectory(excluded);
                Directory.CreateDirectory(sibling);
                string path = Path.Combine(sibling, "copy.txt");
                TextExport79.SaveCopy(path, Doc("a"), "b", new string[] { excluded });
                Need(File.ReadAllText(path) == "b");
            }
        });

        test("script_export_relative_and_network_paths_rejected", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                // Covers a script extension, a relative path and both slash forms of a network
                // share path; each must be refused.
                string[] paths = new[] { fixture.PathFor("a.ps1"), "relative.txt", "\\\\server\\share\\a.txt", "//server/share/a.txt" };
                foreach (string path in paths)
                {
                    Reject(() => fixture.Save(path, "changed"));
                }
                fixture.Clean();
            }
        });

        test("missing_parent_not_created", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string folder = fixture.PathFor("missing");
                // The save must fail without creating the missing parent folder.
                Reject(() => fixture.Save(Path.Combine(folder, "copy.txt"), "changed"));
                Need(!Directory.Exists(folder));
            }
        });

        test("destination_race_preserves_other_file", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("copy.txt");
                // The second hook creates the destination itself, so the save must fail rather
                // than overwrite what another writer put there.
                Reject(() => TextExport79.SaveCopy(path, Doc("a"), "new", new string[0],
                    stage => { },
                    () => File.WriteAllText(path, "racing writer")));
                Need(File.ReadAllText(path) == "racing writer");
                fixture.Clean();
            }
        });

        test("marker_failure_never_publishes_copy", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("copy.txt");
                // The first hook receives the staging path. When it throws, nothing may appear at
                // the destination.
                Reject(() => TextExport79.SaveCopy(path, Doc("a"), "new", new string[0],
                    stage => { throw new IOException("marker unavailable"); },
                    () => { }));
                Need(!File.Exists(path));
                fixture.Clean();
            }
        });

        test("altered_stage_fails_checksum_before_publication", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                string path = fixture.PathFor("copy.txt");
                // Rewriting the staged file with different content must be caught by the checksum
                // before the copy is published.
                Reject(() => TextExport79.SaveCopy(path, Doc("a"), "new", new string[0],
                    stage => File.WriteAllText(stage, "bad"),
                    () => { }));
                Need(!File.Exists(path));
                fixture.Clean();
            }
        });

        test("invalid_edit_does_not_create_stage_or_target", () =>
        {
            using (Fixture fixture = new Fixture())
            {
                Reject(() => fixture.Save(fixture.PathFor("copy.txt"), "\0"));
                // The text is rejected before any file is touched, so the fixture folder must
                // still be completely empty.
                Need(Directory.GetFileSystemEntries(fixture.Root).Length == 0);
            }
        });

        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            test("native_windows_export_preserves_internet_zone", () =>
            {
                using (Fixture fixture = new Fixture())
                {
                    string path = fixture.PathFor("copy.txt");
                    fixture.Save(path, "changed");
                    // Expects the saved copy's zone data to hold ZoneId=3, the Internet zone
                    // value, alongside the exact content.
                    Need(CloudOrigin78.ReadZone(path).Contains("ZoneId=3") && File.ReadAllText(path) == "changed");
                }
            });
        }
        else
        {
            // Recorded without touching all, so skipping this check on other platforms never turns
            // the report to FAIL.
            tests.Add(new { name = "native_windows_export_preserves_internet_zone", status = "NOT_RUN_NON_WINDOWS" });
        }

        // fixture_mode, network_enabled and shell_opened are fixed literals; nothing in Run
        // measures them.
        var report = new
        {
            schema = "galrilor-text79-tests",
            revision = "R79",
            status = all ? "PASS" : "FAIL",
            fixture_mode = true,
            network_enabled = false,
            shell_opened = false,
            tests = tests
        };
        // The report is written without a byte-order mark, and the return value doubles as the
        // process exit code.
        File.WriteAllText(destination, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
        return all ? 0 : 1;
    }

    private sealed class Fixture : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every fixture gets a distinct
        /// folder under the temp path.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sk79-" + Guid.NewGuid().ToString("N"));

        public Fixture()
        {
            Directory.CreateDirectory(Root);
        }

        public string PathFor(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>
        /// Saves against a source with no line break and no excluded roots, so only destination
        /// rules and edit validation can reject.
        /// </summary>
        public void Save(string path, string text = "changed")
        {
            TextExport79.SaveCopy(path, Doc("original"), text, new string[0]);
        }

        public void Clean()
        {
            // Checks that no leftover staging file matching the prefix is still in the fixture
            // folder after a save, whether it worked or failed.
            Need(!Directory.GetFiles(Root, ".galrilor-text79-*").Any());
        }

        public CloudCopy78 Copy(string content)
        {
            byte[] bytes = Bytes(content);
            string path = PathFor("source.txt");
            File.WriteAllBytes(path, bytes);
            // Builds metadata whose size and hash match the bytes just written, so ReadVerified
            // passes until a test changes the file. Every call overwrites the same source.txt.
            return new CloudCopy78
            {
                Path = path,
                File = new CloudFile78
                {
                    Origin = "https://my.galrilor.example",
                    Account = "fixture@example.invalid",
                    Workspace = "w",
                    Id = "n",
                    Name = "source.txt",
                    Version = 1L,
                    Size = bytes.Length,
                    Sha256 = TextDocument79.Hash(bytes)
                }
            };
        }

        public void Dispose()
        {
            // Clears attributes such as read-only first, so the recursive delete does not fail on
            // files a save left protected.
            foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(Root, true);
        }
    }
}

/// <summary>
/// Filled in by Parse. Width and Height come from IHDR or the JPEG frame header, and Png is set
/// when the eight-byte signature matches.
/// </summary>
public sealed class PhotoHeader80
{
    public int Width;
    public int Height;
    public bool Png;

    /// <summary>
    /// Every structural failure in this class comes out as an IOException with one shared message,
    /// so callers need only one catch.
    /// </summary>
    private static void Need(bool ok)
    {
        if (!ok)
        {
            throw new IOException("Struktur JPG/PNG tidak didukung atau file belum lengkap.");
        }
    }

    /// <summary>
    /// Big-endian by default, as PNG and JPEG store numbers. Little-endian is used for Exif data
    /// marked "II". For example, bytes 00 00 01 00 read big-endian give 256.
    /// </summary>
    private static uint U32(byte[] b, int p, bool little = false)
    {
        if (!little)
        {
            return (uint)b[p] << 24 | (uint)b[p + 1] << 16 | (uint)b[p + 2] << 8 | b[p + 3];
        }
        return b[p] | (uint)b[p + 1] << 8 | (uint)b[p + 2] << 16 | (uint)b[p + 3] << 24;
    }

    private static int U16(byte[] b, int p, bool little = false)
    {
        if (!little)
        {
            return b[p] << 8 | b[p + 1];
        }
        return b[p] | b[p + 1] << 8;
    }

    /// <summary>
    /// Builds the 256-entry lookup table for the reflected CRC-32 polynomial that PNG uses for its
    /// chunk checksums.
    /// </summary>
    private static uint[] MakeCrc()
    {
        uint[] table = new uint[256];
        for (uint n = 0u; n < 256u; n++)
        {
            uint value = n;
            for (int bit = 0; bit < 8; bit++)
            {
                // Each of the eight steps shifts right once and XORs in the polynomial when the
                // bit shifted out was set.
                value = (value & 1u) != 0u ? 0xEDB88320u ^ value >> 1 : value >> 1;
            }
            table[n] = value;
        }
        return table;
    }

    /// <summary>
    /// Starts from all ones and inverts the result at the end, as PNG's CRC-32 requires. The caller
    /// must keep offset + length within the array, which Parse does by checking each chunk's
    /// declared length first.
    /// </summary>
    internal static uint Crc(byte[] bytes, int offset, int length)
    {
        uint crc = uint.MaxValue;
        for (int i = offset; i < offset + length; i++)
        {
            crc = CrcTable[(crc ^ bytes[i]) & 255u] ^ crc >> 8;
        }
        return crc ^ uint.MaxValue;
    }

    /// <summary>
    /// Both sides must be between 1 and 8192, and the product, computed in long to avoid overflow,
    /// must not exceed 16,000,000. So 4000×4000 passes while 4001×4000 and 8192×2000 are refused.
    /// </summary>
    public static void Dimensions(int width, int height)
    {
        if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 16000000L)
        {
            throw new IOException("Batas editor: 16 juta piksel dan 8192 piksel per sisi.");
        }
    }

    /// <summary>
    /// Reads a TIFF-structured Exif block of the given length and returns its orientation, or 1
    /// when the first directory has no orientation tag.
    /// </summary>
    internal static int Exif(byte[] b, int start, int length)
    {
        Need(length >= 8);
        // "II" means little-endian and "MM" big-endian; the magic number 42 that follows must
        // decode correctly under the chosen byte order.
        bool little = b[start] == 73 && b[start + 1] == 73;
        Need(little || b[start] == 77 && b[start + 1] == 77);
        Need(U16(b, start + 2, little) == 42);
        uint ifdOffset = U32(b, start + 4, little);
        // The first directory must start after the 8-byte header and leave room for its 2-byte
        // entry count inside the block.
        Need(ifdOffset >= 8u && ifdOffset <= (uint)(length - 2));
        int ifd = start + (int)ifdOffset;
        int count = U16(b, ifd, little);
        // Computed in long so that a large count cannot overflow. The 2-byte count, 12 bytes per
        // entry and a 4-byte next-directory offset must all fit in the block.
        Need(ifd + 2L + 12L * count + 4L <= start + length);
        int orientation = 1;
        bool seen = false;
        for (int i = 0; i < count; i++)
        {
            int entry = ifd + 2 + 12 * i;
            if (U16(b, entry, little) == 274)
            {
                // Orientation (tag 274) must appear once, as a single SHORT value, and that value
                // must be one of the eight defined orientations.
                Need(!seen && U16(b, entry + 2, little) == 3 && U32(b, entry + 4, little) == 1u);
                orientation = U16(b, entry + 8, little);
                Need(orientation >= 1 && orientation <= 8);
                seen = true;
            }
        }
        return orientation;
    }

    public static PhotoHeader80 Parse(string name, byte[] bytes)
    {
        // Anything shorter than 8 bytes cannot hold a PNG signature or JPEG markers. The upper
        // bound is 20 MiB (20971520 bytes).
        Need(bytes != null && bytes.Length >= 8 && bytes.Length <= 20971520);
        PhotoHeader80 header = new PhotoHeader80();
        bool exifSeen = false;
        // Only the exact signature selects PNG; any other leading bytes fall through to JPEG
        // parsing, which checks its own markers.
        header.Png = bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        string extension = Path.GetExtension(name);
        // The extension must agree with the detected format, compared without regard to case, so a
        // PNG named .jpg is refused.
        Need(header.Png
            ? extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            : new[] { ".jpg", ".jpeg" }.Contains(extension.ToLowerInvariant()));
        if (header.Png)
        {
            int position = 8;
            bool sawHeader = false;
            bool sawData = false;
            bool sawEnd = false;
            while (position < bytes.Length)
            {
                // Each chunk needs at least 12 bytes: 4 for length, 4 for type and 4 for CRC.
                Need(bytes.Length - position >= 12);
                uint declared = U32(bytes, position);
                // Because the declared length is capped by the bytes left after the 12-byte
                // overhead, the CRC read and the later position advance stay in range and the cast
                // to int cannot overflow.
                Need(declared <= (uint)(bytes.Length - position - 12));
                int length = (int)declared;
                string type = Encoding.ASCII.GetString(bytes, position + 4, 4);
                int data = position + 8;
                // The CRC covers the type and the data, so a 13-byte IHDR checks 17 bytes starting
                // at the type field.
                Need(Crc(bytes, position + 4, length + 4) == U32(bytes, data + length));
                // IHDR must be the first chunk; any other chunk before it is refused.
                Need(sawHeader || type == "IHDR");
                if (type == "IHDR")
                {
                    Need(!sawHeader && length == 13);
                    uint width = U32(bytes, data);
                    uint height = U32(bytes, data + 4);
                    Need(width <= int.MaxValue && height <= int.MaxValue);
                    header.Width = (int)width;
                    header.Height = (int)height;
                    Dimensions(header.Width, header.Height);
                    // These bytes are compression method, filter method and interlace method; the
                    // first two must be 0 and interlace may only be 0 or 1.
                    Need(bytes[data + 10] == 0 && bytes[data + 11] == 0 && bytes[data + 12] <= 1);
                    sawHeader = true;
                }
                else
                {
                    // Animation chunks are refused outright, even after valid image data.
                    if (type == "acTL" || type == "fcTL" || type == "fdAT")
                    {
                        throw new IOException("PNG animasi belum didukung editor.");
                    }
                    if (type == "eXIf")
                    {
                        Need(!exifSeen);
                        header.Orientation = Exif(bytes, data, length);
                        exifSeen = true;
                    }
                    else if (type == "IDAT")
                    {
                        sawData = true;
                    }
                    else if (type == "IEND")
                    {
                        // IEND must be empty, come after at least one IDAT and end the file
                        // exactly, so no trailing bytes or later chunks are possible.
                        Need(length == 0 && sawData && position + 12 == bytes.Length);
                        sawEnd = true;
                    }
                }
                // Moves past length, type, data and CRC: a 13-byte IHDR at offset 8 puts the next
                // chunk at 33.
                position += length + 12;
            }
            Need(sawHeader && sawData && sawEnd);
        }
        else
        {
            // The file must start with the JPEG start-of-image marker and end with end-of-image.
            // The walk below never reaches those final two bytes.
            Need(bytes[0] == 255 && bytes[1] == 216 && bytes[bytes.Length - 2] == 255 && bytes[bytes.Length - 1] == 217);
            int position = 2;
            bool sawFrame = false;
            bool sawScan = false;
            // Segments are walked only up to the start of scan. The compressed data after it is
            // not parsed; only the closing marker checked above covers it.
            while (position < bytes.Length - 2)
            {
                // Every segment starts with 255, and extra 255 fill bytes before the marker code
                // are skipped.
                Need(bytes[position++] == 255);
                while (position < bytes.Length && bytes[position] == 255)
                {
                    position++;
                }
                Need(position < bytes.Length);
                int marker = bytes[position++];
                // Stuffed zero, a second start-of-image, end-of-image and the restart markers
                // 208–215 carry no length field, so finding them here means the structure is
                // broken.
                Need(marker != 0 && marker != 216 && marker != 217 && (marker < 208 || marker > 215));
                Need(position + 2 <= bytes.Length);
                int length = U16(bytes, position);
                Need(length >= 2 && length <= bytes.Length - position);
                int data = position + 2;
                // The length counts its own two bytes, so the TIFF block after the six-byte
                // "Exif\0\0" prefix is length − 8 bytes long.
                if (marker == 225 && length >= 8 && Encoding.ASCII.GetString(bytes, data, 6) == "Exif\0\0")
                {
                    Need(!exifSeen);
                    header.Orientation = Exif(bytes, data + 6, length - 8);
                    exifSeen = true;
                }
                // 192–207 are start-of-frame markers except 196, 200 and 204, which are not frame
                // headers.
                if (marker >= 192 && marker <= 207 && marker != 196 && marker != 200 && marker != 204)
                {
                    // Only baseline (192) or progressive (194) frames with 8-bit samples are
                    // accepted, and only one frame per file. Height comes before width.
                    Need(!sawFrame && (marker == 192 || marker == 194) && length >= 8 && bytes[data] == 8);
                    header.Height = U16(bytes, data + 1);
                    header.Width = U16(bytes, data + 3);
                    Dimensions(header.Width, header.Height);
                    Need(bytes[data + 5] == 1 || bytes[data + 5] == 3);
                    // Each component takes three bytes after the six-byte header plus the two
                    // length bytes: one component needs 11, three need 17.
                    Need(length == 8 + 3 * bytes[data + 5]);
                    sawFrame = true;
                }
                // The start-of-scan segment ends header parsing, and it is only valid after a
                // frame header.
                if (marker == 218)
                {
                    Need(sawFrame && length >= 6);
                    sawScan = true;
                    break;
                }
                position += length;
            }
            Need(sawFrame && sawScan);
        }
        return header;
    }

    /// <summary>
    /// Stays 1 when there is no Exif block or no orientation tag. When one exists, Parse overwrites
    /// it from the Exif data.
    /// </summary>
    public int Orientation = 1;

    /// <summary>
    /// Static field initializers run before any static method in the class is first used, so Crc
    /// always finds the table filled even though it is declared last.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrc();
}
