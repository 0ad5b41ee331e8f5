/*
 * Decides whether a command path is the launcher of an earlier per-user install under the given
 * product directory, answering false instead of throwing for IO, access or argument errors.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>Recognise only GalriLor's launcher and release directories.</summary>
public static class PreviousBackupHost107 {
  public static bool Matches(string product, string command){
    try{
      if(string.IsNullOrWhiteSpace(command)||!Path.IsPathRooted(command)) return false;
      string path=Path.GetFullPath(command), parent=Path.GetDirectoryName(path);
      DirectoryInfo dir=new DirectoryInfo(parent);
      Version v;
      if(!string.Equals(Path.GetFileName(path),"Galrilor.exe",StringComparison.OrdinalIgnoreCase)||
         dir.Parent==null||!string.Equals(dir.Parent.FullName,Path.Combine(product,"versions"),StringComparison.OrdinalIgnoreCase)||
         !Version.TryParse(dir.Name,out v)||v.Major!=182||v.Minor!=3||v.Build<35||v.Build>66||v.Revision!=-1) return false;
      // Each path goes through SyncEngine171.NoLinks before any marker file is read.
      foreach(string item in new[]{path,Path.Combine(product,"product.id"),Path.Combine(parent,"version.id")}) SyncEngine171.NoLinks(item);
      foreach(string marker in new[]{Path.Combine(product,"product.id"),Path.Combine(parent,"version.id")}){
        if(!File.Exists(marker)||new FileInfo(marker).Length>128||File.ReadAllText(marker)!="galrilor-desktop-per-user-v1") return false;
      }
      if(!File.Exists(path)) return false;
      FileVersionInfo metadata=FileVersionInfo.GetVersionInfo(path);
      // The file version must be the folder name plus .0, so folder 182.3.40 needs file version
      // 182.3.40.0.
      return metadata.CompanyName=="GalriLor" && metadata.ProductName=="GalriLor Desktop" && metadata.FileVersion==dir.Name+".0";
    }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}catch(ArgumentException){return false;}
  }
}
