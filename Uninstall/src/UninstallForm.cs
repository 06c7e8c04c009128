/*
 * Windows Forms uninstaller that relaunches itself before removing anything. A direct run first
 * elevates for Program Files installs. It then copies itself to a temporary folder and starts that
 * copy with the install folder passed as a Base64 argument. The copy shows a dialog whose button
 * removes files, shortcuts and registration, plus optional per-user data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

sealed class UninstallForm : Form {
 string root; CheckBox remove = new CheckBox(); Label info = new Label(); Button uninstall = new Button();
 /// <summary>
 /// Machine is read before any files are removed. When the box is checked, app\client.properties,
 /// which Uninstall always keeps, is deleted too and Empty runs again. On any exception the message
 /// is shown and the button is re-enabled for a retry.
 /// </summary>
 UninstallForm(string r) { root=r; Text="Uninstall TitanSwords & Sorcery"; ClientSize=new System.Drawing.Size(520,210); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; BackColor=System.Drawing.Color.FromArgb(22,19,29); ForeColor=System.Drawing.Color.White; Font=new System.Drawing.Font("Segoe UI",10); using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("icon")) Icon=new System.Drawing.Icon(stream); info.Text="Remove TitanSwords & Sorcery from this computer?\nYour online characters remain on the server.\nLocal settings and data are kept unless selected below."; info.UseMnemonic=false; info.SetBounds(20,20,480,80); Controls.Add(info); remove.Text="Also remove this Windows user's local settings and cache"; remove.SetBounds(20,105,480,40); Controls.Add(remove); uninstall.Text="Uninstall"; uninstall.SetBounds(370,165,130,30); uninstall.Click += delegate(object s,EventArgs e){ try { uninstall.Enabled=false; bool m=InstallCore.Machine(root); InstallCore.Uninstall(root); ShellLinks.Remove(root,m); InstallCore.RemoveRegistration(root,m); if(remove.Checked) { InstallCore.RemoveData(InstallCore.DataRoot()); string profile=InstallCore.Child(root,"app/client.properties"); if(File.Exists(profile)) File.Delete(profile); InstallCore.Empty(root); } MessageBox.Show("Uninstall completed. Modified or unrecognized files were preserved.","TitanSwords & Sorcery"); Close(); } catch(Exception ex){ MessageBox.Show("Uninstall could not finish: "+ex.Message); uninstall.Enabled=true; } }; Controls.Add(uninstall); }
 [STAThread]
 static void Main(string[] args) {
  try {
   string exe=Assembly.GetExecutingAssembly().Location, d=Path.GetDirectoryName(exe);
   // Base64 of UTF-8 carries a path with spaces or any characters as a single argument.
   if(args.Length==2&&args[0]=="--remove") d=Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
   else {
    // The elevated relaunch gets no arguments, so it repeats this branch and makes the temporary
    // copy itself.
    if(InstallCore.Machine(d)&&!InstallCore.Admin()) { Process.Start(new ProcessStartInfo(exe) { UseShellExecute=true, Verb="runas" }); return; }
    // Each run gets a unique GUID folder, and the copy runs from outside the install folder.
    string copy=Path.Combine(Path.GetTempPath(),"TitanSwords-Uninstall-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(copy); string temp=Path.Combine(copy,"Uninstall.exe"); File.Copy(exe,temp); Process.Start(new ProcessStartInfo(temp,"--remove "+Convert.ToBase64String(Encoding.UTF8.GetBytes(d))){ UseShellExecute=true, WindowStyle=ProcessWindowStyle.Normal }); return;
   }
   InstallCore.Safe(d); Application.EnableVisualStyles(); Application.Run(new UninstallForm(d));
  } catch(Exception ex){ MessageBox.Show(ex.Message,"TitanSwords & Sorcery uninstall"); }
 }
}
