/*
 * Checks one expected encrypted backup against its JSON receipt and reports the result as a
 * PhysicalState41 rather than throwing. Read pins the expected attempt id, cipher hash and size to
 * the constants, while ReadExpected takes them as parameters. A missing folder gives NOT_AVAILABLE
 * and a missing file gives INCOMPLETE. A matching receipt and size give RECEIPT_AND_SIZE_MATCH,
 * and a full rehash with verify set gives SHA256_VERIFIED_NOW. Any failure becomes
 * NEEDS_ATTENTION.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public sealed class PhysicalReceipt41 { public string schema, attempt, sha256, manifest_sha256, created_utc, verified_utc, owner; public long bytes; public bool source_hmac_verified, key_included, continuous_pitr; }
public sealed class PhysicalState41 {
    /// <summary>
    /// These defaults describe the no-backup case, which ReadExpected returns unchanged when the
    /// folder does not exist.
    /// </summary>
    public string schema = "galrilor-physical41-status", status = "NOT_AVAILABLE", snapshot_utc, verified_utc, error;
    public long bytes; public bool rehashed_now, continuous_pitr, automatic_schedule;
}
public static class PhysicalBackup41 {
    public const string Attempt = "a5f707be107c4616a39dc31530518988"; public const string CipherHash = "b3003d500a8a87a17b065159741c93a903b4c8232f4115d3128fea3f3fb681c5"; public const long CipherBytes = 55726112L;
    public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galrilor", "BackupFisik40", "r38-" + Attempt); } }
    public static PhysicalState41 Read(string folder, bool verify = false) { return ReadExpected(folder, verify, Attempt, CipherHash, CipherBytes); }
    internal static PhysicalState41 ReadExpected(string folder, bool verify, string attempt, string hash, long bytes) {
        var state = new PhysicalState41();
        try {
            SyncEngine171.NoLinks(folder); if (!Directory.Exists(folder)) return state;
            var receiptPath = Path.Combine(folder, "receipt40.json"); var cipher = Path.Combine(folder, "physical.tar.enc"); var manifest = Path.Combine(folder, "physical-manifest-private.json");
            foreach (var path in new[] { receiptPath, cipher, manifest }) SyncEngine171.NoLinks(path);
            if (!File.Exists(receiptPath) || !File.Exists(cipher) || !File.Exists(manifest)) { state.status = "INCOMPLETE"; return state; }
            // Both metadata files are capped at 65,536 bytes before being read, matching the
            // serializer's MaxJsonLength.
            if (new FileInfo(receiptPath).Length > 65536 || new FileInfo(manifest).Length > 65536) throw new IOException("RECOVERY_METADATA_SIZE");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
            var receipt = serializer.Deserialize<PhysicalReceipt41>(File.ReadAllText(receiptPath));
            DateTimeOffset created, verified;
            // Every condition must hold. The receipt must claim source HMAC verification, no
            // included key and no continuous point-in-time recovery. The cipher's actual length
            // must equal the expected size, and verified_utc must fall between created_utc and
            // five minutes past now. The manifest's hash must also equal manifest_sha256.
            if (receipt == null || receipt.schema != "galrilor-physical40-receipt" || receipt.owner != "R40" || receipt.attempt != attempt || receipt.sha256 != hash || receipt.bytes != bytes || !receipt.source_hmac_verified || receipt.key_included || receipt.continuous_pitr || new FileInfo(cipher).Length != bytes || !DateTimeOffset.TryParse(receipt.created_utc, CultureInfo.InvariantCulture, DateTimeStyles.None, out created) || !DateTimeOffset.TryParse(receipt.verified_utc, CultureInfo.InvariantCulture, DateTimeStyles.None, out verified) || verified < created || verified > DateTimeOffset.UtcNow.AddMinutes(5) || SyncEngine171.HashFile(manifest) != receipt.manifest_sha256)
                throw new IOException("RECOVERY_RECEIPT_MISMATCH");
            // Only the receipt and the size are checked at this point; the cipher is hashed only
            // when verify is true, because that reads the whole file.
            state.bytes = bytes; state.snapshot_utc = receipt.created_utc; state.verified_utc = receipt.verified_utc; state.status = "RECEIPT_AND_SIZE_MATCH";
            // A hash mismatch is thrown and caught below, so it reports NEEDS_ATTENTION rather
            // than SHA256_VERIFIED_NOW.
            if (verify) { if (SyncEngine171.HashFile(cipher) != hash) throw new IOException("RECOVERY_CIPHER_MISMATCH"); state.rehashed_now = true; state.status = "SHA256_VERIFIED_NOW"; }
            return state;
        } catch (Exception) { state.status = "NEEDS_ATTENTION"; state.error = "Salinan atau tanda terima perlu diperiksa; file tetap disimpan."; return state; }
    }
}
