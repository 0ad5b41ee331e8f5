/*
 * Small form members for backup, restore and photo backup: the photo transfer pause test used by
 * the photo timer, the personal vault page, the backup page's warning box, the local log line
 * for retried manifest reads, the name key used when resuming a restore, the sync manifest
 * parser, and the writer of resume reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171 : Form, ISyncTransport171, ISyncMutations99, IRenameTransport182
{
    /// <summary>Photo uploads wait while another operation runs or nobody is signed in.</summary>
    bool PhotoTransfersPaused76 { get { return busy || tokens == null; } }
    Task OpenPersonalVault185() { return OpenWebPage149("vault"); }
    void Warn181(string text) { if (!previewMode182) Shown163(this, text, "GalriLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    void AppendLocalLog131(Exception error, string tag) { LogNote162(tag + ": " + Network175.Detail(error)); }
    /// <summary>Case-insensitive key, the same comparison ResumePlanner175.Plan uses for names.</summary>
    static string NameKey(string name) { return (name ?? "").ToUpperInvariant(); }
    /// <summary>Reads GET /api/v1/manifest/ for sync: the workspace must match; each node keeps its newest version.</summary>
    static class SyncManifest165
    {
        public static List<SyncItem171> Parse(string text, string space)
        {
            Dictionary<string, object> root = Obj(new JavaScriptSerializer { MaxJsonLength = 134217728 }.DeserializeObject(text));
            if (root == null || T(root, "workspace") != space) throw new IOException("Workspace manifest server berbeda.");
            return Rows(root["files"]).Select(Node171).ToList();
        }
    }
}

/// <summary>
/// Writes a resume report in the given key order. Every key of the planner's root must still be
/// there, and the file is replaced atomically.
/// </summary>
public sealed class RestoreReportFile183
{
    public void Write(string path, OrderedDictionary ordered, object root)
    {
        Dictionary<string, object> planned = root as Dictionary<string, object>;
        if (planned == null || planned.Keys.Any(key => !ordered.Contains(key))) throw new IOException("Laporan pemulihan tidak lengkap.");
        SyncEngine171.NoLinks(path);
        Galrilor171.Atomic(path, Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 134217728 }.Serialize(ordered)));
    }
}
