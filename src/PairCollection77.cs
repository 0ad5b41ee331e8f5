/*
 * Stores the saved sync pairs, their schema tag and the selected pair's id.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public sealed class PairCollection77 {
  public string Schema="galrilor-sync77-pairs"; public string SelectedId=""; public List<SyncPair171> Pairs=new List<SyncPair171>();
}
