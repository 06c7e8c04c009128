// Stand-in for the bundled Java runtime's javaw.exe, a host this project can't hold. The payload
// (Setup/res/payload.zip) carries its build as runtime/bin/javaw.exe. It prints the class it was
// asked to run, from which class path and folder, and exits non-zero when the class-path file is
// not in its working directory.
using System;
using System.IO;

static class Javaw {
 static int Main(string[] args) {
  int cp=Array.IndexOf(args,"-cp");
  string classPath=cp>=0&&cp+1<args.Length?args[cp+1]:null, main=cp>=0&&cp+2<args.Length?args[cp+2]:null;
  Console.WriteLine("javaw: running "+main+" from "+classPath+" in "+Environment.CurrentDirectory);
  if(classPath==null||!File.Exists(Path.Combine(Environment.CurrentDirectory,classPath))) { Console.Error.WriteLine("javaw: class path not found: "+classPath); return 1; }
  return 0;
 }
}
