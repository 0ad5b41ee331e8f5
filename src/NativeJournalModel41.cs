/*
 * Data holders for a conflict journal: a schema-tagged journal with a PairId owns records whose
 * Status starts as OPEN.
 */
using System.Collections.Generic;

public sealed class ConflictRecord41 {
 public string Id,Original,Copy,LocalHash,RemoteHash,RemoteId,CreatedUtc,ResolvedUtc,Retained; public string Status="OPEN"; public long RemoteVersion;
}
public sealed class ConflictJournal41 { public string Schema="galrilor-conflicts41"; public string PairId; public List<ConflictRecord41> Records=new List<ConflictRecord41>(); }
