/*
 * Creates and removes Windows shortcuts through the WScript.Shell COM object, reached by late
 * binding through reflection. Install adds Start menu entries for the game and the uninstaller
 * plus an optional desktop link. Remove deletes only links whose target lies inside the install
 * folder, then removes the Start menu folder if it is left empty.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class ShellLinks {
 /// <summary>
 /// Sets a COM property by name through late-bound InvokeMember.
 /// </summary>
 static void Set(object o,string k,object v) { o.GetType().InvokeMember(k,System.Reflection.BindingFlags.SetProperty,null,o,new object[]{v}); }
 public static void Create(string path,string target) {
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  // Falls back to the ProgID lookup when Type.GetType finds no type by that name.
  var type=Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(type), link=null;
  // The finally block releases both COM objects even when a property set or Save throws.
  try {
   link=type.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
   // IconLocation target,0 uses the first icon in the executable.
   Set(link,"TargetPath",target); Set(link,"WorkingDirectory",Path.GetDirectoryName(target)); Set(link,"IconLocation",target+",0");
   link.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,link,null);
  } finally { if(link!=null&&Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link); if(Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
 }
 /// <summary>
 /// machine selects the all-users folders instead of the current user's.
 /// </summary>
 public static string Menu(bool machine) { return Path.Combine(Environment.GetFolderPath(machine?Environment.SpecialFolder.CommonPrograms:Environment.SpecialFolder.Programs),InstallCore.Product); }
 public static string Desktop(bool machine) { return Path.Combine(Environment.GetFolderPath(machine?Environment.SpecialFolder.CommonDesktopDirectory:Environment.SpecialFolder.DesktopDirectory),InstallCore.Product+".lnk"); }
 public static void Install(string root,bool machine,bool desktop) {
  Create(Path.Combine(Menu(machine),InstallCore.Product+".lnk"),Path.Combine(root,InstallCore.Product+".exe"));
  Create(Path.Combine(Menu(machine),"Uninstall.lnk"),Path.Combine(root,"Uninstall.exe"));
  if(desktop) Create(Desktop(machine),Path.Combine(root,InstallCore.Product+".exe"));
 }
 /// <summary>
 /// CreateShortcut on an existing path loads that link, so its TargetPath can be read; links that
 /// point elsewhere are left alone.
 /// </summary>
 public static void RemoveIfOwned(string path,string root) {
  if(!File.Exists(path)) return;
  var type=Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(type), link=null;
  try { link=type.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path}); string target=(string)link.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,link,null); if(InstallCore.Under(root,target)) File.Delete(path); }
  finally { if(link!=null&&Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link); if(Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
 }
 public static void Remove(string root,bool machine) {
  RemoveIfOwned(Desktop(machine),root);
  RemoveIfOwned(Path.Combine(Menu(machine),InstallCore.Product+".lnk"),root);
  RemoveIfOwned(Path.Combine(Menu(machine),"Uninstall.lnk"),root);
  InstallCore.Empty(Menu(machine));
 }
}
