/*
 * Mutable report fields with one behavior, Warn, which counts every warning but stores only a
 * bounded number of them.
 */
using System;
using System.Collections.Generic;

public sealed class SyncReport171 {
    public string Schema = "galrilor-sync171-report";
    public string Status = "RUNNING";
    /// <summary>
    /// Set once at construction, as UTC in round-trip "o" format.
    /// </summary>
    public string Started = DateTime.UtcNow.ToString("o");
    public string Finished;
    public string PairId;
    public int Uploaded;
    public int Downloaded;
    public int Conflicts;
    public int Folders;
    public int Unchanged;
    public int Attention;
    public int Renamed182;
    public int TotalUploaded;
    public int TotalDownloaded;
    public int TotalConflicts;
    public string LastTransferUtc;
    public List<string> Notes = new List<string>();
    public bool DeletesPropagated = false;
    public int DeletedLocal99;
    public int DeletedCloud99;
    public int Pending100;
    public int Online160;
    public int Freed160;
    public int Held163;
    /// <summary>Unsynced local and cloud items counted before a selective mirror check.</summary>
    public int LocalBefore, RemoteBefore;

    public void Warn(string value) {
        Attention++;
        // Only the first 80 notes are kept: an 81st call raises Attention to 81 while Notes stays
        // at 80.
        if (Notes.Count < 80) {
            Notes.Add(value);
        }
    }
}
