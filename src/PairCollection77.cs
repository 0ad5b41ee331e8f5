/*
 * Stores the saved sync pairs, their schema tag and the selected pair's id. File77 (not serialized)
 * remembers the settings file the list was loaded from; Replace swaps one pair and writes the list
 * back there, restoring the old pair when the write fails. A list that was never loaded (the empty
 * stand-in after a load failure) has no file, so Replace leaves the file on disk untouched.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public sealed class PairCollection77 {
  public string Schema="galrilor-sync77-pairs"; public string SelectedId=""; public List<SyncPair171> Pairs=new List<SyncPair171>();
  [ScriptIgnore] public string File77;
  public bool Replace(SyncPair171 old,SyncPair171 updated){int i=Pairs.IndexOf(old);if(i<0||File77==null)return false;Pairs[i]=updated;try{PairStore77.Save(File77,this);return true;}catch(System.IO.IOException){Pairs[i]=old;return false;}catch(System.UnauthorizedAccessException){Pairs[i]=old;return false;}}
  public void Remove(SyncPair171 pair){Pairs.Remove(pair);if(SelectedId==pair.PairId)SelectedId=Pairs.Count==0?"":Pairs[0].PairId;}
  /// <summary>True when path b equals or lies inside folder a (case ignored).</summary>
  public static bool SameNest(string a,string b){if(string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b))return false;string x=System.IO.Path.GetFullPath(a).TrimEnd('\\','/'),y=System.IO.Path.GetFullPath(b).TrimEnd('\\','/');return string.Equals(x,y,System.StringComparison.OrdinalIgnoreCase)||y.StartsWith(x+System.IO.Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase);}
}
