/*
 * Checks a scheduled task's XML definition against the expected backup identity, runs status,
 * start, pause and resume through the host interface, and turns the JSON copy report into a
 * checked pull summary. Operate verifies the scripts and validates a fresh snapshot first. For a
 * changing action it repeats both checks just before acting, then validates another snapshot
 * afterwards, so the returned task is the post-action readback. Each failed check throws an
 * IOException whose message is an upper-case code, and callers pass that code on. Pull returns the
 * report's start and finish times through out parameters so the caller can compare them with the
 * scheduler's last run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
public static class BackupTaskPolicy92 {
    private const string Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    /// <summary>
    /// Every rule in this class fails this way; Read passes the message through as the error code
    /// because it matches Read's upper-case code pattern.
    /// </summary>
    private static void Need(bool condition,string code){if(!condition)throw new IOException(code);}
    private static XmlNode One(XmlNode node,string xpath,XmlNamespaceManager ns,bool required=true){
        // More than one match always fails, and zero matches fail unless required is false, so a
        // duplicated element cannot hide behind the first one.
        XmlNodeList nodes=node.SelectNodes(xpath,ns);Need(nodes.Count<=1&&(!required||nodes.Count==1),"TASK_IDENTITY_MISMATCH");return nodes.Count==0?null:nodes[0];}
    private static string Text(XmlNode node,string xpath,XmlNamespaceManager ns,string fallback=null){
        // A null fallback makes the element mandatory; any other fallback makes it optional and
        // supplies its default text.
        XmlNode item=One(node,xpath,ns,fallback==null);return item==null?fallback:item.InnerText;}
    private static bool Bool(XmlNode node,string xpath,XmlNamespaceManager ns,bool fallback){
        // Only "true" or "1" count as true, so a missing element yields the fallback and any other
        // text, such as "True", yields false.
        string value=Text(node,xpath,ns,fallback?"true":"false");return value=="true"||value=="1";}
    public static void Validate(BackupTaskSnapshot92 task,BackupContext92 context){
        Need(task!=null && task.Path==context.TaskPath && !String.IsNullOrEmpty(task.Xml) && task.Xml.Length<=65536,"TASK_IDENTITY_MISMATCH");
        // DTDs are refused, external resolution is off and the document is capped at 65536
        // characters, the same limit as the length check above.
        XmlReaderSettings settings=new XmlReaderSettings();settings.DtdProcessing=DtdProcessing.Prohibit;settings.XmlResolver=null;settings.MaxCharactersInDocument=65536;
        XmlDocument xml=new XmlDocument();xml.XmlResolver=null;using(XmlReader reader=XmlReader.Create(new StringReader(task.Xml),settings))xml.Load(reader);
        Need(xml.DocumentElement!=null && xml.DocumentElement.LocalName=="Task" && xml.DocumentElement.NamespaceURI==Ns,"TASK_IDENTITY_MISMATCH");
        XmlNamespaceManager ns=new XmlNamespaceManager(xml.NameTable);ns.AddNamespace("t",Ns);XmlElement root=xml.DocumentElement;
        // The description must equal fixed text ending in the context's SID, so a task registered
        // for another owner fails here.
        Need(Text(root,"t:RegistrationInfo/t:Description",ns)=="Galrilor R31 encrypted backup; owner "+context.Sid,"TASK_IDENTITY_MISMATCH");
        // Exactly one child element is allowed under Principals, so a second principal cannot sit
        // beside the checked one.
        XmlNode principals=One(root,"t:Principals",ns);Need(Enumerable.Count(Enumerable.OfType<XmlElement>(principals.ChildNodes))==1,"TASK_PRINCIPAL_MISMATCH");
        XmlNode principal=One(principals,"t:Principal",ns);Need(context.Matches(Text(principal,"t:UserId",ns)),"TASK_PRINCIPAL_ACCOUNT_MISMATCH");
        Need(Text(principal,"t:LogonType",ns)=="InteractiveToken","TASK_PRINCIPAL_LOGON_MISMATCH");
        // A missing RunLevel counts as LeastPrivilege; any other value is rejected.
        Need(Text(principal,"t:RunLevel",ns,"LeastPrivilege")=="LeastPrivilege","TASK_PRINCIPAL_RUNLEVEL_MISMATCH");
        XmlNode actions=One(root,"t:Actions",ns);Need(Enumerable.Count(Enumerable.OfType<XmlElement>(actions.ChildNodes))==1,"TASK_IDENTITY_MISMATCH");
        XmlAttribute actionContext=actions.Attributes["Context"];XmlAttribute principalId=principal.Attributes["id"];
        // If Actions names a Context, it must equal the id of the single checked principal.
        Need(actionContext==null || (principalId!=null && actionContext.Value==principalId.Value),"TASK_PRINCIPAL_MISMATCH");
        XmlNode exec=One(actions,"t:Exec",ns);Need(BackgroundBackup95.ActionMatches(Text(exec,"t:Command",ns),Text(exec,"t:Arguments",ns),context) && String.Equals(Text(exec,"t:WorkingDirectory",ns),context.Root,StringComparison.OrdinalIgnoreCase),"TASK_IDENTITY_MISMATCH");
        // Exactly two triggers are allowed, and One below requires one of each kind, so they must
        // be one CalendarTrigger and one LogonTrigger.
        XmlNode triggers=One(root,"t:Triggers",ns);Need(Enumerable.Count(Enumerable.OfType<XmlElement>(triggers.ChildNodes))==2,"TASK_TRIGGER_MISMATCH");
        XmlNode day=One(triggers,"t:CalendarTrigger",ns);XmlNode logon=One(triggers,"t:LogonTrigger",ns);DateTimeOffset start;
        // Only the hour and minute of the boundary, in its own offset, are checked; 09:15:30
        // passes and 09:16 fails.
        Need(DateTimeOffset.TryParse(Text(day,"t:StartBoundary",ns),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out start) && start.Hour==9 && start.Minute==15,"TASK_TRIGGER_MISMATCH");
        // The interval must be 1, and exactly one ScheduleBy child is allowed, so no weekly or
        // monthly schedule can sit beside the daily one.
        Need(Text(day,"t:ScheduleByDay/t:DaysInterval",ns)=="1" && Enumerable.Count(Enumerable.OfType<XmlElement>(day.ChildNodes),x=>x.LocalName.StartsWith("ScheduleBy",StringComparison.Ordinal))==1,"TASK_TRIGGER_MISMATCH");
        Need(Bool(day,"t:Enabled",ns,true) && Bool(logon,"t:Enabled",ns,true) && context.Matches(Text(logon,"t:UserId",ns)),"TASK_TRIGGER_MISMATCH");
        // StartWhenAvailable and RunOnlyIfNetworkAvailable default to false and so must be present
        // and true; a missing MultipleInstancesPolicy counts as IgnoreNew.
        XmlNode settings2=One(root,"t:Settings",ns);Need(Bool(settings2,"t:StartWhenAvailable",ns,false) && Bool(settings2,"t:RunOnlyIfNetworkAvailable",ns,false) && Text(settings2,"t:MultipleInstancesPolicy",ns,"IgnoreNew")=="IgnoreNew","TASK_SETTINGS_MISMATCH");
    }
    public static BackupOperation92 Operate(string action,IBackupTask92 host,BackupContext92 context){
        // An unknown action is rejected before the host is touched.
        if(Array.IndexOf(new[]{"status","start","pause","resume"},action)<0)throw new ArgumentException("BACKUP_ACTION_INVALID");
        host.VerifyScripts();BackupTaskSnapshot92 before=host.Snapshot();Validate(before,context);string status="NONE";
        if(action!="status"){host.VerifyScripts();before=host.Snapshot();Validate(before,context);
            // Start is refused when the task is disabled or in state 1; state 4, which Read
            // reports as running, gives ALREADY_RUNNING without calling Run.
            if(action=="start"){Need(before.Enabled && before.State!=1,"SCHEDULE_PAUSED");if(before.State==4)status="ALREADY_RUNNING";else {host.Run();status="REQUESTED";}}
            else{host.Enable(action=="resume");status=action=="resume"?"RESUMED":"PAUSED";}
            // The readback must show the requested result: pause leaves the task disabled and
            // resume leaves it enabled.
            before=host.Snapshot();Validate(before,context);Need(action!="pause" || !before.Enabled,"SCHEDULE_READBACK_FAILED");
            Need(action!="resume" || before.Enabled,"SCHEDULE_READBACK_FAILED");}
        return new BackupOperation92{Task=before,Status=status};}
    public static DateTimeOffset Timestamp(object value){
        // A DateTime with Unspecified kind is rejected because its offset cannot be known.
        if(value is DateTime){DateTime moment=(DateTime)value;Need(moment.Kind!=DateTimeKind.Unspecified,"REPORT_TIME_INVALID");return new DateTimeOffset(moment);}
        string text=value as string;DateTimeOffset parsed;
        // Strings must end in an hh:mm:ss time with up to seven fraction digits and an explicit Z
        // or ±hh:mm offset; "T03:04:05Z" passes and "T03:04:05" fails.
        Need(text!=null && Regex.IsMatch(text,@"T\d{2}:\d{2}:\d{2}(\.\d{1,7})?(Z|[+-]\d{2}:\d{2})$",RegexOptions.CultureInvariant) && DateTimeOffset.TryParse(text,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed),"REPORT_TIME_INVALID");
	return DateTimeOffset.Parse(text,System.Globalization.CultureInfo.InvariantCulture);}
    private static object Field(Dictionary<string,object> data,string name){object value;Need(data.TryGetValue(name,out value),"PULL_REPORT_INVALID");return value;}
    private static long Number(Dictionary<string,object> data,string name){object value=Field(data,name);
	// Only whole numbers that arrive as int or long pass; fractional or string values fail the
	// type check.
	Need(value is int || value is long,"PULL_REPORT_INVALID");return Convert.ToInt64(value,System.Globalization.CultureInfo.InvariantCulture);}
    public static BackupPull32 Pull(string text,DateTimeOffset now,out string error,out DateTimeOffset started,out DateTimeOffset finished){
        // No report text gives null with no error, and Read then reports NEEDS_ATTENTION.
        error=null;started=finished=DateTimeOffset.MinValue;if(text==null)return null;Need(text.Length<=65536,"REPORT_TOO_LARGE");
        var json=new JavaScriptSerializer();json.MaxJsonLength=65536;var data=json.Deserialize<Dictionary<string,object>>(text);
        Need(data!=null && Equals(Field(data,"schema"),"galrilor-offsite31-pull"),"PULL_SCHEMA_MISMATCH");
        // Any status but a verified copy gives an empty, unverified pull; the report's error_code
        // is used only if it is code-shaped, otherwise BACKUP_NEEDS_ATTENTION.
        if(!Equals(Field(data,"status"),"VERIFIED_PC_COPY")){error=data.ContainsKey("error_code") && data["error_code"] is string && Regex.IsMatch((string)data["error_code"],@"\A[A-Z][A-Z0-9_]{0,100}\z")?(string)data["error_code"]:"BACKUP_NEEDS_ATTENTION";return new BackupPull32();}
        string backup=Field(data,"set") as string;string hash=Field(data,"sha256") as string;long bytes=Number(data,"bytes");long files=Number(data,"content_files");
        // Size must be between 1 byte and 12 GiB plus 16 MiB, and key_included must be the JSON
        // literal false, so a missing field or the string "false" fails.
        Need(backup!=null && Regex.IsMatch(backup,@"\Aset-\d{8}T\d{6}Z-[a-f0-9]{12}\z") && hash!=null && Regex.IsMatch(hash,@"\A[a-f0-9]{64}\z") && bytes>0 && bytes<=12L*1024*1024*1024+16L*1024*1024 && files>0 && Equals(Field(data,"key_included"),false),"PULL_REPORT_INVALID");
        DateTimeOffset created=Timestamp(Field(data,"backup_created_utc"));started=Timestamp(Field(data,"started_utc"));finished=Timestamp(Field(data,"finished_utc"));
        // Up to five minutes of clock skew is allowed: with now at 10:00, a finish at 10:04 passes
        // and one at 10:06 fails.
        Need(created<=now.AddMinutes(5) && started<=finished && finished<=now.AddMinutes(5) && created<=finished.AddMinutes(5),"REPORT_CLOCK_INVALID");
        // The copy is stale when it was created more than 48 hours before now, so 49 hours gives
        // STALE in Read; reuse is reported only for the exact marker string.
        object reused;return new BackupPull32{verified=true,set=backup,bytes=bytes,content_files=files,stale=(now-created).TotalHours>48,
            reused_prior_copy=data.TryGetValue("reused",out reused) && Equals(reused,"PRIOR_R29_R30_COPY"),backup_created_utc=created.ToString("o"),finished_utc=finished.ToString("o")};
    }
}
