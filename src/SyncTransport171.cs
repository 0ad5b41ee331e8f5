/*
 * The remote side of a sync pass as SyncEngine171 sees it: the form implements all three against
 * the server (Galrilor171.PageCaptureAndTransport.cs, Galrilor171.RegistrationAndMutations.cs,
 * Galrilor171.RenameActionsAndPreview.cs), and the test suites implement them in memory.
 * ISyncMutations99 and IRenameTransport182 carry the conditional server operations, which succeed
 * only while the item still has the version and hash the client expects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

public interface ISyncTransport171 {
    Task<List<SyncItem171>> Fetch();
    Task<SyncItem171> MakeFolder(string parent, string name);
    Task<SyncItem171> Push(string source, string parent, string name, SyncItem171 previous);
    Task Pull(SyncItem171 item, string destination);
}
public interface ISyncMutations99 {
    Task TrashUnchanged99(SyncItem171 expected);
    Task<SyncItem171> MoveUnchanged99(SyncItem171 expected, string parent, string name);
}
public interface IRenameTransport182 {
    Task<SyncItem171> RenameUnchanged(SyncItem171 expected, string name);
}
