/*
 * Turns a backup state record into the texts the status panel shows: an Indonesian title per
 * status, an Indonesian hint per error code, a local timestamp formatted for Indonesian, and the
 * folder holding the verified backup copy. BackupState32 and its nested BackupPull32 carry the
 * fields these helpers read, and Read hands the loading of a state to BackupTaskWindows92. Copies
 * builds non-reused copy paths from Root, so both must change together if the folder layout
 * changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Title falls back to its generic needs-checking text for any status not listed, including null.
/// Hint returns an empty string for a null or empty code, one shared configuration-differs text for
/// the five identity, trigger, settings and script mismatch codes, and a generic reload text for
/// any other code. Date returns its fallback text when the value is null or can't be parsed. Copies
/// throws IOException unless the pull is verified and its set name is 'set-', 8 digits, 'T', 6
/// digits, 'Z-', then 12 lowercase hex characters; that pattern admits no separators or dots, so
/// the combined path is always a direct child of its parent folder.
/// </summary>
public static class BackupBridge32 { public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor", "BackupOtomatis31"); } } public static BackupState32 Read(string action){ return BackupTaskWindows92.Read(action); } public static string Title(BackupState32 s){ switch(s.status){case "READY":return "Salinan terakhir terverifikasi";case "RUNNING":return "Backup sedang berjalan";case "PAUSED":return "Jadwal backup dijeda";case "STALE":return "Backup perlu diperbarui";case "NOT_INSTALLED":return "Backup otomatis belum terpasang";default:return "Backup perlu diperiksa";}} public static string Hint(string c){ switch(c){case "BACKUP_STALE_OR_CLOCK_WRONG":return "Backup sumber terlalu lama atau waktu perangkat berbeda.";case "PC_DISK_SPACE_LOW":return "Ruang kosong PC belum cukup untuk salinan berikutnya.";case "LAST_SCHEDULER_RUN_FAILED":return "Eksekusi jadwal terakhir belum berhasil.";case "SSH_OR_COMMAND_FAILED_RETRY_SAME_LAUNCHER":return "Koneksi ke server belum berhasil. Periksa jaringan lalu coba lagi.";case "SCHEDULE_PAUSED":return "Lanjutkan jadwal sebelum menjalankan backup.";case "TASK_PRINCIPAL_ACCOUNT_MISMATCH":return "Pemilik jadwal belum cocok dengan akun Windows ini.";case "TASK_PRINCIPAL_LOGON_MISMATCH":return "Jenis login jadwal berbeda dari pemasangan R31.";case "TASK_PRINCIPAL_RUNLEVEL_MISMATCH":return "Tingkat izin jadwal berbeda dari pemasangan R31.";case "TASK_PRINCIPAL_MISMATCH":case "TASK_IDENTITY_MISMATCH":case "TASK_TRIGGER_MISMATCH":case "TASK_SETTINGS_MISMATCH":case "BACKUP_SCRIPT_MISMATCH":return "Konfigurasi backup berbeda dari pemasangan R31. Kontrol dinonaktifkan.";default:return c == "" || c == null ? "" : "Status belum dapat dibaca. Muat ulang atau buka laporan backup.";}} public static string Date(string v){ DateTimeOffset t; return DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t.ToLocalTime().ToString("dd MMM yyyy, HH:mm", CultureInfo.GetCultureInfo("id-ID")) : "Belum tersedia"; } public static string Copies(BackupState32 s){ if(s == null || s.pull == null || !s.pull.verified || s.pull.set == null || !Regex.IsMatch(s.pull.set, "^set-\\d{8}T\\d{6}Z-[a-f0-9]{12}$")) throw new IOException("BACKUP_COPY_UNKNOWN"); string parent = s.pull.reused_prior_copy ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor", "SalinanBackup") : Path.Combine(Root, "Salinan"); return Path.Combine(parent, s.pull.set); } }
/// <summary>
/// Copies reads only verified, reused_prior_copy and set; reused_prior_copy picks the shared folder
/// outside Root instead of Root's Salinan subfolder.
/// </summary>
public sealed class BackupPull32 { public bool verified {get;set;} public bool stale {get;set;} public bool reused_prior_copy {get;set;} public long bytes {get;set;} public long content_files {get;set;} public string set {get;set;} public string backup_created_utc {get;set;} public string finished_utc {get;set;} }
/// <summary>
/// Title reads only status, and a null status gets the default text; pull may be null, which Copies
/// treats as an unknown copy.
/// </summary>
public sealed class BackupState32 { public string schema {get;set;} public string status {get;set;} public string error_code {get;set;} public BackupPull32 pull {get;set;} public string next_run_utc {get;set;} public string last_run_utc {get;set;} public string operation_status {get;set;} public bool task_valid {get;set;} public bool task_enabled {get;set;} public bool task_running {get;set;} public bool transfer_running {get;set;} public bool scheduler_run_correlated {get;set;} }
