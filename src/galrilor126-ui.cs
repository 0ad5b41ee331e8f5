using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class Initials126
{
    public static string Of(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "SK";
        var parts = value.Split('@')[0].Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        var words = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(parts, x => char.IsLetterOrDigit(x[0])));
        if (words.Length == 0) return "SK";
        // The second letter comes from the second word; with one word it is that word's second
        // character, if that is a letter or digit.
        var second = words.Length > 1 ? words[1].Substring(0, 1) : words[0].Length > 1 && char.IsLetterOrDigit(words[0][1]) ? words[0].Substring(1, 1) : "";
        return (words[0].Substring(0, 1) + second).ToUpperInvariant();
    }
}

public static class Fonts126
{
    /// <summary>
    /// The pointers passed to AddMemoryFont are never freed here, so the font data stays in memory
    /// as long as the collection uses it.
    /// </summary>
    static readonly System.Drawing.Text.PrivateFontCollection Collection = new System.Drawing.Text.PrivateFontCollection();
    static FontFamily family;
    static bool loaded;

    [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
    static extern IntPtr AddFontMemResourceEx(IntPtr font, uint length, IntPtr reserved, ref uint installed);

    /// <summary>
    /// Every listed resource is read whole, copied to unmanaged memory and registered with both the
    /// GDI+ collection and GDI. Any missing resource, short read or GDI refusal makes the result
    /// null, as does a family without both regular and bold.
    /// </summary>
    static FontFamily Load()
    {
        try
        {
            foreach (var name in new[] { "onest-400.ttf", "onest-700.ttf" })
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui29." + name))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length];
                // A single Read must return the whole stream; a short read gives null instead of
                // being retried.
                if (stream.Read(data, 0, data.Length) != data.Length) return null;
                var pointer = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, pointer, data.Length);
                uint installed = 0;
                Collection.AddMemoryFont(pointer, data.Length);
                if (AddFontMemResourceEx(pointer, (uint)data.Length, IntPtr.Zero, ref installed) == IntPtr.Zero) return null;
            }
            var item = System.Linq.Enumerable.FirstOrDefault(Collection.Families, x => x.Name == "Onest");
            return item != null && item.IsStyleAvailable(FontStyle.Regular) && item.IsStyleAvailable(FontStyle.Bold) ? item : (FontFamily)null;
        }
        catch (ArgumentException) { return null; }
        catch (ExternalException) { return null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>
    /// Load runs on the first call only; loaded is set even when the load fails, so a failed load
    /// is not retried.
    /// </summary>
    public static bool Available { get { if (!loaded) { family = Load(); loaded = true; } return family != null; } }

    public static Font Make(float size, FontStyle style = FontStyle.Regular)
    { return Available ? new Font(family, size, style) : new Font("Segoe UI", size, style); }
}

/// <summary>Places a popover near the pointer, kept inside the work area.</summary>
public static class PopoverPlace126
{
    /// <summary>
    /// x puts the window's right edge at pointer.X + reach, kept between the gap margins; Max is
    /// applied last, so the left margin wins if the window is wider than the area. y starts below
    /// the pointer, moves up if it would pass the bottom margin, then is kept below the top margin.
    /// Example: area 0..1920 by 0..1040, window 300x400, gap 8, reach 20, drop 10, pointer (1900,
    /// 900): x = min(1620, 1612) = 1612, and y = 910 overflows, so y = 632.
    /// </summary>
    public static Point At(Point pointer, Size window, Rectangle area, int gap, int reach, int drop)
    {
        if (window.Width < 1 || window.Height < 1 || area.Width < 1 || area.Height < 1 || gap < 0)
            throw new ArgumentException("Ukuran popover atau area layar tidak valid.");
        var x = Math.Max(area.Left + gap, Math.Min(pointer.X - window.Width + reach, area.Right - window.Width - gap));
        var y = pointer.Y + drop;
        if (y + window.Height > area.Bottom - gap) y = area.Bottom - window.Height - gap;
        return new Point(x, Math.Max(area.Top + gap, y));
    }
}

public sealed class ActivityRow126
{
    public string Title = "";
    public string Detail = "";
    public string Status = "";
    public int Tone;
    public float Progress = -1f;

    public static ActivityRow126 Parse(string line)
    {
        var item = new ActivityRow126();
        line = line ?? "";
        if (line.IndexOf('\u0001') >= 0)
        {
            var pieces = line.Split('\u0001');
            item.Title = pieces[0]; item.Detail = pieces.Length > 1 ? pieces[1] : ""; item.Status = pieces.Length > 2 ? pieces[2] : "";
            int tone; if (pieces.Length > 3 && int.TryParse(pieces[3], out tone)) item.Tone = tone;
            float progress; if (pieces.Length > 4 && pieces[4].Length > 0 && float.TryParse(pieces[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out progress)) item.Progress = progress;
            return item;
        }
        var colon = line.IndexOf(": ", System.StringComparison.Ordinal);
        var path = colon > 0 ? line.Substring(colon + 2) : line;
        if (colon > 0) item.Status = line.Substring(0, colon);
        var split = path.LastIndexOfAny(new[] { '/', '\\' });
        // A slash at the very start or end leaves the whole path as Title with no Detail.
        var hasParent = split > 0 && split < path.Length - 1;
        item.Title = hasParent ? path.Substring(split + 1) : path;
        if (hasParent) item.Detail = path.Substring(0, split);
        if (item.Status.StartsWith("Tersimpan") || item.Status.StartsWith("Tersinkron") || item.Status.StartsWith("Backup terverifikasi")) item.Tone = 1;
        if (line.StartsWith("Operasi belum selesai")) item.Tone = 2;
        return item;
    }
}
