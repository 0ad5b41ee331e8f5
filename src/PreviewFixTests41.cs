/*
 * Checks the preview fixture preparation against a SynchronizationContext that queues callbacks
 * instead of running them, standing in for a UI thread that is blocked waiting. The first case
 * shows that creating a conflict directly posts work to that context and stalls until the queue is
 * pumped. The next two cases show that PreviewSupport41.Prepare finishes with no posts at all,
 * once and over eight rounds. The last case checks that progress checkpoints replace each other
 * and leave no partial or temporary files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class PreviewFixTests41
{
    /// <summary>
    /// Only counts and queues posted callbacks; nothing runs until Pump drains the queue.
    /// </summary>
    private sealed class QueuedContext:SynchronizationContext
    {
        public int Posts;
        public ConcurrentQueue<Action>Pending=new ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback callback,object state){Interlocked.Increment(ref Posts);Pending.Enqueue(delegate{callback(state);});}
    }
    private static void Need(bool value,string name){if(!value)throw new Exception(name);}
    /// <summary>
    /// Polls every 5 ms until the condition holds or time runs out, then checks it once more so a
    /// condition that becomes true at the deadline still counts.
    /// </summary>
    private static bool Wait(Func<bool>ready,int milliseconds)
    {
        DateTime until=DateTime.UtcNow.AddMilliseconds(milliseconds);
        while(!ready()&&DateTime.UtcNow<until)Thread.Sleep(5);
        return ready();
    }
    /// <summary>
    /// Runs queued callbacks on the calling thread, not on the thread that posted them.
    /// </summary>
    private static void Pump(QueuedContext context){Action action;while(context.Pending.TryDequeue(out action))action();}
    public static int Run(string destination)
    {
        var tests=new System.Collections.Generic.List<object>();
        bool all=true;
        Action<string,Action>Case=delegate(string name,Action body)
        {
            try{body();tests.Add(new{name,status="PASS"});}
            catch(Exception x){all=false;tests.Add(new{name,status="FAIL",error=x.Message});}
        };
        Case("prior_fixture_wait_requires_ui_pump_reproduced",delegate
        {
            QueuedContext context=new QueuedContext();
            bool done=false;
            Exception error=null;
            Thread worker=new Thread(delegate()
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try{using(MassalFixture41 fixture=new MassalFixture41()){fixture.Conflict();}done=true;}
                catch(Exception x){error=x;}
            });
            worker.IsBackground=true;
            worker.Start();
            bool queued=Wait(delegate{return context.Posts>0||error!=null||done;},5000);
            // Read before any pumping: the worker must have posted at least once and still be
            // unfinished, which shows it is waiting on the queued context.
            bool reproduced=queued&&context.Posts>0&&!done;
            DateTime release=DateTime.UtcNow.AddSeconds(5);
            // Pumping releases the stalled worker, so the case also proves it then recovers
            // without error.
            while(worker.IsAlive&&DateTime.UtcNow<release){Pump(context);Thread.Sleep(5);}
            Need(reproduced&&done&&error==null,"OLD_BLOCK_NOT_REPRODUCED_OR_RECOVERED");
        });
        Case("fixed_fixture_finishes_without_ui_callbacks",delegate
        {
            QueuedContext context=new QueuedContext();
            Exception error=null;
            bool done=false;
            Thread worker=new Thread(delegate()
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    using(MassalFixture41 fixture=new MassalFixture41())
                    {
                        PreviewSupport41.Prepare(fixture);
                        Need(ConflictStore41.Read(fixture.Pair).Records.Count==1,"CONFLICT_FIXTURE_MISSING");
                    }
                    done=true;
                }
                catch(Exception x){error=x;}
            });
            worker.IsBackground=true;
            worker.Start();
            // Join returning true within 5 seconds together with zero posts shows that Prepare
            // never touched the queued context.
            Need(worker.Join(5000)&&done&&error==null&&context.Posts==0,"FIXED_CONTEXT_BLOCKED");
        });
        Case("eight_fixture_rounds_do_not_capture_persistent_ui_context",delegate
        {
            QueuedContext context=new QueuedContext();
            Exception error=null;
            int count=0;
            Thread worker=new Thread(delegate()
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try{for(int i=0;i<8;i++){using(MassalFixture41 fixture=new MassalFixture41()){PreviewSupport41.Prepare(fixture);count++;}}}
                catch(Exception x){error=x;}
            });
            worker.IsBackground=true;
            worker.Start();
            // Eight fixtures in a row must all finish within 15 seconds, with the context still
            // untouched.
            Need(worker.Join(15000)&&count==8&&context.Posts==0&&error==null,"MULTI_VIEW_FIXTURE_BLOCKED");
        });
        Case("progress_checkpoint_replaced_without_partial_json",delegate
        {
            string folder=Path.Combine(Path.GetTempPath(),"sk41-progress-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                PreviewSupport41.Progress(folder,"prepare_fixture","conflicts",false,false,0);
                PreviewSupport41.Progress(folder,"capture","physical",true,true,7);
                var map=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(Path.Combine(folder,"preview41.progress.json")));
                // The second checkpoint must win, and a folder holding only one file shows that no
                // temporary file was left behind.
                Need((string)map["stage"]=="capture"&&Convert.ToInt32(map["captures_completed"])==7&&Convert.ToBoolean(map["fixture_mode"])&&Directory.GetFiles(folder).Length==1,"CHECKPOINT_INVALID");
            }
            finally{Directory.Delete(folder,true);}
        });
        // Written without a byte-order mark; the flags state that the UI context was simulated and
        // nothing was actually rendered.
        File.WriteAllText(destination,new JavaScriptSerializer().Serialize(new{schema="galrilor-previewfix41-tests",revision="R41.1",status=all?"PASS":"FAIL",queued_ui_context_simulation=true,actual_ui_render=false,tests}),new UTF8Encoding(false));
        return all?0:1;
    }
}
