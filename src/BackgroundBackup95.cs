/*
 * Moves the scheduled archive backup task between its original PowerShell action and the
 * background action, which starts this app with --run-backup-background95 so the hash-pinned
 * Pull31.ps1 runs without a console window. Configure works on any IBackgroundTask95 host: it
 * checks the task with BackupTaskPolicy92, leaves a running task alone, saves the original XML
 * once, registers the rewritten XML and reads it back. ConfigureInstalled does this for the
 * current Windows user through BackupTaskWindows92, and RunScheduled is the task's action. Task
 * Scheduler exists only on Windows; elsewhere nothing is configured and the run refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;

// The install identity that PreviousBackupHost107 requires of an earlier GalriLor launcher; this
// build carries it so the next version accepts this one as a previous background host.
[assembly: AssemblyCompany("GalriLor")]
[assembly: AssemblyProduct("GalriLor Desktop")]

public interface IBackupTask92 { BackupTaskSnapshot92 Snapshot(); void VerifyScripts(); void Run(); void Enable(bool enabled); }
public interface IBackgroundTask95 : IBackupTask92 { void SaveOriginal(string xml); void ReplaceXml(string xml); }

public static class BackgroundBackup95 {
    public const string Flag = "--run-backup-background95";
    private const string Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>The last configuration problem as text for the notice list; null after a clean run.</summary>
    public static string LastIssue107;
    private static void Need(bool condition, string code) { if (!condition) throw new IOException(code); }
    private static Exception Unwrap(Exception error) { while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException; return error; }
    /// <summary>The current user's identity and paths; the product folder is two levels above the versions\x.y.z folder.</summary>
    public static BackupContext92 Context() {
        WindowsIdentity me = WindowsIdentity.GetCurrent(); string app = Assembly.GetExecutingAssembly().Location;
        string product = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(app)));
        return new BackupContext92 { Root = BackupBridge32.Root, Sid = me.User.Value, Account = me.Name, AppExecutable = app,
            Executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            ResolveSid = name => ((SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier))).Value,
            PreviousHost107 = path => product != null && PreviousBackupHost107.Matches(product, path) };
    }
    /// <summary>
    /// The original action (PowerShell with the legacy arguments) or the background action (this
    /// app, or an accepted earlier install of it, with the flag alone); anything else is refused.
    /// </summary>
    public static bool ActionMatches(string command, string arguments, BackupContext92 context) {
        if (string.Equals(command, context.Executable, StringComparison.OrdinalIgnoreCase) && arguments == context.LegacyArguments) return true;
        return arguments == Flag && (string.Equals(command, context.AppExecutable, StringComparison.OrdinalIgnoreCase) || (context.PreviousHost107 != null && context.PreviousHost107(command)));
    }
    /// <summary>Same reader limits as BackupTaskPolicy92.Validate: no DTD, no resolver, 65536 characters.</summary>
    private static XmlDocument Load(string xml) {
        Need(!string.IsNullOrEmpty(xml) && xml.Length <= 65536, "TASK_IDENTITY_MISMATCH");
        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
        XmlDocument document = new XmlDocument { XmlResolver = null }; using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) document.Load(reader); return document;
    }
    /// <summary>The single Exec action's Command and Arguments elements.</summary>
    private static XmlNode[] Exec(XmlDocument document) {
        XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable); ns.AddNamespace("t", Ns);
        XmlNodeList exec = document.SelectNodes("/t:Task/t:Actions/t:Exec", ns); Need(exec.Count == 1, "TASK_IDENTITY_MISMATCH");
        XmlNodeList command = exec[0].SelectNodes("t:Command", ns), arguments = exec[0].SelectNodes("t:Arguments", ns);
        Need(command.Count == 1 && arguments.Count == 1, "TASK_IDENTITY_MISMATCH"); return new[] { command[0], arguments[0] };
    }
    public static bool IsBackground(BackupTaskSnapshot92 task, BackupContext92 context) {
        XmlNode[] exec = Exec(Load(task.Xml)); return exec[1].InnerText == Flag && string.Equals(exec[0].InnerText, context.AppExecutable, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Rewrites only the Exec command and arguments; the rest of the definition stays as registered.</summary>
    public static string Transform(string xml, BackupContext92 context, bool background) {
        XmlDocument document = Load(xml); XmlNode[] exec = Exec(document);
        exec[0].InnerText = background ? context.AppExecutable : context.Executable; exec[1].InnerText = background ? Flag : context.LegacyArguments;
        return document.OuterXml;
    }
    /// <summary>
    /// RUNNING leaves a running task untouched; UNCHANGED when the action is already the wanted
    /// one; otherwise the original XML is saved, the new XML registered and read back, and the
    /// task keeps its Enabled state (the host is never run or enabled here).
    /// </summary>
    public static string Configure(IBackgroundTask95 host, BackupContext92 context, bool background) {
        host.VerifyScripts(); BackupTaskSnapshot92 task = host.Snapshot(); BackupTaskPolicy92.Validate(task, context);
        if (task.State == 4) return "RUNNING";
        XmlNode[] exec = Exec(Load(task.Xml));
        if (string.Equals(exec[0].InnerText, background ? context.AppExecutable : context.Executable, StringComparison.OrdinalIgnoreCase) && exec[1].InnerText == (background ? Flag : context.LegacyArguments)) return "UNCHANGED";
        string xml = Transform(task.Xml, context, background);
        host.SaveOriginal(task.Xml); host.ReplaceXml(xml);
        BackupTaskSnapshot92 after = host.Snapshot(); BackupTaskPolicy92.Validate(after, context);
        Need(IsBackground(after, context) == background && after.Enabled == task.Enabled, "SCHEDULE_READBACK_FAILED");
        return background ? "BACKGROUND_ENABLED" : "ORIGINAL_RESTORED";
    }
    /// <summary>10 = task running, retry later; 20 = issue in LastIssue107; 0 = done or nothing installed.</summary>
    public static int ConfigureInstalled(bool background) {
        // Task Scheduler exists only on Windows, so elsewhere no scheduled task can be installed.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { LastIssue107 = FriendlyIssue107(new PlatformNotSupportedException()); return 0; }
        try {
            BackupContext92 context = Context(); SyncEngine171.NoLinks(context.Root); if (!Directory.Exists(context.Root)) return 0;
            using (BackupTaskWindows92 host = new BackupTaskWindows92(context)) { string status = Configure(host, context, background); LastIssue107 = null; return status == "RUNNING" ? 10 : 0; }
        } catch (Exception first) {
            Exception error = Unwrap(first);
            // The task-not-found COM error means no archive backup is installed.
            if (error is COMException && error.HResult == unchecked((int)0x80070002)) return 0;
            LastIssue107 = FriendlyIssue107(error); return 20;
        }
    }
    public static string FriendlyIssue107(Exception error) {
        error = Unwrap(error);
        if (error is UnauthorizedAccessException || error.HResult == unchecked((int)0x80070005)) return "Windows menolak izin untuk mengubah jadwal backup. Buka GalriLor dengan akun Windows pemilik jadwal, lalu coba lagi.";
        if (error is PlatformNotSupportedException) return "Backup arsip terjadwal memerlukan Windows (Task Scheduler).";
        string code = error.Message ?? "";
        if (System.Text.RegularExpressions.Regex.IsMatch(code, @"\A[A-Z][A-Z0-9_]{0,100}\z")) return BackupBridge32.Hint(code);
        return "Jadwal backup belum dapat diperbarui: " + code;
    }
    /// <summary>
    /// The task's background action: checks the pinned scripts and the task definition, then runs
    /// the original PowerShell action hidden and returns its exit code.
    /// </summary>
    public static int RunScheduled(string[] args) {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Console.Error.WriteLine("NOT_SUPPORTED: " + FriendlyIssue107(new PlatformNotSupportedException())); return 1; }
        try {
            Need(args == null || args.All(a => a == Flag), "ARGUMENTS_INVALID");
            BackupContext92 context = Context(); SyncEngine171.NoLinks(context.Root); Need(Directory.Exists(context.Root), "NOT_INSTALLED");
            using (BackupTaskWindows92 host = new BackupTaskWindows92(context)) { host.VerifyScripts(); BackupTaskPolicy92.Validate(host.Snapshot(), context); }
            ProcessStartInfo start = new ProcessStartInfo(context.Executable, context.LegacyArguments) { WorkingDirectory = context.Root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
        } catch (Exception error) { Console.Error.WriteLine(FriendlyIssue107(error)); return 1; }
    }
}
