/*
 * Runs the sync engine against an in-memory cloud and a throwaway local folder, with a fresh
 * fixture for every named test, and writes the pass or fail of each test as JSON to the target
 * path. Each test seeds cloud items through the fixture or writes local files, runs one or more
 * full cycles, and then checks the returned report, the cloud's counters, the pair's journal
 * entries and the bytes on disk. Static engine settings, such as the hash stamp source and the
 * mass-change limit, are swapped in by helper lambdas that restore them in a finally block, so
 * state does not leak from one test into the next. The exit code is 0 only when no test failed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class SyncTests99
{
    /// <summary>
    /// Every check goes through here. A false condition throws, and the run wrapper catches that
    /// and records the test as failed with the full exception text.
    /// </summary>
    static void Need(bool value)
    {
        if (!value) throw new Exception("ASSERTION_FAILED");
    }

    /// <summary>
    /// Field-by-field clone, so an item handed to the engine can be changed without altering the
    /// cloud's stored list, and the reverse.
    /// </summary>
    static SyncItem171 Copy(SyncItem171 n)
    {
        return new SyncItem171 { Id=n.Id, Parent=n.Parent, Name=n.Name, Folder=n.Folder,
            State=n.State, Hash=n.Hash, Version=n.Version, Size=n.Size };
    }

    /// <summary>
    /// Keeps items and file bytes in plain collections. Every mutating call first compares the
    /// caller's last-seen revision with the stored one and bumps a counter that tests read
    /// afterwards. The public flags and hooks let a test inject a queued upload, a refused move, a
    /// move whose reply is lost, or a concurrent edit at the exact moment before a change is
    /// checked.
    /// </summary>
    sealed class Cloud : ISyncTransport171, ISyncMutations99, IRenameTransport182
    {
        /// <summary>
        /// The list starts with the root folder only. Its Id "root" is the RemoteRoot of the
        /// fixture's pair, so removing or trashing this item is how tests take the pair's anchor
        /// away.
        /// </summary>
        public List<SyncItem171> Items = new List<SyncItem171> {
            new SyncItem171 { Id="root", Name="Cloud", Folder=true, State="ready" }
        };
        /// <summary>
        /// Bytes keyed by item Id. Push overwrites the entry for an existing Id, and trashing never
        /// removes it, so a trashed file still has its bytes here.
        /// </summary>
        public Dictionary<string,byte[]> Data = new Dictionary<string,byte[]>();
        /// <summary>
        /// An upload whose name equals this value throws SyncPending100 and stores nothing.
        /// </summary>
        public string PendingName100;
        /// <summary>
        /// Counts only trash calls that succeeded; a call rejected by Guard or by the non-empty
        /// folder check leaves it unchanged.
        /// </summary>
        public int Trashed;
        /// <summary>
        /// Counts every move that was applied to a stored item, including a move whose reply
        /// LostMoveReply113 then throws away.
        /// </summary>
        public int Moved;
        public bool RejectMoves113;
        public bool LostMoveReply113;
        /// <summary>
        /// Runs before the revision check, so a hook that edits a stored item makes Guard see a
        /// concurrent change and reject the move.
        /// </summary>
        public Action BeforeMove113;
        public Action BeforeTrash;
        /// <summary>
        /// Receives the copy that is returned to the caller, not the stored item, so editing it
        /// makes the reply disagree with what the cloud actually holds.
        /// </summary>
        public Action<SyncItem171> FolderResponse108;

        public Task<List<SyncItem171>> Fetch()
        {
            // Returns clones, so the engine works on a snapshot. A test that edits Items
            // afterwards changes only what the next Fetch returns.
            return Task.FromResult(Items.Select(Copy).ToList());
        }

        public Task<SyncItem171> MakeFolder(string parent, string name)
        {
            // New folders get a fresh Guid in 32-digit form as their Id and start in the ready
            // state.
            var n = new SyncItem171
            {
                Id=Guid.NewGuid().ToString("N"), Parent=parent, Name=name,
                Folder=true, State="ready"
            };
            Items.Add(n);
            var copy=Copy(n);
            // The hook runs after the stored item is added, so only the reply can be altered this
            // way, never the cloud's own record.
            if(FolderResponse108!=null) FolderResponse108(copy);
            return Task.FromResult(copy);
        }

        public Task<SyncItem171> Push(string source, string parent, string name, SyncItem171 previous)
        {
            // Checked before anything is built or stored, so a pending upload leaves both Items
            // and Data untouched.
            if(name==PendingName100) throw new SyncPending100("queued");
            // Replacing an existing item keeps its Id and raises its Version by one; a new item
            // starts at version 1. For example, re-uploading a file stored at version 1 yields
            // version 2 with the same Id.
            var n=new SyncItem171
            {
                Id=previous==null?Guid.NewGuid().ToString("N"):previous.Id,
                Parent=parent, Name=name, Hash=SyncEngine171.HashFile(source),
                Size=new FileInfo(source).Length,
                Version=previous==null?1:previous.Version+1, State="ready"
            };
            // Removing by Id before adding keeps one item per Id; the replaced item ends up at the
            // end of the list.
            Items.RemoveAll(x=>x.Id==n.Id);
            Items.Add(n);
            Data[n.Id]=File.ReadAllBytes(source);
            return Task.FromResult(Copy(n));
        }

        public Task Pull(SyncItem171 n, string destination)
        {
            // The Data indexer throws KeyNotFoundException for an Id that has no bytes, such as a
            // folder or an item added to Items directly instead of through RemoteFile113.
            File.WriteAllBytes(destination, Data[n.Id]);
            return Task.FromResult(0);
        }

        private void Guard(SyncItem171 expected)
        {
            // Single throws if the Id is missing. Otherwise the stored item must match the
            // caller's copy on version, hash, parent and name, with a null parent treated as
            // empty, or the call throws REVISION_CHANGED before anything is changed.
            var current=Items.Single(n=>n.Id==expected.Id);
            if(current.Version!=expected.Version || current.Hash!=expected.Hash ||
               (current.Parent??"")!=(expected.Parent??"") || current.Name!=expected.Name)
                throw new IOException("REVISION_CHANGED");
        }

        public Task TrashUnchanged99(SyncItem171 expected)
        {
            // Runs before the guard so that a test can change the stored item and have this very
            // call rejected.
            if(BeforeTrash!=null) BeforeTrash();
            Guard(expected);
            var n=Items.Single(x=>x.Id==expected.Id);
            // Only ready children block, so a folder whose children are already trashed can be
            // trashed. A deletion of a whole tree therefore has to trash the children before their
            // parent.
            if(n.Folder && Items.Any(x=>x.Parent==n.Id && x.State=="ready"))
                throw new IOException("FOLDER_NOT_EMPTY");
            // Marks the item instead of removing it, so Fetch still returns it with state "trash"
            // and its bytes stay in Data.
            n.State="trash";
            Trashed++;
            return Task.FromResult(0);
        }

        public Task<SyncItem171> MoveUnchanged99(SyncItem171 expected,string parent,string name)
        {
            // Checked before the hook and the guard, so a refused move never runs BeforeMove113
            // and never counts.
            if(RejectMoves113) throw new IOException("ACCESS_DENIED_TEST");
            if(BeforeMove113!=null) BeforeMove113();
            Guard(expected);
            var n=Items.Single(x=>x.Id==expected.Id);
            // Only a ready sibling under the same parent with exactly the same name blocks the
            // move. The comparison is ordinal and case-sensitive, and trashed items never block.
            if(Items.Any(x=>x.Id!=n.Id && x.Parent==parent && x.Name==name && x.State=="ready"))
                throw new IOException("DESTINATION_EXISTS");
            n.Parent=parent;
            n.Name=name;
            Moved++;
            // Thrown after the parent, name and counter were already changed, so the cloud holds
            // the new name while the caller sees only a failure.
            if(LostMoveReply113) throw new IOException("RESPONSE_LOST_TEST");
            return Task.FromResult(Copy(n));
        }

        // Goes through MoveUnchanged99, so a rename cannot bypass the parent guard.
        public Task<SyncItem171> RenameUnchanged(SyncItem171 expected, string name)
        {
            return MoveUnchanged99(expected, expected.Parent, name);
        }
    }

    /// <summary>
    /// Owns one temporary local root that is paired to the in-memory cloud's root, together with
    /// the path-to-identity map the engine uses to recognise a local file across moves. The fixture
    /// is disposed after each test, which deletes the whole local tree.
    /// </summary>
    sealed class Fixture : IDisposable
    {
        public SyncPair171 Pair;
        /// <summary>
        /// Eight hex digits of a new Guid keep the root of each fixture apart from any other under
        /// the temp folder.
        /// </summary>
        public string Root = Path.Combine(Path.GetTempPath(),
            "sk99-" + Guid.NewGuid().ToString("N").Substring(0,8));
        public Cloud Remote = new Cloud();
        /// <summary>
        /// Read by the engine's stop callback, so setting it during a cycle, for example from
        /// Progress, asks that running cycle to yield.
        /// </summary>
        public bool Stop100;
        /// <summary>
        /// Passed as Reconcile99 on every cycle, so a test can switch it between cycles.
        /// </summary>
        public bool Enabled = true;
        public Action<string,string,int,int> Progress;
        public IPlaceholders160 Holders;
        /// <summary>
        /// Maps a slash-separated relative path to a local identity string. The engine's identity
        /// callback reads it, and a path missing from the map is reported with an empty identity.
        /// </summary>
        public Dictionary<string,string> Identities = new Dictionary<string,string>();

        public Fixture()
        {
            Directory.CreateDirectory(Root);
            Pair=new SyncPair171 {
                PairId=Guid.NewGuid().ToString("N"), Account="a", Workspace="w",
                RemoteRoot="root", RemoteName="Cloud", LocalRoot=Root, Enabled=true,
                ComputerFolder87=true
            };
            // The marker at the root holds the pair Id; tests read it back to confirm that a
            // failed cycle left it as it was.
            File.WriteAllText(Path.Combine(Root,".galrilor-pair171"),Pair.PairId);
        }

        public string PathOf(string path)
        {
            // Turns a slash path into a path under Root, so "Dok/a.txt" becomes Root followed by
            // Dok and a.txt with the platform separator.
            return Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        public void Write(string path,string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(path)));
            File.WriteAllText(PathOf(path), text);
            // An identity is assigned only on the first write, so rewriting a file keeps its
            // identity and shows up as an edit of the same file. Folders never get one here; tests
            // that need a folder identity set Identities directly.
            if(!Identities.ContainsKey(path)) Identities[path]=Guid.NewGuid().ToString("N");
        }

        public SyncReport171 Cycle()
        {
            // A fresh engine is built for every cycle, so only the pair, the cloud, the
            // placeholder provider and the engine's static caches carry over between cycles. The
            // call blocks until the cycle's task ends.
            return new SyncEngine171(Pair,Remote,()=>{},()=>Stop100,x=>{},path=>{
                // Strips Root and one separator, then converts back to slashes; a path under Root
                // such as Root\one\a.txt becomes "one/a.txt".
                var rel=path.Substring(Root.Length+1).Replace(Path.DirectorySeparatorChar,'/');
                return Identities.ContainsKey(rel)?Identities[rel]:"";
            }){ Reconcile99=Enabled, Progress100=Progress, Placeholders160=Holders }.Cycle().GetAwaiter().GetResult();
        }

        public SyncItem171 RemoteFile113(string id,string name,string text,string parent="root",string state="ready")
        {
            // The hash is the lowercase hex SHA-256 of the UTF-8 text, the same form Sha160
            // produces, so a test can compare it with a hash computed later.
            var bytes=Encoding.UTF8.GetBytes(text);
            string hash;
            using(var sha=SHA256.Create())
                hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
            var n=new SyncItem171 { Id=id, Parent=parent, Name=name, State=state,
                Version=1, Size=bytes.Length, Hash=hash };
            // The stored instance is returned, so a test that changes the returned object changes
            // the cloud directly without any cloud call.
            Remote.Items.Add(n);
            // Data.Add throws on a duplicate Id, so each test must give its cloud files distinct
            // ids.
            Remote.Data.Add(id,bytes);
            return n;
        }

        public SyncItem171 FileNode(string name)
        {
            // Single throws if no item or more than one item has that exact name anywhere in the
            // cloud, trashed ones included, so tests use it only for names that are unique across
            // the whole cloud.
            return Remote.Items.Single(x=>x.Name==name);
        }

        public void Move(string from,string to, bool folder=false)
        {
            // The disk move comes first; the identity keys are then rewritten to match the new
            // paths.
            if(folder) Directory.Move(PathOf(from),PathOf(to));
            else File.Move(PathOf(from),PathOf(to));
            // Matches the path itself and anything below from+"/", so moving "old" to "new"
            // carries "old/a.txt" to "new/a.txt" but leaves "older.txt" alone. ToArray takes the
            // keys first because the loop changes the dictionary.
            foreach(var old in Identities.Keys.Where(x=>x==from || x.StartsWith(from+"/")).ToArray())
            {
                Identities[to + old.Substring(from.Length)]=Identities[old];
                Identities.Remove(old);
            }
        }

        public void Dispose()
        {
            // The recursive delete also removes the marker, any history folder and any hash log
            // written under Root.
            Directory.Delete(Root,true);
        }
    }

    // Stands in for the placeholder provider: an online-only file holds the text
    // "ONLINE:hash" instead of its content.
    sealed class Holders160 : IPlaceholders160
    {
        /// <summary>
        /// Keys compare without regard to letter case, so two spellings of the same path share one
        /// entry.
        /// </summary>
        public readonly Dictionary<string,string> Items=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        public int Created, Freed, Removed;
        public bool IsActive=true;
        /// <summary>
        /// Tests set IsActive to false to report a disconnected provider.
        /// </summary>
        public bool Active { get { return IsActive; } }

        /// <summary>
        /// A path counts as online-only only while it is registered and the file's whole content
        /// still equals the marker text for the registered hash. Any edit, or a file that cannot be
        /// opened, makes it return null. The open shares read, write and delete access, so probing
        /// does not block other users of the file.
        /// </summary>
        public string Online(string path)
        {
            string h;
            if(!Items.TryGetValue(path,out h)) return null;
            try
            {
                using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,
                      FileShare.ReadWrite|FileShare.Delete))
                using(var reader=new StreamReader(stream))
                    return reader.ReadToEnd()=="ONLINE:"+h?h:null;
            }
            catch(IOException) { return null; }
        }

        public void Create(string path,SyncItem171 item)
        {
            // Refuses to overwrite, so creating a placeholder where any file already exists throws
            // EXISTS.
            if(File.Exists(path)) throw new IOException("EXISTS");
            File.WriteAllText(path,"ONLINE:"+item.Hash);
            Items[path]=item.Hash;
            Created++;
        }

        public bool Dehydrate(string path,SyncEntry171 entry)
        {
            // Read-only files and files whose bytes no longer match the journal's hash are left
            // alone and reported false, so only unchanged, synced bytes are ever replaced by a
            // marker.
            if((File.GetAttributes(path)&FileAttributes.ReadOnly)!=0) return false;
            if(SyncEngine171.HashFile(path)!=entry.Hash) return false;
            File.WriteAllText(path,"ONLINE:"+entry.Hash);
            Items[path]=entry.Hash;
            Freed++;
            return true;
        }

        public void Remove(string path,string hash)
        {
            // Only a file that is still online-only may be removed; a hydrated or edited file
            // throws NOT_ONLINE and stays on disk.
            if(Online(path)==null) throw new IOException("NOT_ONLINE");
            File.Delete(path);
            Items.Remove(path);
            Removed++;
        }

        public void Open(string path,byte[] bytes)
        {
            // Unregisters first and then writes the real bytes, so afterwards Online returns null
            // for this path.
            Items.Remove(path);
            File.WriteAllBytes(path,bytes);
        }

        public void Move(string from,string to)
        {
            // Moves the registration after the file itself was moved; the indexer throws
            // KeyNotFoundException if the old path was never registered.
            string h=Items[from];
            Items.Remove(from);
            Items[to]=h;
        }
    }

    // Every continuation is Posted to this context; on a console thread with no message
    // loop the awaits could never resume, so the test pumps its own loop until the task ends.
    sealed class Pump157 : SynchronizationContext
    {
        /// <summary>
        /// Holds posted callbacks with their state in posting order; Run consumes them on its own
        /// thread.
        /// </summary>
        private readonly BlockingCollection<KeyValuePair<SendOrPostCallback,object>> queue=
            new BlockingCollection<KeyValuePair<SendOrPostCallback,object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            // After CompleteAdding, Add throws InvalidOperationException; swallowing it drops
            // continuations that are posted after the awaited task has ended.
            try { queue.Add(new KeyValuePair<SendOrPostCallback,object>(d,state)); }
            catch(InvalidOperationException) { }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // Any synchronous send through this context throws, so only posted continuations are
            // supported.
            throw new NotSupportedException();
        }

        public static T Run<T>(Func<Task<T>> work)
        {
            // The previous context is saved here and put back in the finally block, even when the
            // work throws.
            var saved=SynchronizationContext.Current;
            var pump=new Pump157();
            SynchronizationContext.SetSynchronizationContext(pump);
            try
            {
                // Started on this thread after the pump is installed, so its awaits capture the
                // pump and their continuations come back to the loop below.
                var task=work();
                // This continuation runs on the thread pool rather than through the pump, and
                // ending adding there lets the consuming loop finish once the queue is drained.
                task.ContinueWith(x=>pump.queue.CompleteAdding(),TaskScheduler.Default);
                foreach(var step in pump.queue.GetConsumingEnumerable())
                    step.Key(step.Value);
                // Rethrows the task's exception if it failed, so a broken cycle still fails the
                // test.
                return task.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(saved); }
        }
    }

    public static int Run(string target)
    {
        // One entry per test in the order the tests ran; it becomes the tests array of the JSON
        // report.
        var tests=new List<object>();
        int failed=0;
        Action<string,Action<Fixture>> run=(name,body)=>
        {
            try
            {
                // The fixture is disposed before PASS is recorded, so a cleanup that throws still
                // marks the test as failed.
                using(var f=new Fixture()) body(f);
                tests.Add(new { name, status="PASS" });
            }
            catch(Exception ex)
            {
                failed++;
                // The full exception text, stack included, is kept in the report.
                tests.Add(new { name, status="FAIL", error=ex.ToString() });
            }
        };

        // Excluding "Arsip" before the first cycle means the cloud file under it must not arrive
        // locally, the local file under it must not be uploaded, and nothing may be trashed. The
        // unrelated Lain/x.txt must still be uploaded, which shows the cycle really ran.
        run("excluded157_folder_is_neither_pulled_pushed_nor_trashed", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="arsip",Parent="root",Name="Arsip",Folder=true,State="ready"});
            f.RemoteFile113("a1","cloud.txt","cloud","arsip");
            f.Write("Arsip/lokal.txt","lokal");
            f.Write("Lain/x.txt","x");
            // The folder is excluded only after the files exist on both sides, so the first cycle
            // already sees both of them.
            SyncEngine171.Exclude157(f.Pair,"Arsip");
            f.Cycle();
            Need(!File.Exists(f.PathOf("Arsip/cloud.txt")) &&
                !f.Remote.Items.Any(x=>x.Name=="lokal.txt") && f.Remote.Trashed==0 &&
                f.Remote.Items.Any(x=>x.Name=="x.txt") &&
                f.Remote.Items.Single(x=>x.Id=="a1").State=="ready");
        });

        // After one cycle downloads Foto/a.jpg, the folder is excluded and deleted locally; that
        // local deletion must not trash p1. Including the folder again must bring it back with
        // exactly one download and the same bytes.
        run("excluded157_include_again_downloads_without_trashing_cloud", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="foto",Parent="root",Name="Foto",Folder=true,State="ready"});
            f.RemoteFile113("p1","a.jpg","gambar","foto");
            f.Cycle();
            Need(File.ReadAllText(f.PathOf("Foto/a.jpg"))=="gambar" &&
                SyncEngine171.Unsynced157(f.Pair,"Foto",20).Count==0);
            SyncEngine171.Exclude157(f.Pair,"Foto");
            Directory.Delete(f.PathOf("Foto"),true);
            f.Cycle();
            Need(f.Remote.Trashed==0 && f.Remote.Items.Single(x=>x.Id=="p1").State=="ready" && !Directory.Exists(f.PathOf("Foto")));
            SyncEngine171.Include157(f.Pair,"Foto");
            var r=f.Cycle();
            Need(r.Downloaded==1 && File.ReadAllText(f.PathOf("Foto/a.jpg"))=="gambar" && f.Remote.Trashed==0);
        });

        // Unsynced157 with a limit of 20 must list nothing right after a sync, then list both the
        // edited file and the new one under Dok.
        run("unsynced157_reports_local_changes_and_new_files", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="d",Parent="root",Name="Dok",Folder=true,State="ready"});
            f.RemoteFile113("d1","a.txt","asli","d");
            f.Cycle();
            Need(SyncEngine171.Unsynced157(f.Pair,"Dok",20).Count==0);
            File.WriteAllText(f.PathOf("Dok/a.txt"),"ubah");
            f.Write("Dok/baru.txt","baru");
            var list=SyncEngine171.Unsynced157(f.Pair,"Dok",20);
            // Count alone would pass for one changed file plus one new file misreported.
            Need(list.Count==2 && list.Contains("Dok/a.txt") && list.Contains("Dok/baru.txt"));
        });

        // Runs a cycle with Parallel157 set to 4 under the pump, so all continuations run on one
        // thread. Nine downloads plus seven uploads give 16 file entries in the journal, and a
        // second run must find all 16 unchanged with no transfers.
        run("parallel157_matches_sequential_result", f =>
        {
            for(int i=0;i<9;i++) f.RemoteFile113("r"+i,"cloud"+i+".txt","isi "+i);
            for(int i=0;i<7;i++) f.Write("lokal"+i+".txt","lokal "+i);
            // The same delegate is run twice; each call builds its own engine, so only the pair
            // and the cloud carry over.
            Func<Task<SyncReport171>> go=()=>new SyncEngine171(f.Pair,f.Remote,()=>{},()=>false,x=>{},path=>{
                var rel=path.Substring(f.Root.Length+1).Replace(Path.DirectorySeparatorChar,'/');
                return f.Identities.ContainsKey(rel)?f.Identities[rel]:"";
            }){ Reconcile99=true, Parallel157=4 }.Cycle();
            var a=Pump157.Run(go);
            Need(a.Downloaded==9 && a.Uploaded==7 && a.Attention==0 && f.Pair.Entries.Count(e=>!e.Folder)==16);
            for(int i=0;i<9;i++)
                Need(File.ReadAllText(f.PathOf("cloud"+i+".txt"))=="isi "+i);
            var b=Pump157.Run(go);
            Need(b.Downloaded==0 && b.Uploaded==0 && b.Unchanged==16);
        });

        // --- Online-only files ------------------------------------------

        // Installs the stamp source for one test and clears the hash cache
        // before and after, so no cached state leaks between tests.
        Action<Func<string,DateTime,string>,Action> stamped159=(stamp,body)=>
        {
            var saved=SyncEngine171.Stamp159;
            // Cleared before the new source is installed, so no hash cached under the previous
            // source can be reused.
            SyncEngine171.ForgetHashes159();
            SyncEngine171.Stamp159=stamp;
            try { body(); }
            finally { SyncEngine171.Stamp159=saved; SyncEngine171.ForgetHashes159(); }
        };

        // Turns on both streaming flags and installs a fresh provider. Fixture.Cycle reads
        // f.Holders on every cycle, so the provider stays in use for the rest of the test.
        Func<Fixture,Holders160> stream160=f=>
        {
            var h=new Holders160();
            f.Holders=h;
            f.Pair.Streaming160=true;
            f.Pair.Registered160=true;
            return h;
        };

        // Two new cloud files, one of them nested, must become placeholders with no download and
        // two journal entries marked online-only. A second cycle must count both as unchanged and
        // must not create them again.
        run("stream160_new_cloud_files_become_online_only_without_download", f =>
        {
            var h=stream160(f);
            f.Remote.Items.Add(new SyncItem171{Id="d",Parent="root",Name="Dok",Folder=true,State="ready"});
            f.RemoteFile113("a","a.txt","isi a");
            f.RemoteFile113("b","b.txt","isi b","d");
            var rep=f.Cycle();
            Need(rep.Downloaded==0 && rep.Online160==2 && h.Created==2 &&
                 h.Online(f.PathOf("a.txt"))!=null && h.Online(f.PathOf("Dok/b.txt"))!=null &&
                 f.Pair.Entries.Count(e=>e.Online160)==2 && rep.Attention==0);
            // A second cycle must not create the same placeholder again.
            var again=f.Cycle();
            Need(again.Downloaded==0 && again.Uploaded==0 && again.Online160==2 && again.Unchanged==2 && h.Created==2);
            // The cloud copies stay intact.
            Need(f.Remote.Trashed==0);
        });

        // Pinning "Foto" makes its file download with real bytes, while b.txt at the root becomes
        // the only placeholder.
        run("stream160_kept_folder_is_downloaded", f =>
        {
            var h=stream160(f);
            f.Pair.Pinned160=new System.Collections.Generic.List<string>{"Foto"};
            f.Remote.Items.Add(new SyncItem171{Id="foto",Parent="root",Name="Foto",Folder=true,State="ready"});
            f.RemoteFile113("p","a.jpg","gambar","foto");
            f.RemoteFile113("q","b.txt","teks","root");
            var rep=f.Cycle();
            Need(rep.Downloaded==1 && File.ReadAllText(f.PathOf("Foto/a.jpg"))=="gambar" &&
                 h.Online(f.PathOf("b.txt"))!=null && rep.Online160==1);
        });

        // After one streaming cycle, turning the mode off must download b.txt with real bytes,
        // remove the placeholder exactly once and leave no journal entry marked online-only.
        run("stream160_mirror_again_downloads_over_placeholders", f =>
        {
            var h=stream160(f);
            f.RemoteFile113("q","b.txt","teks");
            f.Cycle();
            Need(h.Online(f.PathOf("b.txt"))!=null);
            // Turning the mode off hydrates and drops the marker.
            f.Pair.Streaming160=false;
            var rep=f.Cycle();
            Need(rep.Downloaded==1 && File.ReadAllText(f.PathOf("b.txt"))=="teks" &&
                 h.Removed==1 && rep.Online160==0 &&
                 f.Pair.Entries.All(e=>!e.Online160));
        });

        // A cloud change to an online-only file replaces the placeholder
        // without downloading the new bytes.
        run("stream160_cloud_change_refreshes_placeholder_without_download", f =>
        {
            // The cloud item is edited in place through the returned instance: version 2, a new
            // size, the hash of the new bytes and new stored data. The placeholder must then carry
            // the new hash with no download, after one removal and a second creation.
            var h=stream160(f);
            var n=f.RemoteFile113("q","b.txt","v1");
            f.Cycle();
            var v2=Encoding.UTF8.GetBytes("versi dua");
            n.Version=2;
            n.Size=v2.Length;
            n.Hash=Sha160(v2);
            f.Remote.Data["q"]=v2;
            var rep=f.Cycle();
            Need(rep.Downloaded==0 && h.Online(f.PathOf("b.txt"))==n.Hash &&
                 f.Pair.Entries.Single(e=>e.Path=="b.txt").Version==2 &&
                 h.Removed==1 && h.Created==2);
        });

        // Opening the placeholder with the same bytes it stands for must give an unchanged cycle
        // that clears the online flag, and a real edit afterwards must upload version 2 with the
        // edited bytes.
        run("stream160_opened_file_edit_is_uploaded", f =>
        {
            var h=stream160(f);
            f.RemoteFile113("q","b.txt","asli");
            f.Cycle();
            // Hydration rewrites the attributes, so clearing the placeholder flag must not
            // count as a local edit.
            h.Open(f.PathOf("b.txt"),Encoding.UTF8.GetBytes("asli"));
            var rep=f.Cycle();
            Need(rep.Uploaded==0 && rep.Unchanged==1 && !f.Pair.Entries.Single(e=>e.Path=="b.txt").Online160);
            File.WriteAllText(f.PathOf("b.txt"),"diubah");
            var up=f.Cycle();
            Need(up.Uploaded==1 && f.FileNode("b.txt").Version==2 &&
                 Encoding.UTF8.GetString(f.Remote.Data["q"])=="diubah");
        });

        // Five placeholders go through two cycles; every cloud file must still be at version 1,
        // and no stored bytes may begin with the marker text.
        run("stream160_online_bytes_are_never_uploaded", f =>
        {
            stream160(f);
            for(int i=0;i<5;i++) f.RemoteFile113("x"+i,"f"+i+ ".txt","isi "+i);
            f.Cycle();
            f.Cycle();
            Need(f.Remote.Items.Where(x=>!x.Folder).All(x=>x.Version==1) &&
                 f.Remote.Data.Values.All(b=>!Encoding.UTF8.GetString(b).StartsWith("ONLINE:")));
        });

        // Deleting the placeholder must trash the cloud file through the same path as deleting a
        // real file.
        run("stream160_deleting_online_file_moves_cloud_copy_to_trash", f =>
        {
            stream160(f);
            f.RemoteFile113("q","b.txt","isi");
            f.Cycle();
            File.Delete(f.PathOf("b.txt"));
            var rep=f.Cycle();
            Need(rep.DeletedCloud99==1 && f.FileNode("b.txt").State=="trash");
        });

        // With the provider reporting itself inactive, a missing placeholder must raise attention
        // instead of a cloud deletion, and the cloud file must stay ready.
        run("stream160_disconnected_provider_never_trashes", f =>
        {
            var h=stream160(f);
            f.RemoteFile113("q","b.txt","isi");
            f.Cycle();
            h.IsActive=false;
            File.Delete(f.PathOf("b.txt"));
            var rep=f.Cycle();
            Need(rep.DeletedCloud99==0 && f.Remote.Trashed==0 && rep.Attention>0 &&
                 f.FileNode("b.txt").State=="ready");
        });

        // All 120 placeholders disappear at once. Nothing may be trashed, attention must be
        // raised, and the notes must stay at 80 or fewer instead of one for each file.
        run("stream160_mass_disappearance_is_held", f =>
        {
            stream160(f);
            for(int i=0;i<120;i++) f.RemoteFile113("m"+i,"m"+i+".txt","isi "+i);
            f.Cycle();
            foreach(var path in Directory.GetFiles(f.Root,"m*.txt")) File.Delete(path);
            var rep=f.Cycle();
            Need(f.Remote.Trashed==0 && rep.Attention>0 && rep.Notes.Count<=80);
        });

        // Trashing the cloud file must delete the local placeholder, and the history folder must
        // be absent or empty.
        run("stream160_cloud_trash_removes_placeholder_without_history", f =>
        {
            stream160(f);
            f.RemoteFile113("q","b.txt","isi");
            f.Cycle();
            f.FileNode("b.txt").State="trash";
            var rep=f.Cycle();
            // A placeholder holds no bytes, so removing it needs no history copy.
            Need(rep.DeletedLocal99==1 && !File.Exists(f.PathOf("b.txt")) &&
                 (!Directory.Exists(f.PathOf(".galrilor-history")) ||
                  Directory.GetFileSystemEntries(f.PathOf(".galrilor-history")).Length==0));
        });

        // The four files are synced as normal bytes first; streaming is turned on only afterwards.
        // The free-space request must replace a.txt and b.txt with placeholders, keep the
        // read-only c.txt and the pinned Simpan/d.txt, and leave the request list empty.
        run("stream160_free_space_skips_read_only_and_kept_files", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="k",Parent="root",Name="Simpan",Folder=true,State="ready"});
            f.Write("a.txt","a");
            f.Write("b.txt","b");
            f.Write("c.txt","c");
            f.Write("Simpan/d.txt","d");
            f.Cycle();
            var h=stream160(f);
            f.Pair.Pinned160=new System.Collections.Generic.List<string>{"Simpan"};
            f.Pair.Free160=new System.Collections.Generic.List<string>{""};
            // The read-only attribute is removed right after the cycle, so that the recursive
            // delete in Dispose is not blocked by a read-only file.
            File.SetAttributes(f.PathOf("c.txt"),FileAttributes.ReadOnly);
            var rep=f.Cycle();
            File.SetAttributes(f.PathOf("c.txt"),FileAttributes.Normal);
            Need(rep.Freed160==2 && h.Online(f.PathOf("a.txt"))!=null && h.Online(f.PathOf("b.txt"))!=null &&
                 File.ReadAllText(f.PathOf("c.txt"))=="c" &&
                 File.ReadAllText(f.PathOf("Simpan/d.txt"))=="d" &&
                 f.Pair.Free160.Count==0 && f.Remote.Trashed==0);
            // Freeing bytes never flags anything for upload.
            var again=f.Cycle();
            Need(again.Uploaded==0 && again.Online160==2 && f.Remote.Trashed==0);
        });

        // Arsip is pinned for one cycle and then moved from the pinned list to the free list, so
        // only Arsip/a.txt must be freed and lain.txt keeps its bytes.
        run("stream160_unchecking_a_folder_frees_only_that_folder", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="x",Parent="root",Name="Arsip",Folder=true,State="ready"});
            f.Write("Arsip/a.txt","a");
            f.Write("lain.txt","l");
            f.Cycle();
            var h=stream160(f);
            f.Pair.Pinned160=new System.Collections.Generic.List<string>{"Arsip"};
            f.Cycle();
            f.Pair.Pinned160.Clear();
            f.Pair.Free160=new System.Collections.Generic.List<string>{"Arsip"};
            var rep=f.Cycle();
            Need(rep.Freed160==1 && h.Online(f.PathOf("Arsip/a.txt"))!=null &&
                 File.ReadAllText(f.PathOf("lain.txt"))=="l");
        });

        run("stream160_renamed_online_file_moves_in_cloud_without_download", f =>
        {
            var h=stream160(f);
            f.RemoteFile113("q","b.txt","isi");
            // The file reaches the local folder from the cloud rather than through Write, so its
            // identity is set here by hand for the engine to recognise it after the move.
            f.Identities["b.txt"]="id-b";
            f.Cycle();
            // One cloud request renames the file; it is not deleted and recreated.
            f.Move("b.txt","c.txt");
            // The provider's registration has to follow the move as well, or Online would no
            // longer recognise the renamed placeholder.
            h.Move(f.PathOf("b.txt"),f.PathOf("c.txt"));
            var rep=f.Cycle();
            // The rename must keep cloud Id "q", trash nothing, download nothing, and leave c.txt
            // online-only.
            Need(rep.Renamed182==1 && f.FileNode("c.txt").Id=="q" &&
                 f.Remote.Trashed==0 && rep.Downloaded==0 && h.Online(f.PathOf("c.txt"))!=null);
        });

        // The if covers only the next run call, so on other platforms this test is not recorded at
        // all.
        if(Environment.OSVersion.Platform==PlatformID.Win32NT)
        run("nolinks163_junction_is_refused_after_cache_window", f =>
        {
            var real=f.PathOf("echt");
            var outside=f.Root+"-ziel";
            Directory.CreateDirectory(real);
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(real,"a.txt"),"x");
            try
            {
                // The first check runs while echt is still an ordinary folder holding a normal
                // file.
                SyncEngine171.NoLinks(Path.Combine(real,"a.txt"));
                Directory.Delete(real,true);
                // Replaces the folder with a junction that points outside Root; cmd.exe comes from
                // the system folder.
                var info=new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"cmd.exe"),
                    "/c mklink /J \""+real+"\" \""+outside+"\"");
                info.UseShellExecute=false;
                info.CreateNoWindow=true;
                using(var process=Process.Start(info))
                {
                    process.WaitForExit();
                    // Without a junction there is nothing to check.
                    if(process.ExitCode!=0) return;
                }
                // Waits a little over two seconds after the first check before checking again
                // through the junction.
                Thread.Sleep(2100);
                bool refused=false;
                // A new path under the junction must now be refused with an IOException.
                try { SyncEngine171.NoLinks(Path.Combine(real,"b.txt")); }
                catch(IOException) { refused=true; }
                Need(refused);
                SyncEngine171.ForgetLinkChecks163();
                refused=false;
                // After the link checks are forgotten, the junction itself must be refused as
                // well.
                try { SyncEngine171.NoLinks(real); }
                catch(IOException) { refused=true; }
                Need(refused);
            }
            finally
            {
                // Each cleanup step catches its own IOException so that one failure does not skip
                // the other. The junction is deleted without recursion and its target separately.
                try { if(Directory.Exists(real)) Directory.Delete(real); }
                catch(IOException) { }
                try { Directory.Delete(outside,true); }
                catch(IOException) { }
            }
        });

        // --- Hash cache --------------------------------------------------

        run("hash159_reuses_hash_while_stamp_is_unchanged", f =>
        {
            // With a stamp that never changes, two lookups must read the file once and return the
            // same hash as a direct HashFile.
            stamped159((path,now)=>"fixed",()=>
            {
                f.Write("a.txt","isi");
                var path=f.PathOf("a.txt");
                var reads=SyncEngine171.HashReads159;
                var first=SyncEngine171.HashCached159(path);
                var second=SyncEngine171.HashCached159(path);
                Need(first==SyncEngine171.HashFile(path) && second==first &&
                     SyncEngine171.HashReads159-reads==1);
            });
        });

        run("hash159_reads_again_when_stamp_changes", f =>
        {
            int n=0;
            // Integer division makes the stamp advance every second call: calls 0 and 1 give "v0",
            // calls 2 and 3 give "v1". Across the rewrite the test requires exactly two reads in
            // all.
            stamped159((path,now)=> "v"+(n++/2),()=>
            {
                f.Write("a.txt","satu");
                var path=f.PathOf("a.txt");
                var reads=SyncEngine171.HashReads159;
                SyncEngine171.HashCached159(path);
                // A rewrite that settles gets a new stamp and is read again.
                File.WriteAllText(path,"dua");
                var after=SyncEngine171.HashCached159(path);
                Need(after==SyncEngine171.HashFile(path) &&
                     SyncEngine171.HashReads159-reads==2);
            });
        });

        run("hash159_unstable_stamp_is_never_cached", f =>
        {
            int n=0;
            // A still-changing file must be read every time until it settles,
            // or a half-written file would get a hash of the wrong bytes.
            stamped159((path,now)=>"v"+(n++),()=>
            {
                f.Write("a.txt","x");
                var path=f.PathOf("a.txt");
                var reads=SyncEngine171.HashReads159;
                SyncEngine171.HashCached159(path);
                SyncEngine171.HashCached159(path);
                SyncEngine171.HashCached159(path);
                // Three lookups with a stamp that differs on every call must cause three reads.
                Need(SyncEngine171.HashReads159-reads==3);
            });
        });

        // A null stamp means no cache entry can be used, so two lookups must give two reads.
        run("hash159_null_stamp_always_reads", f =>
        {
            stamped159((path,now)=>null,()=>
            {
                f.Write("a.txt","x");
                var path=f.PathOf("a.txt");
                var reads=SyncEngine171.HashReads159;
                SyncEngine171.HashCached159(path);
                SyncEngine171.HashCached159(path);
                Need(SyncEngine171.HashReads159-reads==2);
            });
        });

        run("hash159_cycle_reads_only_changed_files", f =>
        {
            // The stamp follows the content, so only a real change invalidates the cache.
            stamped159((path,now)=>File.Exists(path)?File.ReadAllText(path):null,()=>
            {
                for(int i=0;i<5;i++) f.Write("f"+i+".txt","isi "+i);
                var first=f.Cycle();
                // All five files are new, so the first cycle uploads each of them.
                Need(first.Uploaded==5);
                // Nothing changed, so no file is read again.
                var reads=SyncEngine171.HashReads159;
                var second=f.Cycle();
                Need(second.Unchanged==5 && second.Uploaded==0 &&
                     SyncEngine171.HashReads159-reads==0);
                // One changed file: at most two reads for it, none for the rest.
                f.Write("f2.txt","berubah");
                reads=SyncEngine171.HashReads159;
                var third=f.Cycle();
                var extra=SyncEngine171.HashReads159-reads;
                Need(third.Uploaded==1 && third.Unchanged==4 &&
                     extra>=1 && extra<=2 &&
                     f.FileNode("f2.txt").Version==2);
            });
        });

        // The cache saved to the log file and loaded back after ForgetHashes159 must answer the
        // next lookup with no read at all.
        run("hash160_saved_cache_survives_restart", f =>
        {
            stamped159((path,now)=>"fixed",()=>
            {
                f.Write("a.txt","isi");
                var path=f.PathOf("a.txt");
                var log=f.PathOf(".galrilor-hash160.txt");
                SyncEngine171.HashCached159(path);
                SyncEngine171.SaveHashes160(log);
                // A fresh process only has the file to start from.
                SyncEngine171.ForgetHashes159();
                SyncEngine171.LoadHashes160(log);
                var reads=SyncEngine171.HashReads159;
                Need(SyncEngine171.HashCached159(path)==SyncEngine171.HashFile(path) &&
                     SyncEngine171.HashReads159==reads);
            });
        });

        run("hash160_load_ignores_bad_lines", f =>
        {
            stamped159((path,now)=>"fixed",()=>
            {
                f.Write("a.txt","isi");
                var path=f.PathOf("a.txt");
                var log=f.PathOf(".galrilor-hash160.txt");
                // Each of the four lines is malformed in one way: a hash field made of 64 'z'
                // characters, a three-character hash, an empty first field, or a relative path.
                // The single required read shows that none of them was used for the real path.
                File.WriteAllText(log,
                    "fixed\t"+new string('z',64)+"\t"+path+"\n"+
                    "fixed\tabc\t"+path+"\n"+
                    "\tfixed\t"+path+"\n"+
                    "fixed\t"+new string('a',64)+"\trelative.txt\n");
                SyncEngine171.LoadHashes160(log);
                var reads=SyncEngine171.HashReads159;
                Need(SyncEngine171.HashCached159(path)==SyncEngine171.HashFile(path) &&
                     SyncEngine171.HashReads159==reads+1);
            });
        });

        // Windows-only, like the junction test; other platforms skip it entirely.
        if(Environment.OSVersion.Platform==PlatformID.Win32NT)
        run("hash159_real_stamp_waits_for_recent_change", f =>
        {
            // The real stamp, no override.
            f.Write("a.txt","x");
            var path=f.PathOf("a.txt");
            // Written moments ago, so the stamp is refused until the change has settled.
            Need(FileStamp159.Read(path,DateTime.UtcNow)==null);
            // A "now" one minute ahead treats the write as settled; two such reads must agree.
            var settled=FileStamp159.Read(path,DateTime.UtcNow.AddMinutes(1));
            Need(settled!=null && settled==FileStamp159.Read(path,DateTime.UtcNow.AddMinutes(1)));
            // A real rewrite must change the stamp; otherwise the
            // cache could answer with a stale hash.
            System.Threading.Thread.Sleep(100);
            File.WriteAllText(path,"y");
            var rewritten=FileStamp159.Read(path,DateTime.UtcNow.AddMinutes(1));
            Need(rewritten!=null && rewritten!=settled);
            // A folder has no stamp; it must be read every cycle.
            Need(FileStamp159.Read(f.Root,DateTime.UtcNow.AddMinutes(1))==null);
        });

        // --- Collision-safe restore tests ---------------------------------

        run("duplicate_active_names_keep_both_ids_bytes_and_versions", f =>
        {
            // Two ready files share one name. Both must download; the first keeps its name, and
            // the second is renamed exactly once in the cloud with " (salinan " in its name,
            // keeping its Id, version 1 and its own bytes.
            f.RemoteFile113("a","video.mp4","first");
            f.RemoteFile113("b","video.mp4","second");
            var report=f.Cycle();
            Need(report.Downloaded==2 && report.Attention==0 &&
                f.Remote.Moved==1 && f.Remote.Trashed==0 &&
                f.Remote.Items.Single(x=>x.Id=="a").Name=="video.mp4");
            var copy=f.Remote.Items.Single(x=>x.Id=="b");
            Need(copy.Name.Contains(" (salinan ") && copy.Version==1 &&
                File.ReadAllText(f.PathOf(copy.Name))=="second" &&
                File.ReadAllText(f.PathOf("video.mp4"))=="first");
        });

        // Names that differ only in case cannot both exist in one Windows folder, so after the
        // cycle the cloud file names must be distinct when case is ignored.
        run("case_only_duplicates_get_distinct_windows_names", f =>
        {
            f.RemoteFile113("b","SCREEN.mp4","b");
            f.RemoteFile113("a","screen.mp4","a");
            var report=f.Cycle();
            Need(report.Downloaded==2 && report.Attention==0 &&
                f.Remote.Items.Where(x=>!x.Folder).Select(x=>x.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count()==2);
        });

        // A second cycle after a duplicate rename must change nothing: no transfers, both files
        // unchanged, still one move, and every name in the same order.
        run("repeat_cycle_keeps_names_and_does_not_reupload", f =>
        {
            f.RemoteFile113("a","x.txt","a");
            f.RemoteFile113("b","x.txt","b");
            f.Cycle();
            var names=f.Remote.Items.Select(x=>x.Name).ToArray();
            var second=f.Cycle();
            Need(second.Uploaded==0 && second.Downloaded==0 && second.Unchanged==2 &&
                f.Remote.Moved==1 && names.SequenceEqual(f.Remote.Items.Select(x=>x.Name)));
        });

        // A new cloud file with the same name as a journaled file must be downloaded under another
        // name; the journaled file keeps both its name and its local bytes.
        run("existing_journal_identity_retains_original_name", f =>
        {
            f.Write("keep.txt","original");
            f.Cycle();
            var original=f.FileNode("keep.txt").Id;
            f.RemoteFile113("000","keep.txt","another");
            var report=f.Cycle();
            Need(f.Remote.Items.Single(x=>x.Id==original).Name=="keep.txt" &&
                File.ReadAllText(f.PathOf("keep.txt"))=="original" &&
                report.Downloaded==1 && f.Remote.Trashed==0);
        });

        // A trashed item with the same name as a live one must not count as a duplicate, so no
        // rename takes place and the live bytes arrive.
        run("untracked_trash_does_not_shadow_live_file", f =>
        {
            f.RemoteFile113("old","same.txt","old","root","trash");
            f.RemoteFile113("new","same.txt","new");
            var report=f.Cycle();
            Need(report.Downloaded==1 && report.Attention==0 &&
                File.ReadAllText(f.PathOf("same.txt"))=="new" &&
                f.Remote.Moved==0 && f.Remote.Trashed==0);
        });

        // Two untracked tombstones whose names differ only in case, in states "trash" and
        // "deleted", must neither be downloaded nor stop the unrelated upload.
        run("multiple_untracked_tombstones_do_not_abort_sync", f =>
        {
            f.RemoteFile113("old1","same.txt","old","root","trash");
            f.RemoteFile113("old2","SAME.txt","old","root","deleted");
            f.Write("unrelated.txt","local");
            var report=f.Cycle();
            Need(report.Uploaded==1 && report.Attention==0 && report.Downloaded==0 &&
                f.Remote.Moved==0);
        });

        // The journaled file is trashed in the cloud while a new ready file takes its name. The
        // local bytes and the journal's Id must be kept, with exactly one attention item, while
        // other.txt still uploads.
        run("tracked_tombstone_and_replacement_keep_local_untouched", f =>
        {
            f.Write("same.txt","original");
            f.Cycle();
            var first=f.FileNode("same.txt");
            first.State="trash";
            f.RemoteFile113("replacement","same.txt","replacement");
            f.Write("other.txt","ok");
            var report=f.Cycle();
            Need(report.Attention==1 && report.Uploaded==1 && report.DeletedLocal99==0 &&
                f.Remote.Trashed==0 && File.ReadAllText(f.PathOf("same.txt"))=="original" &&
                f.Pair.Entries.Single(x=>x.Path=="same.txt").Id==first.Id);
        });

        // Folders "Docs" and "docs" collide on Windows; d2 is renamed, and each same.txt must land
        // under its own folder with its own bytes.
        run("duplicate_folder_names_keep_descendants_with_correct_ids", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="d1",Parent="root",Name="Docs",Folder=true,State="ready"});
            f.Remote.Items.Add(new SyncItem171{Id="d2",Parent="root",Name="docs",Folder=true,State="ready"});
            f.RemoteFile113("a","same.txt","first","d1");
            f.RemoteFile113("b","same.txt","second","d2");
            var report=f.Cycle();
            var renamed=f.Remote.Items.Single(x=>x.Id=="d2");
            Need(report.Downloaded==2 && report.Attention==0 &&
                File.ReadAllText(f.PathOf("Docs/same.txt"))=="first" &&
                File.ReadAllText(f.PathOf(renamed.Name+"/same.txt"))=="second");
        });

        // A trashed folder with the same name must not shadow the live one: only the live file
        // downloads and nothing is renamed.
        run("trash_folder_does_not_hide_live_same_name_tree", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="old",Parent="root",Name="Docs",Folder=true,State="trash"});
            f.Remote.Items.Add(new SyncItem171{Id="live",Parent="root",Name="Docs",Folder=true,State="ready"});
            f.RemoteFile113("a","same.txt","old","old");
            f.RemoteFile113("b","same.txt","new","live");
            var report=f.Cycle();
            Need(report.Downloaded==1 && report.Attention==0 && f.Remote.Moved==0 &&
                File.ReadAllText(f.PathOf("Docs/same.txt"))=="new");
        });

        // Every move is refused. The colliding same.txt must get no journal entry and keep its
        // local edit, while the unrelated upload and download still finish.
        run("rename_permission_denied_isolates_only_ambiguous_path", f =>
        {
            f.RemoteFile113("a","same.txt","a");
            f.RemoteFile113("b","same.txt","b");
            f.Remote.RejectMoves113=true;
            f.Write("same.txt","local edit");
            f.Write("other.txt","local");
            f.RemoteFile113("c","cloud.txt","cloud");
            var report=f.Cycle();
            Need(report.Attention>0 && report.Uploaded==1 &&
                report.Downloaded==1 && File.ReadAllText(f.PathOf("same.txt"))=="local edit" &&
                f.Remote.Trashed==0 && f.Remote.Moved==0 &&
                f.Pair.Entries.All(x=>x.Path!="same.txt"));
        });

        // Enabled false turns off Reconcile99, so the case-only duplicates must raise exactly one
        // attention item without any move or trash, while safe.txt still uploads.
        run("capability_absent_does_not_guess_or_mutate_conflicts", f =>
        {
            f.Enabled=false;
            f.RemoteFile113("a","same.txt","a");
            f.RemoteFile113("b","SAME.txt","b");
            f.Write("safe.txt","ok");
            var report=f.Cycle();
            Need(report.Uploaded==1 && report.Attention==1 && f.Remote.Moved==0 &&
                f.Remote.Trashed==0);
        });

        // The first cycle's move reaches the cloud but its reply is lost, so nothing downloads.
        // The next cycle must see the rename already done: Moved stays 1, both files download, and
        // Data still holds just two entries, so nothing was uploaded again.
        run("lost_rename_reply_reconciles_next_cycle_without_duplicate", f =>
        {
            f.RemoteFile113("a","x.txt","a");
            f.RemoteFile113("b","x.txt","b");
            f.Remote.LostMoveReply113=true;
            var first=f.Cycle();
            Need(first.Attention>0 && first.Downloaded==0);
            f.Remote.LostMoveReply113=false;
            var second=f.Cycle();
            Need(second.Downloaded==2 && second.Attention==0 && f.Remote.Moved==1 &&
                f.Remote.Data.Count==2);
        });

        // The hook bumps b's version on the stored instance just before Guard runs, so the move is
        // rejected, b keeps its name, and safe.txt still uploads.
        run("concurrent_cloud_revision_prevents_rename", f =>
        {
            f.RemoteFile113("a","x.txt","a");
            var b=f.RemoteFile113("b","x.txt","b");
            f.Remote.BeforeMove113=()=>{ b.Version++; };
            f.Write("safe.txt","ok");
            var report=f.Cycle();
            Need(report.Attention>0 && report.Uploaded==1 && f.Remote.Moved==0 &&
                f.Remote.Trashed==0 && b.Name=="x.txt");
        });

        // With the root item gone the cycle must throw RemoteRootUnavailable113. The local bytes,
        // the marker and the journal, with the same entries in the same order as the snapshot,
        // must all be left as they were.
        run("missing_anchor_preserves_local_marker_and_journal", f =>
        {
            f.Write("keep.txt","bytes");
            f.Cycle();
            var before=f.Pair.Entries.ToArray();
            f.Remote.Items.RemoveAll(x=>x.Id=="root");
            bool stopped=false;
            try { f.Cycle(); } catch(RemoteRootUnavailable113) { stopped=true; }
            Need(stopped && File.ReadAllText(f.PathOf("keep.txt"))=="bytes" &&
                File.ReadAllText(f.PathOf(".galrilor-pair171"))==f.Pair.PairId &&
                before.SequenceEqual(f.Pair.Entries) &&
                f.Remote.Moved==0 && f.Remote.Trashed==0);
        });

        // A trashed root must stop the cycle with a message containing "Sampah". The cloud still
        // holds only that root, so no new root was created and nothing was uploaded.
        run("unconfirmed_root_is_not_recreated", f =>
        {
            f.Remote.Items[0].State="trash";
            f.Write("keep.txt","bytes");
            bool stopped=false;
            try { f.Cycle(); }
            catch(RemoteRootUnavailable113 ex)
            {
                stopped=ex.Message.Contains("Sampah");
            }
            Need(stopped && f.Remote.Items.Count==1 &&
                File.ReadAllText(f.PathOf("keep.txt"))=="bytes");
        });

        // In workspace mode the root-level items use an empty Parent. The case-only rename must
        // keep that empty parent, not put the item under "root".
        run("workspace_collision_uses_real_root_parent", f =>
        {
            f.Pair.Workspace99=true;
            f.Pair.Drive87=true;
            f.Pair.RemoteRoot="workspace:w";
            f.Remote.Items.Clear();
            f.RemoteFile113("a","x.txt","a","");
            f.RemoteFile113("b","X.txt","b","");
            var report=f.Cycle();
            Need(report.Attention==0 && report.Downloaded==2 && f.Remote.Moved==1 &&
                f.Remote.Items.All(x=>x.Parent==""));
        });

        run("existing_suffix_is_never_overwritten", f =>
        {
            var occupied=f.RemoteFile113("b","x.txt","b");
            f.RemoteFile113("a","x.txt","a");
            // Builds a snapshot of the current items to learn the name b would be given, then a
            // third file takes that name before the cycle. b must get a different name, and the
            // existing file's bytes must survive.
            var remote=new RemoteSnapshot113(f.Remote.Items,f.Pair);
            var occupiedName=remote.UniqueName(occupied);
            f.RemoteFile113("c",occupiedName,"existing");
            var report=f.Cycle();
            Need(report.Downloaded==3 && File.ReadAllText(f.PathOf(occupiedName))=="existing" &&
                f.Remote.Items.Single(x=>x.Id=="b").Name!=occupiedName &&
                f.Remote.Trashed==0);
        });

        run("normalization_budget_is_bounded_and_continues_next_cycle", f =>
        {
            // Eleven files share one name, with ids "00" through "10". Ten of them need renaming;
            // the first cycle stops after 8 moves and flags attention, and the second does the
            // remaining 2. In the end all 11 are downloaded and journaled with nothing trashed.
            for(int i=0;i<11;i++) f.RemoteFile113(i.ToString("D2"),"x.txt","bytes"+i);
            var first=f.Cycle();
            Need(f.Remote.Moved==8 && first.Attention>0);
            var second=f.Cycle();
            Need(f.Remote.Moved==10 && second.Attention==0 &&
                f.Remote.Data.Count==11 && f.Pair.Entries.Count==11 &&
                f.Remote.Trashed==0);
        });

        // With reconciliation off, a local file under an ambiguous Docs/docs folder must neither
        // be uploaded nor journaled, and its bytes stay on disk.
        run("ambiguous_parent_blocks_descendant_upload_without_deleting", f =>
        {
            f.Enabled=false;
            f.Remote.Items.Add(new SyncItem171{Id="d1",Parent="root",Name="Docs",Folder=true,State="ready"});
            f.Remote.Items.Add(new SyncItem171{Id="d2",Parent="root",Name="docs",Folder=true,State="ready"});
            f.Write("Docs/local.txt","private edit");
            f.Write("safe.txt","ok");
            var report=f.Cycle();
            Need(report.Uploaded==1 && f.Pair.Entries.All(x=>!x.Path.StartsWith("Docs")) &&
                File.ReadAllText(f.PathOf("Docs/local.txt"))=="private edit");
        });

        // No exclusion is set in this test; the AppData subtree must still get no cloud rename, no
        // download and no upload, while safe.txt uploads.
        run("excluded_local_subtree_is_not_renamed_in_cloud", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="appdata",Parent="root",Name="AppData",Folder=true,State="ready"});
            f.RemoteFile113("a","same.txt","a","appdata");
            f.RemoteFile113("b","same.txt","b","appdata");
            f.Write("AppData/local.txt","private");
            f.Write("safe.txt","ok");
            var report=f.Cycle();
            Need(f.Remote.Moved==0 && f.Remote.Trashed==0 && report.Uploaded==1 &&
                report.Downloaded==0 && File.ReadAllText(f.PathOf("AppData/local.txt"))=="private");
        });

        // A marker with a different pair Id inside "other" makes that subtree foreign, so its
        // case-only duplicates are not renamed and nothing under it enters the journal.
        run("foreign_pair_subtree_is_not_renamed_in_cloud", f =>
        {
            f.Remote.Items.Add(new SyncItem171{Id="other",Parent="root",Name="other",Folder=true,State="ready"});
            f.RemoteFile113("a","same.txt","a","other");
            f.RemoteFile113("b","SAME.txt","b","other");
            f.Write("other/.galrilor-pair171","another-pair");
            f.Write("safe.txt","ok");
            var report=f.Cycle();
            Need(f.Remote.Moved==0 && f.Remote.Trashed==0 && report.Uploaded==1 &&
                report.Downloaded==0 && f.Pair.Entries.All(e=>!e.Path.StartsWith("other/")));
        });

        run("orphan_nested_journal_has_no_pending_transfer", f =>
        {
            // An untracked journal entry whose path exists neither locally nor in the cloud must
            // cause no transfer and no attention, must stay as the only entry, and must not create
            // the Old folder.
            f.Pair.Entries.Add(new SyncEntry171 {
                Path="Old/folder/file.txt", Id="historical",
                Hash=new string('a',64), Version=1, Tracked99=false
            });
            var report=f.Cycle();
            Need(report.Attention==0 && report.Uploaded==0 && report.Downloaded==0 &&
                f.Remote.Trashed==0 && f.Pair.Entries.Count==1 &&
                !Directory.Exists(f.PathOf("Old")));
        });

        run("orphan_journal_does_not_flood_warnings_or_block_new_file", f =>
        {
            // A hundred stale entries plus one new local file must end as 101 entries with no
            // notes, no attention and one upload.
            for(int i=0;i<100;i++) {
                f.Pair.Entries.Add(new SyncEntry171 {
                    Path="Archived"+i+"/nested/file.txt", Id="old"+i,
                    Hash=new string('a',64), Version=1
                });
            }
            f.Write("current.txt","keep");
            var report=f.Cycle();
            Need(report.Attention==0 && report.Uploaded==1 && report.Notes.Count==0 &&
                f.Remote.Trashed==0 && f.Pair.Entries.Count==101);
        });

        // A file two folders deep needs both folders created first, and the file must end up under
        // the "second" folder's Id.
        run("new_nested_folders_are_prepared_before_upload", f =>
        {
            f.Write("first/second/a.txt","a");
            var report=f.Cycle();
            Need(report.Folders==2 && report.Uploaded==1 && report.Attention==0 &&
                f.FileNode("a.txt").Parent==f.FileNode("second").Id);
        });

        run("incomplete_folder_confirmation_blocks_children_and_journal", f =>
        {
            f.Write("folder/a.txt","a");
            f.Write("unrelated.txt","b");
            // Changes only the reply, so the cloud stores the folder under the right parent while
            // the confirmation claims "wrong". Its child must be held back with one attention item
            // and only unrelated.txt journaled.
            f.Remote.FolderResponse108=n=>n.Parent="wrong";
            var report=f.Cycle();
            Need(report.Attention==1 && report.Uploaded==1 &&
                f.Pair.Entries.Count==1 && f.Pair.Entries[0].Path=="unrelated.txt" &&
                File.ReadAllText(f.PathOf("folder/a.txt"))=="a");
        });

        run("parent_disappears_once_during_scan_without_warning_flood", f =>
        {
            f.Write("folder/a.txt","a");
            f.Write("folder/b.txt","b");
            f.Write("unrelated.txt","c");
            f.Remote.Items.Add(new SyncItem171{Id="dir",Parent="root",Name="folder",Folder=true,State="ready"});
            // Deletes the whole folder the moment its first file is checked, so the second file's
            // parent is gone as well. The cycle must still give a single attention note about the
            // missing local parent.
            f.Progress=(phase,path,index,total)=>{
                if(phase=="Memeriksa file" && path=="folder/a.txt")
                    Directory.Delete(f.PathOf("folder"),true);
            };
            var report=f.Cycle();
            Need(report.Attention==1 && report.Uploaded==1 &&
                report.Notes[0].Contains("Folder induk lokal") && f.Remote.Trashed==0);
        });

        run("older_one_sided_folder_loss_is_not_recreated", f =>
        {
            // The cycle that syncs the folder runs with reconciliation off. After the local folder
            // is deleted, it must not be recreated or trashed in the cloud, and both journal
            // entries, folder and file, stay.
            f.Enabled=false;
            f.Write("folder/a.txt","a");
            f.Cycle();
            Directory.Delete(f.PathOf("folder"),true);
            var report=f.Cycle();
            Need(report.Attention==1 && !Directory.Exists(f.PathOf("folder")) &&
                f.Remote.Trashed==0 && f.Pair.Entries.Count==2);
        });

        run("zero_byte_file_uploads_and_is_not_repeated", f =>
        {
            // An empty file must upload once with size 0 and count as unchanged on the next cycle.
            f.Write("empty.txt","");
            var first=f.Cycle();
            var second=f.Cycle();
            Need(first.Uploaded==1 && first.Attention==0 &&
                second.Uploaded==0 && second.Unchanged==1 &&
                f.FileNode("empty.txt").Size==0);
        });

        run("existing_file_can_become_empty", f =>
        {
            f.Write("note.txt","before");
            f.Cycle();
            // Write keeps the same identity, so emptying the file is an edit: version 2 with size
            // 0.
            f.Write("note.txt","");
            var report=f.Cycle();
            Need(report.Uploaded==1 && f.FileNode("note.txt").Version==2 &&
                f.FileNode("note.txt").Size==0);
        });

        // --- Safety guard tests -------------------------------------------

        // Lowers the limit for one test and leaves no state
        // for the next.
        Action<Fixture,Action> mass164=(f,body)=>
        {
            var saved=MassGuard164.Limit164;
            // With a limit of 3, a fourth change of a guarded kind trips the guard.
            MassGuard164.Limit164=3;
            // Clears any guard state held for this pair, so counts from an earlier test cannot add
            // to this one.
            MassGuard164.Forget(f.Pair.PairId);
            try { body(); }
            finally { MassGuard164.Limit164=saved; MassGuard164.Forget(f.Pair.PairId); }
        };

        run("mass164_new_files_never_count", f =>
        {
            mass164(f,()=>
            {
                // Far more creations than the limit, in a synced folder.
                for(int i=0;i<8;i++) f.Write("n"+i+".txt","baru "+i);
                var rep=f.Cycle();
                // Backups, invoices and downloads must never trip this.
                Need(rep.Uploaded==8 && f.Pair.Enabled &&
                    f.Pair.MassHold164==null && rep.Status=="SYNC_OK");
            });
        });

        run("mass164_changed_files_pause_until_resumed_then_rearm", f =>
        {
            mass164(f,()=>
            {
                for(int i=0;i<5;i++) f.Write("d"+i+".txt","asli "+i);
                f.Cycle();
                // Exactly what a ransomware encryption cycle looks like from here.
                for(int i=0;i<5;i++) File.WriteAllText(f.PathOf("d"+i+".txt"),"terenkripsi "+i);
                // Five edits against a limit of 3: the cycle uploads three, pauses the pair and
                // records a hold instead of failing.
                var stopped=f.Cycle();
                // Counts cloud files starting with "d" at version 2 or more; the root folder named
                // "Cloud" never matches.
                Func<int> versions=()=>f.Remote.Items.Count(x=>x.Name.StartsWith("d") && x.Version>=2);
                // Guarded means PAUSED with the offending files withheld,
                // not a failure: the user clicks once.
                Need(stopped.Status=="PAUSED" && stopped.Uploaded==3 &&
                    !f.Pair.Enabled && f.Pair.MassHold164!=null && versions()==3 &&
                    stopped.Notes.Any(n=>n.Contains("ransomware")));
                // Nothing retries itself while it waits for the person.
                var again=f.Cycle();
                Need(again.Uploaded==0 && again.Status=="PAUSED" && versions()==3);
                // One re-enable uploads the changes that were held back.
                f.Pair.Enabled=true;
                // Re-enabling the pair must upload the two held edits, reaching five, and clear
                // the hold.
                var resumed=f.Cycle();
                Need(resumed.Status=="SYNC_OK" && resumed.Uploaded==2 &&
                    f.Pair.MassHold164==null && versions()==5);
                // And the guard is armed again for the next encryption.
                for(int i=0;i<5;i++) File.WriteAllText(f.PathOf("d"+i+".txt"),"lagi "+i);
                // A fresh round of five edits must pause the pair again after three uploads, so
                // the guard starts counting anew after a resume.
                var second=f.Cycle();
                Need(second.Status=="PAUSED" && second.Uploaded==3 && !f.Pair.Enabled);
            });
        });

        run("mass164_deletions_stop_before_the_fourth", f =>
        {
            mass164(f,()=>
            {
                // A steady stream of local deletions must not become a
                // stream of cloud deletions.
                for(int i=0;i<5;i++) f.Write("h"+i+".txt","isi "+i);
                f.Cycle();
                for(int i=0;i<5;i++) File.Delete(f.PathOf("h"+i+".txt"));
                bool threw=false;
                // Here the guard surfaces as an OperationCanceledException from the cycle rather
                // than as a report, after exactly three trashes.
                try { f.Cycle(); } catch(OperationCanceledException) { threw=true; }
                Need(threw && f.Remote.Trashed==3 && !f.Pair.Enabled &&
                    f.Pair.MassHold164!=null);
            });
        });

        run("mass164_renames_stop_before_the_fourth", f =>
        {
            mass164(f,()=>
            {
                for(int i=0;i<5;i++) f.Write("r"+i+".txt","isi "+i);
                f.Cycle();
                for(int i=0;i<5;i++) f.Move("r"+i+".txt","s"+i+".txt");
                bool threw=false;
                // As with deletions, the cycle throws after three cloud moves, and nothing is
                // trashed.
                try { f.Cycle(); } catch(OperationCanceledException) { threw=true; }
                // Cloud renames stop too; none of it is discarded.
                Need(threw && f.Remote.Moved==3 && !f.Pair.Enabled &&
                    f.Pair.MassHold164!=null && f.Remote.Trashed==0);
            });
        });

        run("local_delete_moves_cloud_to_trash", f =>
        {
            f.Write("note.txt","keep");
            f.Cycle();
            System.IO.File.Delete(f.PathOf("note.txt"));
            var report=f.Cycle();
            // Data still holds the 4 bytes of "keep" because trashing keeps the bytes; the journal
            // entry is gone.
            Need(report.DeletedCloud99==1 && f.FileNode("note.txt").State=="trash" &&
                f.Remote.Data.Values.Single().Length==4 && f.Pair.Entries.Count==0);
        });

        run("old_untracked_deletion_not_retroactively_propagated", f =>
        {
            // With reconciliation off for the first cycle, the later deletion is not tracked, and
            // turning reconciliation on afterwards must not trash the cloud file.
            f.Enabled=false;
            f.Write("note.txt","keep");
            f.Cycle();
            File.Delete(f.PathOf("note.txt"));
            f.Enabled=true;
            f.Cycle();
            Need(f.Remote.Trashed==0 && f.FileNode("note.txt").State=="ready");
        });

        run("cloud_trash_retains_local_bytes_in_history", f =>
        {
            f.Write("note.txt","keep");
            f.Cycle();
            f.FileNode("note.txt").State="trash";
            var report=f.Cycle();
            // The local file is removed, but its bytes must remain somewhere in the history
            // folder.
            Need(report.DeletedLocal99==1 && !File.Exists(f.PathOf("note.txt")) &&
                Directory.GetFiles(f.PathOf(".galrilor-history")).Any(
                    p=>File.ReadAllText(p)=="keep"));
        });

        run("manifest_permission_loss_never_deletes_local", f =>
        {
            f.Write("note.txt","keep");
            f.Cycle();
            // The item vanishes from the cloud list entirely instead of being trashed, and that
            // must never delete the local file.
            f.Remote.Items.Remove(f.FileNode("note.txt"));
            f.Cycle();
            Need(File.ReadAllText(f.PathOf("note.txt"))=="keep" && f.Remote.Trashed==0);
        });

        run("cloud_delete_vs_local_edit_keeps_local_edit", f =>
        {
            f.Write("note.txt","before");
            f.Cycle();
            f.Write("note.txt","changed");
            // A local edit combined with a cloud trash is a conflict: attention is raised and the
            // edited bytes stay.
            f.FileNode("note.txt").State="trash";
            var report=f.Cycle();
            Need(report.Attention>0 && File.ReadAllText(f.PathOf("note.txt"))=="changed");
        });

        run("local_delete_vs_cloud_edit_keeps_cloud_version", f =>
        {
            f.Write("note.txt","before");
            f.Cycle();
            File.Delete(f.PathOf("note.txt"));
            // Bumps the version on the stored instance; the cloud edit must win over the local
            // deletion, so nothing is trashed.
            f.FileNode("note.txt").Version++;
            var report=f.Cycle();
            Need(report.Attention>0 && f.Remote.Trashed==0 &&
                f.FileNode("note.txt").State=="ready");
        });

        run("server_race_before_trash_rejected", f =>
        {
            f.Write("note.txt","before");
            f.Cycle();
            File.Delete(f.PathOf("note.txt"));
            // Bumps the version right before Guard runs, so the trash call is rejected and the
            // journal entry stays.
            f.Remote.BeforeTrash=()=>f.FileNode("note.txt").Version++;
            var report=f.Cycle();
            Need(report.Attention>0 && f.Remote.Trashed==0 && f.Pair.Entries.Count==1);
        });

        run("local_folder_delete_reconciles_children_before_parent", f =>
        {
            f.Write("dir/a.txt","a");
            f.Write("dir/b.txt","b");
            f.Cycle();
            Directory.Delete(f.PathOf("dir"),true);
            var report=f.Cycle();
            // The folder plus its two files make 3 deletions. Trashing refuses a folder that still
            // has ready children, so reaching 3 requires the children to go first.
            Need(report.DeletedCloud99==3 && f.Remote.Items.Where(x=>x.Id!="root").All(x=>x.State=="trash"));
        });

        run("cloud_folder_trash_retains_whole_local_tree", f =>
        {
            f.Write("dir/a.txt","a");
            f.Cycle();
            f.FileNode("dir").State="trash";
            var report=f.Cycle();
            // One local deletion is counted for the whole folder, and its file must be in the
            // history tree.
            Need(report.DeletedLocal99==1 && !Directory.Exists(f.PathOf("dir")) &&
                Directory.GetFiles(f.PathOf(".galrilor-history"),"a.txt",SearchOption.AllDirectories).Length==1);
        });

        run("cloud_folder_trash_does_not_remove_new_unsynced_file", f =>
        {
            f.Write("dir/a.txt","a");
            f.Cycle();
            f.Write("dir/new.txt","new");
            f.FileNode("dir").State="trash";
            f.Cycle();
            Need(File.ReadAllText(f.PathOf("dir/new.txt"))=="new");
        });

        run("paused_capability_preserves_deletion", f =>
        {
            f.Write("note.txt","a");
            f.Cycle();
            f.Enabled=false;
            File.Delete(f.PathOf("note.txt"));
            f.Cycle();
            Need(f.Remote.Trashed==0);
        });

        run("file_move_between_existing_folders_keeps_id_and_version", f =>
        {
            f.Write("one/a.txt","a");
            // "two" exists only as an empty folder, so the first cycle has to create it in the
            // cloud for the move to have a target.
            Directory.CreateDirectory(f.PathOf("two"));
            f.Cycle();
            var id=f.FileNode("a.txt").Id;
            f.Move("one/a.txt","two/a.txt");
            var report=f.Cycle();
            // A move must keep the Id and version 1 and change only the parent, without trashing
            // anything.
            Need(report.Renamed182==1 && f.FileNode("a.txt").Id==id && f.FileNode("a.txt").Version==1 &&
                f.FileNode("a.txt").Parent==f.FileNode("two").Id && f.Remote.Trashed==0);
        });

        run("cloud_file_move_relocates_local_bytes", f =>
        {
            f.Write("one/a.txt","a");
            Directory.CreateDirectory(f.PathOf("two"));
            f.Cycle();
            // Re-parents the stored cloud item directly; the local bytes must follow into two/ and
            // leave one/.
            f.FileNode("a.txt").Parent=f.FileNode("two").Id;
            var report=f.Cycle();
            Need(report.Renamed182==1 && File.ReadAllText(f.PathOf("two/a.txt"))=="a" &&
                !File.Exists(f.PathOf("one/a.txt")));
        });

        run("local_folder_rename_keeps_cloud_tree_ids", f =>
        {
            f.Write("old/a.txt","a");
            // Write gives identities only to files, so the folder gets one here and keeps it
            // through the rename.
            f.Identities["old"]="directory-id";
            f.Cycle();
            var id=f.FileNode("old").Id;
            // Moves the folder and carries the identities of the folder and of a.txt to their new
            // paths.
            f.Move("old","new",true);
            var report=f.Cycle();
            Need(report.Renamed182==1 && f.FileNode("new").Id==id && f.Remote.Trashed==0 &&
                f.Pair.Entries.All(e=>e.Path.StartsWith("new")));
        });

        run("cloud_folder_rename_keeps_unsynced_local_edits", f =>
        {
            f.Write("old/a.txt","a");
            f.Identities["old"]="directory-id";
            f.Cycle();
            // The edit is never uploaded before the cloud rename, so the rename must carry the
            // unsynced edit along to the new path.
            f.Write("old/a.txt","edited");
            f.FileNode("old").Name="new";
            var report=f.Cycle();
            Need(report.Renamed182==1 && File.ReadAllText(f.PathOf("new/a.txt"))=="edited" &&
                f.Pair.Entries.All(e=>e.Path.StartsWith("new")));
        });

        run("workspace_mirror_includes_root_and_nested_files", f =>
        {
            // In workspace mode items have a null parent; the root-level file must come back with
            // an empty Parent.
            var nodes=new List<SyncItem171> {
                new SyncItem171 {Id="folder",Name="Docs",Folder=true,State="ready"},
                new SyncItem171 {Id="file",Name="x.txt",Parent="folder",State="ready",Hash=new string('a',64),Version=1},
                new SyncItem171 {Id="rootfile",Name="root.txt",State="ready",Hash=new string('b',64),Version=1}
            };
            f.Pair.Workspace99=true;
            f.Pair.Drive87=true;
            f.Pair.RemoteRoot="workspace:w";
            var remote=SyncEngine171.RemoteTree99(nodes,f.Pair);
            // nodes[1].Path staying null shows that RemoteTree99 leaves its input items unchanged.
            Need(remote.Count==3 && remote.ContainsKey("Docs/x.txt") &&
                remote.ContainsKey("root.txt") && remote["root.txt"].Parent=="" &&
                nodes[1].Path==null);
        });

        run("workspace_marker_must_match_pair_workspace", f =>
        {
            f.Pair.Workspace99=true;
            f.Pair.Drive87=true;
            // The root names workspace "other" while the pair's Workspace is "w", so building the
            // tree must throw an IOException.
            f.Pair.RemoteRoot="workspace:other";
            bool blocked=false;
            try { SyncEngine171.RemoteTree99(new List<SyncItem171>(),f.Pair); }
            catch(IOException) { blocked=true; }
            Need(blocked);
        });

        run("completed_workspace_scan_does_not_download_trashed_items", f =>
        {
            f.Write("note.txt","a");
            f.Cycle();
            File.Delete(f.PathOf("note.txt"));
            f.Cycle();
            // After the local deletion has been carried to the cloud, a third cycle must not
            // download the trashed item again.
            var report=f.Cycle();
            Need(report.Downloaded==0 && report.Attention==0 &&
                !File.Exists(f.PathOf("note.txt")));
        });

        run("pending_upload_does_not_block_next_file", f =>
        {
            f.Write("a.txt","a");
            f.Write("b.txt","b");
            // Uploading a.txt throws SyncPending100. b.txt must still upload, a.txt gets no
            // journal entry, and the status becomes WAITING_SERVER.
            f.Remote.PendingName100="a.txt";
            var report=f.Cycle();
            Need(report.Pending100==1 && report.Uploaded==1 &&
                report.Attention==0 && report.Status=="WAITING_SERVER" &&
                f.FileNode("b.txt").Size==1 && f.Pair.Entries.All(x=>x.Path!="a.txt"));
        });

        run("pending_upload_retried_without_repeating_finished_files", f =>
        {
            f.Write("a.txt","a");
            f.Write("b.txt","b");
            f.Remote.PendingName100="a.txt";
            f.Cycle();
            // The next cycle retries only a.txt; b.txt counts as unchanged.
            f.Remote.PendingName100=null;
            var report=f.Cycle();
            Need(report.Pending100==0 && report.Uploaded==1 &&
                report.Unchanged==1 && report.Status=="SYNC_OK");
        });

        run("pending_cloud_scan_does_not_report_false_failure_or_success", f =>
        {
            // A cloud item in the "queued" state counts as pending: it is not downloaded and
            // raises no attention.
            f.Remote.Items.Add(new SyncItem171 {
                Id="pending",Parent="root",Name="a.txt",State="queued"
            });
            f.Write("b.txt","b");
            var report=f.Cycle();
            Need(report.Pending100==1 && report.Attention==0 && report.Uploaded==1 &&
                !File.Exists(f.PathOf("a.txt")));
        });

        run("held_cloud_file_is_information_not_attention", f =>
        {
            // A "held" item is counted as held with a note naming it; the status still reads
            // SYNC_OK.
            f.Remote.Items.Add(new SyncItem171 {
                Id="held",Parent="root",Name="a.txt",State="held"
            });
            f.Write("b.txt","b");
            var report=f.Cycle();
            Need(report.Attention==0 && report.Held163==1 &&
                report.Pending100==0 && report.Uploaded==1 &&
                report.Status=="SYNC_OK" && !File.Exists(f.PathOf("a.txt")) &&
                report.Notes.Contains("Ditahan server: a.txt"));
        });

        run("failed_cloud_file_remains_attention", f =>
        {
            // A "failed" item must raise attention, unlike held or queued ones.
            f.Remote.Items.Add(new SyncItem171 {
                Id="bad",Parent="root",Name="a.txt",State="failed"
            });
            var report=f.Cycle();
            Need(report.Attention==1 && report.Held163==0 && report.Status=="ATTENTION");
        });

        run("progress_reports_real_file_and_transfer_phase", f =>
        {
            var events=new List<string>();
            // Each event is recorded as phase, path, index and total joined by "|", so the checks
            // compare whole strings.
            f.Progress=(phase,path,index,total)=>events.Add(
                phase+"|"+path+"|"+index+"|"+total);
            f.Write("a.txt","a");
            f.Cycle();
            Need(events.First().StartsWith("Membaca daftar cloud|") &&
                events.Any(x=>x=="Memeriksa file|a.txt|1|1") &&
                events.Any(x=>x=="Mengunggah|a.txt|1|1"));
        });

        run("progress_does_not_invent_transfer_for_unchanged_file", f =>
        {
            f.Write("a.txt","a");
            f.Cycle();
            var events=new List<string>();
            // Only the phase names are collected; an unchanged file must produce no transfer
            // phase.
            f.Progress=(phase,path,index,total)=>events.Add(phase);
            var report=f.Cycle();
            Need(report.Unchanged==1 && !events.Contains("Mengunggah") &&
                !events.Contains("Mengunduh"));
        });

        run("laptop_upload_pairs_run_before_workspace_mirror", f =>
        {
            // The workspace mirror pair is listed first in the store on purpose; the run order
            // must still put the local upload pair before it.
            var backup=new SyncPair171 {
                PairId=Guid.NewGuid().ToString("N"), Account="a", Workspace="w",
                RemoteRoot="workspace:w", RemoteName="File saya",
                LocalRoot=f.Root+"-mirror", Enabled=true, ComputerFolder87=true,
                Drive87=true, Workspace99=true
            };
            var store=new PairCollection77{SelectedId=f.Pair.PairId,
                Pairs=new List<SyncPair171>{backup,f.Pair}};
            var order=new List<string>();
            // Records only the order in which pairs are handed to the callback; each call returns
            // an empty report.
            PairStore77.Run(store,"a","w",p=>{
                order.Add(p.PairId);
                return Task.FromResult(new SyncReport171());
            },()=>false).GetAwaiter().GetResult();
            Need(order.SequenceEqual(new[]{f.Pair.PairId,backup.PairId}));
        });

        run("yield_before_transfer_keeps_all_local_files", f =>
        {
            f.Write("a.txt","a");
            f.Write("b.txt","b");
            // Stops as soon as the first file is checked, so the cycle must end PAUSED before any
            // upload, with no attention and the pair still enabled.
            f.Progress=(phase,path,index,total)=>{ if(phase=="Memeriksa file") f.Stop100=true; };
            var report=f.Cycle();
            Need(report.Status=="PAUSED" && report.Uploaded==0 && report.Attention==0 &&
                File.ReadAllText(f.PathOf("a.txt"))=="a" && f.Pair.Enabled);
        });

        run("yield_does_not_clear_saved_folder_choices", f =>
        {
            f.Write("a.txt","a");
            // Stops before the cycle starts; an OperationCanceledException is allowed here and
            // ignored.
            f.Stop100=true;
            try { f.Cycle(); } catch(OperationCanceledException) { }
            f.Stop100=false;
            var report=f.Cycle();
            // After the stop, the pair's enabled flag and local root must be kept, and the next
            // cycle uploads the file.
            Need(report.Uploaded==1 && f.Pair.Enabled && f.Pair.LocalRoot==f.Root);
        });

        // Both tested flags are written as false constants next to the overall status and each
        // test's result.
        File.WriteAllText(target,new JavaScriptSerializer().Serialize(new {
            schema="galrilor-sync99-tests", status=failed==0?"PASS":"FAIL",
            native_windows_tested=false, live_api_tested=false, tests
        }));
        return failed==0?0:1;
    }

    /// <summary>
    /// Lowercase hex SHA-256 without separators, the same form as the hashes RemoteFile113 stores,
    /// so a test can rewrite an item's hash to match new bytes.
    /// </summary>
    static string Sha160(byte[] bytes)
    {
        using(var sha=SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
    }
}
