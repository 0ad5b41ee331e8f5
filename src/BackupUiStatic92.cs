/*
 * Holds the identity and paths that a scheduled-task check compares against, plus plain snapshot
 * records of one task and one operation.
 */
using System;
using System.IO;
using System.Security.Principal;

public sealed class BackupContext92 {
  public string Root;
  public string Sid;
  public string Account;
  public string Executable;
  public string AppExecutable;
  public Func<string,string> ResolveSid;
  public Func<string,bool> PreviousHost107;
  /// <summary>
  /// The task name ends in the user's SID, so each Windows account gets its own task.
  /// </summary>
  public string TaskPath { get { return "\\Galrilor-Backup31-" + Sid; } }
  /// <summary>
  /// The script path is quoted so a Root containing spaces stays a single argument.
  /// </summary>
  public string LegacyArguments { get { return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(Root,"Pull31.ps1") + "\""; } }
  public bool Matches(string account) {
    if (string.IsNullOrWhiteSpace(account) || account.Length > 512) return false;
    if (string.Equals(account, Sid, StringComparison.OrdinalIgnoreCase) || string.Equals(account, Account, StringComparison.OrdinalIgnoreCase)) return true;
    // Otherwise resolves the name through ResolveSid; a null delegate or any exception it throws
    // counts as no match.
    try { return ResolveSid != null && string.Equals(ResolveSid(account), Sid, StringComparison.OrdinalIgnoreCase); } catch { return false; }
  }
}
public sealed class BackupTaskSnapshot92 { public string Path, Xml; public bool Enabled; public int State; public DateTime LastRun, NextRun; public long Result; }
public sealed class BackupOperation92 { public BackupTaskSnapshot92 Task; public string Status; }
