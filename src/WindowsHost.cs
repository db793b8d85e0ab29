/*
 * Reads and applies individual system and emulator settings, each described by a Change whose Kind
 * selects how it is stored, and returns every setting as a ValueState snapshot so it can be
 * written back later. Read dispatches on Kind to a reader; Write first passes the change through
 * EnsureChangeAllowed, then dispatches to the matching writer. Registry targets are
 * "hive|view|path" strings resolved by Root. Process targets are "pid:startTicks" identities that
 * PriorityHandle re-checks against the live process before any priority call. Discovery helpers
 * locate GameLoop registry roots, launcher executables, candidate processes and hardware facts.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Management;

namespace GameloopFix;
/// <summary>
/// Holds no instance state; Read and Write are instance methods only to satisfy IChangeHost, and
/// everything else is static.
/// </summary>
public sealed class WindowsHost:IChangeHost,IDisposable{
 /// <summary>
 /// Field order and sizes must match the native memory-status structure, and Length has to be set
 /// to the struct size before the call, as Memory does.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct MEMORY{public uint Length,Load;public ulong TotalPhys,AvailPhys,TotalPage,AvailPage,TotalVirtual,AvailVirtual,AvailExtended;}
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GlobalMemoryStatusEx(ref MEMORY m);
 [DllImport("kernel32.dll",SetLastError=true)]static extern nint OpenProcess(uint access,bool inherit,int pid);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool QueryFullProcessImageName(nint process,uint flags,StringBuilder name,ref uint length);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetProcessTimes(nint h,out long created,out long exited,out long kernel,out long user);
 [DllImport("kernel32.dll",SetLastError=true)]static extern uint GetPriorityClass(nint h);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool SetPriorityClass(nint h,uint priority);
 [DllImport("kernel32.dll")]static extern bool CloseHandle(nint h);
 public static readonly string[] EmulatorNames={"AndroidEmulator","AndroidEmulatorEn","AndroidEmulatorEx","aow_exe"};
 /// <summary>
 /// Compares process names against EmulatorNames ignoring case, so "aow_exe" and "AOW_EXE" both
 /// count.
 /// </summary>
 public static bool IsEmulator(System.Diagnostics.Process p)=>EmulatorNames.Contains(p.ProcessName,StringComparer.OrdinalIgnoreCase);
 /// <summary>True while any game-emulator instance is alive.</summary>
 public static bool EmulatorRunning{get{foreach(var n in EmulatorNames){var ps=System.Diagnostics.Process.GetProcessesByName(n);var alive=ps.Length>0;foreach(var p in ps)p.Dispose();if(alive)return true;}return false;}}
 /// <summary>
 /// Disposes every Process returned before answering, the same way EmulatorRunning does.
 /// </summary>
 public static bool GameLoopLauncherRunning{get{var ps=System.Diagnostics.Process.GetProcessesByName("AppMarket");var alive=ps.Length>0;foreach(var p in ps)p.Dispose();return alive;}}
 public static void RequireClosedEmulator(){if(EmulatorRunning||GameLoopLauncherRunning)throw new IOException("GameLoop or its AppMarket launcher is running. Close both before changing configuration or cache/save files, so the launcher cannot overwrite the saved choice.");}
 /// <summary>
 /// Recognises only a setting of AdbDisable to DWORD 0 on the current-user MobileGamePC or
 /// TxGameAssistant key; EnsureChangeAllowed lets such a change through even while the emulator
 /// runs.
 /// </summary>
 internal static bool IsLiveAdbPreference(Change c)=>c.Kind=="registry"&&c.Module=="graphics-connection"&&c.Name=="AdbDisable"&&
  c.Target.StartsWith("HKCU|",StringComparison.Ordinal)&&(c.Target.EndsWith(@"\MobileGamePC",StringComparison.OrdinalIgnoreCase)||
  c.Target.EndsWith(@"\TxGameAssistant",StringComparison.OrdinalIgnoreCase))&&c.After==Dword(0);
 /// <summary>
 /// Registry changes in the studio, resolution or model modules on those current-user keys qualify
 /// only if their name appears in GameLoopConfig.Fields.
 /// </summary>
 internal static bool IsLiveStudioChange(Change c){
  if(c.Kind=="registry"&&c.Module is "studio" or "resolution" or "model"&&
  c.Target.StartsWith("HKCU|",StringComparison.Ordinal)&&(c.Target.EndsWith(@"\MobileGamePC",StringComparison.OrdinalIgnoreCase)||
  c.Target.EndsWith(@"\TxGameAssistant",StringComparison.OrdinalIgnoreCase)))
   return GameLoopConfig.Fields.Contains(c.Name,StringComparer.OrdinalIgnoreCase);
  // Besides those registry changes, only a device-catalog write to phone_device.json or
  // phone_device_oversea.json can qualify.
  if(!(c.Kind=="file-content"&&c.Module=="device-catalog"&&Path.GetFileName(c.Target) is "phone_device.json" or "phone_device_oversea.json"))return false;
  // The file must sit directly in the ui folder of a detected install; any detection failure
  // yields false, so the change then falls to the stricter checks in EnsureChangeAllowed.
  try{return GameLoopLauncher.DetectAll().Any(install=>Path.GetFullPath(c.Target).Equals(Path.Combine(install.Root,"ui",Path.GetFileName(c.Target)),StringComparison.OrdinalIgnoreCase));}catch{return false;}
 }
 /// <summary>
 /// Order matters: the live exemptions return first, then joystick-xml passes only while no
 /// emulator runs. Any change still classed as destructive throws unless both emulator and launcher
 /// are closed. Example: a registry change on HKLM\Software\Tencent\MobileGamePC sets game, so it
 /// requires closing. A kind outside these rules returns with no check.
 /// </summary>
 public static void EnsureChangeAllowed(Change c){
  var game=c.Kind=="registry"&&(c.Target.Contains(@"\Tencent\MobileGamePC",StringComparison.OrdinalIgnoreCase)||
   c.Target.Contains(@"\Tencent\TxGameAssistant",StringComparison.OrdinalIgnoreCase)||c.Module=="pl-fso");
  if(IsLiveAdbPreference(c)||IsLiveStudioChange(c)) return;
  // If the emulator is running, a joystick-xml change falls through and is treated as destructive
  // below, so RequireClosedEmulator throws.
  if(c.Kind=="joystick-xml"&&!EmulatorRunning) return;
  var gameLoopCache=c.Kind=="file"&&new[]{"cleanup","shader-cleanup","gameloop-cache"}.Contains(c.Module);
  // Because && binds tighter than ||, the file-content test covers only the pl-savrestore and
  // device-catalog modules.
  var destructive=game||gameLoopCache||c.Kind=="file-content"&&c.Module is "pl-savrestore" or "device-catalog"||c.Kind=="joystick-xml";
  if(destructive)RequireClosedEmulator();
 }
 public static bool Admin=>new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
 public static string StateDir=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GameloopFix","v0.1");
 /// <summary>
 /// Splits into at most three parts, so the key path may itself contain '|'. Any view other than
 /// "32" opens the 64-bit view. The caller owns and must dispose the returned base key.
 /// </summary>
 static RegistryKey Root(string target,out string path){var x=target.Split('|',3);if(x.Length!=3)throw new ArgumentException("Invalid registry target.");path=x[2];var hive=x[0]switch{"HKCU"=>RegistryHive.CurrentUser,"HKLM"=>RegistryHive.LocalMachine,_=>throw new ArgumentException("Invalid hive")};return RegistryKey.OpenBaseKey(hive,x[1]=="32"?RegistryView.Registry32:RegistryView.Registry64);}
 /// <summary>
 /// A missing key or value yields Exists=false with kind "None". Otherwise the raw value is read
 /// without expanding environment names and stored as JSON, e.g. DWORD 1 becomes ("DWord", "1").
 /// </summary>
 public static ValueState RegRead(string target,string name){using var k=Root(target,out var p);using var x=k.OpenSubKey(p);if(x==null||!x.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return new(false,"None","");var raw=x.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);return new(true,x.GetValueKind(name).ToString(),JsonSerializer.Serialize(raw));}
 /// <summary>
 /// Exists=false deletes the value without error if it or the key is absent. Otherwise the Kind
 /// name picks the JSON shape: byte array for Binary and None, string array for MultiString, int
 /// for DWord, long for QWord, and a plain string for every other kind.
 /// </summary>
 static void RegWrite(string target,string name,ValueState v){using var k=Root(target,out var p);if(!v.Exists){using var x=k.OpenSubKey(p,true);x?.DeleteValue(name,false);return;}using var s=k.CreateSubKey(p,true)!;var kind=Enum.Parse<RegistryValueKind>(v.Kind);object?raw=kind==RegistryValueKind.Binary||kind==RegistryValueKind.None?JsonSerializer.Deserialize<byte[]>(v.Data):kind==RegistryValueKind.MultiString?JsonSerializer.Deserialize<string[]>(v.Data):kind==RegistryValueKind.DWord?JsonSerializer.Deserialize<int>(v.Data):kind==RegistryValueKind.QWord?JsonSerializer.Deserialize<long>(v.Data):JsonSerializer.Deserialize<string>(v.Data);s.SetValue(name,raw!,kind);s.Flush();}
 public static ValueState Dword(int n)=>new(true,"DWord",JsonSerializer.Serialize(n));
 public static ValueState Text(string s)=>new(true,"String",JsonSerializer.Serialize(s));
 /// <summary>
 /// Both output streams are read asynchronously before waiting, so a child filling one pipe cannot
 /// block the wait. After 15 seconds the child is killed and a timeout thrown; a non-zero exit code
 /// throws with stderr followed by stdout.
 /// </summary>
 public static string Run(string exe,params string[] args){var psi=new System.Diagnostics.ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};foreach(var a in args)psi.ArgumentList.Add(a);using var p=System.Diagnostics.Process.Start(psi)??throw new IOException("Could not start "+exe);var stdout=p.StandardOutput.ReadToEndAsync();var stderr=p.StandardError.ReadToEndAsync();if(!p.WaitForExit(15000)){p.Kill();throw new TimeoutException(exe+" timed out.");}if(p.ExitCode!=0)throw new IOException(exe+": "+stderr.Result+stdout.Result);return stdout.Result;}
 /// <summary>
 /// Takes the first GUID-shaped text in the powercfg output and lowercases it, so the value
 /// compares equal to what Write passes to /setactive.
 /// </summary>
 public static string Power(){var output=Run("powercfg.exe","/getactivescheme");var text=Regex.Match(output,"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}").Value;if(string.IsNullOrEmpty(text))throw new IOException("Active power plan unavailable.");return text.ToLowerInvariant();}
 /// <summary>
 /// Pairs the PID with the UTC start time in ticks; PriorityHandle compares the same ticks from the
 /// native creation time to detect a reused PID.
 /// </summary>
 public static string IdentityOf(System.Diagnostics.Process p)=>p.Id+":"+p.StartTime.ToUniversalTime().Ticks;
 /// <summary>
 /// The buffer holds 32768 characters; len goes in as that capacity and comes back as the path
 /// length.
 /// </summary>
 public static string ProcessImage(System.Diagnostics.Process process){var h=OpenProcess(0x1000,false,process.Id);if(h==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();try{var sb=new StringBuilder(32768);var len=(uint)sb.Capacity;if(!QueryFullProcessImageName(h,0,sb,ref len))throw new System.ComponentModel.Win32Exception();return sb.ToString();}finally{CloseHandle(h);}}
 /// <summary>
 /// Compression reads the PowerShell result and accepts only the literals True or False.
 /// File-content is captured as base64 bytes. For file, the state records where the content
 /// currently lives: "original:HASH" if c.Target exists, else "quarantine:HASH" if the copy at
 /// c.Name exists, else absent. Unknown kinds throw.
 /// </summary>
 public ValueState Read(Change c){if(c.Kind=="pubg-save")return GameLoopConnection.ReadState(c.Target);if(c.Kind=="adapter-power")return AdapterPower.Read(c.Target);if(c.Kind=="dns")return DnsOptimizer.Read(c.Target);if(c.Kind=="keyboard")return SystemTweaks.ReadKeyboard();if(c.Kind=="service")return SystemTweaks.ReadService(c.Target);if(c.Kind=="core-parking")return SystemTweaks.ReadParking(c.Target);if(c.Kind=="ntfs-policy")return SystemTweaks.ReadNtfs();if(c.Kind=="animation")return WindowsAnimation.Read();if(c.Kind=="adb-setting")return AdbTools.Read(c.Target,c.Name);if(c.Kind=="compression"){var compression=Run("powershell.exe","-NoProfile","-NonInteractive","-Command","$ErrorActionPreference='Stop'; (Get-MMAgent).MemoryCompression").Trim();if(compression!="True"&&compression!="False")throw new IOException("Windows memory-compression state is unavailable.");return Text(compression);}if(c.Kind=="joystick-xml")return JoystickSpeed.ReadState(c.Target);if(c.Kind=="file-content"){if(!File.Exists(c.Target))return new(false,"None","");return new(true,"FileBytes",Convert.ToBase64String(FileVault.ReadBytes(c.Target)));}if(c.Kind=="registry")return RegRead(c.Target,c.Name);if(c.Kind=="power")return Text(Power());if(c.Kind=="priority")return Text(ReadPriority(c.Target));if(c.Kind=="file")return File.Exists(c.Target)?Text("original:"+Hash(c.Target)):File.Exists(c.Name)?Text("quarantine:"+Hash(c.Name)):new(false,"None","");throw new ArgumentException("Unsupported change type.");}
 /// <summary>
 /// File-content writes go to a uniquely named temp file in the same folder, are flushed to disk
 /// and then moved over the target; the finally removes the temp file if the move never happened.
 /// Kinds after registry expect JSON string data. For file, "original:" moves c.Name back to
 /// c.Target, and any other state moves c.Target to c.Name. The source hash must match the recorded
 /// one, and the move never overwrites an existing destination.
 /// </summary>
 public void Write(Change c,ValueState v){EnsureChangeAllowed(c);if(c.Kind=="pubg-save"){GameLoopConnection.WriteState(c,v);return;}if(c.Kind=="adapter-power"){AdapterPower.Write(c.Target,v);return;}if(c.Kind=="dns"){DnsOptimizer.Write(c.Target,v);return;}if(c.Kind=="keyboard"){SystemTweaks.WriteKeyboard(v);return;}if(c.Kind=="service"){SystemTweaks.WriteService(c.Target,v);return;}if(c.Kind=="core-parking"){SystemTweaks.WriteParking(c.Target,v);return;}if(c.Kind=="ntfs-policy"){SystemTweaks.WriteNtfs(v);return;}if(c.Kind=="animation"){WindowsAnimation.Write(v);return;}if(c.Kind=="adb-setting"){AdbTools.Write(c.Target,c.Name,v);return;}if(c.Kind=="joystick-xml"){JoystickSpeed.WriteState(c,v);return;}if(c.Kind=="file-content"){EnsureNoReparse(c.Target);if(!v.Exists){if(File.Exists(c.Target))File.Delete(c.Target);return;}if(v.Kind!="FileBytes")throw new IOException("Invalid file-content backup type.");var bytes=Convert.FromBase64String(v.Data);if(bytes.Length>16*1024*1024)throw new IOException("File-content operation exceeds 16 MB.");Directory.CreateDirectory(Path.GetDirectoryName(c.Target)!);var temporary=c.Target+".gameloopfix-"+Guid.NewGuid().ToString("N")+".tmp";try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}File.Move(temporary,c.Target,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}return;}if(c.Kind=="registry"){RegWrite(c.Target,c.Name,v);return;}var s=JsonSerializer.Deserialize<string>(v.Data)!;if(c.Kind=="compression"){if(!Admin)throw new UnauthorizedAccessException("Memory compression restore/apply requires administrator.");if(s!="True"&&s!="False")throw new IOException("Invalid memory-compression state.");Run("powershell.exe","-NoProfile","-NonInteractive","-Command","$ErrorActionPreference='Stop'; "+(s=="True"?"Enable":"Disable")+"-MMAgent -MemoryCompression -ErrorAction Stop");return;}if(c.Kind=="power"){if(!Guid.TryParse(s,out _))throw new ArgumentException("Invalid plan.");Run("powercfg.exe","/setactive",s);return;}if(c.Kind=="priority"){SetPriority(c.Target,s);return;}if(c.Kind=="file"){var restore=s.StartsWith("original:",StringComparison.Ordinal);var from=restore?c.Name:c.Target;var to=restore?c.Target:c.Name;if(!File.Exists(from)||Hash(from)!=s.Split(':')[1])throw new IOException("File content changed; backup retained.");EnsureNoReparse(from);EnsureNoReparse(Path.GetDirectoryName(to));Directory.CreateDirectory(Path.GetDirectoryName(to)!);File.Move(from,to,false);return;}throw new ArgumentException("Unsupported change type.");}
 /// <summary>
 /// Returns the SHA-256 digest as uppercase hex, the form stored after "original:" or "quarantine:"
 /// and compared in Write.
 /// </summary>
 public static string Hash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(f));}
 /// <summary>
 /// A target like "1234:unavailable" fails to parse and throws. The requested access is always
 /// combined with query access so creation time can be read. On a start-time mismatch the handle is
 /// closed before throwing, and on success the caller must close it.
 /// </summary>
 static IntPtr PriorityHandle(string target,uint access){var x=target.Split(':');if(x.Length!=2||!int.TryParse(x[0],out int pid)||!long.TryParse(x[1],out long ticks))throw new IOException("Process identity unavailable; administrator access may be required.");var h=OpenProcess(access|0x1000,false,pid);if(h==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();if(!GetProcessTimes(h,out long created,out _,out _,out _)||DateTime.FromFileTimeUtc(created).Ticks!=ticks){CloseHandle(h);throw new IOException("Process ended or changed; refusing to modify a reused PID.");}return h;}
 /// <summary>
 /// GetPriorityClass returns 0 on failure; a valid value is turned into the enum name, such as
 /// "Normal", that SetPriority parses back.
 /// </summary>
 public static string ReadPriority(string target){var h=PriorityHandle(target,0);try{var value=GetPriorityClass(h);if(value==0)throw new System.ComponentModel.Win32Exception();return ((System.Diagnostics.ProcessPriorityClass)value).ToString();}finally{CloseHandle(h);}}
 /// <summary>
 /// A target already recorded as denied short-circuits to false. Otherwise it probes by opening
 /// with set access and closing at once, mapping each expected failure to false.
 /// </summary>
 public static bool CanSetPriority(string target){if(PriorityAccess.Denied(target))return false;try{CloseHandle(PriorityHandle(target,0x0200));return true;}catch(System.ComponentModel.Win32Exception){return false;}catch(IOException){return false;}catch(ArgumentException){return false;}}
 /// <summary>
 /// An access-denied failure (native code 5) is remembered for the target before rethrowing, so
 /// later CanSetPriority calls report false without another attempt.
 /// </summary>
 static void SetPriority(string target,string value){try{uint level=(uint)Enum.Parse<System.Diagnostics.ProcessPriorityClass>(value);var h=PriorityHandle(target,0x0200);try{if(!SetPriorityClass(h,level))throw new System.ComponentModel.Win32Exception();}finally{CloseHandle(h);}}catch(System.ComponentModel.Win32Exception ex) when(ex.NativeErrorCode==5){PriorityAccess.RememberDenied(target);throw;}}
 /// <summary>
 /// Walks from the full path up to the drive root and checks each component that exists; components
 /// that do not exist yet are skipped, and the loop ends when GetDirectoryName returns null.
 /// </summary>
 public static void EnsureNoReparse(string path){for(var p=Path.GetFullPath(path);p!=null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Symbolic links and junctions are excluded.");}
 /// <summary>Writes text to a file the user picked or to the log, refusing a symbolic link or junction on the path.</summary>
 public static void WriteNoFollow(string path,string text){EnsureNoReparse(path);File.WriteAllText(path,text);}
 /// <summary>
 /// Uses the WPF clipboard, which must be called from an STA thread.
 /// </summary>
 public static void SetText(string text)=>System.Windows.Clipboard.SetText(text);
 /// <summary>
 /// Probes eight combinations (two hives, two views, two paths) and ignores keys it lacks
 /// permission to open. A current-user 32-bit root is dropped when its 64-bit twin was also found,
 /// so "HKCU|32|Software\Tencent\MobileGamePC" disappears if "HKCU|64|…" exists.
 /// </summary>
 public static List<string> DetectTargets(){var result=new List<string>();foreach(var hive in new[]{"HKCU","HKLM"})foreach(var view in new[]{"64","32"})foreach(var path in new[]{@"Software\Tencent\MobileGamePC", @"Software\Tencent\TxGameAssistant"}){var root=hive+"|"+view+"|"+path;try{using var root2=Root(root,out var p);using var key=root2.OpenSubKey(p);if(key!=null)result.Add(root);}catch(System.Security.SecurityException){}}return result.Where(x=>!(x.StartsWith("HKCU|32|")&&result.Contains(x.Replace("HKCU|32|","HKCU|64|")))).ToList();}
 /// <summary>
 /// Keeps only processes in the caller's session, excluding itself and PIDs up to 4, on the
 /// requested side of the emulator split. Non-emulator entries also need a main window and exclude
 /// explorer. If the start time cannot be read, the "pid:unavailable" identity makes the priority
 /// read fail and CanSetPriority return false.
 /// </summary>
 public static List<ProcessTarget> Processes(bool emulator){var result=new List<ProcessTarget>();var session=System.Diagnostics.Process.GetCurrentProcess().SessionId;foreach(var p in System.Diagnostics.Process.GetProcesses()){using(p){try{if(p.Id==Environment.ProcessId||p.SessionId!=session||p.Id<=4||IsEmulator(p)!=emulator)continue;if(!emulator&&(p.MainWindowHandle==IntPtr.Zero||p.ProcessName.Equals("explorer",StringComparison.OrdinalIgnoreCase)))continue;string identity;try{identity=IdentityOf(p);}catch{identity=p.Id+":unavailable";}
 string priority;try{priority=ReadPriority(identity);}catch{priority="Unavailable / process protected";}
 long memory;try{memory=p.WorkingSet64/(1024*1024);}catch{memory=0;}
 // Any other per-process failure skips that process. The list is sorted by working set in MB,
 // largest first.
 result.Add(new(identity,p.ProcessName,memory,priority,CanSetPriority(identity)));}catch{}}}return result.OrderByDescending(x=>x.Mb).ToList();}
 /// <summary>
 /// Reads InstallPath from each detected root and its UI and AppMarket subkeys, expanding
 /// environment variables in the string kinds it accepts.
 /// </summary>
 public static string[] FindExes(){var candidates=new List<string>();foreach(var root in DetectTargets()){foreach(var key in new[]{root,root+@"\UI",root+@"\AppMarket"}){try{var value=RegRead(key,"InstallPath");if(value.Exists&&(value.Kind=="String"||value.Kind=="ExpandString"))candidates.Add(Environment.ExpandEnvironmentVariables(JsonSerializer.Deserialize<string>(value.Data)!));}catch{}}}
 // Adds the default install folder names on every fixed drive as extra candidates.
 foreach(var drive in System.IO.DriveInfo.GetDrives().Where(d=>d.DriveType==System.IO.DriveType.Fixed))foreach(var path in new[]{@"TxGameAssistant",@"Program Files\TxGameAssistant",@"Program Files (x86)\TxGameAssistant",@"GameLoop",@"Program Files\GameLoop",@"Program Files (x86)\GameLoop"})candidates.Add(Path.Combine(drive.Name,path));
 // Directories of running AppMarket processes are inserted at the front, so they produce the first
 // results.
 foreach(var p in System.Diagnostics.Process.GetProcessesByName("AppMarket")){using(p){try{candidates.Insert(0,Path.GetDirectoryName(ProcessImage(p))!);}catch{}}}
 // Tries each suffix under every existing candidate, normalising ".." with GetFullPath, and keeps
 // each existing executable once, compared ignoring case, in discovery order.
 var definite=new List<string>();foreach(var candidate in candidates.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase)){foreach(var suffix in new[]{@"AppMarket.exe",@"AppMarket\AppMarket.exe",@"..\AppMarket\AppMarket.exe",@"ui\AppMarket.exe",@"TxGameAssistant\ui\AppMarket.exe"}){var path=Path.GetFullPath(Path.Combine(candidate,suffix));if(File.Exists(path)&&!definite.Contains(path,StringComparer.OrdinalIgnoreCase))definite.Add(path);}}return definite.ToArray();}
 public static string FindExe()=>GameLoopLauncher.Detect().Launcher;
 /// <summary>
 /// RAM is reported in GiB with one decimal, e.g. 17179869184 bytes gives 16.0. A failing WMI query
 /// adds an explanatory line instead of throwing.
 /// </summary>
 public static string Hardware(){var lines=new List<string>{Environment.OSVersion.VersionString,$"{Environment.ProcessorCount} logical CPU processors",$"{Memory().Total/1073741824.0:F1} GB physical RAM"};foreach(var query in new[]{("Win32_Processor","Name"),("Win32_VideoController","Name")}){try{using var s=new ManagementObjectSearcher("SELECT "+query.Item2+" FROM "+query.Item1);using var c=s.Get();foreach(var o in c)using(o)lines.Add(o[query.Item2]?.ToString()??"Unknown");}catch(Exception ex){lines.Add("Hardware query unavailable: "+ex.Message);}}lines.Add("Storage media type: not measured");return string.Join("\n",lines);}
 /// <summary>
 /// Length must be set before the native call or it fails; a failure surfaces as a Win32Exception.
 /// </summary>
 public static (ulong Total,ulong Available) Memory(){var m=new MEMORY{Length=(uint)Marshal.SizeOf<MEMORY>()};if(!GlobalMemoryStatusEx(ref m))throw new System.ComponentModel.Win32Exception();return(m.TotalPhys,m.AvailPhys);}
 public void Dispose(){}
}
