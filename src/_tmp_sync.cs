// TEMPORARY placeholders (sync helper replaces and deletes this file)
public class ComputerScan87{} public sealed partial class Galrilor171{ public System.Threading.Tasks.Task<SyncItem171> RenameUnchanged(SyncItem171 a,string b){return null;} }
