/*
 * Checks a full-version backup manifest in two stages. Validate inspects the manifest alone and
 * returns its folders ordered parent-first. ValidateFiles repeats that check, then checks the
 * completion fields and every version file on disk by size and SHA-256. Any breach throws
 * IOException, so callers never receive a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;

public sealed class ArchiveVersion173 { public long Number, Size; public string Sha256, File; }
public sealed class ArchiveNode173 { public string Id, Parent, Name; public bool Folder; public string State; public List<ArchiveVersion173> Versions=new List<ArchiveVersion173>(); }
public sealed class ArchiveManifest173 {
  public string Schema="galrilor-all-versions173", Scope="All versions visible to the signed-in account in this manifest; deleted/inaccessible objects excluded. Local files are plaintext.";
  public string Workspace, Created; public bool Complete; public int ExpectedVersions,CopiedVersions; public List<ArchiveNode173> Nodes=new List<ArchiveNode173>(); public List<string> Pending=new List<string>();
}
public static class ArchiveValidator173 {
  /// <summary>
  /// Returns the file's SHA-256 as 64 lowercase hex characters, the same form Validate requires of
  /// Sha256.
  /// </summary>
  public static string Hash(string path){ using(var f=File.OpenRead(path))using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
  public static List<ArchiveNode173> Validate(ArchiveManifest173 m){
    // Caps the manifest at 50000 nodes before any per-node work.
    if(m==null||m.Schema!="galrilor-all-versions173"||m.Nodes==null||m.Nodes.Count>50000) throw new IOException("Manifest tidak valid atau terlalu besar.");
    var ids=new Dictionary<string,ArchiveNode173>(); int versions=0;
    foreach(var n in m.Nodes){ Guid g; if(n==null||!Guid.TryParseExact(n.Id,"D",out g)||ids.ContainsKey(n.Id)||!SyncEngine171.SafeName(n.Name)||n.Versions==null) throw new IOException("Identitas/nama node manifest tidak valid."); ids.Add(n.Id,n); var nl=new HashSet<long>();
      if(n.Folder&&n.Versions.Count!=0) throw new IOException("Folder memiliki versi file."); if(!n.Folder&&n.Versions.Count==0) throw new IOException("File tanpa versi belum dapat dibuktikan.");
      // Version numbers are at least 1 and unique within a node, sizes are positive, and File must
      // equal Id-Number.bin exactly. For example, version 3 of a node is "<Id>-3.bin". Because Id
      // is a parsed GUID, the name holds no path separators.
      foreach(var v in n.Versions){ versions++; if(v==null||v.Number<1||v.Size<1||!nl.Add(v.Number)||!Regex.IsMatch(v.Sha256??"","^[a-f0-9]{64}$")||v.File!=n.Id+"-"+v.Number+".bin") throw new IOException("Versi/jalur backup tidak valid."); }
    }
    // The total counted across all nodes must be nonzero and equal ExpectedVersions.
    if(versions==0||versions!=m.ExpectedVersions) throw new IOException("Jumlah versi manifest tidak cocok.");
    var ordered=new List<ArchiveNode173>(); var folders=m.Nodes.Where(n=>n.Folder).ToList();
    // Every non-empty Parent must name a folder node in this manifest.
    foreach(var n in m.Nodes) if(!string.IsNullOrEmpty(n.Parent)&&(!ids.ContainsKey(n.Parent)||!ids[n.Parent].Folder)) throw new IOException("Folder induk tidak lengkap; backup tidak boleh dinyatakan lengkap.");
    // Each pass moves the folders whose parent is empty or already placed. A pass that places none
    // signals a cycle, for example A under B and B under A.
    var done=new HashSet<string>(); while(folders.Count>0){ bool progress=false; foreach(var n in folders.ToArray()) if(string.IsNullOrEmpty(n.Parent)||done.Contains(n.Parent)){ done.Add(n.Id); ordered.Add(n); folders.Remove(n); progress=true; } if(!progress) throw new IOException("Siklus folder pada manifest."); }
    return ordered;
  }
  /// <summary>
  /// Completion requires Complete to be set, CopiedVersions to equal ExpectedVersions, and Pending
  /// to be non-null and empty.
  /// </summary>
  public static void ValidateFiles(ArchiveManifest173 m, string root){ Validate(m); SyncEngine171.NoLinks(root); if(!m.Complete||m.CopiedVersions!=m.ExpectedVersions||m.Pending==null||m.Pending.Count!=0) throw new IOException("Backup seluruh versi belum lengkap.");
    // Each path goes through NoLinks first. It must then exist, match the recorded byte size, and
    // finally match the hash.
    foreach(var n in m.Nodes.Where(n=>!n.Folder)) foreach(var v in n.Versions){ var p=Path.Combine(root,v.File); SyncEngine171.NoLinks(p); if(!File.Exists(p)||new FileInfo(p).Length!=v.Size||Hash(p)!=v.Sha256) throw new IOException("Versi backup hilang atau checksum berbeda."); }
  }
}
