/*
 * Stores the pause setting as a tiny JSON file and reads it back under strict size and shape
 * rules, so a malformed file surfaces as an IOException rather than a guessed value. Load and
 * Parse share one parse path, and Save writes a temporary file and swaps it in, so a reader sees
 * either the old file or the new one in full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public static class NetworkSettings76 {
    /// <summary>
    /// The JSON must have exactly two keys, with the expected schema value and a real boolean for
    /// enabled. For example, {"schema":"galrilor-network76","enabled":true} returns true, while
    /// adding a third key or writing "true" as a string throws.
    /// </summary>
    public static bool Parse(string text) {
        try {
            if (text == null || text.Length > 4096) throw new IOException("Ukuran pengaturan jeda tidak valid.");
            var root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            object enabled;
            if (root == null || root.Count != 2 || !root.ContainsKey("schema") || !object.Equals(root["schema"], "galrilor-network76") || !root.TryGetValue("enabled", out enabled) || !(enabled is bool))
                throw new IOException("Format pengaturan jeda tidak valid.");
            return (bool)enabled;
        } catch (ArgumentException exception) {
            throw new IOException("Pengaturan jeda tidak dapat dibaca.", exception);
        } catch (InvalidOperationException exception) {
            throw new IOException("Pengaturan jeda tidak dapat dibaca.", exception);
        }
    }

    public static bool Load(string path) {
        SyncEngine171.NoLinks(path);
        if (Directory.Exists(path)) throw new IOException("Lokasi pengaturan jeda bukan file.");
        // A missing file means the pause is off; it is not an error.
        if (!File.Exists(path)) return false;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // The byte length is checked before reading, so an oversized file is never loaded into
            // memory.
            if (stream.Length > 4096) throw new IOException("Pengaturan jeda terlalu besar.");
            using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return Parse(reader.ReadToEnd());
        }
    }

    public static void Save(string path, bool enabled) {
        SyncEngine171.NoLinks(path);
        // The random suffix, together with CreateNew below, keeps the write from ever touching an
        // existing file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { schema = "galrilor-network76", enabled = enabled }));
        try {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                // The flush to disk comes before the swap, so the replaced file is never left
                // empty.
                stream.Flush(true);
            }
            // The path is checked again because time has passed since the first check.
            SyncEngine171.NoLinks(path);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally {
            // The temporary file only remains here if the swap did not happen.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
