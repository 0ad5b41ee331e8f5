/*
 * Runs self-checks of the backup task policy against an in-memory fake task and writes the results
 * as a JSON file. Each case goes through a local runner that records PASS or FAIL with the
 * exception text, so one failing case never stops the others. Task cases build a fresh Host whose
 * counters show whether reads, script checks, Run and Enable happened. Report cases change one
 * field of a baseline report dictionary and serialize it to JSON text before parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Web.Script.Serialization;
using System.Xml;

public static class BackupTests92 {
 static void Need(bool value) { if (!value) throw new Exception("ASSERTION_FAILED"); }
 /// <summary>
 /// Only IOException or XmlException, including their subclasses, count as a rejection; any other
 /// exception escapes and fails the case, and a call that returns normally also fails it.
 /// </summary>
 static void Reject(Action action) { try { action(); } catch (IOException) { return; } catch (XmlException) { return; } throw new Exception("EXPECTED_REJECTION"); }
 /// <summary>
 /// ResolveSid maps exactly "Fixture" to the context Sid and every other name to a different SID,
 /// which the bare-username case depends on.
 /// </summary>
 internal static BackupContext92 Context(){return new BackupContext92{Root=@"C:\Users\Fixture\AppData\Local\Galrilor\BackupOtomatis31",Sid="S-1-5-21-100-200-300-1001",Account="TEST\\Fixture",Executable=@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe",ResolveSid=delegate(string name){return name=="Fixture"?"S-1-5-21-100-200-300-1001":"S-1-5-21-999-999-999-1001";}};}
 /// <summary>
 /// Only Command, Arguments and WorkingDirectory are escaped; the Sid is inserted as is in three
 /// places. The tamper cases edit this text with string Replace, so every token they search for
 /// must occur here.
 /// </summary>
 internal static string Xml(BackupContext92 c)
 {return "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><RegistrationInfo><Description>Galrilor R31 encrypted backup; owner "+c.Sid+"</Description></RegistrationInfo><Principals><Principal id=\"Author\"><UserId>"+c.Sid+"</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals><Triggers><CalendarTrigger><StartBoundary>2026-10-24T09:15:00+07:00</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger><LogonTrigger><UserId>"+c.Sid+"</UserId><Enabled>true</Enabled></LogonTrigger></Triggers><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable></Settings><Actions Context=\"Author\"><Exec><Command>"+SecurityElement.Escape(c.Executable)+"</Command><Arguments>"+SecurityElement.Escape(c.LegacyArguments)+"</Arguments><WorkingDirectory>"+SecurityElement.Escape(c.Root)+"</WorkingDirectory></Exec></Actions></Task>";}
 /// <summary>
 /// Fake task host whose counters let cases prove that a refused operation never reached Run or
 /// Enable.
 /// </summary>
 sealed class Host:IBackupTask92 {
  /// <summary>
  /// CorruptScripts makes VerifyScripts throw an IOException, which Reject accepts; IgnoreEnable
  /// turns Enable into a no-op, so a later read still sees the old Enabled value.
  /// </summary>
  public BackupTaskSnapshot92 Value;public int Runs;public int Enables;public int Reads;public int Verifications;public bool CorruptScripts;public bool IgnoreEnable;
  /// <summary>
  /// BeforeRead runs inside Snapshot after Reads is incremented, so a case can alter the task on
  /// one chosen read, such as the second.
  /// </summary>
  public Action<Host> BeforeRead;public BackupContext92 C=Context();
  public Host(){Value=new BackupTaskSnapshot92{Path=C.TaskPath,Xml=Xml(C),Enabled=true,State=3};}
  /// <summary>
  /// Returns the same Value object on every read, so changes made by Run, Enable or BeforeRead show
  /// up in later snapshots.
  /// </summary>
  public BackupTaskSnapshot92 Snapshot(){Reads++;if(BeforeRead!=null)BeforeRead(this);return Value;}
  public void VerifyScripts(){Verifications++;if(CorruptScripts)throw new IOException("BACKUP_SCRIPT_MISMATCH");}
  /// <summary>
  /// Sets State to 4, the value the running-task case uses to get ALREADY_RUNNING.
  /// </summary>
  public void Run(){Runs++;Value.State=4;}
  public void Enable(bool value){Enables++;if(!IgnoreEnable)Value.Enabled=value;}
 }
 /// <summary>
 /// Baseline report that should parse as verified; each report case copies it and changes a single
 /// field.
 /// </summary>
 static Dictionary<string,object> Pull(){return new Dictionary<string,object>{{"schema","galrilor-offsite31-pull"},{"status","VERIFIED_PC_COPY"},{"set","set-20261024T010000Z-abcdef123456"},{"sha256",new string('a',64)},{"bytes",1024L},{"content_files",3},{"key_included",false},{"backup_created_utc","2026-10-24T01:00:00Z"},{"started_utc","2026-10-24T01:05:00Z"},{"finished_utc","2026-10-24T01:06:00Z"}};}
 /// <summary>
 /// Serializing first means the policy sees real JSON text, so a string "1024" stays distinct from
 /// the number 1024. The extra out values are discarded.
 /// </summary>
 static BackupPull32 Parse(Dictionary<string,object> value,DateTimeOffset now){string error;DateTimeOffset b,f;return BackupTaskPolicy92.Pull(new JavaScriptSerializer().Serialize(value),now,out error,out b,out f);}
 /// <summary>
 /// Returns 0 when every case passes and 1 otherwise.
 /// </summary>
 public static int Run(string path)
 {var rows=new List<object>();int failures=0;DateTimeOffset now=DateTimeOffset.Parse("2026-10-24T02:00:00Z");Action<string,Action> t=delegate(string name,Action run){try{run();rows.Add(new{name=name,status="PASS"});}catch(Exception ex){failures++;rows.Add(new{name=name,status="FAIL",error=ex.ToString()});}};
  // Status is expected to read and verify once and never to run or toggle the task.
  t("status_uses_only_read_and_verification",delegate{var h=new Host();var r=BackupTaskPolicy92.Operate("status",h,h.C);Need(r.Status=="NONE"&&h.Runs==0&&h.Enables==0&&h.Verifications==1);});
  // Start is expected to verify the scripts twice before the single Run.
  t("user_start_runs_only_verified_existing_task",delegate{var h=new Host();Need(BackupTaskPolicy92.Operate("start",h,h.C).Status=="REQUESTED"&&h.Runs==1&&h.Verifications==2);});
  // State 4 stays unchanged, showing that pause only clears Enabled and never stops a transfer.
  t("pause_disables_schedule_without_stopping_transfer",delegate{var h=new Host();h.Value.State=4;var r=BackupTaskPolicy92.Operate("pause",h,h.C);Need(r.Status=="PAUSED"&&!h.Value.Enabled&&h.Value.State==4&&h.Runs==0);});
  t("resume_enables_only_owned_task",delegate{var h=new Host();h.Value.Enabled=false;Need(BackupTaskPolicy92.Operate("resume",h,h.C).Status=="RESUMED"&&h.Enables==1&&h.Runs==0);});
  t("disabled_task_cannot_be_started",delegate{var h=new Host();h.Value.Enabled=false;Reject(delegate{BackupTaskPolicy92.Operate("start",h,h.C);});Need(h.Runs==0);});
  t("running_task_not_duplicated",delegate{var h=new Host();h.Value.State=4;Need(BackupTaskPolicy92.Operate("start",h,h.C).Status=="ALREADY_RUNNING"&&h.Runs==0);});
  t("tampered_legacy_script_prevents_action",delegate{var h=new Host{CorruptScripts=true};Reject(delegate{BackupTaskPolicy92.Operate("start",h,h.C);});Need(h.Runs==0&&h.Enables==0);});
  // The task is altered only on the second read, so start must read again after its first check
  // and refuse the change.
  t("task_changed_before_operation_refused",delegate{var h=new Host();h.BeforeRead=delegate(Host x){if(x.Reads==2)x.Value.Xml=x.Value.Xml.Replace("LeastPrivilege","HighestAvailable");};Reject(delegate{BackupTaskPolicy92.Operate("start",h,h.C);});Need(h.Runs==0);});
  // With IgnoreEnable, Enabled stays true after Enable(false), so pause has to read the task back
  // and throw instead of reporting PAUSED.
  t("failed_pause_readback_not_reported_success",delegate{var h=new Host{IgnoreEnable=true};Reject(delegate{BackupTaskPolicy92.Operate("pause",h,h.C);});});
  t("other_task_path_refused",delegate{var h=new Host();h.Value.Path="\\OtherTask";Reject(delegate{BackupTaskPolicy92.Operate("resume",h,h.C);});Need(h.Enables==0);});
  // Each pair is a search text and its replacement. Replace changes every occurrence, so
  // "<Enabled>true" switches off both triggers.
  var changed=new[]{new[]{"LeastPrivilege","HighestAvailable"},new[]{"InteractiveToken","Password"},new[]{"InteractiveToken","S4U"},new[]{"09:15:00","09:16:00"},new[]{"<DaysInterval>1","<DaysInterval>2"},new[]{"<Enabled>true","<Enabled>false"},new[]{"<StartWhenAvailable>true","<StartWhenAvailable>false"},new[]{"<RunOnlyIfNetworkAvailable>true","<RunOnlyIfNetworkAvailable>false"},new[]{"IgnoreNew","Parallel"},new[]{"Context=\"Author\"","Context=\"Other\""},new[]{"encrypted backup; owner","different backup; owner"},new[]{"powershell.exe","cmd.exe"},new[]{"</Arguments>"," -ExtraCommand</Arguments>"}};
  // The name suffix is rows.Count when the case is registered. Ten rows exist at this point, so
  // the cases are numbered 10 through 22.
  for(int q=0;q<changed.Length;q++){string[] p=changed[q];t("reject_changed_task_field_"+rows.Count,delegate{var h=new Host();h.Value.Xml=h.Value.Xml.Replace(p[0],p[1]);Reject(delegate{BackupTaskPolicy92.Operate("start",h,h.C);});Need(h.Runs==0);});}
  t("additional_task_action_refused",delegate{var h=new Host();h.Value.Xml=h.Value.Xml.Replace("</Actions>","<ComHandler><ClassId>unexpected</ClassId></ComHandler></Actions>");Reject(delegate{BackupTaskPolicy92.Operate("start",h,h.C);});Need(h.Runs==0);});
  // Both UserId elements become the bare name. Validate first has to accept it because it resolves
  // to the context Sid, then refuse it once ResolveSid returns another SID.
  t("same_bare_username_requires_exact_resolved_sid",delegate{var h=new Host();h.Value.Xml=h.Value.Xml.Replace("<UserId>"+h.C.Sid+"</UserId>","<UserId>Fixture</UserId>");BackupTaskPolicy92.Validate(h.Value,h.C);h.C.ResolveSid=delegate(string name){return "S-1-5-21-999-999-999-1001";};Reject(delegate{BackupTaskPolicy92.Validate(h.Value,h.C);});});
  t("qualified_other_domain_account_refused",delegate{Need(!Context().Matches("OTHER\\Fixture"));});
  // Prepends a DTD with an external entity, which Validate must refuse rather than process.
  t("xml_dtd_external_entity_refused",delegate{var h=new Host();h.Value.Xml="<!DOCTYPE Task [<!ENTITY outside SYSTEM 'file:///should-never-be-read'>]>"+h.Value.Xml;Reject(delegate{BackupTaskPolicy92.Validate(h.Value,h.C);});});
  // One character more than 65536, so the size limit has to be applied before any XML parsing.
  t("oversized_task_xml_refused",delegate{var h=new Host();h.Value.Xml=new string('x',65537);Reject(delegate{BackupTaskPolicy92.Validate(h.Value,h.C);});});
  // A manual try is used because Reject does not catch ArgumentException; zero reads and
  // verifications show the action name is checked first.
  t("unknown_action_refused_before_any_host_call",delegate{var h=new Host();var refused=false;try{BackupTaskPolicy92.Operate("install",h,h.C);}catch(ArgumentException){refused=true;}Need(refused&&h.Reads==0&&h.Verifications==0);});
  t("valid_pull_report_retains_verified_status",delegate{var b=BackupTests92.Parse(Pull(),now);Need(b.verified&&!b.stale&&b.bytes==1024&&b.content_files==3);});
  // Three days later the copy is still verified but flagged as stale.
  t("stale_copy_remains_accessible_and_identified",delegate{var b=BackupTests92.Parse(Pull(),now.AddDays(3));Need(b.verified&&b.stale);});
  t("reused_prior_copy_preserved",delegate{var p=BackupTests92.Pull();p["reused"]="PRIOR_R29_R30_COPY";Need(BackupTests92.Parse(p,now).reused_prior_copy);});
  t("negative_bytes_refused",delegate{var p=BackupTests92.Pull();p["bytes"]=-1;Reject(delegate{BackupTests92.Parse(p,now);});});
  // A numeric string has to be refused, which shows the size must be a JSON number.
  t("numeric_string_not_trusted_as_size",delegate{var p=BackupTests92.Pull();p["bytes"]="1024";Reject(delegate{BackupTests92.Parse(p,now);});});
  t("fractional_size_refused",delegate{var p=BackupTests92.Pull();p["bytes"]=12.5;Reject(delegate{BackupTests92.Parse(p,now);});});
  t("private_key_in_archive_refused",delegate{var p=BackupTests92.Pull();p["key_included"]=true;Reject(delegate{BackupTests92.Parse(p,now);});});
  t("path_escape_in_copy_id_refused",delegate{var p=BackupTests92.Pull();p["set"]="../escape";Reject(delegate{BackupTests92.Parse(p,now);});});
  // Moving now back one day places every report timestamp in the future.
  t("future_timestamp_refused",delegate{Reject(delegate{BackupTests92.Parse(BackupTests92.Pull(),now.AddDays(-1));});});
  // The finish time falls before both the start time and the backup creation time.
  t("completion_before_start_refused",delegate{var p=BackupTests92.Pull();p["finished_utc"]="2026-10-24T00:59:00Z";Reject(delegate{BackupTests92.Parse(p,now);});});
  // The start time has no offset.
  t("timezone_required_for_report",delegate{var p=BackupTests92.Pull();p["started_utc"]="2026-10-24T01:05:00";Reject(delegate{BackupTests92.Parse(p,now);});});
  t("wrong_report_schema_refused",delegate{var p=BackupTests92.Pull();p["schema"]="other";Reject(delegate{BackupTests92.Parse(p,now);});});
  t("unverified_report_not_marked_verified",delegate{var p=BackupTests92.Pull();p["status"]="FAILED";Need(!BackupTests92.Parse(p,now).verified);});
  // Null input yields null rather than a report or an exception.
  t("missing_report_is_not_fabricated_success",delegate{string err;DateTimeOffset a,b;Need(BackupTaskPolicy92.Pull(null,now,out err,out a,out b)==null);});
  // A unique temp folder receives a three-line marker file. The folder must count as owned and not
  // blocked until Save(dir, true) marks it blocked, and the finally block deletes the folder
  // recursively.
  t("legacy_owned_folder_marker_supported_on_upgrade",delegate{string dir=Path.Combine(Path.GetTempPath(),"galrilor-marker92-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);try{File.WriteAllText(Path.Combine(dir,"drive-status91.txt"),"galrilor-drive-status91\n182.3.30\nDRIVER_BLOCKED_1275\n");Need(DriveStatus91.IsOwned(dir)&&!DriveStatus91.IsBlocked(dir));DriveStatus91.Save(dir,true);Need(DriveStatus91.IsBlocked(dir));}finally{Directory.Delete(dir,true);}});
  // native_windows_tested is always false, since only the fake host is used.
  File.WriteAllText(path,new JavaScriptSerializer().Serialize(new{schema="galrilor-backup92-tests",status=failures==0?"PASS":"FAIL",native_windows_tested=false,tests=rows}));return failures==0?0:1;}
}
