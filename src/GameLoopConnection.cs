/*
 * Finds the single local GameLoop Android emulator over ADB, and reads or replaces the PUBG Mobile
 * graphics save file inside it. Connect picks the installation, verifies that exactly one device
 * answers as GameLoop, and records the PUBG version in a PubgTarget. Validate, Pull, ReadState,
 * WriteState and Runtime each check that target again before touching the device. ReadState and
 * WriteState carry a target serialized as JSON and a base64 save inside journal values, so save
 * edits can be applied and restored like registry changes. EnableAdbForGraphics runs before
 * connecting and turns on the installation's ADB setting through the journal.
 */
using System;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Net.NetworkInformation;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;
namespace GameloopFix;
public static class GameLoopConnection {
 public const string Package="com.tencent.ig",SavePath="/sdcard/Android/data/com.tencent.ig/files/UE4Game/ShadowTrackerExtra/ShadowTrackerExtra/Saved/SaveGames/Active.sav";
 /// <summary>
 /// Returns the first configured target under HKCU, or null when none is configured.
 /// </summary>
 public static string SettingsTarget()
  => GameLoopConfig.Targets().FirstOrDefault(t=>t.StartsWith("HKCU|",StringComparison.Ordinal));
 public static string GlobalSettingsTarget()
  => GameLoopConfig.Targets().FirstOrDefault(t=>t.StartsWith("HKCU|",StringComparison.Ordinal)&&t.EndsWith("\\MobileGamePC",StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// Returns null when AdbDisable is already DWORD 0. A missing value or DWORD 1 produces a change
 /// to 0 that records the current state as its expected before-value; any other existing value
 /// throws.
 /// </summary>
 public static Change PlanEnableAdb(string target,ValueState current){
  if(current==WindowsHost.Dword(0))return null;
  if(current.Exists&&current!=WindowsHost.Dword(1))throw new IOException("The installed ADB setting is not a recognized on/off value. Review it in GameLoop Studio.");
  return new Change{Module="graphics-connection",Target=target,Name="AdbDisable",ExpectedBefore=current,After=WindowsHost.Dword(0)};
 }
 /// <summary>
 /// SingleOrDefault throws if more than one unrestored AdbDisable record exists for this target.
 /// </summary>
 public static bool RetireResetAdb(Journal journal,string target,ValueState current){
  var record=journal.Entries.SingleOrDefault(e=>e.Kind=="registry"&&e.Target==target&&e.Name=="AdbDisable"&&e.Status!="restored");
  // The record is retired only when it was applied as a change to 0 and the live value now equals
  // its backed-up original, meaning GameLoop itself put the value back; retiring it lets
  // PlanEnableAdb plan a new change.
  if(record==null||record.Status!="applied"||record.After!=WindowsHost.Dword(0)||current!=record.Before)return false;
  journal.Restore(record);return true;
 }
 /// <summary>
 /// Returns true only when a new journal change was applied, and false when ADB was already
 /// enabled.
 /// </summary>
 public static bool EnableAdbForGraphics(Engine engine){
  var target=GameLoopConfig.TargetFor(GameLoopLauncher.Detect())??throw new IOException("The selected GameLoop installation has no unambiguous settings key. Open its Settings and save Engine settings once, then retry.");
  var settings=new Settings();
  if(!GameLoopConfig.Load(settings,target)||!GameLoopConfig.CanEditFlag(settings,"AdbDisable"))throw new IOException("This installation does not expose a supported ADB setting.");
  // Retiring runs first so that an applied record left behind by a GameLoop reset does not block
  // the new change.
  if(RetireResetAdb(engine.Journal,target,settings.LoadedValues["AdbDisable"]))engine.Log("Graphics connection: GameLoop reset ADB to its backed-up original; retired the previous applied record.");
  var change=PlanEnableAdb(target,settings.LoadedValues["AdbDisable"]);
  if(change==null)return false;
  var applied=engine.Journal.Apply(change);
  if(applied)engine.Log("Graphics connection: enabled GameLoop ADB with original setting backed up at "+target);
  return applied;
 }
 public static string FindAdb(string root=null){
  root??=GameLoopLauncher.Detect().Root;
  // The reparse-point check runs before the existence check, so a link at this path is rejected
  // even if the file is present.
  string p=Path.Combine(root,"ui","adb.exe");WindowsHost.EnsureNoReparse(p);
  if(!File.Exists(p))throw new IOException("The selected GameLoop installation has no ui\\adb.exe component.");
  return p;
 }
 /// <summary>
 /// Keeps loopback or wildcard listeners on 5555, 7555 or 5554–5599, then orders them 5555, then
 /// 5554, then by number, taking at most 16. For example, listeners on 7555, 5557, 5555 and 8080
 /// yield 5555, 5557, 7555.
 /// </summary>
 public static int[] CandidateLocalPorts(IPEndPoint[] listeners)
  => listeners.Where(e=>IPAddress.IsLoopback(e.Address)||e.Address.Equals(IPAddress.Any)||e.Address.Equals(IPAddress.IPv6Any))
   .Select(e=>e.Port).Where(p=>p==5555||p==7555||p>=5554&&p<=5599).Distinct().OrderBy(p=>p==5555?0:p==5554?1:2).ThenBy(p=>p).Take(16).ToArray();
 /// <summary>
 /// Keeps serials whose sys.tencent.model is "Syzs", then removes duplicates by kernel boot_id so
 /// one emulator reached through two serials counts once. An unreadable or non-GUID boot_id falls
 /// back to the serial itself, and any shell failure drops or ungroups the serial.
 /// </summary>
 private static string[] VerifiedDevices(string adb,string[] devices)
  => devices.Where(serial=>{try{return Shell(adb,serial,"getprop","sys.tencent.model").Trim().Equals("Syzs",StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}})
   .Select(serial=>{try{string id=Shell(adb,serial,"cat","/proc/sys/kernel/random/boot_id").Trim();return (serial:serial,id:Guid.TryParse(id,out _)?id:serial);}catch(Exception){return (serial:serial,id:serial);}})
   .GroupBy(d=>d.id).Select(g=>g.First().serial).ToArray();
 private static string MissingDeviceMessage(GameLoopInstallation install){
  var runtime=GameLoopRuntime.Capture(install.Root,true);
  if(!runtime.WindowPid.HasValue)return "The selected "+(install.Edition=="GameLoop Global"?"Global":"TGB")+" emulator is not running. Launch it from the GameLoop tab, wait for Android home, then click Reconnect.";
  // DWORD 1 in the installation's settings key means ADB is still disabled, which chooses the
  // advice text.
  string global=GameLoopConfig.TargetFor(install);bool adbEnabled=global!=null&&WindowsHost.RegRead(global,"AdbDisable")==WindowsHost.Dword(1);
  if(install.Edition=="GameLoop Global")return adbEnabled?"GameLoopFix is enabling Android debugging automatically. If the active Android session stays disconnected, restart only the emulator from AppMarket, then click Reconnect.":"Global Android is starting or its local connection is unavailable. Keep AppMarket open and wait for Android home. If it remains disconnected, restart only the emulator from AppMarket, then click Reconnect.";
  return adbEnabled?"GameLoopFix is enabling Android debugging for the selected TGB engine. If this Android session stays disconnected, restart that engine, then click Reconnect.":"TGB Android is starting or its local connection is unavailable. Wait for Android home. If it remains disconnected, restart the selected engine, then click Reconnect.";
 }
 private static void RememberConnectedTgb(GameLoopInstallation install,string adb,string serial){
  // Runs only for a TGB edition when this installation is the one and only GameLoop with a window
  // open, so the architecture is not credited to the wrong engine.
  if(install.Edition=="GameLoop Global"||!GameLoopRuntime.Capture(install.Root,true).WindowPid.HasValue||GameLoopLauncher.DetectAll().Count(i=>GameLoopRuntime.Capture(i.Root,true).WindowPid.HasValue)!=1)return;
  var engine=GameLoopLauncher.SelectedTgbEngine(install);if(engine==null)return;
  string cpu64=Shell(adb,serial,"getprop","ro.product.cpu.abilist64").Trim();string cpu32=Shell(adb,serial,"getprop","ro.product.cpu.abilist32").Trim();
  // A non-empty 64-bit ABI list wins over the 32-bit one; an Unknown result is never remembered.
  string abi=cpu64.Length>0?"64-bit":cpu32.Length>0?"32-bit":"Unknown";
  if(abi!="Unknown")GameLoopLauncher.RememberVerifiedTgbArchitecture(install.Root,engine.VmId,abi);
 }
 public static PubgTarget Connect(bool requirePubg=true){
  string adb=FindAdb();var install=GameLoopLauncher.Detect();
  var initialRaw=AdbTools.Devices(adb);
  var devices=VerifiedDevices(adb,initialRaw);
  // Only when no verified device is found does it try adb connect to each candidate local port,
  // ignoring failures, and then list devices again.
  if(devices.Length==0){
   foreach(int p in CandidateLocalPorts(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()))
    try{WindowsHost.Run(adb,"connect","127.0.0.1:"+p);}catch(Exception){}
   initialRaw=AdbTools.Devices(adb);
   devices=VerifiedDevices(adb,initialRaw);
  }
  if(devices.Length!=1)throw new IOException(devices.Length==0?MissingDeviceMessage(install):"More than one GameLoop instance is connected; close extra instances before editing.");
  var currentRuntime=GameLoopRuntime.Capture(install.Root,true);
  // Rejects connecting while the selected installation has no window but another installation is
  // running, since the single device would belong to that other one.
  if(!currentRuntime.WindowPid.HasValue&&GameLoopLauncher.DetectAll().Any(other=>!other.Root.Equals(install.Root,StringComparison.OrdinalIgnoreCase)&&GameLoopRuntime.Capture(other.Root,true).WindowPid.HasValue))throw new IOException("Another GameLoop installation is running while the selected installation is not. Select the running edition or open the selected one before connecting.");
  // An empty version marks a target that cannot be used for save access; Pull and WriteState both
  // refuse it.
  string version=requirePubg?Version(adb,devices[0]):"";
  // Remembering the architecture is optional and never blocks the connection.
  try{RememberConnectedTgb(install,adb,devices[0]);}catch(Exception){}
  return new PubgTarget(adb,devices[0],version,install.Root);
 }
 public static PubgTarget ReconnectForTransfer(PubgTarget previous){
  PubgTarget current;
  try{current=Connect();}catch(IOException x){throw new IOException("GameLoop Android connection is unavailable. Keep GameLoop open at Android home, use Reconnect in Graphics Editor, and retry. No PUBG save was changed. "+x.Message,x);}
  // A transfer may continue only with the same installation root and PUBG versionCode as the
  // target the edit was planned against.
  if(!current.Root.Equals(previous.Root,StringComparison.OrdinalIgnoreCase)||current.Version!=previous.Version)throw new IOException("GameLoop installation or PUBG version changed. Reconnect and capture current settings before applying; no save was changed.");
  return current;
 }
 public static string Version(string adb,string serial){
  var match=Regex.Match(Shell(adb,serial,"dumpsys","package",Package),"versionCode=(\\d+)");
  if(!match.Success)throw new IOException("PUBG Mobile is not installed or its version is unavailable.");
  return match.Groups[1].Value;
 }
 /// <summary>
 /// Every shell command goes through the local-serial check, so no command reaches a remote ADB
 /// target.
 /// </summary>
 public static string Shell(string adb,string serial,params string[] args){
  if(!AdbTools.LocalSerial(serial))throw new IOException("Remote ADB targets are excluded");
  return WindowsHost.Run(adb,new[]{"-s",serial,"shell"}.Concat(args).ToArray());
 }
 public static void Validate(PubgTarget target){
  var install=GameLoopLauncher.Detect();
  if(!install.Root.Equals(target.Root,StringComparison.OrdinalIgnoreCase)||!FindAdb(target.Root).Equals(target.Adb,StringComparison.OrdinalIgnoreCase))throw new IOException("Selected GameLoop installation changed. Reconnect before using this backup.");
  // An empty version skips the version comparison, which lets Runtime work on targets made with
  // requirePubg false.
  if(!AdbTools.Devices(target.Adb).Contains(target.Serial)||!Shell(target.Adb,target.Serial,"getprop","sys.tencent.model").Trim().Equals("Syzs",StringComparison.OrdinalIgnoreCase)||(target.Version.Length>0&&Version(target.Adb,target.Serial)!=target.Version))throw new IOException("Emulator identity or PUBG version changed. Reconnect; backup retained.");
 }
 public static byte[] Pull(PubgTarget target){
  if(String.IsNullOrEmpty(target.Version))throw new IOException("A detected PUBG version is required for save access.");
  Validate(target);
  return PullPath(target,SavePath);
 }
 /// <summary>
 /// Pulls into a uniquely named local file under the state directory and deletes it in every case,
 /// so only validated bytes are returned.
 /// </summary>
 private static byte[] PullPath(PubgTarget target,string remote){
  string dir=Path.Combine(WindowsHost.StateDir,"transfers");Directory.CreateDirectory(dir);string local=Path.Combine(dir,Guid.NewGuid().ToString("N")+".sav");
  try{WindowsHost.Run(target.Adb,"-s",target.Serial,"pull",remote,local);if(!File.Exists(local))throw new IOException("ADB did not produce a save copy");var result=FileVault.ReadBytes(local);PubgGraphics.Validate(result);return result;}
  finally{if(File.Exists(local))File.Delete(local);}
 }
 public static ValueState ReadState(string encoded){
  var target=JsonSerializer.Deserialize<PubgTarget>(encoded)??throw new IOException("Invalid PUBG target");
  return new ValueState(true,"PubgSave",Convert.ToBase64String(Pull(target)));
 }
 /// <summary>
 /// Replaces the save in stages: check the live file, push to a temporary remote path, verify the
 /// staged copy, check again that the live file is unchanged, move the temporary file into place,
 /// then read it back.
 /// </summary>
 public static void WriteState(Change change,ValueState value){
  var target=JsonSerializer.Deserialize<PubgTarget>(change.Target)??throw new IOException("Invalid PUBG target");
  if(value.Kind!="PubgSave"||!value.Exists||String.IsNullOrEmpty(target.Version))throw new IOException("Invalid PUBG save/version backup");
  var data=Convert.FromBase64String(value.Data);PubgGraphics.Validate(data);
  Validate(target);var before=PullPath(target,SavePath);
  // When applying (value equals After), the live save must match PendingFrom or else Before. When
  // restoring, it must match After or PendingFrom, which defaults to After. For example, a restore
  // whose live file equals neither is refused, so outside edits are never overwritten.
  if(!(value==change.After?new[]{change.PendingFrom??change.Before}:new[]{change.After,change.PendingFrom??change.After}).Any(s=>s.Exists&&s.Kind=="PubgSave"&&before.AsSpan().SequenceEqual(Convert.FromBase64String(s.Data))))
   throw new IOException("PUBG save changed during operation. Backup retained; no outside data overwritten.");
  string local=Path.Combine(WindowsHost.StateDir,"transfers",Guid.NewGuid().ToString("N")+".sav");
  // A unique remote suffix keeps concurrent or leftover staging files from colliding with each
  // other.
  string remoteTemp=SavePath+".gameloopfix-"+Guid.NewGuid().ToString("N")+".tmp";
  try{
   // CreateNew together with Flush(true) makes the edited bytes land on disk in a fresh file
   // before the push.
   using(var fs=new FileStream(local,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(data);fs.Flush(true);}
   WindowsHost.Run(target.Adb,"-s",target.Serial,"push",local,remoteTemp);
   if(!PullPath(target,remoteTemp).AsSpan().SequenceEqual(data))throw new IOException("Staged Android save did not match edited bytes. Original remains intact.");
   // PUBG may have rewritten its save since the first check; replacing it now would discard that
   // newer data.
   if(!PullPath(target,SavePath).AsSpan().SequenceEqual(before))throw new IOException("PUBG rewrote its save during transfer. No replacement performed; retry with PUBG closed.");
   // The move is forced on a staged file whose contents were already verified, so the live save is
   // never left half written by a push.
   Shell(target.Adb,target.Serial,"mv","-f",remoteTemp,SavePath);
   // The finally block always removes both the local copy and the remote temporary file, even
   // after a successful move.
   if(!PullPath(target,SavePath).AsSpan().SequenceEqual(data))throw new IOException("PUBG save read-back mismatch; recovery backup retained. Restart instructions are not a runtime verification.");
  }finally{if(File.Exists(local))File.Delete(local);try{Shell(target.Adb,target.Serial,"rm","-f",remoteTemp);}catch(Exception){}}
 }
 /// <summary>
 /// Gathers the model, manufacturer, screen size, MemTotal line and present CPU range as display
 /// text, after validating the target.
 /// </summary>
 public static string Runtime(PubgTarget target){
  Validate(target);
  return "Android model: "+Shell(target.Adb,target.Serial,"getprop","ro.product.model").Trim()+"\nManufacturer: "+Shell(target.Adb,target.Serial,"getprop","ro.product.manufacturer").Trim()+"\nDisplay: "+Shell(target.Adb,target.Serial,"wm","size").Trim()+"\nMemory: "+Shell(target.Adb,target.Serial,"cat","/proc/meminfo").Split('\n').FirstOrDefault(l=>l.StartsWith("MemTotal:"))+"\nLogical CPUs: "+Shell(target.Adb,target.Serial,"cat","/sys/devices/system/cpu/present").Trim();
 }
}
