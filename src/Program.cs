/*
 * Installs, runs, stops and removes a per-user screen player that shows a web page in a Chrome
 * kiosk window, choosing the action from one command-line switch. Install copies the running exe
 * under Root and writes a Run value, shortcuts and an uninstall entry, all of which launch that
 * copy with /run, /stop or /uninstall. /uninstall copies the exe to a temp folder and runs the
 * copy with /remove, so the installed file is not in use when it is deleted. Processes talk only
 * through a per-user stop event and a per-user run mutex. PlayerHealth turns window-title pulses
 * and responsiveness into recovery decisions, and /self-test checks the pure helpers and returns a
 * failure code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program {
 internal const string Url="https://signage.example/player";
 internal const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run";
 internal const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObvoTraPlayer";
 internal static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObvoTra","Player");
 internal static readonly string Profile=Path.Combine(Root,"BrowserProfile");
 internal static readonly string Installed=Path.Combine(Root,"ObvoTra.exe");
 /// <summary>
 /// Appending the current user's SID keeps the stop event and run mutex separate for each user.
 /// </summary>
 internal static readonly string Sid=WindowsIdentity.GetCurrent().User.Value;
 internal static readonly string StopName=@"Local\ObvoTra.Stop."+Sid;
 [DllImport("kernel32.dll")] internal static extern uint SetThreadExecutionState(uint flags);
 /// <summary>
 /// /self-test is matched before the try block and before UI setup, so it returns its numeric code
 /// without any message box; the other switches are tested in the order shown and the first match
 /// wins.
 /// </summary>
 [STAThread] static int Main(string[] args){
  if(Array.Exists(args,a=>a=="/self-test"))return SelfTest();
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  try{
   if(Array.Exists(args,a=>a=="/stop")){SignalStop();return 0;}
   if(Array.Exists(args,a=>a=="/remove")){Remove();return 0;}
   if(Array.Exists(args,a=>a=="/uninstall")){StartUninstall();return 0;}
   // If another /run process of this user already owns the mutex, created is false and this one
   // exits at once; the mutex is requested as owned, so it is released in finally.
   if(Array.Exists(args,a=>a=="/run")){bool created;using(var guard=new Mutex(true,@"Local\ObvoTra.Run."+Sid,out created)){if(!created)return 0;try{Application.Run(new Runner());}finally{guard.ReleaseMutex();}}return 0;}
   Application.Run(new Setup());return 0;
  }catch(Exception ex){Log("Application error: "+ex.GetType().Name);MessageBox.Show("ObvoTra could not complete this action. "+ex.Message,"ObvoTra",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
 }
 /// <summary>
 /// Rejecting quotes, CR and LF keeps the value from breaking out of the quoted argument, for
 /// example C:\A B\chrome.exe becomes "C:\A B\chrome.exe"; backslashes are not escaped.
 /// </summary>
 internal static string Quote(string value){if(value.Contains("\"")||value.Contains("\r")||value.Contains("\n"))throw new ArgumentException("Invalid path");return "\""+value+"\"";}
 /// <summary>
 /// IsOwned searches for the exact --user-data-dir text built here, so both must quote Profile the
 /// same way.
 /// </summary>
 internal static string BrowserArgs(){return "--kiosk "+Url+"?desktop=1 --user-data-dir="+Quote(Profile)+" --no-first-run --no-default-browser-check --disable-session-crashed-bubble --autoplay-policy=no-user-gesture-required";}
 /// <summary>
 /// Program Files, then Program Files (x86), then per-user local app data are tried, and the first
 /// existing chrome.exe wins; empty folder paths are skipped and null means none was found.
 /// </summary>
 internal static string Chrome(){foreach(string folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}){if(String.IsNullOrEmpty(folder))continue;string path=Path.Combine(folder,@"Google\Chrome\Application\chrome.exe");if(File.Exists(path))return path;}return null;}
 internal static void Launch(string path,string args){var psi=new ProcessStartInfo(path,args);psi.UseShellExecute=false;psi.WorkingDirectory=Path.GetDirectoryName(path);Process.Start(psi);}
 internal static void Web(string url){var p=new ProcessStartInfo(url);p.UseShellExecute=true;Process.Start(p);}
 /// <summary>
 /// Once the log passes 131072 bytes it is deleted and restarted, and every error is swallowed so
 /// logging can never fail its caller.
 /// </summary>
 internal static void Log(string text){try{Directory.CreateDirectory(Root);string file=Path.Combine(Root,"player.log");if(File.Exists(file)&&new FileInfo(file).Length>131072)File.Delete(file);File.AppendAllText(file,DateTime.UtcNow.ToString("s")+"Z "+text+Environment.NewLine);}catch{}}
 /// <summary>
 /// Only a missing event is ignored, so /stop with no listener does nothing; other errors reach the
 /// caller.
 /// </summary>
 internal static void SignalStop(){try{using(var handle=EventWaitHandle.OpenExisting(StopName))handle.Set();}catch(WaitHandleCannotBeOpenedException){} }
 /// <summary>
 /// Child processes of Chrome carry --type=, so only the main browser process started with this
 /// profile matches; a null command line never matches.
 /// </summary>
 internal static bool IsOwned(string command){return command!=null && command.Contains("--user-data-dir="+Quote(Profile)) && !command.Contains("--type=");}
 internal static int[] BrowserPids(){using(var s=new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='chrome.exe'"))using(var result=s.Get())return result.Cast<ManagementObject>().Where(r=>IsOwned(r["CommandLine"] as string)).Select(r=>Convert.ToInt32(r["ProcessId"])).ToArray();}
 /// <summary>
 /// Each browser gets three seconds to close its main window before it is killed; ArgumentException
 /// covers a process that has already exited.
 /// </summary>
 internal static void CloseBrowser(){foreach(int pid in BrowserPids())try{using(var process=Process.GetProcessById(pid)){process.CloseMainWindow();if(!process.WaitForExit(3000))process.Kill();}}catch(ArgumentException){}}
 /// <summary>
 /// Every shortcut targets Installed rather than the running exe, and both COM objects are released
 /// explicitly.
 /// </summary>
 internal static void Shortcut(string path,string argument){Type shell=Type.GetTypeFromProgID("WScript.Shell");dynamic s=Activator.CreateInstance(shell);dynamic link=s.CreateShortcut(path);link.TargetPath=Installed;link.Arguments=argument;link.WorkingDirectory=Root;link.Description="ObvoTra screen player";link.IconLocation=Installed+",0";link.Save();Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(s);}
 /// <summary>
 /// Stop is signalled first so a running player can let go of the installed file; the copy is
 /// skipped when already running from Installed, and retried every 500 ms until the filter fails at
 /// attempt 20, when the IOException propagates.
 /// </summary>
 internal static void Install(bool startup){Directory.CreateDirectory(Root);SignalStop();if(!String.Equals(Application.ExecutablePath,Installed,StringComparison.OrdinalIgnoreCase)){for(int attempt=0;;attempt++)try{File.Copy(Application.ExecutablePath,Installed,true);break;}catch(IOException) when(attempt<20){Thread.Sleep(500);} }
  // DeleteValue with false does not throw when the value is absent, so turning startup off is
  // repeatable.
  using(RegistryKey r=Registry.CurrentUser.CreateSubKey(RunKey))if(startup)r.SetValue("ObvoTra Player",Quote(Installed)+" /run");else r.DeleteValue("ObvoTra Player",false);
  string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"ObvoTra");Directory.CreateDirectory(start);Shortcut(Path.Combine(start,"ObvoTra Player.lnk"),"/run");Shortcut(Path.Combine(start,"Stop ObvoTra.lnk"),"/stop");Shortcut(Path.Combine(start,"Uninstall ObvoTra.lnk"),"/uninstall");Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ObvoTra Player.lnk"),"/run");
  using(RegistryKey u=Registry.CurrentUser.CreateSubKey(UninstallKey)){u.SetValue("DisplayName","ObvoTra Player");u.SetValue("DisplayVersion","0.4.0");u.SetValue("Publisher","ObvoTra");u.SetValue("DisplayIcon",Installed);u.SetValue("UninstallString",Quote(Installed)+" /uninstall");u.SetValue("NoModify",1);u.SetValue("NoRepair",1);}Log("Installed for current user");
 }
 internal static void StartUninstall(){
  // Declining returns before anything is stopped or copied.
  if(MessageBox.Show("Remove ObvoTra automatic startup and shortcuts? Player pairing data will be kept for reinstalling. Your cloud screens and content are not deleted.","Uninstall ObvoTra",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  // A fresh GUID folder lets repeated uninstalls each have their own copy to run.
  SignalStop();string temp=Path.Combine(Path.GetTempPath(),"ObvoTra-Uninstall-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);string copy=Path.Combine(temp,"ObvoTra.exe");File.Copy(Application.ExecutablePath,copy);Launch(copy,"/remove");
 }
 internal static void Remove(){
  // Missing shortcuts are not an error, the Start menu folder goes only when empty, and the
  // installed exe is retried 30 times at 500 ms for IO or access errors; Root with its profile and
  // log is left in place.
  SignalStop();using(RegistryKey r=Registry.CurrentUser.CreateSubKey(RunKey))r.DeleteValue("ObvoTra Player",false);Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"ObvoTra");foreach(string name in new[]{"ObvoTra Player.lnk","Stop ObvoTra.lnk","Uninstall ObvoTra.lnk"})File.Delete(Path.Combine(start,name));File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ObvoTra Player.lnk"));if(Directory.Exists(start)&&Directory.GetFileSystemEntries(start).Length==0)Directory.Delete(start);for(int attempt=0;;attempt++)try{File.Delete(Installed);break;}catch(Exception e) when((e is IOException||e is UnauthorizedAccessException)&&attempt<30){Thread.Sleep(500);} MessageBox.Show("ObvoTra Player has been uninstalled. Saved pairing data remains in "+Root,"ObvoTra");
 }
 /// <summary>
 /// Each failed check returns its own code from 1 to 22, and 0 means all passed; the shortcut check
 /// writes and deletes a real file in the temp folder.
 /// </summary>
 private static int SelfTest(){
  if(Quote(@"C:\A B\chrome.exe")!=@"""C:\A B\chrome.exe""")return 1;if(!IsOwned("chrome.exe "+BrowserArgs()))return 2;if(IsOwned("chrome.exe --user-data-dir=\"C:\\Other\""))return 3;if(IsOwned("chrome.exe "+BrowserArgs()+" --type=renderer"))return 4;if(BrowserArgs().Contains("incognito")||BrowserArgs().Contains("disable-web-security"))return 5;if(!Installed.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return 6;try{Quote("bad\"path");return 7;}catch(ArgumentException){}
  string shortcut=Path.Combine(Path.GetTempPath(),"ObvoTra-Test-"+Guid.NewGuid().ToString("N")+".lnk");try{Shortcut(shortcut,"/run");if(!File.Exists(shortcut))return 8;}finally{File.Delete(shortcut);}
  // 14.99 s leaves ceiling(0.01) = 1 second, so no launch; 15 s reaches 0 and launches, and 16 s
  // is ignored because the countdown has finished.
  int launches=0,cancels=0;using(var countdown=new StartupCountdown(start=>{if(start)launches++;else cancels++;})){countdown.UpdateCountdown(TimeSpan.FromSeconds(14.99));if(launches!=0)return 9;countdown.UpdateCountdown(TimeSpan.FromSeconds(15));countdown.UpdateCountdown(TimeSpan.FromSeconds(16));if(launches!=1||cancels!=0)return 10;}
  // The counters carry over from the previous block, so one launch and one cancel are expected
  // after cancelling and then passing 20 s.
  using(var cancelled=new StartupCountdown(start=>{if(start)launches++;else cancels++;})){cancelled.CancelStartup();cancelled.UpdateCountdown(TimeSpan.FromSeconds(20));if(launches!=1||cancels!=1)return 11;}
  // AP:2 first seen at 100 stalls at 220 (120 later); after Reset, AP:3 at 221 would stall by 341,
  // yet 500 stays false because the cooldown from 220 lasts until 820.
  var health=new PlayerHealth();if(health.Observe(1,"ObvoTra [AP:1]",true,0))return 12;if(health.Observe(1,"ObvoTra [AP:2]",true,100))return 13;if(health.Observe(1,"ObvoTra [AP:2]",true,219))return 14;if(!health.Observe(1,"ObvoTra [AP:2]",true,220))return 15;health.Reset();if(health.Observe(2,"ObvoTra [AP:3]",true,221))return 16;if(health.Observe(2,"ObvoTra [AP:3]",true,500))return 17;if(!health.Observe(2,"ObvoTra [AP:3]",true,820))return 18;health=new PlayerHealth();if(health.Observe(3,"Older offline player",true,0)||health.Observe(3,"Older offline player",true,900))return 19;if(health.Observe(3,"Older offline player",false,901)||!health.Observe(3,"Older offline player",false,1021))return 20;health=new PlayerHealth();if(health.Observe(4,"ObvoTra [AP:4]",true,0)||health.Observe(5,"ObvoTra [AP:4]",true,300))return 21;if(!BrowserArgs().Contains("--autoplay-policy=no-user-gesture-required"))return 22;return 0;
 }
}
/// <summary>
/// Decides when a watched player process should be recovered: its title pulse stops changing, or it
/// stops responding, for 120 units of the caller's clock.
/// </summary>
internal sealed class PlayerHealth {
 /// <summary>
 /// unresponsiveAt of -1 means responding, and nextRecovery is the earliest time another recovery
 /// may be reported.
 /// </summary>
 private int pid=0;private string pulse=null;private double changedAt=0,unresponsiveAt=-1,nextRecovery=0;
 /// <summary>
 /// nextRecovery is kept, so the cooldown outlasts a reset or a new process.
 /// </summary>
 internal void Reset(){pid=0;pulse=null;unresponsiveAt=-1;}
 internal bool Observe(int processId,string title,bool responding,double now){
  if(pid!=processId){Reset();pid=processId;changedAt=now;}
  // For "ObvoTra [AP:2]" the pulse is "[AP:2]"; without a closing bracket there is no pulse, and a
  // title without a marker leaves the previous pulse in place.
  int marker=(title??"").IndexOf("[AP:",StringComparison.Ordinal),end=marker<0?-1:title.IndexOf(']',marker);string pattern=end>marker?title.Substring(marker,end-marker+1):null;if(pattern!=null&&pattern!=pulse){pulse=pattern;changedAt=now;}
  if(responding)unresponsiveAt=-1;else if(unresponsiveAt<0)unresponsiveAt=now;
  // A title that never had a marker can stall only through unresponsiveness, as with the older
  // player in the self-test.
  bool stalled=(pulse!=null && now-changedAt>=120)||(unresponsiveAt>=0&&now-unresponsiveAt>=120);
  // A positive answer pushes the next one at least 600 units away.
  if(!stalled||now<nextRecovery)return false;nextRecovery=now+600;return true;
 }
}
