/*
 * Turns every pair bound to one account and workspace on or off together, validating each pair
 * before enabling it, then saves once; any exception along the way restores every pair's earlier
 * flag before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class PairControls107 {
  public static List<string> Set(IEnumerable<SyncPair171> pairs, string account, string workspace, bool enabled, Action<SyncPair171> validate, Action save) {
    SyncPair171[] bound=pairs.Where(p=>PairStore77.Bound(p,account,workspace)).ToArray();
    if(string.IsNullOrEmpty(account)||string.IsNullOrEmpty(workspace)||bound.Length==0) throw new IOException("Masuk ke akun dan workspace folder terlebih dahulu.");
    bool[] prior=bound.Select(p=>p.Enabled).ToArray(); List<string> skipped=new List<string>();
    try{
      foreach(SyncPair171 pair in bound){
        // A pair that fails validation with IOException or UnauthorizedAccessException is left
        // unchanged and listed in the returned skip messages; disabling never validates.
        if(enabled){ try{validate(pair);}catch(IOException e){skipped.Add(pair.RemoteName+": "+e.Message);continue;}catch(System.UnauthorizedAccessException){skipped.Add(pair.RemoteName+": izin folder ditolak.");continue;} }
        pair.Enabled=enabled;
      }
      save(); return skipped;
    }catch{ for(int i=0;i<bound.Length;i++) bound[i].Enabled=prior[i]; throw; }
  }
}
