/*
 * Job tests: one short case per user job, driving the form's own members as the program
 * joins them (the form is the API client and the sync transport) against the stand-in server of
 * stubs/Server, started on 127.0.0.1:8123 with a temp data folder; Run writes a JSON report and
 * returns 0 (pass), 1 (fail) or 3 (report not written).
 *
 * JobFixture171 (shared with JobTests172.cs) — usage:
 *   using (var f = new JobFixture171()) {   // starts the server (GALRILOR_STUB_SERVER = its dll, else
 *                                           // stubs/Server/bin/Release/net10.0 above the cwd or the exe),
 *                                           // sets GALRILOR_ORIGIN, points Root at <Temp>/root and builds
 *                                           // f.Form = new Galrilor171(false) with its timers stopped
 *     f.SignIn();                           // the real Login: the stand-in browser approves
 *     f.Wait(() => f.Form.RefreshFiles());  // runs a form Task on this thread, pumping the message loop
 *     var d = f.Wait(() => f.Form.Api("/api/v1/manifest/"));   // Wait<T> for Task<T>
 *     f.Until(() => f.Form.parent != null); // pumps until a condition holds (async void members)
 *     f.File("a.txt", "isi")                // writes a file under <Temp>/local and returns its path
 *     f.Status(path, token)                 // HTTP status of a raw GET (no form), e.g. a revoked token
 *     f.NewForm()                           // another form instance (a restart), disposed with the fixture
 *     f.Browser()                           // lines of the stand-in browser's log for this fixture
 *   }                                       // Dispose closes the forms, kills the server, restores Root
 * The stand-in browser must be installed once: stubs/install-browser.sh http://127.0.0.1:8123 (as root).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed partial class Galrilor171
{
    /// <summary>
    /// Owns one server process, one temp tree, every form made through NewForm, and the Root and
    /// environment values it replaced. Dispose gives all of these back. The constructor's catch
    /// also calls Dispose, so a fixture that fails half way leaves nothing behind.
    /// </summary>
    internal sealed class JobFixture171 : IDisposable
    {
        /// <summary>
        /// One fixed port for every fixture. Two fixtures cannot run at once, which is why the
        /// constructor refuses to start while something already answers on it.
        /// </summary>
        public const int Port = 8123;
        public static readonly string Base = "http://127.0.0.1:" + Port;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own folder.
        /// The local files, the server data, Root and the browser log all live below it, and
        /// Dispose deletes it as a whole.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "galrilor-jobs171-" + Guid.NewGuid().ToString("N"));
        public Galrilor171 Form;
        /// <summary>
        /// Every form from NewForm is listed here, the main Form and any restart alike, so Dispose
        /// closes them all.
        /// </summary>
        readonly List<Galrilor171> forms = new List<Galrilor171>();
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the fixture changed anything. An unset variable is saved as null, and setting null back
        /// removes it again.
        /// </summary>
        readonly string savedRoot = Root, savedOrigin = Environment.GetEnvironmentVariable("GALRILOR_ORIGIN"), savedLog = Environment.GetEnvironmentVariable("GALRILOR_BROWSER_LOG");
        /// <summary>
        /// Stays null until Process.Start succeeds. Dispose checks for null, because the
        /// constructor may fail before the start.
        /// </summary>
        Process server;

        public JobFixture171()
        {
            // Creates Temp and its local folder first, so File can write there and the server's
            // data folder has a parent.
            Directory.CreateDirectory(Path.Combine(Temp, "local"));
            // Any failure below runs Dispose and then rethrows. The caller never receives the
            // object, so it could not undo a started process, a changed Root or set variables
            // itself.
            try
            {
                string dll = ServerDll();
                // Null covers two cases: a GALRILOR_STUB_SERVER that names no existing file, and a
                // search that found nothing.
                if (dll == null) throw new IOException("Server pengganti tidak ditemukan (GALRILOR_STUB_SERVER atau stubs/Server/bin/Release/net10.0).");
                // The approval address is installed for this one port, so another run holding it must end first.
                if (Listening()) throw new IOException("Port " + Port + " sudah dipakai; hentikan server atau uji lain lebih dahulu.");
                // Runs the dll with dotnet on the fixed port, with its data under Temp. Both paths
                // are quoted so spaces in the temp path survive the argument line.
                server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + Port + " --data \"" + Path.Combine(Temp, "server") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // The redirected output and error streams are read asynchronously and discarded.
                // Unread redirected pipes can fill up and stall the child process.
                server.OutputDataReceived += delegate { }; server.ErrorDataReceived += delegate { }; server.BeginOutputReadLine(); server.BeginErrorReadLine();
                // The server gets at most 30 seconds to accept connections.
                var until = DateTime.UtcNow.AddSeconds(30);
                // Polls every 100 ms and gives up early if the process has already exited, instead
                // of waiting out the deadline.
                while (!Listening()) { if (server.HasExited || DateTime.UtcNow > until) throw new IOException("Server pengganti tidak mulai pada port " + Port + "."); Thread.Sleep(100); }
                // The variables are set only once the server answers, so no form built afterwards
                // sees an address that is not yet listening.
                Environment.SetEnvironmentVariable("GALRILOR_ORIGIN", Base);
                Environment.SetEnvironmentVariable("GALRILOR_BROWSER_LOG", Path.Combine(Temp, "browser.log"));
                // Switches the static Root to the temp tree for the fixture's lifetime. Journals,
                // pair files and reports that cases look for under Root land there.
                Root = Path.Combine(Temp, "root");
                Directory.CreateDirectory(Root);
                // With a WinForms context installed, awaits inside the form's tasks resume on this
                // thread. There Pump's DoEvents loop runs them; without one, continuations would
                // go to the thread pool.
                if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext)) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Made through NewForm, so the main form is also in forms and gets disposed.
                Form = NewForm();
            }
            catch { Dispose(); throw; }
        }

        static string ServerDll()
        {
            // An explicitly named dll wins. If the variable is set but the file is missing, no
            // search happens and the constructor reports that no server was found.
            string named = Environment.GetEnvironmentVariable("GALRILOR_STUB_SERVER");
            if (!string.IsNullOrEmpty(named)) return System.IO.File.Exists(named) ? named : null;
            // Searches the current directory's ancestors first, then those of the program's base
            // directory, walking up to the file system root.
            foreach (string start in new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    // For each ancestor the same relative build path is tried. The first existing
                    // file wins.
                    string dll = Path.Combine(dir.FullName, "stubs", "Server", "bin", "Release", "net10.0", "galrilor-stub-server.dll");
                    if (System.IO.File.Exists(dll)) return dll;
                }
            return null;
        }

        /// <summary>
        /// A completed TCP connect means something accepts on the port, and a SocketException means
        /// nothing does. The same check refuses a busy port and waits for the new server.
        /// </summary>
        static bool Listening()
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", Port); return true; } }
            catch (SocketException) { return false; }
        }

        /// <summary>A form as the program builds it; the startup sequence and the timers are left to the cases.</summary>
        public Galrilor171 NewForm()
        {
            var form = new Galrilor171(false);
            forms.Add(form);
            form.startupQueued85 = true;
            // Stops every listed timer so none of their Tick handlers fire between steps. The
            // cases call the sync, quota and network work directly and in order.
            foreach (var timer in new[] { form.syncTimer, form.quotaTimer88, form.photoTimer182, form.backgroundTaskTimer95, form.backupTimer32, form.networkTimer76, form.activateTimer85, form.explorerStartTimer85 }) timer.Stop();
            // Reading Handle creates the window handle without showing the form. InvokeRequired
            // and BeginInvoke then work, and so does ListView selection, which Select depends on.
            IntPtr handle = form.Handle;
            return form;
        }

        /// <summary>
        /// Pump keeps the message loop running until the task ends. GetAwaiter().GetResult() then
        /// rethrows the task's own exception, not an AggregateException. On timeout Until throws
        /// TimeoutException while the task itself goes on.
        /// </summary>
        public void Wait(Func<Task> action, int seconds = 120) { Pump(action(), seconds).GetAwaiter().GetResult(); }
        /// <summary>
        /// The cast holds because Pump returns the very task it was given.
        /// </summary>
        public T Wait<T>(Func<Task<T>> action, int seconds = 120) { return ((Task<T>)Pump(action(), seconds)).GetAwaiter().GetResult(); }
        /// <summary>
        /// Checks the condition before each pump, so a condition that already holds returns at once
        /// without pumping.
        /// </summary>
        public void Until(Func<bool> done, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // DoEvents runs queued UI messages and continuations, and the 5 ms sleep keeps the
            // loop from spinning a core.
            while (!done()) { if (DateTime.UtcNow > until) throw new TimeoutException("Kondisi tidak tercapai dalam " + seconds + " detik."); Application.DoEvents(); Thread.Sleep(5); }
        }
        /// <summary>
        /// Returning the same task lets both Wait overloads read its result after the loop.
        /// </summary>
        Task Pump(Task task, int seconds) { Until(() => task.IsCompleted, seconds); return task; }

        /// <summary>
        /// The variable stays "approve" after this call until a case changes it or Dispose clears
        /// it, so later logins in the same fixture are approved too.
        /// </summary>
        public void SignIn() { Environment.SetEnvironmentVariable("GALRILOR_BROWSER", "approve"); Wait(() => Form.Login("")); }

        /// <summary>
        /// The relative path may contain folders, such as "Proyek171/sub/c.txt". They are created
        /// first, and an existing file is overwritten.
        /// </summary>
        public string File(string relative, string text)
        {
            string path = Path.Combine(Temp, "local", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A request outside the form, with only the given bearer token. A case can then check what
        /// the server says about a token after the form has dropped it.
        /// </summary>
        public int Status(string path, string token)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Get, Base + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // SendAsync does not throw on error statuses, so a 401 comes back as a number. The
                // send is pumped through Wait like the form's own tasks.
                return (int)Wait(() => client.SendAsync(request)).StatusCode;
            }
        }

        /// <summary>
        /// Gives an empty array while the browser has not written its log yet. Counting lines then
        /// yields 0 instead of failing.
        /// </summary>
        public string[] Browser() { string log = Path.Combine(Temp, "browser.log"); return System.IO.File.Exists(log) ? System.IO.File.ReadAllLines(log) : new string[0]; }

        /// <summary>
        /// Runs one suite's cases on a new fixture (signed in first when signIn is set), records each
        /// named case as PASS or FAIL, and writes the report; returns 0, 1 or 3 like the other suites.
        /// </summary>
        public static int Suite(string path, string schema, string revision, bool signIn, Action<JobFixture171, Action<string, Action>> cases)
        {
            // Entries are added in run order, one per test call, and become the report's "tests"
            // array.
            var tests = new List<object>();
            bool pass = true;
            JobFixture171 f = null;
            // Each case's exception is caught and recorded with its type name and message, so one
            // failing case does not stop the ones after it.
            Action<string, Action> test = (name, body) =>
            {
                // When the fixture could not be built, every case still runs through here and is
                // recorded as FAIL. The report thus lists all case names next to fixture_error.
                try { if (f == null) throw new Exception("fixture tidak tersedia"); body(); tests.Add(new { name, status = "PASS" }); }
                catch (Exception e) { pass = false; tests.Add(new { name, status = "FAIL", error = e.GetType().Name + ": " + e.Message }); }
            };
            string fixtureError = null;
            // Sign-in is part of fixture setup. If it fails, f is already set, so the cases still
            // get a fixture and the error is kept in fixtureError.
            try { f = new JobFixture171(); if (signIn) f.SignIn(); } catch (Exception e) { fixtureError = e.Message; pass = false; }
            // The finally disposes the fixture before the report is written, even when cases
            // throws outside a test body.
            try { cases(f, test); }
            finally { if (f != null) f.Dispose(); }
            try
            {
                // status is FAIL when any case failed or the setup failed.
                var report = new Dictionary<string, object> { { "schema", schema }, { "revision", revision }, { "status", pass ? "PASS" : "FAIL" }, { "server", Base }, { "tests", tests } };
                if (fixtureError != null) report["fixture_error"] = fixtureError;
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                System.IO.File.WriteAllText(path, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
            }
            catch (Exception) { return 3; }
            // Code 3 from the catch above wins over the pass result. Otherwise 0 means every case
            // passed and 1 means at least one failed.
            return pass ? 0 : 1;
        }
        /// <summary>
        /// Turns "must throw" into a value: null when the action succeeded, otherwise the
        /// exception, so the case can check its message.
        /// </summary>
        public static Exception Fails(Action action) { try { action(); return null; } catch (Exception e) { return e; } }
        /// <summary>Clicks the button with this caption in the next modal window (a dialog or message box) that shows one.</summary>
        public static void Press(string caption)
        {
            // Must be called before the action that opens the dialog. The modal loop keeps pumping
            // this UI-thread timer, which polls every 50 ms.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // Only visible modal windows are searched, and the caption must match exactly. The
                // first matching visible button among the controls Desc41 returns is clicked.
                var button = Application.OpenForms.Cast<Form>().Where(w => w.Visible && w.Modal).SelectMany(w => Desc41(w).OfType<Button>()).FirstOrDefault(b => b.Visible && b.Text == caption);
                if (button == null) return;
                // The timer stops and disposes itself before the click, so each Press answers one
                // dialog. If no match ever appears, it keeps polling.
                timer.Stop(); timer.Dispose(); button.PerformClick();
            };
            timer.Start();
        }
        public void Dispose()
        {
            // Each form is closed in its own try, so one that throws while disposing does not
            // leave the rest open.
            foreach (var form in forms)
            {
                try { form.DisposeWatchers77(); if (form.tray != null) form.tray.Dispose(); form.Dispose(); } catch (Exception) { }
            }
            forms.Clear();
            // Kill waits up to 10 seconds for the exit, so the port is free for the next fixture.
            // Setting server to null makes a second Dispose skip this.
            if (server != null) { try { if (!server.HasExited) { server.Kill(); server.WaitForExit(10000); } } catch (Exception) { } server.Dispose(); server = null; }
            Root = savedRoot;
            Environment.SetEnvironmentVariable("GALRILOR_ORIGIN", savedOrigin);
            Environment.SetEnvironmentVariable("GALRILOR_BROWSER_LOG", savedLog);
            // Cleared rather than restored, since the fixture only sets it through SignIn and the
            // cases.
            Environment.SetEnvironmentVariable("GALRILOR_BROWSER", null);
            // Deleting comes last and any failure is ignored, because a file still held open must
            // not turn a finished run into an error.
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }
    }

    internal static class JobTests171
    {
        /// <summary>
        /// The message becomes the FAIL entry's error text.
        /// </summary>
        static void Need(bool value, string message) { if (!value) throw new Exception(message); }
        /// <summary>
        /// The first node whose name matches, or null. With duplicate names only the first one
        /// counts.
        /// </summary>
        static Dictionary<string, object> Row(IEnumerable<Dictionary<string, object>> rows, string name) { return rows.FirstOrDefault(n => T(n, "name") == name); }
        static void Select(Galrilor171 form, string name)
        {
            // The user picks rows on the files page: Mono's ListView reports a selection only once its handle exists.
            form.SelectPage181("files");
            // Clears any earlier selection so the count below sees only this pick.
            form.list.SelectedItems.Clear();
            foreach (ListViewItem item in form.list.Items) if (T((Dictionary<string, object>)item.Tag, "name") == name) item.Selected = true;
            // Exactly one row must match. Zero or several both fail with the same message.
            Need(form.list.SelectedItems.Count == 1, "baris " + name + " tidak ada di daftar");
        }

        public static int Run(string path)
        {
            // signIn is false because the first case needs a signed-out form to see a refused
            // approval.
            return JobFixture171.Suite(path, "galrilor-jobs171-tests", "R171", false, (f, test) =>
            {
                // The cases share state and run in this order. The upload case sets fileId, and
                // the download and text cases read it.
                string fileId = null, folderId = null;
                // A refused approval ends when the approval expires: the toolbar's Run turns it into a
                // note, and the program stays signed out.
                test("sign_in_refused_stays_signed_out", () =>
                {
                    var form = f.Form;
                    // This value lasts until the next SignIn sets "approve" again.
                    Environment.SetEnvironmentVariable("GALRILOR_BROWSER", "refuse");
                    // 90 seconds gives the refused approval time to expire. Run turns the failure
                    // into a log note, so Wait returns normally.
                    f.Wait(() => form.Run(() => form.Login("")), 90);
                    Need(f.Browser().Any(l => l.Contains("(deny)")), "browser tidak menolak");
                    Need(form.tokens == null && form.workspace == "" && form.authState173 == "LOGIN_FAILED_SEE_ACTIVITY", "status " + form.authState173);
                    Need(form.log.Text.Contains("Persetujuan kedaluwarsa"), "pesan tidak tampil");
                    // The out value is discarded; only a null saved session matters.
                    Need(form.LoadSession164(out _) == null, "sesi tersimpan");
                });
                test("sign_in_browser_approval", () =>
                {
                    var form = f.Form;
                    f.SignIn();
                    Need(form.tokens != null && form.LoadSession164(out _) != null, "token tidak tersimpan");
                    Need(form.workspace != "" && form.identity.Contains("@") && form.authState173 == "SESSION_ACTIVE", "sesi " + form.authState173);
                    Need(form.quota88.Get(form.DriveBinding84) != null && form.QuotaText88().Contains("tersedia dari"), "kuota: " + form.QuotaText88());
                    // Collects the quota88 label from every open window, so a stale label in any
                    // of them fails the check.
                    var shown = Application.OpenForms.Cast<Form>().SelectMany(w => w.Controls.Find("quota88", true)).Select(c => c.Text).ToArray();
                    Need(shown.Length > 0 && shown.All(t => t.Contains("tersedia dari")), "label kuota: " + string.Join(" | ", shown));
                    Need(form.accountLabel != null && form.accountLabel.Text.Contains(form.identity), "nama akun tidak tampil");
                });
                test("restart_restores_saved_session", () =>
                {
                    // Counts the browser's "membuka" lines before the restart. A restored session
                    // must not add one.
                    int opened = f.Browser().Count(l => l.Contains("membuka"));
                    var again = f.NewForm();
                    f.Wait(again.RestoreSession85);
                    Need(again.tokens != null && again.workspace == f.Form.workspace && again.identity == f.Form.identity && again.authState173 == "SESSION_ACTIVE", "sesi " + again.authState173);
                    Need(f.Browser().Count(l => l.Contains("membuka")) == opened && !again.windows29.ContainsKey("login"), "browser atau layar Masuk dibuka lagi");
                });
                test("browse_open_up_and_search", () =>
                {
                    var form = f.Form;
                    // The interface cast picks the transport's MakeFolder(parent, name). The
                    // form's own parameterless MakeFolder, called below, acts on the selected row.
                    folderId = f.Wait(() => ((ISyncTransport171)form).MakeFolder(null, "Proyek")).Id;
                    f.Wait(() => form.Upload(f.File("rencana.txt", "rencana kerja"), folderId, "rencana.txt"));
                    f.Wait(form.RefreshFiles);
                    Select(form, "Proyek");
                    form.MakeFolder();
                    // Until instead of Wait: MakeFolder() gives no task to wait on. The case polls
                    // until the parent is the new folder and its file is listed.
                    f.Until(() => form.parent == folderId && Row(form.nodes181, "rencana.txt") != null);
                    // Going up must show the root again: the folder listed, its file not.
                    f.Wait(form.Up);
                    Need(form.parent == null && Row(form.nodes181, "Proyek") != null && Row(form.nodes181, "rencana.txt") == null, "kembali ke induk");
                    form.globalSearch95.Text = "rencana";
                    f.Wait(form.SearchWorkspace95);
                    // allSearch95 must be set, and the list must hold only the one match.
                    Need(form.allSearch95 && form.list.Items.Count == 1 && form.list.Items[0].Text.Contains("rencana.txt"), "hasil cari " + form.list.Items.Count);
                });
                test("upload_new_then_changed_version", () =>
                {
                    var form = f.Form;
                    string local = f.File("catatan.txt", "versi pertama");
                    var first = f.Wait(() => form.Upload(local, null, "catatan.txt"));
                    fileId = T(first, "node");
                    // A completed upload deletes its journal, so no upload-*.json file may be left
                    // under Root.
                    Need(!Directory.GetFiles(Root, "upload-*.json").Any(), "jurnal tersisa");
                    System.IO.File.WriteAllText(local, "versi kedua, lebih panjang");
                    // The previous item is read back from the server, so its Id and Version are
                    // the ones the server holds. Passing it adds the replace fields to the journal
                    // digest and the new session.
                    var previous = Node171(f.Wait(() => form.Api("/api/v1/files/" + fileId + "/")));
                    f.Wait(() => form.Upload(local, null, "catatan.txt", previous));
                    var node = f.Wait(() => form.Api("/api/v1/files/" + fileId + "/"));
                    var versions = Rows(node["versions"]).ToArray();
                    Need(previous.Version == 1 && versions.Length == 2 && versions.Max(v => N(v, "number")) == 2, "versi " + versions.Length);
                    // Version 2's server checksum must equal the local hash of the changed file.
                    Need(versions.Single(v => N(v, "number") == 2)["sha256"].ToString() == Hash(local), "hash versi 2");
                });
                test("download_checked_and_unscanned_refused", () =>
                {
                    var form = f.Form;
                    var item = Node171(f.Wait(() => form.Api("/api/v1/files/" + fileId + "/")));
                    string target = Path.Combine(f.Temp, "unduh.txt");
                    f.Wait(() => form.Download(item.Id, item.Version, target, item.Hash, item.Size));
                    Need(System.IO.File.ReadAllText(target) == "versi kedua, lebih panjang", "isi unduhan");
                    // A hash the server's bytes do not match is refused and leaves no file.
                    string wrong = Path.Combine(f.Temp, "salah.txt");
                    // The "salah.txt*" pattern also catches any leftover named after the target,
                    // such as a partial download.
                    Need(JobFixture171.Fails(() => f.Wait(() => form.Download(item.Id, item.Version, wrong, new string('0', 64), item.Size))) != null && !System.IO.File.Exists(wrong) && !Directory.GetFiles(f.Temp, "salah.txt*").Any(), "hash salah diterima");
                    var pending = f.Wait(() => form.Upload(f.File("laporan.unscanned.txt", "belum dipindai"), null, "laporan.unscanned.txt"));
                    var unscanned = Node171(f.Wait(() => form.Api("/api/v1/files/" + T(pending, "node") + "/")));
                    var error = JobFixture171.Fails(() => f.Wait(() => form.Download(unscanned.Id, unscanned.Version, Path.Combine(f.Temp, "x.txt"), unscanned.Hash, unscanned.Size)));
                    // The download must fail with exactly this message, not merely fail.
                    Need(error != null && error.Message == "File belum dipindai; unduhan otomatis dibatasi.", "409: " + (error == null ? "tidak gagal" : error.Message));
                });
                // Each toolbar action that needs a row says so through Run when nothing is selected.
                test("nothing_selected_says_so", () =>
                {
                    var form = f.Form;
                    f.Wait(form.RefreshFiles);
                    form.SelectPage181("files");
                    form.list.SelectedItems.Clear();
                    // Each of the four actions runs with no row selected.
                    foreach (var action in new Func<Task>[] { form.DownloadSelected, form.OpenCloudFile78, form.OpenCloudTextEditor80, form.EditSelectedPhoto80 })
                    {
                        // Recording the log length first means only text written by this action is
                        // searched.
                        int before = form.log.TextLength;
                        f.Wait(() => form.Run(action));
                        Need(form.log.Text.Substring(before).Contains("Pilih satu"), action.Method.Name + " tanpa pesan");
                    }
                });
                test("text_copy_saved_from_verified_cache", () =>
                {
                    var form = f.Form;
                    f.Wait(form.RefreshFiles);
                    // OpenCloudTextEditor80 then shows a modal editor; its pieces run here instead.
                    var scope = new TextOpenScope { owner = form };
                    scope.file = form.CloudDescriptor78(Node171(f.Wait(() => form.Api("/api/v1/files/" + fileId + "/"))), form.identity, form.workspace);
                    TextDocument79.CheckSource(scope.file);
                    // The cache gets the scope's authorize, download and binding checks as
                    // callbacks.
                    scope.copy = f.Wait(() => form.Cache78().Get(scope.file, scope.Authorize, scope.Download, scope.CheckBinding));
                    var document = scope.ReadDocument();
                    Need(document.InitialText == "versi kedua, lebih panjang", "isi editor");
                    string copy = Path.Combine(f.Temp, "catatan-edit.txt");
                    TextExport79.SaveCopy(copy, document, document.InitialText + " + suntingan", new[] { Root });
                    Need(System.IO.File.ReadAllText(copy) == "versi kedua, lebih panjang + suntingan", "salinan teks");
                    // Saving a copy must leave the cached file as it was.
                    Need(System.IO.File.ReadAllText(scope.copy.Path) == "versi kedua, lebih panjang", "salinan cache berubah");
                });
                test("two_way_sync_pair", () =>
                {
                    var form = f.Form;
                    string folder = Path.Combine(f.Temp, "laptop");
                    Directory.CreateDirectory(folder);
                    System.IO.File.WriteAllText(Path.Combine(folder, "lokal.txt"), "dari laptop");
                    string pairId = Guid.NewGuid().ToString("N");
                    f.Wait(() => form.RegisterComputer87(PairStore77.Canonical(folder), "Laptop - uji", pairId, false, false, null, false, true));
                    var pair = form.pairs77.Pairs.Single(p => p.PairId == pairId);
                    // One sync must upload the single local file and count exactly one upload.
                    f.Wait(form.SyncNow171);
                    var cloud = Rows(f.Wait(() => form.Api("/api/v1/files/?offset=0&parent=" + pair.RemoteRoot))["items"]).ToArray();
                    Need(Row(cloud, "lokal.txt") != null && pair.TotalUploaded == 1, "unggah sinkron " + pair.TotalUploaded);
                    f.Wait(() => form.Upload(f.File("awan.txt", "dari cloud"), pair.RemoteRoot, "awan.txt"));
                    // A second sync must pull the file uploaded straight into the pair's remote
                    // root and count exactly one download.
                    f.Wait(form.SyncNow171);
                    string pulled = Path.Combine(folder, "awan.txt");
                    Need(System.IO.File.Exists(pulled) && System.IO.File.ReadAllText(pulled) == "dari cloud" && pair.TotalDownloaded == 1, "unduh sinkron " + pair.TotalDownloaded);
                    // The last-sync report is found by the pair id in its file name.
                    var last = Obj(form.json.DeserializeObject(System.IO.File.ReadAllText(Path.Combine(Root, "sync77-last-" + pairId + ".json"))));
                    Need(T(last, "Status") == "SYNC_OK", "laporan " + T(last, "Status"));
                });
                // The home tile runs the folder step inside RunSetup153, and adding the folder registers the computer.
                test("home_tile_adds_laptop_folder_and_registers_it", () =>
                {
                    var form = f.Form;
                    string folder = Path.GetDirectoryName(f.File("Proyek171/a.txt", "satu"));
                    f.File("Proyek171/b.txt", "dua"); f.File("Proyek171/sub/c.txt", "tiga");
                    // The folder answer and the button press are queued before the step, because
                    // the step waits on modal dialogs.
                    JobTests172.Answer(folder); JobFixture171.Press("Mulai backup otomatis");
                    Need(f.Wait(() => form.RunSetup153(form.AddComputerFolder)), "langkah folder gagal");
                    var pair = form.pairs77.Pairs.Single(p => p.LocalRoot == PairStore77.Canonical(folder));
                    f.Wait(form.SyncNow171);
                    var files = Rows(f.Wait(() => form.Api("/api/v1/manifest/"))["files"]).ToArray();
                    Func<string, string, Dictionary<string, object>> child = (parent, name) => files.FirstOrDefault(n => T(n, "parent") == parent && T(n, "name") == name);
                    var sub = child(pair.RemoteRoot, "sub");
                    // All three files must arrive, with c.txt under the sub folder's own id, not
                    // flattened into the root.
                    Need(pair.RemoteName.StartsWith("Laptop - Proyek171 - ") && child(pair.RemoteRoot, "a.txt") != null && child(pair.RemoteRoot, "b.txt") != null && sub != null && child(T(sub, "id"), "c.txt") != null, "isi cloud");
                    // Looks the computer up again on each call, by a root whose pair matches this
                    // pair.
                    Func<Dictionary<string, object>> computer = () => Rows(f.Wait(() => form.Api("/api/v1/desktop/computers118/"))["computers"]).SingleOrDefault(c => Rows(c["roots"]).Any(r => T(r, "pair") == pair.PairId));
                    var registered = computer();
                    Need(registered != null, "komputer tidak terdaftar");
                    f.Wait(form.SyncNow171);
                    // A second sync must not publish the computer again, so its updated value
                    // stays the same.
                    Need(T(computer(), "updated") == T(registered, "updated"), "didaftarkan lagi dalam lima menit");
                });
                // "Kelola folder backup" opens the Preferences window: pause, repair and remove act on the selected pair.
                test("pairs_window_pauses_repairs_and_removes", () =>
                {
                    var form = f.Form;
                    form.ShowWindow29("pairs", form.PairsView77);
                    var window = form.windows29["pairs"];
                    var list = Desc41(window).OfType<ListView>().Single();
                    Func<string, Button> button = text => Desc41(window).OfType<Button>().Single(b => b.Text == text);
                    var pair = form.pairs77.Pairs.First(p => p.LocalRoot.EndsWith("Proyek171"));
                    Need(window.Text == "Pilihan folder yang disinkronkan" && list.Items.Count == form.pairs77.Pairs.Count, "jendela pasangan");
                    // The row is chosen by Tag identity with the pair object, not by text.
                    list.Items.Cast<ListViewItem>().Single(i => i.Tag == pair).Selected = true;
                    button("Jeda/aktifkan pasangan").PerformClick();
                    Need(!pair.Enabled, "tidak dijeda");
                    button("Jeda/aktifkan pasangan").PerformClick();
                    Need(pair.Enabled, "tidak dilanjutkan");
                    // Cleared so the Until below sees only the entry that the repair click adds.
                    form.computerRegistered118.Clear();
                    button("Perbaiki").PerformClick();
                    f.Until(() => form.computerRegistered118.ContainsKey(pair.PairId));
                    // Queued before the remove click, so the next modal box with an OK button is
                    // answered.
                    JobFixture171.Press("OK");
                    button("Lepaskan pasangan").PerformClick();
                    f.Until(() => !form.pairs77.Pairs.Contains(pair));
                    Need(list.Items.Cast<ListViewItem>().All(i => i.Tag != pair), "daftar tidak diperbarui");
                    button("Tutup").PerformClick();
                    Need(!form.windows29.ContainsKey("pairs"), "jendela tidak tertutup");
                });
                // The sign-in opened "Siapkan folder GalriLor"; its start activates the mirror and finishes the setup.
                test("first_sign_in_setup_starts_mirror", () =>
                {
                    var form = f.Form;
                    // Reads the setup window that the sign-in opened.
                    var setup = form.windows29["setup"];
                    Need(setup.Visible, "jendela siapkan tidak terbuka");
                    // Queued before the start click, for the modal box with an "Aktifkan" button
                    // that follows it.
                    JobFixture171.Press("Aktifkan");
                    Desc41(setup).OfType<Button>().Single(b => b.Name == "setup-start152").PerformClick();
                    // Polls until the mirror exists, since the click returns before the setup
                    // finishes.
                    f.Until(() => form.ConfiguredMirror87() != null);
                    var mirror = form.ConfiguredMirror87();
                    Need(form.save86["sync-mode"] == "mirror" && mirror != null && Directory.Exists(mirror.LocalRoot), "cerminan tidak aktif");
                    f.Wait(() => form.Upload(f.File("ke-cermin.txt", "sampai di PC"), null, "ke-cermin.txt"));
                    f.Wait(form.SyncNow171);
                    Need(!setup.Visible && System.IO.File.ReadAllText(Path.Combine(mirror.LocalRoot, "ke-cermin.txt")) == "sampai di PC", "unggahan tidak sampai");
                    // Signing in again must not reopen the finished setup window.
                    f.SignIn();
                    Need(!setup.Visible, "jendela siapkan terbuka lagi");
                });
                // In mirror mode the "<folder> disimpan di komputer ini" box frees the local copy and brings it back.
                test("mirror_folder_kept_on_this_computer_or_not", () =>
                {
                    var form = f.Form;
                    var mirror = form.ConfiguredMirror87();
                    foreach (var name in new[] { "Satu", "Dua" })
                    {
                        var folder = f.Wait(() => ((ISyncTransport171)form).MakeFolder(null, name));
                        f.Wait(() => form.Upload(f.File(name + ".txt", "isi " + name), folder.Id, name + ".txt"));
                    }
                    f.Wait(form.SyncNow171);
                    string local = Path.Combine(mirror.LocalRoot, "Satu");
                    Need(System.IO.File.Exists(Path.Combine(local, "Satu.txt")), "belum tersinkron");
                    // A failed save puts the exclusion back, so the folder keeps syncing.
                    form.pairsFault77 = true;
                    Need(JobFixture171.Fails(() => f.Wait(() => form.RemoveLocalCopy157(mirror, "Dua"))) != null, "simpan gagal tidak dilaporkan");
                    form.pairsFault77 = false;
                    Need(!SyncEngine171.Excluded157(mirror).Contains("Dua") && mirror.Entries.Any(e => e.Path == "Dua/Dua.txt") && System.IO.File.Exists(Path.Combine(mirror.LocalRoot, "Dua", "Dua.txt")), "kecuali tertinggal setelah simpan gagal");
                    form.ShowWindow29("settings", form.SettingsView29);
                    // Looks the check box up again on each call rather than holding one instance.
                    Func<CheckBox> box = () => Desc41(form.windows29["settings"]).OfType<CheckBox>().Single(c => c.AccessibleName == "Satu disimpan di komputer ini");
                    // Queued before unchecking, since that change is followed by a modal box with
                    // OK.
                    JobFixture171.Press("OK");
                    box().Checked = false;
                    // Waits until the local folder is gone and the form is no longer busy before
                    // reading the saved pairs.
                    f.Until(() => !Directory.Exists(local) && !form.busy);
                    Need(SyncEngine171.Excluded157(form.ConfiguredMirror87()).Contains("Satu") && System.IO.File.ReadAllText(Path.Combine(Root, "sync77-pairs.json")).Contains("\"Satu\""), "daftar kecuali tidak tersimpan");
                    f.Wait(form.SyncNow171);
                    // The cloud copy must stay live, in any state but trash, while no local folder
                    // exists.
                    Need(!Directory.Exists(local) && Rows(f.Wait(() => form.Api("/api/v1/manifest/"))["files"]).Any(n => T(n, "name") == "Satu.txt" && T(n, "state") != "trash"), "cloud tidak menyimpan");
                    // Waits for the box to show the unchecked state before checking it again.
                    f.Until(() => !box().Checked);
                    box().Checked = true;
                    f.Wait(form.SyncNow171);
                    Need(System.IO.File.ReadAllText(Path.Combine(local, "Satu.txt")) == "isi Satu", "file tidak kembali");
                    form.windows29["settings"].Close();
                });
                test("sign_out_revokes_session", () =>
                {
                    var form = f.Form;
                    string token = T(form.tokens, "token");
                    // The token must work before sign-out, so the 401 below proves the server
                    // revoked it.
                    Need(f.Status("/api/v1/desktop/session/", token) == 200, "token belum berlaku");
                    f.Wait(form.Logout);
                    Need(f.Status("/api/v1/desktop/session/", token) == 401, "server tidak mencabut");
                    Need(form.tokens == null && form.workspace == "" && form.authState173 == "LOGGED_OUT" && form.LoadSession164(out _) == null, "sesi lokal tersisa");
                    Need(form.log.Text.Contains("Sesi perangkat dicabut"), "pesan keluar");
                });
                // A start with no session opens the sign-in screen; "Lanjut dengan Google" signs in from it.
                test("start_signed_out_shows_sign_in_screen", () =>
                {
                    // A new form with no saved session, since sign-out above removed it.
                    var again = f.NewForm();
                    f.Wait(again.RestoreSession85);
                    var login = again.windows29["login"];
                    Need(login.Visible && login.Text == "GalriLor Desktop", "layar Masuk tidak terbuka");
                    Environment.SetEnvironmentVariable("GALRILOR_BROWSER", "approve");
                    // The approval mode is set before the click, so this sign-in is approved.
                    Desc41(login).OfType<Button>().Single(b => b.Name == "auth-signin95").PerformClick();
                    // Waits up to 90 seconds for the session, since the click returns before the
                    // sign-in finishes.
                    f.Until(() => again.authState173 == "SESSION_ACTIVE", 90);
                    Need(f.Browser().Any(l => l.Contains("mode=google")) && again.tokens != null && !login.Visible, "masuk dengan Google");
                });
            });
        }

    }
}
