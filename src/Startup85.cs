/*
 * The program's entry point and its startup helpers. Main reads the command line: no flag opens the
 * window (a second launch only signals the running one), --background keeps the window hidden with
 * the tray icon only, --run-backup-background95 is the scheduled archive backup action,
 * --explorer82-client is the Explorer fixture's mutation client, --selftest runs one self-test suite
 * into a JSON report (--selftest all runs every suite into one folder) and --preview renders one
 * preview; Main returns that entry's exit code.
 * StartupCore85 orders the foreground start (window first, then the session restore), and
 * StartupTrace85 appends each startup stage and failure to startup85.log under the data folder,
 * never throwing, because it is called from catch blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class GalrilorEntry85
{
    /// <summary>Set by --background: the form creates its handle but stays hidden until shown from the tray.</summary>
    public static bool Background95;
    /// <summary>Called by StartupCore85 once the window is presented, before the session restore.</summary>
    public static Action Acknowledge = delegate { StartupTrace85.Write("window_presented"); };

    // Self-test suites and Windows probes: each writes its JSON report to the given path and
    // returns 0 (pass), 1 (fail) or 3 (report not written).
    static readonly Dictionary<string, Func<string, int>> Suites = new Dictionary<string, Func<string, int>>(StringComparer.OrdinalIgnoreCase) {
        { "BackupTests92", BackupTests92.Run }, { "BandwidthTests75", BandwidthTests75.Run }, { "CloudTests78", CloudTests78.Run },
        { "ExplorerTests82", ExplorerTests82.Run }, { "ExplorerTests82.Native", ExplorerTests82.Native }, { "ExplorerTests82.Recover", ExplorerTests82.Recover },
        { "MassalTests41", MassalTests41.Run }, { "NetworkTests76", NetworkTests76.Run }, { "PairsTests77", PairsTests77.Run },
        { "PerformanceTests108", PerformanceTests108.Run }, { "PhotoTests80", PhotoTests80.Run }, { "TextTests79", TextTests79.Run },
        { "PreferencesTests119", PreferencesTests119.Run }, { "PreviewFixTests41", PreviewFixTests41.Run }, { "QuotaTests88", QuotaTests88.Run },
        { "ReliabilityTests73", ReliabilityTests73.Run }, { "RepairTests107", RepairTests107.Run }, { "StreamTests161.Native", StreamTests161.Native },
        { "SyncTests99", SyncTests99.Run }, { "SyncTests98", SyncTests98.Run }, { "UiTests93", UiTests93.Run },
        { "VaultTests164.Native", VaultTests164.Native }, { "WindowsNetwork76.Probe", WindowsNetwork76.Probe },
        { "JobTests171", Galrilor171.JobTests171.Run },
        { "JobTests172", Galrilor171.JobTests172.Run }
    };

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0) return Galrilor171.Open85();
            if (args[0] == "--background" && args.Length == 1) { Background95 = true; return Galrilor171.Open85(); }
            if (args[0] == "--run-backup-background95") return BackgroundBackup95.RunScheduled(args);
            if (args[0] == "--explorer82-client" && args.Length == 2) return ExplorerFixture82.Client(args[1]);
            if (args[0] == "--selftest" && args.Length == 3 && args[1] == "all") return All(args[2]);
            if (args[0] == "--selftest" && args.Length == 3)
            {
                Func<string, int> suite;
                if (Suites.TryGetValue(args[1], out suite)) return suite(args[2]);
                int code = Galrilor171.Entry85(args[1], args[2]);
                if (code >= 0) return code;
            }
            if (args[0] == "--preview" && args.Length == 3)
            {
                int code = Galrilor171.Entry85(args[1], args[2]);
                if (code >= 0) return code;
            }
            Console.Error.WriteLine("Pemakaian: GalriLor [--background | --run-backup-background95 | --explorer82-client <permintaan.json> | --selftest <nama> <laporan.json> | --selftest all <folder> | --preview <nama> <tujuan>]");
            Console.Error.WriteLine("Uji: SelfTest, CombinedSelfTest, " + string.Join(", ", Suites.Keys) + ". Pratinjau: Preview171, Preview29, Preview41, PreviewBackup32.");
            return 2;
        }
        catch (Exception error)
        {
            StartupTrace85.Failure("main", error);
            Console.Error.WriteLine(error);
            return 1;
        }
    }

    /// <summary>
    /// Runs the form's self-tests, every suite and the previews into folder/&lt;name&gt;.json, prints one line per
    /// suite and ends with "N passed, N failed"; the exit code is 0 only when none failed.
    /// </summary>
    static int All(string folder)
    {
        Directory.CreateDirectory(folder);
        var runs = new List<KeyValuePair<string, Func<string, int>>> { new KeyValuePair<string, Func<string, int>>("SelfTest", path => Galrilor171.Entry85("SelfTest", path)), new KeyValuePair<string, Func<string, int>>("CombinedSelfTest", path => Galrilor171.Entry85("CombinedSelfTest", path)) };
        // Recover is not a suite: it takes the report of a crashed native Explorer run as its input.
        foreach (var suite in Suites) if (suite.Key != "ExplorerTests82.Recover") runs.Add(suite);
        // The previews render their windows into folder/<name> and check them; they pass like a suite.
        foreach (string preview in new[] { "Preview171", "Preview29", "Preview41", "PreviewBackup32" }) { string name = preview; runs.Add(new KeyValuePair<string, Func<string, int>>(name, path => Galrilor171.Entry85(name, Path.ChangeExtension(path, null)))); }
        int passed = 0, failed = 0;
        foreach (var run in runs)
        {
            int code;
            try { code = run.Value(Path.Combine(folder, run.Key + ".json")); } catch (Exception error) { code = 3; Console.Error.WriteLine(run.Key + ": " + error); }
            if (code == 0) passed++; else failed++;
            Console.WriteLine((code == 0 ? "PASS " : "FAIL ") + run.Key + (code == 0 ? "" : " (kode " + code + ")"));
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Records a startup failure in the trace; a foreground start also shows its message, while a
    /// background start, which has no window, keeps the trace only.
    /// </summary>
    public static void Report(Exception error)
    {
        StartupTrace85.Failure("report", error);
        if (!Background95) MessageBox.Show(Form.ActiveForm, "GalriLor belum dapat dibuka sepenuhnya: " + error.Message, "GalriLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

public static class StartupCore85
{
    /// <summary>
    /// The window is presented and acknowledged first; the yield lets it paint before the session
    /// restore begins.
    /// </summary>
    public static async Task OpenThenRestore(Action present, Action acknowledge, Func<Task> restore)
    {
        present();
        if (acknowledge != null) acknowledge();
        await Task.Yield();
        await restore();
    }
}

public static class StartupTrace85
{
    static readonly object gate = new object();
    public static void Write(string stage) { Append(stage); }
    public static void Failure(string stage, Exception error) { Append(stage + " FAILED " + (error == null ? "" : error.GetType().Name + ": " + error.Message)); }
    static void Append(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Galrilor171.DataRoot85);
                File.AppendAllText(Path.Combine(Galrilor171.DataRoot85, "startup85.log"), DateTime.UtcNow.ToString("o") + " " + line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
