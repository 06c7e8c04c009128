/*
 * Installs and removes a game folder on Windows using a staged swap and a hash ledger. Install
 * extracts into a sibling stage folder, carries over user files, writes installation.id and
 * owned-files.tsv, then swaps the stage in for the target through a rollback folder. Recover
 * settles that rollback folder after an interruption. Uninstall deletes only ledger files whose
 * hash still matches. Paths pass through Canon, Child and Safe, which reject paths that escape the
 * root and reject reparse points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

public static class InstallCore {
 public const string Product = "TitanSwords & Sorcery";
 public const string Publisher = "Example Games Ltd.";

 /// <summary>
 /// Trailing separators are trimmed, e.g. C:\Games\X\ becomes C:\Games\X and the drive root C:\
 /// becomes C:.
 /// </summary>
 public static string Canon(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
 /// <summary>
 /// First 16 uppercase hex characters of SHA-256 over the lower-cased canonical path, so one folder
 /// spelled in any case gets one Id.
 /// </summary>
 public static string Id(string p) { using (var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(Canon(p).ToLowerInvariant()))).Replace("-","").Substring(0,16); }
 /// <summary>
 /// Returns 64 lowercase hex characters, and Uninstall compares its ledger hashes with this string
 /// exactly.
 /// </summary>
 public static string Hash(string p) { using (var s=SHA256.Create()) using (var f=File.OpenRead(p)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
 public static bool Admin() { var p=new WindowsPrincipal(WindowsIdentity.GetCurrent()); return p.IsInRole(WindowsBuiltInRole.Administrator); }
 public static bool Machine(string root) { string p=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), x=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); return Under(p,root)||Under(x,root); }
 /// <summary>
 /// True only when p is strictly below root; the appended separator keeps C:\Game from matching
 /// C:\Games and keeps root from matching itself.
 /// </summary>
 public static bool Under(string root,string p) { if (string.IsNullOrEmpty(root)) return false; return Canon(p).StartsWith(Canon(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Rejects a drive root or a canonical path shorter than 8 characters, then fails if the path or
 /// any existing ancestor is a reparse point, so work never follows a junction or link.
 /// </summary>
 public static void Safe(string root) {
  root=Canon(root); if (root==Path.GetPathRoot(root).TrimEnd('\\') || root.Length<8) throw new IOException("Choose a dedicated TitanSwords installation folder.");
  for (string current=root; current!=null; current=Path.GetDirectoryName(current)) {
   if ((Directory.Exists(current)||File.Exists(current)) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("Junctions and symbolic links are not supported: "+current);
  }
 }
 /// <summary>
 /// Rejects results outside root, such as ..\x or an absolute relative path that Path.Combine keeps
 /// whole, then applies Safe to the result.
 /// </summary>
 public static string Child(string root,string relative) { string p=Canon(Path.Combine(root,relative)); if(!Under(root,p)) throw new IOException("Unsafe package path"); Safe(p); return p; }
 public static void CopyTree(string a,string b) { Directory.CreateDirectory(b); foreach(string f in Files(a)) { string t=Child(b,f.Substring(Canon(a).Length+1)); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f,t,true); } }
 /// <summary>
 /// Deletes only a sibling named target.stage-… or target.rollback, so a wrong argument cannot
 /// empty another folder; files go first, then empty directories.
 /// </summary>
 public static void CleanTransaction(string root,string target) { root=Canon(root); target=Canon(target); if(Path.GetDirectoryName(root)!=Path.GetDirectoryName(target)||(!root.StartsWith(target+".stage-",StringComparison.OrdinalIgnoreCase)&&root!=target+".rollback")) throw new IOException("Invalid transaction cleanup path"); Safe(root); if(!Directory.Exists(root)) return; foreach(string file in Files(root).ToArray()) File.Delete(file); Empty(root); }
 /// <summary>
 /// Removes empty directories bottom-up, root included; any folder that still holds a file
 /// survives.
 /// </summary>
 public static void Empty(string root) { if(!Directory.Exists(root)) return; Safe(root); foreach(string d in Directory.GetDirectories(root)) { Safe(d); Empty(d); } if(!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root); }
 /// <summary>
 /// The reported MB figure uses integer division, e.g. 1,610,612,736 required bytes reports 1536.
 /// </summary>
 public static void Space(string target,long required,long? freeOverride=null) { long free=freeOverride??new DriveInfo(Path.GetPathRoot(Canon(target))).AvailableFreeSpace; if(free<required) throw new IOException("Not enough free disk space. Required: "+(required/1048576)+" MB."); }
 /// <summary>
 /// A lone app\client.properties is accepted because Uninstall never deletes that file.
 /// </summary>
 public static bool Recognized(string root) {
  var files=Files(root).ToArray();
  if (files.Length==1 && files[0].Equals(Path.Combine(root,"app","client.properties"),StringComparison.OrdinalIgnoreCase)) return true;
  return File.Exists(Path.Combine(root,"installation.id")) ||
  (File.Exists(Path.Combine(root,Product+".exe")) && File.Exists(Path.Combine(root,"app/launcher.jar")) && File.Exists(Path.Combine(root,"app/update-public.der")));
 }
 /// <summary>
 /// With a rollback and no target, the old tree is moved back. If both exist and the target has
 /// installation.id, the swap finished, so the rollback is deleted. Otherwise setup stops and keeps
 /// both folders.
 /// </summary>
 public static void Recover(string target) {
  string rollback=target+".rollback";
  if(Directory.Exists(rollback)) {
   if(!Directory.Exists(target)) Directory.Move(rollback,target);
   else if(File.Exists(Path.Combine(target,"installation.id"))) CleanTransaction(rollback,target);
   else throw new IOException("An interrupted install needs recovery. Keep both folders and contact support.");
  }
 }
 public static void Install(string target,Action<string> extract,long bytes,Action<string> checkpoint=null,long? freeOverride=null) {
  target=Canon(target); Safe(target);
  // Characters that the Encoding.Default code page cannot encode come back changed, so such a path
  // is refused.
  if (System.Text.Encoding.Default.GetString(System.Text.Encoding.Default.GetBytes(target))!=target) throw new IOException("The bundled Java runtime cannot use this installation path on this Windows language setting. Choose an installation path using characters supported by your Windows system language (for example C:\\Games\\TitanSwords). This restriction applies to the bundled Java runtime, not to your player name. Unicode user-data folders are supported.");
  Directory.CreateDirectory(Path.GetDirectoryName(target));
  // FileShare.None makes a second concurrent Install on the same target fail here; recovery and
  // the swap both run while the lock is held.
  using (new FileStream(target+".install.lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
   Recover(target);
   if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !Recognized(target)) throw new IOException("This is not a recognized TitanSwords installation. Choose an empty folder.");
   string current=Path.Combine(target,"app/current.txt"); long value;
   // A current.txt number above 206 blocks a downgrade; a missing or unparsable value lets setup
   // continue.
   if (File.Exists(current) && long.TryParse(File.ReadAllText(current).Trim(),out value) && value>206) throw new IOException("A newer client is installed. Use its updater; this setup will not downgrade it.");
   long existing=Directory.Exists(target)?Files(target).Sum(f=>new FileInfo(f).Length):0;
   // Both trees coexist during the swap, so room is needed for the package, the existing files and
   // 128 MiB more; e.g. 500 plus 300 MiB needs 928 MiB free.
   Space(target,bytes+existing+128L*1024*1024,freeOverride);
   string stage=target+".stage-"+Guid.NewGuid().ToString("N");
   string rollback=target+".rollback";
   try {
    extract(stage);
    if(checkpoint!=null) checkpoint("extracted");
    var expected=Files(stage).ToDictionary(f=>f.Substring(stage.Length+1),f=>Hash(f),StringComparer.OrdinalIgnoreCase);
    if (Directory.Exists(target)) foreach(string f in Files(target)) {
     string relative=f.Substring(target.Length+1), staged=Child(stage,relative);
     if(relative=="installation.id" || relative=="owned-files.tsv") continue;
     // Package files win, except app\client.properties, where the user's existing copy replaces
     // the staged one.
     if (expected.ContainsKey(relative) && !relative.Equals("app\\client.properties",StringComparison.OrdinalIgnoreCase)) continue;
     // Carried-over files are dropped from expected so the ledger never claims them and Uninstall
     // keeps them.
     Directory.CreateDirectory(Path.GetDirectoryName(staged)); File.Copy(f,staged,true); if(expected.ContainsKey(relative)) expected.Remove(relative);
    }
    File.WriteAllText(Path.Combine(stage,"installation.id"),"TitanSwords-206-v2\n"+Id(target));
    File.WriteAllLines(Path.Combine(stage,"owned-files.tsv"),expected.Select(k=>k.Value+"\t"+k.Key));
    if(checkpoint!=null) checkpoint("staged");
    // If moving the stage in fails, the old tree is moved back; a crash between the two moves is
    // settled by Recover on the next run.
    if(Directory.Exists(target)) Directory.Move(target,rollback);
    try { if(checkpoint!=null) checkpoint("old-moved"); Directory.Move(stage,target); }
    catch { if(Directory.Exists(rollback)&&!Directory.Exists(target)) Directory.Move(rollback,target); throw; }
    if(Directory.Exists(rollback)) CleanTransaction(rollback,target);
   } finally { if(Directory.Exists(stage)) CleanTransaction(stage,target); }
  }
 }
 public static string RegPath(string root) { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TitanSwords-"+Id(root); }
 public static void Register(string root,bool machine) { using(var k=(machine?Microsoft.Win32.Registry.LocalMachine:Microsoft.Win32.Registry.CurrentUser).CreateSubKey(RegPath(root))) { k.SetValue("DisplayName",Product); k.SetValue("Publisher",Publisher); k.SetValue("DisplayVersion","1.206.1"); k.SetValue("InstallLocation",root); k.SetValue("DisplayIcon",Path.Combine(root,Product+".exe")); k.SetValue("URLInfoAbout","https://game.example/"); k.SetValue("UninstallString","\""+Path.Combine(root,"Uninstall.exe")+"\""); k.SetValue("NoModify",1,Microsoft.Win32.RegistryValueKind.DWord); k.SetValue("NoRepair",1,Microsoft.Win32.RegistryValueKind.DWord); } }
 /// <summary>
 /// Deletes the key only when its InstallLocation matches root ignoring case; DeleteSubKeyTree is
 /// told to ignore an absent key.
 /// </summary>
 public static void RemoveRegistration(string root,bool machine) { using(var k=(machine?Microsoft.Win32.Registry.LocalMachine:Microsoft.Win32.Registry.CurrentUser).OpenSubKey(RegPath(root))) { if(k==null) return; string v=k.GetValue("InstallLocation") as string; if(!string.Equals(v,root,StringComparison.OrdinalIgnoreCase)) return; } (machine?Microsoft.Win32.Registry.LocalMachine:Microsoft.Win32.Registry.CurrentUser).DeleteSubKeyTree(RegPath(root),false); }
 /// <summary>
 /// Every ledger row is validated before any deletion, so a malformed row aborts with nothing
 /// removed.
 /// </summary>
 public static void Uninstall(string root) {
  root=Canon(root); Safe(root);
  if(!File.Exists(Path.Combine(root,"installation.id"))) throw new IOException("Installation ownership record missing; nothing removed.");
  string ledger=Path.Combine(root,"owned-files.tsv");
  var rows=File.ReadAllLines(ledger);
  var removable=new List<string>();
  foreach(string row in rows) {
   string[] parts=row.Split('\t');
   if(parts.Length!=2||parts[0].Length!=64) throw new IOException("Invalid ownership record");
   string file=Child(root,parts[1]);
   // Edited files and app\client.properties are kept.
   if(File.Exists(file)&&Hash(file)==parts[0]&&!parts[1].Equals(Path.Combine("app","client.properties"),StringComparison.OrdinalIgnoreCase)) removable.Add(file);
  }
  foreach(string file in removable) File.Delete(file);
  File.Delete(ledger); File.Delete(Path.Combine(root,"installation.id"));
  Empty(root);
 }
 public static string DataRoot() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Product+" Data"); }
 /// <summary>
 /// Acts only on the exact DataRoot path carrying titanswords-data.id. Files listed in
 /// data-owned.txt go first through Child, then a fixed set of known files, then empty folders.
 /// </summary>
 public static void RemoveData(string root) {
  root=Canon(root); Safe(root);
  if(root!=Canon(DataRoot())||!File.Exists(Path.Combine(root,"titanswords-data.id"))) return;
  string ownership=Path.Combine(root,"data-owned.txt");
  if(File.Exists(ownership)) foreach(string relative in File.ReadAllLines(ownership)) { string p=Child(root,relative); if(File.Exists(p)) File.Delete(p); }
  foreach(string relative in new[]{"client.properties","pending.txt","current.txt","update.lock","data-owned.txt","titanswords-data.id"}) { string p=Child(root,relative); if(File.Exists(p)) File.Delete(p); }
  Empty(root);
 }
 /// <summary>
 /// Lazy recursive walk; because Safe runs on every entry, a reparse point throws partway through
 /// enumeration.
 /// </summary>
 public static IEnumerable<string> Files(string root) { Safe(root); foreach(string file in Directory.GetFiles(root)) { Safe(file); yield return file; } foreach(string d in Directory.GetDirectories(root)) { Safe(d); foreach(string f in Files(d)) yield return f; } }
}
