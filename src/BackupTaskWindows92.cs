/*
 * Drives Windows Task Scheduler through late-bound COM to give BackupTaskPolicy92 live snapshots
 * and control calls, and builds the status record. Read resolves the context, opens the task, runs
 * Operate, then adds the lock-file probe and the last report to pick one overall status. The
 * instance owns the service, folder and task COM objects and releases them in Dispose, and the
 * constructor releases them itself if setup fails. Every failure becomes NEEDS_ATTENTION with a
 * code, except the task-not-found COM error, which becomes NOT_INSTALLED.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
public sealed class BackupTaskWindows92 : IBackgroundTask95, IBackupTask92, IDisposable {
    private readonly BackupContext92 context;private object service;private object folder;private object task;
    private static object Get(object target,string name){return target.GetType().InvokeMember(name,BindingFlags.GetProperty,null,target,null,System.Globalization.CultureInfo.InvariantCulture);}
    /// <summary>
    /// Calls made through InvokeMember arrive with failures wrapped in TargetInvocationException,
    /// which Read unwraps.
    /// </summary>
    private static object Call(object target,string name,params object[] args){return target.GetType().InvokeMember(name,BindingFlags.InvokeMethod|BindingFlags.OptionalParamBinding,null,target,args,System.Globalization.CultureInfo.InvariantCulture);}
    private static void Release(object value){if(value!=null && Marshal.IsComObject(value))Marshal.FinalReleaseComObject(value);}
    public BackupTaskWindows92(BackupContext92 value){context=value;
        try{service=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service",true));Call(service,"Connect",Type.Missing,Type.Missing,Type.Missing,Type.Missing);
            // When the task does not exist, GetTask throws the COM error that Read maps to
            // NOT_INSTALLED.
            folder=Call(service,"GetFolder","\\");task=Call(folder,"GetTask",context.TaskPath);}
        catch{Dispose();throw;}}
    /// <summary>
    /// Each call reads the live properties again, which is what lets Operate check the result after
    /// acting.
    /// </summary>
    public BackupTaskSnapshot92 Snapshot(){return new BackupTaskSnapshot92{Path=Convert.ToString(Get(task,"Path")),Xml=Convert.ToString(Get(task,"Xml")),Enabled=Convert.ToBoolean(Get(task,"Enabled")),State=Convert.ToInt32(Get(task,"State")),LastRun=Convert.ToDateTime(Get(task,"LastRunTime")),NextRun=Convert.ToDateTime(Get(task,"NextRunTime")),Result=Convert.ToInt64(Get(task,"LastTaskResult"))};}
    public void VerifyScripts(){string[][] pinned=new[]{new[]{"Common31.ps1","2bbce045cf6f7d490e9e4ced39cba2b4a299ac9eeee2a3d57c6b1e317016bddb"},new[]{"Pull31.ps1","60995f10b7af00f838e755c68b7784f2653798a50035d676cb47911c75cdcabf"}}; 
        // Each script is checked for links first, then must exist, be at most 1 MiB and hash to
        // its pinned value, or BACKUP_SCRIPT_MISMATCH is thrown.
        foreach(string[] item in pinned){string path=Path.Combine(context.Root,item[0]);SyncEngine171.NoLinks(path);if(!File.Exists(path) || new FileInfo(path).Length>1048576 || SyncEngine171.HashFile(path)!=item[1])throw new IOException("BACKUP_SCRIPT_MISMATCH");}}
    /// <summary>
    /// Run gets one null argument, and the returned object is released at once.
    /// </summary>
    public void Run(){Release(Call(task,"Run",new object[1]));}
    public void SaveOriginal(string xml){string path=Path.Combine(context.Root,"background95-before-"+Guid.NewGuid().ToString("N")+".xml");
        // The GUID name and CreateNew mean an existing file is never overwritten; the text is
        // written as UTF-8 without a byte order mark.
        SyncEngine171.NoLinks(path);using(FileStream stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false))) writer.Write(xml);}
    /// <summary>
    /// The new registration replaces the held task reference, and the old one is released.
    /// </summary>
    public void ReplaceXml(string xml){object replacement=Call(folder,"RegisterTask",context.TaskPath,xml,52,context.Sid,null,3,null);Release(task);task=replacement;}
    public void Enable(bool enabled){task.GetType().InvokeMember("Enabled",BindingFlags.SetProperty,null,task,new object[]{enabled},System.Globalization.CultureInfo.InvariantCulture);}
    public void Dispose(){Release(task);task=null;Release(folder);folder=null;Release(service);service=null;}
    /// <summary>
    /// Years before 2000 map to null, so Read shows no run time instead of a placeholder date.
    /// </summary>
    private static string Date(DateTime value){return value.Year<2000?null:value.ToUniversalTime().ToString("o");}
    public static BackupState32 Read(string action){if(Array.IndexOf(new[]{"status","start","pause","resume"},action)<0)throw new ArgumentException("BACKUP_ACTION_INVALID");BackupState32 state=new BackupState32 {schema="galrilor-backup-center32",status="NEEDS_ATTENTION",operation_status="NONE"};
        // A missing root folder gives NOT_INSTALLED before the scheduler is contacted.
        try{if(Environment.OSVersion.Platform!=PlatformID.Win32NT)throw new PlatformNotSupportedException();BackupContext92 context=BackgroundBackup95.Context();SyncEngine171.NoLinks(context.Root);if(!Directory.Exists(context.Root)){state.status="NOT_INSTALLED";return state;}
            using(BackupTaskWindows92 host=new BackupTaskWindows92(context)){BackupOperation92 operation=BackupTaskPolicy92.Operate(action,host,context);BackupTaskSnapshot92 task=operation.Task;state.task_valid=true;
                // A task counts as enabled only when Enabled is set and its state is not 1; a next
                // run time is shown only for an enabled task.
                state.operation_status=operation.Status;state.task_enabled=task.Enabled && task.State!=1;state.task_running=task.State==4;state.last_run_utc=Date(task.LastRun);
                state.next_run_utc=state.task_enabled?Date(task.NextRun):null;string lockPath=Path.Combine(context.Root,"pull.lock");SyncEngine171.NoLinks(lockPath);
                // While another process holds the lock, opening it with FileShare.None fails with
                // code 32 or 33 in the HResult's low word, which means a transfer is running;
                // other I/O errors propagate.
                if(File.Exists(lockPath)){try{using(FileStream probe=new FileStream(lockPath,FileMode.Open,FileAccess.Read,FileShare.None)){}}catch(IOException exception){int code=exception.HResult & 0xffff;if(code==32 || code==33)state.transfer_running=true;else throw;}}
                string reportPath=Path.Combine(context.Root,"last-pull.json");SyncEngine171.NoLinks(reportPath);string reportText=null;
                if(File.Exists(reportPath)){if(new FileInfo(reportPath).Length>65536)throw new IOException("REPORT_TOO_LARGE");reportText=File.ReadAllText(reportPath,Encoding.UTF8);}
                DateTimeOffset started,finished;string reportError;BackupPull32 pull=BackupTaskPolicy92.Pull(reportText,DateTimeOffset.UtcNow,out reportError,out started,out finished);
                state.pull=pull;state.error_code=reportError;
                    // Correlation is checked only for a verified report, an idle task and a zero
                    // last result; with a start at 09:15:30 and a finish at 09:40, a last run at
                    // 09:14:45 correlates and one at 09:41 does not.
                    if(pull!=null && pull.verified && state.last_run_utc!=null && !state.task_running && !state.transfer_running && task.Result==0){DateTimeOffset run=DateTimeOffset.Parse(state.last_run_utc,System.Globalization.CultureInfo.InvariantCulture);state.scheduler_run_correlated=run>=started.AddSeconds(-60) && run<=finished;}
                // Order of precedence: running, then paused, then a verified report as STALE or
                // READY, otherwise NEEDS_ATTENTION.
                state.status=state.task_running||state.transfer_running?"RUNNING":!state.task_enabled?"PAUSED":pull!=null && pull.verified?(pull.stale?"STALE":"READY"):"NEEDS_ATTENTION";
                if(state.last_run_utc!=null && !state.task_running && task.Result!=0){state.error_code="LAST_SCHEDULER_RUN_FAILED";if(state.status=="READY")state.status="NEEDS_ATTENTION";}
                // A report error replaces the scheduler-failure code set above, though the status
                // downgrade remains.
                if(reportError!=null)state.error_code=reportError;}}
        catch(Exception first){Exception error=first;while(error is TargetInvocationException && error.InnerException!=null)error=error.InnerException;
            if(error is COMException && error.HResult==unchecked((int)0x80070002)){state.status="NOT_INSTALLED";return state;}
            // Code-shaped messages pass through; for any other message only the exception type
            // name is reported.
            state.task_valid=false;state.status="NEEDS_ATTENTION";state.error_code=System.Text.RegularExpressions.Regex.IsMatch(error.Message??"",@"\A[A-Z][A-Z0-9_]{0,100}\z")?error.Message:error.GetType().Name;
            if(action!="status")state.operation_status="FAILED";}
        return state;}
}
