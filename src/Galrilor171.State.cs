/*
 * The form's shared state and controls. The constructor in Galrilor171.cs and the Initialize
 * methods assign them; fields with a starting value that no initializer sets carry it here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public sealed partial class Galrilor171 {
    // Per-user data folder: sessions, pairs, settings, reports and caches live below it.
    static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor170");
    /// <summary>
    /// Rebuilt from Root on each read. When this file exists, RestoreSession85 stops with the
    /// LOGGED_OUT state before any saved session is loaded.
    /// </summary>
    static string LogoutMarker73 { get { return Path.Combine(Root, "logout73.marker"); } }
    /// <summary>
    /// Readonly, so it is fixed once construction ends. When true, the credential vault, the
    /// activity log, the backup timer and the mass-change prompt are skipped, and every backup
    /// button stays disabled.
    /// </summary>
    readonly bool previewMode182;
    /// <summary>
    /// Reads blue on every access, so a theme change to blue also changes the accent.
    /// </summary>
    Color Accent29 { get { return blue; } }
    /// <summary>
    /// tokens stays null while no session is loaded and is reset to null when a restore fails.
    /// PrepareExplorerCatalog82 copies identity and workspace before awaiting, then compares them
    /// with these fields to detect a switch.
    /// </summary>
    string identity; string workspace; string workspaceName; Dictionary<string, object> tokens;
    /// <summary>
    /// expires is read from the session's local_expiry value and converted to UTC.
    /// </summary>
    DateTime expires; JavaScriptSerializer json; HttpClient client; SemaphoreSlim tokenLock; bool dark29;
    /// <summary>
    /// While busy is true, ExplorerStartTick85 leaves its timer running as a retry and Close165
    /// defers closing.
    /// </summary>
    float dpi29; bool ready29; Color blue; Color ink; Color muted; Color surface181; bool busy;
    /// <summary>
    /// Sync mutations set nextSync to DateTime.UtcNow so the sync loop handles the change on its
    /// next pass.
    /// </summary>
    bool syncExecuting; bool syncYield100; bool exitRequested107; bool quitRequested; DateTime nextSync;
    bool changedDuringSync98; int retryStreak108; string cycleIssue100; SyncProgressState100 progress100;
    DateTime progressPaint100; SyncPair171 runningPair77; SyncPair171 syncPair; PairCollection77 pairs77;
    bool pairsFault77; List<FileSystemWatcher> watchers77; bool saving159; DateTime saved159;
    bool transfersDirty159; Timer ui159; Func<Task> queuedUi100; List<TransferItem98> transfers98;
    Dictionary<string, SyncReport171> homeReports93; List<string> customerActivity93;
    List<CustomerNotice95> notices153; List<Tuple<SyncPair171, ConflictRecord41>> conflicts153;
    DateTime conflictsRead153; DateTime refreshed153; bool refreshing153; int chip153;
    NoticeStore153 noticeStore153; bool noticeDirty153; SyncPair171 ssOpenPair153; string notifyTarget157;
    Dictionary<string, int> attentionSeen157; Queue<DateTime> downloadWindow157; object downloadGate157;
    /// <summary>
    /// LogNote162 locks on noteLog162, so it must be assigned before the first note. massShown164
    /// holds pair id plus "|" plus hold value, so each hold prompts once.
    /// </summary>
    DesktopSettings157 settings157; object noteLog162; HashSet<string> massShown164; List<Form> closeLater165;
    BandwidthSettings75 bandwidth75; string bandwidthError75; BandwidthPacer75 uploadPacer75;
    /// <summary>
    /// DownloadExplorer82 passes downloadPacer75 to the stream copy to pace download bandwidth.
    /// </summary>
    BandwidthPacer75 downloadPacer75; NetworkGate76 networkGate76; string networkState76;
    Task<NetworkSample76> probeTask76; Stopwatch probeClock76; long probeStarted76; bool probing76;
    PhotoSettings182 photos182; bool resizingColumns182; QuotaCache88 quota88; string quotaError88;
    bool quotaPolling88; DateTime computerNext118; Dictionary<string, string> computerRegistered118;
    string computerIssue118; string featureBinding99; DateTime featureDue99; bool serverSync99;
    string authState173; long uploadMax73; string pendingApproval95; Uri pendingBrowser83;
    DateTime pendingBrowserDeadline83; string parent; Stack<string> parents;
    List<Dictionary<string, object>> nodes181; bool allSearch95; bool backgroundTaskIssue95;
    bool backgroundMigrationBusy95; bool advanced152; bool atTray152; SyncPair171 mirror87;
    VirtualDrive88 volume88; DriveMount84 drive84; string drivePath84; string driveStatus84;
    /// <summary>
    /// driveRetry98 starts at DateTime.MinValue, so the first AutoPrepareDrive84 call is not
    /// throttled. Each attempt moves it 30 seconds ahead.
    /// </summary>
    string driveAutoAttempt84; bool driveBlocked91; DateTime driveRetry98; Task drivePreparing98;
    /// <summary>
    /// explorerSaved82 records the staged view (PREPARING, READY, DETACHED) and is persisted by
    /// SaveExplorer82. explorer82 is assigned only after the stage reaches READY.
    /// </summary>
    ExplorerNative82.Connection explorer82; ExplorerSaved82 explorerSaved82; string explorerAttempt82;
    string explorerMessage82; EventWaitHandle activateEvent85; StreamConnection160 stream160;
    /// <summary>
    /// RetryPendingMode163 sets attempted163 but never clears it, so the pending switch is retried
    /// once per start.
    /// </summary>
    string streamRoot160; string streamError160; bool stream161; bool attempted163; bool retrying163;
    /// <summary>
    /// Holds at most one deferred UI job; RetryPendingMode163 does not queue while it is non-null.
    /// </summary>
    string resumeIssue107; ManifestBatch108 manifestBatch108; Timer photoTimer182; Timer syncTimer;
    Timer networkTimer76; Timer quotaTimer88; Timer backupTimer32; Timer backgroundTaskTimer95;
    /// <summary>
    /// backupState32 stays null until the first status read, and the pause button then sends
    /// "resume". backupBusy32 keeps timer refreshes from overlapping.
    /// </summary>
    Timer activateTimer85; Timer explorerStartTimer85; BackupState32 backupState32; bool backupBusy32;
    bool physicalBusy41; Action conflictExpand137;
    // Controls built by the constructor and the Initialize methods.
    ListView list; TextBox log; FlowLayoutPanel bar; NotifyIcon tray; ToolTip tips99; Label accountLabel;
    Label syncLabel; Label locationLabel; TableLayoutPanel legacyStatus93; Label activity181;
    Label activityProgress100; Label folder181; Label totals181; TextBox search181; DesktopPages96 pages181;
    Dictionary<string, Button> nav181; Label heading181; CheckBox startupToggle; DesignButton83 pauseButton;
    Button headerAccount93; Button headerPause95; TextBox globalSearch95; Label homeSync93;
    Label homeFolders93; Button homeResume107; Label homeAttention95; QuotaBar107 homeQuota93;
    Label notificationSummary95; SyncCard153 syncCard153; AttentionCard153 attentionCard153;
    QuickTile153 storageTile153; RowList153 activityList153; Button activityPause153;
    RowList153 noticeList153; Badge153 noticeBadge153; LinkLabel markRead153; Label photoLabel182;
    /// <summary>
    /// InitializeBackup32 creates these and places them at page positions 0 to 4.
    /// </summary>
    Label backupTitle32; Label backupDetail32; Label backupSchedule32; Label backupNotice32;
    Button backupStart32; Button backupPause32; Button backupOpen32; Button backupRefresh32;
    /// <summary>
    /// InitializePhysical41 creates these and places them from page position 5.
    /// </summary>
    Label physicalTitle41; Label physicalDetail41; Label physicalNotice41; Button physicalHash41;
    Font navFont153; Font navBold153; List<Button> buttons; List<Button> actions29; List<Label> status29;
    List<TextBox> activity29; List<ListBox> activities83; List<ListBox> customerLists93;
    List<ListView> transferViews98; List<Tuple<Label, ProgressBar151>> trayProgress151;
    List<Label> notificationLabels95; List<Chip153> chips153; List<Button> trayPause153;
    Dictionary<string, Form> windows29;
}
