/*
 * Prepares a per-user data folder from the installed app folder and then starts the bundled Java
 * runtime in it. Prepare copies defaults on first run, seeds the installed version's files,
 * refreshes launcher.jar and update-public.der, and records what it placed in data-owned.txt for
 * RemoveData. Main runs this and shows any failure in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class UserLauncher {
 public static string Prepare(string installed,string data) {
  InstallCore.Safe(installed);InstallCore.Safe(data);Directory.CreateDirectory(data);
  // The lock is held with FileShare.None for the whole preparation, so a second launch at the same
  // moment fails and shows the error.
  using(FileStream owner=new FileStream(Path.Combine(data,"bootstrap.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
   string app=Path.Combine(installed,"app");
   // Parse throws on a missing or non-numeric current.txt; owned stays 0 without a data marker,
   // which forces seeding.
   long version=long.Parse(File.ReadAllText(Path.Combine(app,"current.txt")).Trim());
   long owned=0;string marker=Path.Combine(data,"current.txt");
   if(File.Exists(marker))owned=long.Parse(File.ReadAllText(marker).Trim());
   string versionPath=Path.Combine(data,"versions",version.ToString());
   var userFiles=new System.Collections.Generic.List<string>();
   // Only before the data marker exists: copies app files except the versions tree and the update
   // files, never overwriting, and remembers each copy.
   if(!File.Exists(marker)) foreach(var f in InstallCore.Files(app)) {
    var rel=f.Substring(InstallCore.Canon(app).Length+1);
    if(rel.StartsWith("versions\\",StringComparison.OrdinalIgnoreCase) || new[]{"launcher.jar","update-public.der","current.txt","pending.txt","update.lock"}.Contains(rel))continue;
    var t=InstallCore.Child(data,rel);
    if(!File.Exists(t)) { Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(f,t);userFiles.Add(rel); }
   }
   // Installed 207 with marker 206 seeds versions\207; equal or lower marker values skip this.
   if(owned<version) {
    var source=Path.Combine(app,"versions",version.ToString());
    // Copies into a uniquely named seed folder, then renames it into place; if the version folder
    // already exists, the seed is deleted instead.
    var seed=versionPath+".seed-"+Guid.NewGuid().ToString("N");InstallCore.CopyTree(source,seed);
    if(!Directory.Exists(versionPath))Directory.Move(seed,versionPath);else {foreach(var seedFile in InstallCore.Files(seed).ToArray())File.Delete(seedFile);InstallCore.Empty(seed);}
    File.WriteAllText(marker,version.ToString());
   }
   // Refreshed on every launch by copying to a .new file, then swapping it in with File.Replace or
   // moving it when absent.
   foreach(string managed in new[]{"launcher.jar","update-public.der"}) {
    string temp=Path.Combine(data,managed+".new");File.Copy(Path.Combine(app,managed),temp,true);
    string d=Path.Combine(data,managed);if(File.Exists(d))File.Replace(temp,d,null);else File.Move(temp,d);
   }
   string properties=Path.Combine(data,"client.properties");
   // Copied only once, so user edits survive later launches.
   if(!File.Exists(properties))File.Copy(Path.Combine(app,"client.properties"),properties);
   File.WriteAllText(Path.Combine(data,"titanswords-data.id"),"TitanSwords-user-data-v1");
   string ownership=Path.Combine(data,"data-owned.txt");
   // The list accumulates across launches; Distinct removes repeats.
   var paths=File.Exists(ownership)?File.ReadAllLines(ownership).ToList():new System.Collections.Generic.List<string>();
   paths.AddRange(userFiles);
   paths.AddRange(InstallCore.Files(versionPath).Select(f=>f.Substring(InstallCore.Canon(data).Length+1)));
   paths.AddRange(new[]{"launcher.jar","update-public.der","bootstrap.lock"});
   File.WriteAllLines(ownership,paths.Distinct());
  }
  return data;
 }
 [STAThread] static void Main(string[] args) {
  try {
   string installed=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
   string data=Prepare(installed,InstallCore.DataRoot());
   string java=Path.Combine(installed,"runtime","bin","javaw.exe");
   // launcher.jar resolves against the working directory, so the data copy is the one run.
   Process.Start(new ProcessStartInfo(java,"-cp launcher.jar org.darkswords.update.Launcher"){UseShellExecute=false,WorkingDirectory=data});
  } catch(Exception x){ MessageBox.Show("TitanSwords could not start: "+x.Message,"TitanSwords & Sorcery"); }
 }
}
