// Stand-in for the Windows Script Host's shell object (ProgID "WScript.Shell"), which Mono cannot
// activate. Compiled into each part only where the OS is not Windows; ShellLinks finds it by its
// full name. A shortcut is kept as plain text, one "Name=value" line for each property, so that
// CreateShortcut on an existing file loads what Save wrote.
using System.IO;

namespace WScript {
 public class Shell {
  public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
 }
 public class Shortcut {
  readonly string path;
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }
  public string IconLocation { get; set; }
  public Shortcut(string path) {
   this.path=path;
   if(!File.Exists(path)) return;
   foreach(string line in File.ReadAllLines(path)) {
    int equals=line.IndexOf('=');
    if(equals<0) continue;
    string value=line.Substring(equals+1);
    switch(line.Substring(0,equals)) { case "TargetPath": TargetPath=value; break; case "WorkingDirectory": WorkingDirectory=value; break; case "IconLocation": IconLocation=value; break; }
   }
  }
  public void Save() { File.WriteAllLines(path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"IconLocation="+IconLocation}); }
 }
}
