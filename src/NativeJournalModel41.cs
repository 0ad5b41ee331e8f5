/*
 * Data holders for a conflict journal: a schema-tagged journal with a PairId owns records whose
 * Status starts as OPEN.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

public sealed class ConflictRecord41 {
 public string Id,Original,Copy,LocalHash,RemoteHash,RemoteId,CreatedUtc,ResolvedUtc,Retained; public string Status="OPEN"; public long RemoteVersion;
 // Derived, not stored: the family key is the record id; Side says which version the original path now holds
 // (0 this computer after a local choice, 1 GalriLor while open or kept); DetectedUtc parses CreatedUtc.
 [ScriptIgnore] public string KeyId{get{return Id;}}
 [ScriptIgnore] public int Side{get{return Status=="LOCAL_CHOICE_PENDING_SYNC"?0:1;}}
 [ScriptIgnore] public System.DateTime DetectedUtc{get{return System.DateTime.Parse(CreatedUtc,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind);}}
}
public sealed class ConflictJournal41 { public string Schema="galrilor-conflicts41"; public string PairId; public List<ConflictRecord41> Records=new List<ConflictRecord41>(); }
