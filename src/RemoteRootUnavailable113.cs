/*
 * An IOException whose message depends on the remote folder state. "trash" and "deleted" share one
 * message, "missing" has its own, and any other state is inserted into a generic text.
 */
using System.IO;

public sealed class RemoteRootUnavailable113 : IOException {
  public RemoteRootUnavailable113(string state)
    : base(state == "trash" || state == "deleted" ? "Folder pasangan berada di Sampah atau sudah dihapus. Pulihkan folder yang sama di web bila masih diperlukan. File lokal dan jurnal tetap disimpan."
      : state == "missing" ? "Folder pasangan tidak terlihat pada akun/workspace ini. Periksa izin atau pulihkan folder aslinya di web. Tujuan tidak diganti dan file lokal tetap disimpan."
      : "Folder pasangan belum siap di server (" + state + "). File lokal dan jurnal tetap disimpan.") { }
}
