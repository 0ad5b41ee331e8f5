/*
 * Runs a fixed list of named checks against CloudCache78 and writes a JSON pass/fail report to the
 * given path, returning a process-style exit code. Each check builds its own Fixture, which owns a
 * fresh temp directory and counts every authorize and download callback the cache makes. Checks
 * call Cache.Get directly or through Fixture.Get, which supplies the counting callbacks.
 * Afterwards they assert on those counters, on the returned CloudCopy78 and on what is left on
 * disk. A failing check is recorded and the remaining checks still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
public static class CloudTests78
{
 /// <summary>
 /// Any false condition becomes a generic exception, so the run wrapper records it as an
 /// "Exception: ASSERTION_FAILED" failure.
 /// </summary>
 static void Need(bool ok)
 {
  if(ok==false) throw new Exception("ASSERTION_FAILED");
 }

 /// <summary>
 /// Passes only when the action throws an IOException; no exception fails through Need, and any
 /// other exception type escapes and fails the check with its own type name.
 /// </summary>
 static void Reject(Action action)
 {
  bool rejected=false;
  try
  {
   action();
  }
  catch(IOException)
  {
   rejected=true;
  }
  Need(rejected);
 }

 /// <summary>
 /// Produces the 64-character lowercase hex SHA-256 that CloudFile78.Sha256 is compared against;
 /// the Replace strips BitConverter's dash separators.
 /// </summary>
 static string Hash(byte[] bytes)
 {
  using(SHA256 hash=SHA256.Create())
  {
   return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }
 }

 /// <summary>
 /// Checks run in the order listed, and each one captures the shared tests list and pass flag; pass
 /// only ever goes from true to false.
 /// </summary>
 public static int Run(string destination)
 {
  List<object> tests=new List<object>();
  bool pass=true;
  // Exceptions are caught per check, so one failing body never stops later checks, and its type
  // name and message are kept for the report.
  Action<string,Action> run=delegate(string name,Action body)
  {
   try
   {
    body();
    tests.Add(new {name=name,status="PASS"});
   }
   catch(Exception exception)
   {
    pass=false;
    tests.Add(new {name=name,status="FAIL",error=exception.GetType().Name+": "+exception.Message});
   }
  };

  run("document_image_and_media_types_allowed",delegate()
  {
   foreach(string name in new string[]{"a.TXT","photo.JPEG","document.pdf","report.docx","sheet.xlsx","clip.mp4"})
   {
    Need(CloudCache78.CanOpen(name));
   }
  });
  run("executable_script_shortcut_and_active_web_types_blocked",delegate()
  {
   foreach(string name in new string[]{"a.exe","a.ps1","a.cmd","a.bat","a.lnk","a.url","a.html","a.svg","a.docm","a.js","a.msi","a.txt.exe"})
   {
    Need(!CloudCache78.CanOpen(name));
   }
  });
  // Covers parent and separator segments, a colon stream suffix, a reserved device name, and
  // trailing space or dot, which Windows strips from names.
  run("path_traversal_ads_devices_and_trailing_space_blocked",delegate()
  {
   foreach(string name in new string[]{"../a.txt","a/b.txt","a\\b.txt","a.txt:evil","CON.txt","a.txt ","a.txt.",".galrilor-test.txt"})
   {
    Need(!CloudCache78.CanOpen(name));
   }
  });
  // Each variant takes a fresh File() and breaks exactly one field, so a rejection can only come
  // from that field.
  run("invalid_origin_binding_hash_and_version_blocked",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    file.Origin="https://other.invalid";
    Reject(delegate(){CloudCache78.Validate(file);});
    file=fixture.File(); file.Account="";
    Reject(delegate(){CloudCache78.Validate(file);});
    file=fixture.File(); file.Workspace="";
    Reject(delegate(){CloudCache78.Validate(file);});
    file=fixture.File(); file.Id="";
    Reject(delegate(){CloudCache78.Validate(file);});
    file=fixture.File(); file.Sha256="bad";
    Reject(delegate(){CloudCache78.Validate(file);});
    file=fixture.File(); file.Version=0;
    Reject(delegate(){CloudCache78.Validate(file);});
   }
  });
  run("negative_and_oversized_files_blocked",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    file.Size=-1;
    Reject(delegate(){CloudCache78.Validate(file);});
    // 536870913 is 512 MiB (536870912) plus one byte, the first size the check expects Validate to
    // refuse.
    file.Size=536870913L;
    Reject(delegate(){CloudCache78.Validate(file);});
   }
  });
  // Five objects that each differ from the first in one identity field must give five distinct
  // keys.
  run("cache_key_separates_accounts_workspaces_nodes_and_versions",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    HashSet<string> keys=new HashSet<string>();
    CloudFile78 first=fixture.File(); keys.Add(CloudCache78.Key(first));
    CloudFile78 account=fixture.File(); account.Account="other"; keys.Add(CloudCache78.Key(account));
    CloudFile78 workspace=fixture.File(); workspace.Workspace="other"; keys.Add(CloudCache78.Key(workspace));
    CloudFile78 node=fixture.File(); node.Id="other"; keys.Add(CloudCache78.Key(node));
    CloudFile78 version=fixture.File(); version.Version=2; keys.Add(CloudCache78.Key(version));
    Need(keys.Count==5);
   }
  });
  run("cache_key_separates_renames_sizes_and_hashes",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    HashSet<string> keys=new HashSet<string>();
    CloudFile78 first=fixture.File(); keys.Add(CloudCache78.Key(first));
    CloudFile78 rename=fixture.File(); rename.Name="renamed.txt"; keys.Add(CloudCache78.Key(rename));
    CloudFile78 size=fixture.File(); size.Size++; keys.Add(CloudCache78.Key(size));
    CloudFile78 hash=fixture.File(); hash.Sha256=new string('a',64); keys.Add(CloudCache78.Key(hash));
    Need(keys.Count==4);
   }
  });
  // If fields were joined with a bare '|', both variants would yield the same "a|b|c..." prefix;
  // distinct keys show the encoding keeps field boundaries.
  run("cache_key_field_delimiters_are_unambiguous",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 first=fixture.File(); first.Account="a|b"; first.Workspace="c";
    CloudFile78 second=fixture.File(); second.Account="a"; second.Workspace="b|c";
    Need(CloudCache78.Key(first)!=CloudCache78.Key(second));
   }
  });
  // The fixture never creates CacheRoot itself, so its absence shows List did no writes.
  run("empty_cache_listing_does_not_create_files",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    Need(fixture.Cache.List("a","w").Count==0 && !Directory.Exists(fixture.CacheRoot));
   }
  });
  run("first_open_downloads_verifies_and_sets_read_only",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    // Two authorizations per open: one before the download and one before the copy is published,
    // as the revocation check with count==2 shows.
    Need(copy.Reused==false && fixture.Downloads==1 && fixture.Authorizations==2
         && File.ReadAllBytes(copy.Path).SequenceEqual(fixture.Bytes)
         && (File.GetAttributes(copy.Path)&FileAttributes.ReadOnly)!=0);
   }
  });
  run("repeat_open_reauthorizes_without_redownload",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 first=fixture.Get(file);
    CloudCopy78 second=fixture.Get(file);
    // Reuse still costs two authorizations, giving 4 in total, while the download count stays at
    // 1.
    Need(second.Reused && first.Path==second.Path && fixture.Downloads==1 && fixture.Authorizations==4);
   }
  });
  run("persisted_copy_reused_after_cache_reconstruction",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    fixture.Get(file);
    // A fresh CloudCache78 on the same root keeps no in-memory state, so reuse must come from what
    // is stored on disk.
    fixture.Cache=new CloudCache78(fixture.CacheRoot);
    Need(fixture.Get(file).Reused && fixture.Downloads==1);
   }
  });
  run("new_version_keeps_previous_copy",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 first=fixture.File();
    CloudCopy78 firstCopy=fixture.Get(first);
    first.Version=2;
    CloudCopy78 secondCopy=fixture.Get(first);
    Need(firstCopy.Path!=secondCopy.Path && File.Exists(firstCopy.Path)
         && fixture.Cache.List(first.Account,first.Workspace).Count==2);
   }
  });
  run("same_filename_in_two_nodes_keeps_distinct_contents",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 first=fixture.File(); CloudCopy78 firstCopy=fixture.Get(first);
    // Changing Bytes also changes the Size and Sha256 that File() reports, so the second node
    // carries metadata that matches its own content.
    fixture.Bytes=Encoding.UTF8.GetBytes("other content");
    CloudFile78 second=fixture.File(); second.Id="node-b";
    CloudCopy78 secondCopy=fixture.Get(second);
    Need(firstCopy.Path!=secondCopy.Path && File.ReadAllText(firstCopy.Path)!=File.ReadAllText(secondCopy.Path));
   }
  });
  run("cache_listing_filters_account_and_workspace",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 first=fixture.File(); fixture.Get(first);
    CloudFile78 account=fixture.File(); account.Account="other"; fixture.Get(account);
    CloudFile78 workspace=fixture.File(); workspace.Workspace="other"; fixture.Get(workspace);
    Need(fixture.Cache.List(first.Account,first.Workspace).Count==1
         && fixture.Cache.List("none",first.Workspace).Count==0);
   }
  });
  // The authorize callback throws at once, so the expectation is that no download runs and the
  // cache root is never created.
  run("denied_authorization_before_download_writes_nothing",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    Reject(delegate(){fixture.Cache.Get(fixture.File(),delegate(){throw new IOException("denied");},fixture.Download,delegate(){ }).GetAwaiter().GetResult();});
    Need(fixture.Downloads==0 && !Directory.Exists(fixture.CacheRoot));
   }
  });
  run("revoked_access_rejects_cached_copy",delegate()
  {
   CloudCopy78 first;
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File(); first=fixture.Get(file);
    // The copy already exists, so this shows that reuse still depends on a successful
    // authorization and that a refusal leaves the file in place.
    Reject(delegate(){fixture.Cache.Get(file,delegate(){throw new IOException("revoked");},fixture.Download,delegate(){ }).GetAwaiter().GetResult();});
    Need(fixture.Downloads==1 && File.Exists(first.Path));
   }
  });
  // The first authorization succeeds and the second throws, which places the revocation after the
  // download but before publication; no entry directory may remain.
  run("revocation_after_download_prevents_publication",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    int count=0;
    Reject(delegate()
    {
     fixture.Cache.Get(fixture.File(),delegate()
     {
      count++;
      if(count==2)
        throw new IOException("revoked");
      return Task.FromResult(0);
     },fixture.Download,delegate(){ }).GetAwaiter().GetResult();
    });
    Need(fixture.Downloads==1 && Directory.GetDirectories(fixture.CacheRoot).Length==0);
   }
  });
  // The fourth argument is the network-hold check; throwing on its first call must stop the work
  // before anything is written.
  run("network_hold_before_download_writes_nothing",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    Reject(delegate()
    {
     fixture.Cache.Get(fixture.File(),fixture.Authorize,fixture.Download,delegate(){throw new IOException("held");}).GetAwaiter().GetResult();
    });
    Need(fixture.Downloads==0 && !Directory.Exists(fixture.CacheRoot));
   }
  });
  run("network_hold_after_download_cleans_stage",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    bool held=false;
    Reject(delegate()
    {
     // held flips only after the download has written the file, so the hold callback throws only
     // on a call made after the download.
     fixture.Cache.Get(fixture.File(),fixture.Authorize,delegate(string path){fixture.Download(path);held=true;return Task.FromResult(0);},delegate(){if(held) throw new IOException("held"); }).GetAwaiter().GetResult();
    });
    Need(Directory.GetDirectories(fixture.CacheRoot).Length==0);
   }
  });
  // The callback leaves a partial file and then fails; that staged file must be removed together
  // with its directory.
  run("download_failure_cleans_known_incomplete_copy",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    Reject(delegate()
    {
     fixture.Cache.Get(fixture.File(),fixture.Authorize,delegate(string p)
     {
      File.WriteAllText(p,"partial");
      throw new IOException("interrupted");
     },delegate(){ }).GetAwaiter().GetResult();
    });
    Need(Directory.GetDirectories(fixture.CacheRoot).Length==0);
   }
  });
  run("wrong_checksum_never_published",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    // Sixty-four 'a' characters is a well-formed hash that does not match the content, so the
    // failure comes at verification and not at Validate.
    CloudFile78 file=fixture.File(); file.Sha256=new string('a',64);
    Reject(delegate(){fixture.Get(file);});
    Need(Directory.GetDirectories(fixture.CacheRoot).Length==0);
   }
  });
  run("truncated_download_never_published",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    // The declared size is one byte more than the 21 bytes written, so the download looks
    // truncated.
    CloudFile78 file=fixture.File(); file.Size++;
    Reject(delegate(){fixture.Get(file);});
    Need(Directory.GetDirectories(fixture.CacheRoot).Length==0);
   }
  });
  run("empty_file_supported",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    // File() then reports Size 0 and the SHA-256 of empty input, so zero-length content must still
    // pass verification.
    fixture.Bytes=new byte[0];
    CloudCopy78 copy=fixture.Get(fixture.File());
    Need(new FileInfo(copy.Path).Length==0);
   }
  });
  run("modified_copy_is_preserved_and_not_opened",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    // The read-only attribute must be cleared before writing; the edit then makes the stored copy
    // differ from its recorded hash.
    File.SetAttributes(copy.Path,FileAttributes.Normal);
    File.WriteAllText(copy.Path,"edited");
    Reject(delegate(){fixture.Get(file);});
    Need(File.ReadAllText(copy.Path)=="edited" && fixture.Downloads==1);
   }
  });
  run("modified_copy_is_not_deleted",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    File.SetAttributes(copy.Path,FileAttributes.Normal);
    File.WriteAllText(copy.Path,"edited");
    Reject(delegate(){fixture.Cache.Release(file,file.Account,file.Workspace).GetAwaiter().GetResult();});
    Need(File.ReadAllText(copy.Path)=="edited");
   }
  });
  // The second version is downloaded separately (Downloads==2), and Release must remove only the
  // first version's file.
  run("release_removes_only_selected_local_version",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 first=fixture.File();
    CloudCopy78 firstCopy=fixture.Get(first);
    CloudFile78 second=fixture.File(); second.Version=2;
    CloudCopy78 secondCopy=fixture.Get(second);
    Need(fixture.Cache.Release(first,first.Account,first.Workspace).GetAwaiter().GetResult()
         && !File.Exists(firstCopy.Path) && File.Exists(secondCopy.Path) && fixture.Downloads==2);
   }
  });
  run("release_cannot_cross_account_or_workspace",delegate()
  {
   CloudCopy78 copy;
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File(); copy=fixture.Get(file);
    Reject(delegate(){fixture.Cache.Release(file,"other",file.Workspace).GetAwaiter().GetResult();});
    Reject(delegate(){fixture.Cache.Release(file,file.Account,"other").GetAwaiter().GetResult();});
    Need(File.Exists(copy.Path));
   }
  });
  // Release returns false when no copy exists, and it must not create the cache root either.
  run("release_missing_copy_is_non_destructive",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    Need(!fixture.Cache.Release(file,file.Account,file.Workspace).GetAwaiter().GetResult()
         && !Directory.Exists(fixture.CacheRoot));
   }
  });
  run("unowned_existing_directory_is_preserved",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    // A pre-existing cache root holding a file the cache did not write must make Get refuse before
    // downloading.
    Directory.CreateDirectory(fixture.CacheRoot);
    string keep=Path.Combine(fixture.CacheRoot,"keep.txt");
    File.WriteAllText(keep,"keep");
    Reject(delegate(){fixture.Get(fixture.File());});
    Need(File.ReadAllText(keep)=="keep" && fixture.Downloads==0);
   }
  });
  run("corrupt_metadata_never_overwritten",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    // Goes up two levels from the copy, out of the file's directory into its parent, to reach the
    // metadata file the check corrupts.
    string metadata=Path.Combine(Directory.GetParent(Directory.GetParent(copy.Path).FullName).FullName,"entry.json");
    File.WriteAllText(metadata,"corrupt");
    Reject(delegate(){fixture.Get(file);});
    Need(File.ReadAllText(metadata)=="corrupt" && File.Exists(copy.Path));
   }
  });
  run("extra_files_preserved_during_release",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    // A stray file next to the copy must make Release refuse, so neither file is deleted.
    string extra=Path.Combine(Path.GetDirectoryName(copy.Path),"keep.txt");
    File.WriteAllText(extra,"keep");
    Reject(delegate(){fixture.Cache.Release(file,file.Account,file.Workspace).GetAwaiter().GetResult();});
    Need(File.Exists(copy.Path) && File.ReadAllText(extra)=="keep");
   }
  });
  run("quota_exhaustion_blocks_before_download",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    // The quota of 16 is below the 21-byte fixture content, so the size check must fail before any
    // download is attempted.
    fixture.Cache=new CloudCache78(fixture.CacheRoot,16);
    Reject(delegate(){fixture.Get(fixture.File());});
    Need(fixture.Downloads==0);
   }
  });
  run("concurrent_opens_share_one_verified_download",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    // The 10 ms delay keeps the first download in flight while the second Get starts, so both
    // requests overlap in time.
    Task<CloudCopy78> first=fixture.Cache.Get(file,fixture.Authorize,async delegate(string p){await Task.Delay(10);await fixture.Download(p);},delegate(){ });
    Task<CloudCopy78> second=fixture.Cache.Get(file,fixture.Authorize,fixture.Download,delegate(){ });
    Task.WhenAll(first,second).GetAwaiter().GetResult();
    Need(fixture.Downloads==1 && first.Result.Path==second.Result.Path && second.Result.Reused);
   }
  });
  run("unknown_staging_addition_preserved_on_failure",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    Reject(delegate()
    {
     fixture.Cache.Get(fixture.File(),fixture.Authorize,delegate(string p)
     {
      // The unknown file sits in the staging directory; cleanup may remove only what it knows, so
      // exactly one keep.txt must remain.
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(p),"keep.txt"),"keep");
      throw new IOException("interrupted");
     },delegate(){ }).GetAwaiter().GetResult();
    });
    Need(Directory.GetFiles(fixture.CacheRoot,"keep.txt",SearchOption.AllDirectories).Length==1);
   }
  });
  run("too_long_cache_path_blocks_before_download",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    // The name is 154 characters, which pushes the full cache path past the limit the cache
    // enforces before any network call.
    file.Name=new string('a',150)+".txt";
    Reject(delegate(){fixture.Get(file);});
    Need(fixture.Downloads==0);
   }
  });
  run("content_changed_during_final_authorization_is_rejected",delegate()
  {
   using(Fixture fixture=new Fixture())
   {
    CloudFile78 file=fixture.File();
    CloudCopy78 copy=fixture.Get(file);
    int count=0;
    Reject(delegate()
    {
     // The second authorization of this reuse rewrites the cached file, so the check expects the
     // cache to verify content again after the final authorization.
     fixture.Cache.Get(file,delegate()
     {
      count++;
      if(count==2)
      {
       File.SetAttributes(copy.Path,FileAttributes.Normal);
       File.WriteAllText(copy.Path,"changed during authorization");
      }
      return Task.FromResult(0);
     },fixture.Download,delegate(){ }).GetAwaiter().GetResult();
    });
    Need(fixture.Downloads==1 && File.ReadAllText(copy.Path)=="changed during authorization");
   }
  });

  // The zone check reads an NTFS alternate stream, so it only runs on Windows NT; elsewhere it is
  // recorded with a distinct NOT_RUN status and does not change pass.
  if(Environment.OSVersion.Platform==PlatformID.Win32NT)
  {
   run("native_windows_internet_zone_survives_publish_and_reuse",delegate()
   {
    using(Fixture fixture=new Fixture())
    {
     CloudFile78 file=fixture.File();
     CloudCopy78 copy=fixture.Get(file);
     // The stream text must match exactly, with CRLF line endings; after reuse the check only
     // needs the zone line to be present and the content hash to still match.
     Need(CloudOrigin78.ReadZone(copy.Path)=="[ZoneTransfer]\r\nZoneId=3\r\n");
     Need(fixture.Get(file).Reused && CloudOrigin78.ReadZone(copy.Path).Contains("ZoneId=3")
          && SyncEngine171.HashFile(copy.Path)==file.Sha256);
    }
   });
  }
  else
  {
   tests.Add(new {name="native_windows_internet_zone_survives_publish_and_reuse",status="NOT_RUN_NON_WINDOWS"});
  }

  // The UTF8Encoding(false) argument writes the report without a byte-order mark.
  File.WriteAllText(destination,new JavaScriptSerializer().Serialize(new
  {
   schema="galrilor-cloud78-tests",
   revision="R78",
   status=pass?"PASS":"FAIL",
   fixture_mode=true,
   network_enabled=false,
   shell_opened=false,
   tests=tests
  }),new UTF8Encoding(false));
  // 0 means every check that ran passed; 1 means at least one failed.
  return pass?0:1;
 }

 /// <summary>
 /// Holds all per-check state; a check mutates Bytes or swaps Cache, and Dispose removes everything
 /// under Root.
 /// </summary>
 sealed class Fixture : IDisposable
 {
  /// <summary>
  /// A GUID suffix gives each fixture its own directory, so checks never share cache state.
  /// </summary>
  public readonly string Root=Path.Combine(Path.GetTempPath(),"sk78-"+Guid.NewGuid().ToString("N"));
  public byte[] Bytes=Encoding.UTF8.GetBytes("cloud fixture content");
  public CloudCache78 Cache;
  public string CacheRoot {get{return Path.Combine(Root,"cache");}}
  /// <summary>
  /// Plain counters, incremented by the callbacks below; the concurrent check relies on those
  /// callbacks completing synchronously.
  /// </summary>
  public int Downloads,Authorizations;
  public Fixture()
  {
   Directory.CreateDirectory(Root);
   Cache=new CloudCache78(CacheRoot);
  }
  /// <summary>
  /// Returns a new object on every call, so a check can change one copy without affecting another;
  /// Size and Sha256 follow the current Bytes.
  /// </summary>
  public CloudFile78 File()
  {
   return new CloudFile78
   {
    Origin="https://my.galrilor.example",
    Account="fixture@example.invalid",
    Workspace="workspace-a",
    Id="node-a",
    Name="same.txt",
    Version=1,
    Size=Bytes.Length,
    Sha256=Hash(Bytes)
   };
  }
  public Task Authorize()
  {
   Authorizations++;
   return Task.FromResult(0);
  }
  /// <summary>
  /// Writes the current Bytes to whatever staging path the cache supplies; the type name is
  /// qualified because this class has its own File method.
  /// </summary>
  public Task Download(string path)
  {
   Downloads++;
   System.IO.File.WriteAllBytes(path,Bytes);
   return Task.FromResult(0);
  }
  /// <summary>
  /// Blocks on the task with a no-op network-hold callback, so exceptions surface unwrapped rather
  /// than as an AggregateException.
  /// </summary>
  public CloudCopy78 Get(CloudFile78 file)
  {
   return Cache.Get(file,Authorize,Download,delegate(){ }).GetAwaiter().GetResult();
  }
  public void Dispose()
  {
   // Published copies are read-only, so the attributes are reset first; otherwise the recursive
   // delete could fail on them.
   foreach(string path in Directory.GetFiles(Root,"*",SearchOption.AllDirectories))
   {
    System.IO.File.SetAttributes(path,FileAttributes.Normal);
   }
   Directory.Delete(Root,true);
  }
 }
}
