/*
 * Applies the conflict window's choice to every OPEN record of one conflict family (the records
 * whose KeyId matches) through ConflictStore41.Resolve, as ConflictBoard137.Apply does for one
 * record: "use this computer" writes the conflict copy back over the original, "keep both" and
 * "use GalriLor" keep the current file (the copy stays in the folder). A dry run only checks that
 * the family still has open records. Failures are counted and their messages joined, so the caller
 * can keep the window open and show them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public enum ConflictChoice141 { KeepBoth, UseThisComputer, UseGalriLor }

public sealed class ConflictResult141 { public int Failed; public string Message = ""; }

public static class ConflictFamilyApply141 {
    public static ConflictResult141 Apply(SyncPair171 pair, string keyId, ConflictChoice141 choice, bool dryRun) {
        var result = new ConflictResult141();
        var family = ConflictStore41.Read(pair).Records.Where(x => x.Status == "OPEN" && x.KeyId == keyId).ToList();
        if (family.Count == 0) { result.Failed = 1; result.Message = "Konflik sudah dipilih atau tidak lagi tersedia."; return result; }
        if (dryRun) return result;
        var errors = new List<string>();
        foreach (var record in family) {
            try { ConflictStore41.Resolve(pair, record.Id, choice == ConflictChoice141.UseThisComputer); }
            catch (IOException e) { result.Failed++; errors.Add(e.Message); }
            catch (UnauthorizedAccessException) { result.Failed++; errors.Add("Izin folder ditolak."); }
        }
        result.Message = errors.Count > 0 ? string.Join("\n", errors.Distinct())
            : choice == ConflictChoice141.UseThisComputer ? "Versi komputer ini dipakai dan diunggah pada sinkronisasi berikutnya. Versi sebelumnya ada di riwayat lokal."
            : choice == ConflictChoice141.KeepBoth ? "Kedua versi disimpan." : "Versi GalriLor dipakai. Salinan versi Anda tetap di folder.";
        return result;
    }
}
