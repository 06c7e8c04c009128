/*
 * Creates and removes Start Menu and desktop shortcuts through the Windows Script Host shell
 * object. Install writes launcher and uninstaller links into a product folder under the per-user
 * or all-users Programs menu, plus an optional desktop link. Remove deletes each of those links
 * only if its target lies inside the given install root, then deletes the menu folder if nothing
 * else is left in it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class ShellLinks {
 /// <summary>
 /// Sets a property by name through reflection, because the shell object has no compile-time type.
 /// </summary>
 static void Set(object o,string k,object v){o.GetType().InvokeMember(k,System.Reflection.BindingFlags.SetProperty,null,o,new object[]{v});}
 public static void Create(string path,string target) {
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  // WScript.Shell is bound late, by ProgID (off Windows, the stand-in by its full name), with every
  // member reached through InvokeMember.
  Type t=Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(t);object link=null;
  // The finally block releases both COM objects even when a call throws.
  try{
   // CreateShortcut returns a link object for the path without writing anything; Save writes the
   // .lnk file.
   link=t.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
   // ",0" selects the first icon inside the target executable.
   Set(link,"TargetPath",target);Set(link,"WorkingDirectory",Path.GetDirectoryName(target));Set(link,"IconLocation",target+",0");
   link.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
  } finally {if(link!=null&&Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link);if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}
 }
 /// <summary>
 /// machine picks the all-users menu, otherwise the current user's.
 /// </summary>
 public static string Menu(bool machine){return Path.Combine(Environment.GetFolderPath(machine?Environment.SpecialFolder.CommonPrograms:Environment.SpecialFolder.Programs),InstallCore.Product);}
 public static string Desktop(bool machine){return Path.Combine(Environment.GetFolderPath(machine?Environment.SpecialFolder.CommonDesktopDirectory:Environment.SpecialFolder.DesktopDirectory),InstallCore.Product+".lnk");}
 public static void Install(string root,bool machine,bool desktop) {
  Create(Path.Combine(Menu(machine),InstallCore.Product+".lnk"),Path.Combine(root,InstallCore.Product+".exe"));
  Create(Path.Combine(Menu(machine),"Uninstall.lnk"),Path.Combine(root,"Uninstall.exe"));
  if(desktop)Create(Desktop(machine),Path.Combine(root,InstallCore.Product+".exe"));
 }
 public static void RemoveIfOwned(string path,string root) {
  if(!File.Exists(path))return;
  Type t=Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(t);object link=null;
  // CreateShortcut on an existing .lnk loads it, so TargetPath is its current target; a link
  // pointing outside root is kept.
  try{link=t.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});string target=(string)link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null);if(InstallCore.Under(root,target))File.Delete(path);}
  finally{if(link!=null&&Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link);if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}
 }
 /// <summary>
 /// Empty deletes the menu folder only if no other entries remain.
 /// </summary>
 public static void Remove(string root,bool machine){RemoveIfOwned(Desktop(machine),root);RemoveIfOwned(Path.Combine(Menu(machine),InstallCore.Product+".lnk"),root);RemoveIfOwned(Path.Combine(Menu(machine),"Uninstall.lnk"),root);InstallCore.Empty(Menu(machine));}
}
