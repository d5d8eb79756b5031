/*
 * Runs PowerShell scripts elevated through a UAC prompt, creates Windows shortcuts through the
 * WScript.Shell COM object, and installs the running executable for the current user. Firewall and
 * Share hand the script text from AdminPlans to Admin, which wraps it so failures are shown and
 * the window waits for Enter. Install checks the existing shortcuts and binary first, then
 * snapshots all three paths and restores them if copying or creating shortcuts throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace EnlaceLAN
{
 public static class SystemActions
 {
  static string Quote(string s){return "'"+s.Replace("'","''")+"'";}
  public static string Admin(string script)
  {
   string pre="$ErrorActionPreference='Stop'; try { ";
   string post="; Write-Host 'Operacion completada.' -ForegroundColor Green } catch { Write-Host ('NO SE COMPLETO: '+$_.Exception.Message) -ForegroundColor Red; Read-Host 'Pulse Entrar para cerrar'; exit 1 }; Read-Host 'Pulse Entrar para cerrar'";
   // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
   // produces, so the script needs no command-line quoting.
   string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(pre+script+post));
   // The runas verb needs UseShellExecute true. Process.Start returns at once, so the returned
   // message does not report whether the script succeeded.
   Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell\\v1.0\\powershell.exe"),"-NoProfile -ExecutionPolicy Bypass -EncodedCommand "+encoded){UseShellExecute=true,Verb="runas"});
   return "Windows abrirá una ventana de autorización y resultado. Cancelar UAC no aplica cambios.";
  }
  public static string Firewall(string program,bool app){return Admin(AdminPlans.Firewall(program,app));}
  public static string Share(string folder){return Admin(AdminPlans.Share(folder));}
  public static void Shortcut(string path,string target,string arguments)
  {
   // The COM object is late bound through dynamic, so member names are only checked at run time.
   Type t=Type.GetTypeFromProgID("WScript.Shell"); dynamic shell=Activator.CreateInstance(t);
   dynamic link=shell.CreateShortcut(path);
   link.TargetPath=target; link.Arguments=arguments; link.WorkingDirectory=Path.GetDirectoryName(target); link.Description="Enlace LAN - equipos y juegos en red local"; link.Save();
   Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
  }
  public static string Install()
  {
   string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EnlaceLAN","bin");
   Directory.CreateDirectory(dir); string bin=Path.Combine(dir,"EnlaceLAN.exe");
   string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Enlace LAN.lnk");
   string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Enlace LAN.lnk");
   string[] links={bin,start,desktop};
   // An existing shortcut that targets anything other than bin stops the install before any file
   // changes. Paths are compared ignoring case.
   foreach(string link in new[]{start,desktop}){
    if(File.Exists(link)){
     Type t=Type.GetTypeFromProgID("WScript.Shell"); dynamic shell=Activator.CreateInstance(t);
     dynamic existing=shell.CreateShortcut(link); string target=existing.TargetPath; Marshal.FinalReleaseComObject(existing); Marshal.FinalReleaseComObject(shell);
     if(!string.Equals(target,bin,StringComparison.OrdinalIgnoreCase))throw new IOException("Ya existe un acceso Enlace LAN que no pertenece a esta instalación. No se modificó.");
    }
   }
   // GetAssemblyName throws if bin is not a .NET assembly, which also aborts the install.
   if(File.Exists(bin)&&!string.Equals(Application.ExecutablePath,bin,StringComparison.OrdinalIgnoreCase)){
    var name=System.Reflection.AssemblyName.GetAssemblyName(bin);
    if(name.Name!="EnlaceLAN")throw new IOException("El destino contiene otro programa. No se modificó.");
   }
   var backup=new System.Collections.Generic.Dictionary<string,byte[]>();
   // A null entry marks a path that did not exist, so rollback deletes it rather than rewriting
   // it.
   foreach(string p in links)backup[p]=File.Exists(p)?File.ReadAllBytes(p):null;
   try{
    if(!string.Equals(Application.ExecutablePath,bin,StringComparison.OrdinalIgnoreCase))File.Copy(Application.ExecutablePath,bin,true);
    Shortcut(start,bin,""); Shortcut(desktop,bin,"");
   }catch{
    // Errors during restore are swallowed so that the original exception is the one rethrown.
    foreach(string p in links){try{if(backup[p]==null)File.Delete(p);else File.WriteAllBytes(p,backup[p]);}catch{}}
    throw;
   }
   return "Instalada para su usuario. Los accesos nuevos se llaman Enlace LAN.\nAbra el acceso nuevo y prepare su firewall para esa ubicación.";
  }
 }
}
