/*
 * Installs, recovers and removes a client folder by staging a fresh copy beside the target and
 * swapping it in with directory moves. Every path passes through Canon and then Safe or Child,
 * which reject drive roots, very short paths, escapes from the root and any junction or symbolic
 * link on the way. Install writes installation.id and owned-files.tsv, a list of hash and relative
 * path pairs. Uninstall later reads that list and deletes only listed files whose contents still
 * match their hash. Registry entries and a per-user data folder are handled separately, keyed by
 * the same canonical path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

public static class InstallCore {
 public const string Product="TitanSwords & Sorcery";
 public const string Publisher="Example Studio Ltd.";
 /// <summary>
 /// Canonical form used for every comparison: absolute, with "." and ".." resolved and a trailing
 /// separator trimmed, so "C:\Games\T\" and "C:\Games\X\..\T" both become "C:\Games\T".
 /// </summary>
 public static string Canon(string p){return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);}
 /// <summary>
 /// Per-folder key: SHA-256 of the lowercased canonical path as uppercase hex, cut to 16
 /// characters, so differently cased spellings of one folder share a key.
 /// </summary>
 public static string Id(string p){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(Canon(p).ToLowerInvariant()))).Replace("-","").Substring(0,16);}
 /// <summary>
 /// Lowercase 64-character hex digest of the file contents; Uninstall relies on that length when
 /// checking owned-files.tsv.
 /// </summary>
 public static string Hash(string p){using(var sha=SHA256.Create())using(var s=File.OpenRead(p))return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 public static bool Admin(){return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}
 public static bool Machine(string root){string pf=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),pf86=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);return Under(pf,root)||Under(pf86,root);}
 /// <summary>
 /// Strict descendant test: the appended separator stops "C:\Games" matching "C:\GamesX", and a
 /// path equal to the root is not under it.
 /// </summary>
 public static bool Under(string root,string p){return !string.IsNullOrEmpty(root)&&Canon(p).StartsWith(Canon(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
 public static void Safe(string root) {
  // Rejects a drive root and any canonical path shorter than 8 characters, so "C:\Games" passes
  // but "C:\Game" throws.
  root=Canon(root);if(root==Path.GetPathRoot(root).TrimEnd('\\')||root.Length<8)throw new IOException("Choose a dedicated TitanSwords installation folder.");
  // Walks from the path up through every ancestor; an existing file or folder marked as a reparse
  // point at any level throws, and levels that do not exist are skipped.
  for(string c=root;c!=null;c=Path.GetDirectoryName(c))if((Directory.Exists(c)||File.Exists(c))&&(File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0)throw new IOException("Junctions and symbolic links are not supported: "+c);
 }
 /// <summary>
 /// Canon resolves "..", so an entry like "..\x" lands outside root and throws before anything is
 /// written.
 /// </summary>
 public static string Child(string root,string relative){string p=Canon(Path.Combine(root,relative));if(!Under(root,p))throw new IOException("Unsafe package path");Safe(p);return p;}
 public static void CopyTree(string a,string b) { Directory.CreateDirectory(b);foreach(string f in Files(a)){string t=Child(b,f.Substring(Canon(a).Length+1));Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(f,t,true);} }
 public static void CleanTransaction(string root,string target) {
  // Only a sibling folder named target plus ".stage-…" or ".rollback" may be deleted here.
  root=Canon(root);target=Canon(target);if(Path.GetDirectoryName(root)!=Path.GetDirectoryName(target)||(!root.StartsWith(target+".stage-",StringComparison.OrdinalIgnoreCase) && root!=target+".rollback"))throw new IOException("Invalid transaction cleanup path");Safe(root);
  // The lazy file walk is materialized with ToArray before deleting; Empty then removes the
  // emptied directories.
  if(!Directory.Exists(root))return;foreach(string f in Files(root).ToArray())File.Delete(f);Empty(root);
 }
 /// <summary>
 /// Removes empty directories bottom-up; a directory still holding any file is kept, and so are its
 /// ancestors.
 /// </summary>
 public static void Empty(string root) { if(!Directory.Exists(root))return; Safe(root); foreach(string d in Directory.GetDirectories(root)){Safe(d);Empty(d);} if(!Directory.EnumerateFileSystemEntries(root).Any())Directory.Delete(root); }
 /// <summary>
 /// freeOverride, when given, replaces the drive query. The message rounds down to whole MiB:
 /// 1,500,000,000 bytes shows as 1430 MB.
 /// </summary>
 public static void Space(string target,long required,long? freeOverride=null) { long free=freeOverride??new DriveInfo(Path.GetPathRoot(Canon(target))).AvailableFreeSpace;if(free<required)throw new IOException("Not enough free disk space. Required: "+(required/1048576)+" MB."); }
 public static bool Recognized(string root) {
  var files=Files(root).ToArray();
  // A folder whose only file is app\client.properties counts as an install; Uninstall never
  // deletes that file, so it can be all that remains.
  if(files.Length==1 && files[0].Equals(Path.Combine(root,"app","client.properties"),StringComparison.OrdinalIgnoreCase))return true;
  return File.Exists(Path.Combine(root,"installation.id")) || (File.Exists(Path.Combine(root,Product+".exe"))&&File.Exists(Path.Combine(root,"app/launcher.jar"))&&File.Exists(Path.Combine(root,"app/update-public.der")));
 }
 public static void Recover(string target) {
  string rollback=target+".rollback";
  // A leftover rollback folder means a swap was interrupted: with no target it is moved back, with
  // a target holding installation.id it is deleted, and otherwise both are left and the error is
  // raised.
  if(Directory.Exists(rollback)) {
   if(!Directory.Exists(target))Directory.Move(rollback,target);
   else if(File.Exists(Path.Combine(target,"installation.id")))CleanTransaction(rollback,target);
   else throw new IOException("An interrupted install needs recovery. Keep both folders and contact support.");
  }
 }
 /// <summary>
 /// extract must fill the given stage folder; checkpoint, if given, receives "extracted", "staged"
 /// and "old-moved", and an exception it throws aborts at that step.
 /// </summary>
 public static void Install(string target,Action<string> extract,long bytes,Action<string> checkpoint=null,long? freeOverride=null) {
  target=Canon(target);Safe(target);
  // Round-trips the path through Encoding.Default; any character that encoding cannot represent
  // comes back changed and stops the install.
  if(Encoding.Default.GetString(Encoding.Default.GetBytes(target)) != target)throw new IOException("The bundled Java runtime cannot use this installation path on this Windows language setting. Choose an installation path using characters supported by your Windows system language (for example C:\\Games\\TitanSwords). This restriction applies to the bundled Java runtime, not to your player name. Unicode user-data folders are supported.");
  // The sibling lock file is opened with FileShare.None and held to the end of the block, so a
  // second installer for the same folder fails here instead of interleaving.
  Directory.CreateDirectory(Path.GetDirectoryName(target));using(var serial=new FileStream(target+".install.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
  Recover(target);
  if(Directory.Exists(target)&&Directory.EnumerateFileSystemEntries(target).Any()&&!Recognized(target))throw new IOException("This is not a recognized TitanSwords installation. Choose an empty folder.");
  string installed=Path.Combine(target,"app/current.txt");
  if(File.Exists(installed)&&long.TryParse(File.ReadAllText(installed).Trim(),out long version)&&version>206)throw new IOException("A newer client is installed. Use its updater; this setup will not downgrade it.");
  // Space covers the package, a full copy of the existing files, which coexist with the stage, and
  // 128 MiB more: a 500 MiB package over 300 MiB of files needs 928 MiB.
  long old=Directory.Exists(target)?Files(target).Sum(f=>new FileInfo(f).Length):0;Space(target,bytes+old+128L*1024*1024,freeOverride);
  string stage=target+".stage-"+Guid.NewGuid().ToString("N");string rollback=target+".rollback";
  // The finally block removes the stage on any failure; after a successful swap the stage no
  // longer exists and is skipped.
  try{extract(stage);if(checkpoint!=null)checkpoint("extracted");
  var desired=Files(stage).ToDictionary(f=>f.Substring(stage.Length+1),f=>Hash(f),StringComparer.OrdinalIgnoreCase);
   // Carries forward existing files the package lacks, such as user additions, and the existing
   // app\client.properties, which overwrites the packaged copy; the two ownership records are
   // rebuilt instead.
   if(Directory.Exists(target))
    foreach(string f in Files(target)) { string rel=f.Substring(target.Length+1),dest=Child(stage,rel);
     if(rel=="installation.id"||rel=="owned-files.tsv"||(desired.ContainsKey(rel)&&!rel.Equals("app\\client.properties",StringComparison.OrdinalIgnoreCase)))continue;
     Directory.CreateDirectory(Path.GetDirectoryName(dest));File.Copy(f,dest,true);
     // A carried-over file that is also packaged is dropped from the list, so Uninstall will not
     // delete the user's client.properties.
     if(desired.ContainsKey(rel))desired.Remove(rel);
    }
   File.WriteAllText(Path.Combine(stage,"installation.id"),"TitanSwords-206-v2\n"+Id(target));
   // Lists only packaged files; carried-over user files are absent, so Uninstall leaves them.
   File.WriteAllLines(Path.Combine(stage,"owned-files.tsv"),desired.Select(k=>k.Value+"\t"+k.Key));if(checkpoint!=null)checkpoint("staged");
   if(Directory.Exists(target))Directory.Move(target,rollback);
   // If the stage cannot take the old folder's place, the old folder is moved back before the
   // exception continues.
   try {if(checkpoint!=null)checkpoint("old-moved");Directory.Move(stage,target);} catch {if(Directory.Exists(rollback)&&!Directory.Exists(target))Directory.Move(rollback,target);throw;}
   // A crash before this line leaves a rollback that Recover deletes on the next run, because
   // target then holds installation.id.
   if(Directory.Exists(rollback))CleanTransaction(rollback,target);
  } finally { if(Directory.Exists(stage))CleanTransaction(stage,target); }
 }
 }
 public static string RegPath(string root){return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TitanSwords-"+Id(root);}
 public static void Register(string root,bool machine) {
  // CreateSubKey opens an existing key, so reinstalling into the same folder overwrites the
  // values.
  using(var k=(machine?Registry.LocalMachine:Registry.CurrentUser).CreateSubKey(RegPath(root))){
   k.SetValue("DisplayName",Product);k.SetValue("Publisher",Publisher);k.SetValue("DisplayVersion","1.206.1");k.SetValue("InstallLocation",root);k.SetValue("DisplayIcon",Path.Combine(root,Product+".exe"));k.SetValue("URLInfoAbout","https://game.example/");k.SetValue("UninstallString","\""+Path.Combine(root,"Uninstall.exe")+"\"");k.SetValue("NoModify",1,RegistryValueKind.DWord);k.SetValue("NoRepair",1,RegistryValueKind.DWord);
  }
 }
 /// <summary>
 /// The key is deleted only if its InstallLocation matches root ignoring case; the reading handle
 /// is closed first, and a missing key is ignored.
 /// </summary>
 public static void RemoveRegistration(string root,bool machine) { using(var k=(machine?Registry.LocalMachine:Registry.CurrentUser).OpenSubKey(RegPath(root))) {if(k==null)return;if(!string.Equals((string)k.GetValue("InstallLocation"),root,StringComparison.OrdinalIgnoreCase))return;} (machine?Registry.LocalMachine:Registry.CurrentUser).DeleteSubKeyTree(RegPath(root),false); }
 public static void Uninstall(string root) {
  root=Canon(root);Safe(root);if(!File.Exists(Path.Combine(root,"installation.id")))throw new IOException("Installation ownership record missing; nothing removed.");
  string ownership=Path.Combine(root,"owned-files.tsv");var owned=new List<string>();
  // Files are only collected here, so a malformed line or a path escaping root aborts with nothing
  // removed; files whose hash no longer matches, and client.properties, are kept.
  foreach(string line in File.ReadAllLines(ownership)) { string[] part=line.Split('\t');if(part.Length!=2 || part[0].Length!=64)throw new IOException("Invalid ownership record");string path=Child(root,part[1]);if(File.Exists(path)&&Hash(path)==part[0]&&!part[1].Equals("app\\client.properties",StringComparison.OrdinalIgnoreCase))owned.Add(path); }
  foreach(string f in owned)File.Delete(f);File.Delete(ownership);File.Delete(Path.Combine(root,"installation.id"));Empty(root);
 }
 public static string DataRoot() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Product+" Data"); }
 public static void RemoveData(string root) {
  // Acts only on the exact data root carrying the titanswords-data.id marker; any other folder
  // returns silently.
  root=Canon(root);Safe(root);if(root!=Canon(DataRoot())||!File.Exists(Path.Combine(root,"titanswords-data.id")))return;
  string owned=Path.Combine(root,"data-owned.txt");
  // Listed paths go through Child, so an entry escaping the folder throws and stops the removal.
  if(File.Exists(owned)) foreach(string rel in File.ReadAllLines(owned)) { string p=Child(root,rel);if(File.Exists(p))File.Delete(p); }
  foreach(string managed in new[]{"client.properties","pending.txt","current.txt","update.lock","data-owned.txt","titanswords-data.id"}) { string p=Child(root,managed);if(File.Exists(p))File.Delete(p); }
  Empty(root);
 }
 /// <summary>
 /// Lazy, depth-first walk listing each folder's files before its subfolders, with Safe on every
 /// entry, so a link anywhere throws mid-enumeration.
 /// </summary>
 public static IEnumerable<string> Files(string root) { Safe(root); foreach(string f in Directory.GetFiles(root)){Safe(f);yield return f;} foreach(string d in Directory.GetDirectories(root)){Safe(d);foreach(string f in Files(d))yield return f;} }
}
