/*
 * Reads and plans changes to an installation's per-product registry settings without writing
 * anything. ProductKeyName picks the product key name from the install's Config.ini or its
 * edition, and Targets and TargetFor narrow the detected registry targets to the matching ones.
 * Load fills a Settings object with defaults and then with the registry snapshot in LoadedValues.
 * Has, HasFlag, HasText and CanCreate decide which values may be edited. Plan calls EnsureLoaded
 * and then PlanEdited, which compares each wanted value with that snapshot and with the live
 * registry and returns Change records, so Load must run for the current Target before Plan or Plan
 * throws.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;

namespace GameloopFix;

public static class GameLoopConfig {
 /// <summary>
 /// Every registry value name Load reads into LoadedValues; CanCreate refuses any name not listed
 /// here, so a new editable value must be added to this array.
 /// </summary>
 public static readonly string[] Fields = ["VMCpuCount","VMMemorySizeInMB","VMResWidth","VMResHeight","VMDPI","ForceDirectX","LocalShaderCacheEnabled","ShaderCacheEnabled","VSyncEnabled","EnableGLESv3","RenderOptimizeEnabled","GraphicsCardEnabled","AdbDisable","RootEnabled","FxaaQuality","com.tencent.ig_ContentScale","com.tencent.ig_RenderQuality","VMDeviceManufacturer","VMDeviceModel","VMPhoneDevice"];

 /// <summary>
 /// Scans only the [Product] section of ui\Config.ini for a KeyName line and accepts only the two
 /// known key names; any other value, a missing file, a file over 256 KiB, or an IO or access error
 /// falls through to the edition-based default.
 /// </summary>
 public static string ProductKeyName(GameLoopInstallation install) {
  try {
   var configPath=Path.Combine(install.Root,"ui","Config.ini"); WindowsHost.EnsureNoReparse(configPath);
   if(File.Exists(configPath)&&new FileInfo(configPath).Length<=256*1024) {
    var inProduct=false;
    foreach(var raw in File.ReadLines(configPath)) {
     var line=raw.Trim();
     // Every section header resets the flag, so a KeyName under a later section is ignored; the
     // comparison ignores case, so "[product]" also matches.
     if(line.StartsWith('[')) { inProduct=line.Equals("[Product]",StringComparison.OrdinalIgnoreCase); continue; }
     if(inProduct&&line.StartsWith("KeyName",StringComparison.OrdinalIgnoreCase)) {
      // Only the text after the first '=' is used and it is trimmed, so "KeyName = MobileGamePC"
      // yields MobileGamePC.
      var equals=line.IndexOf('=');
      if(equals>=0) {
       var value=line[(equals+1)..].Trim();
       if(value is "MobileGamePC" or "TxGameAssistant") return value;
      }
     }
    }
   }
  } catch(IOException) {} catch(UnauthorizedAccessException) {}
  // Reached when no accepted KeyName was found; only the exact edition string "GameLoop Global"
  // maps to MobileGamePC, and any other edition maps to TxGameAssistant.
  return install.Edition=="GameLoop Global"?"MobileGamePC":"TxGameAssistant";
 }

 public static string? TargetFor(GameLoopInstallation install)
  => MatchingUserTarget(ProductKeyName(install), WindowsHost.DetectTargets());

 /// <summary>
 /// Returns a target only when exactly one distinct per-user (HKCU|) target ends with the product
 /// key name, compared without case; zero or several matches give null, so the caller gets no
 /// choice between candidates.
 /// </summary>
 public static string? MatchingUserTarget(string productKey,IEnumerable<string> detectedTargets) {
  var candidates=detectedTargets.Where(t=>t.StartsWith("HKCU|",StringComparison.Ordinal)&&t.EndsWith("\\"+productKey,StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  return candidates.Length==1?candidates[0]:null;
 }

 /// <summary>
 /// Collects targets ending in either known product key name that already hold VM settings or, for
 /// HKCU targets, have isInstall set to DWORD 1; they are ordered with VM-settings targets first,
 /// then HKCU|64|, then other HKCU, then the rest.
 /// </summary>
 public static string[] Targets() {
  static bool cockpit(string t)=>t.EndsWith("\\MobileGamePC",StringComparison.OrdinalIgnoreCase)||t.EndsWith("\\TxGameAssistant",StringComparison.OrdinalIgnoreCase);
  var detected=WindowsHost.DetectTargets().Where(cockpit)
   .Where(t=>HasVmSettings(t)||(t.StartsWith("HKCU|",StringComparison.Ordinal)&&WindowsHost.RegRead(t,"isInstall")==WindowsHost.Dword(1)))
   .OrderByDescending(HasVmSettings).ThenBy(t=>t.StartsWith("HKCU|64|",StringComparison.Ordinal)?0:t.StartsWith("HKCU|",StringComparison.Ordinal)?1:2).ToArray();
  // With no detected installation the filtered list is returned as is; otherwise it is narrowed to
  // the active installation's product key.
  var installations=GameLoopLauncher.DetectAll();
  if(installations.Length==0) return detected;
  var active=GameLoopLauncher.Detect();
  var preferred="\\"+ProductKeyName(active);
  var exact=detected.Where(t=>t.EndsWith(preferred,StringComparison.OrdinalIgnoreCase)).ToArray();
  if(exact.Length>0) return exact;
  // When no target matches the active key, the list is kept only if all its targets share one key
  // family; targets ending in MobileGamePC and TxGameAssistant together give 2 families and an
  // empty array, and an empty list gives 0 and also an empty array.
  var families=detected.Select(t=>t.EndsWith("\\MobileGamePC",StringComparison.OrdinalIgnoreCase)?"MobileGamePC":"TxGameAssistant").Distinct(StringComparer.OrdinalIgnoreCase).Count();
  return families==1?detected:Array.Empty<string>();
 }

 /// <summary>
 /// True when the active product key may be shared or absent: another installation with a different
 /// root resolves to the same key name, or no detected target ends with that key. With fewer than
 /// two installations the result is false even when no target matches.
 /// </summary>
 public static bool SharedKeyFallback() {
  var installations=GameLoopLauncher.DetectAll();
  if(installations.Length<2) return false;
  var active=GameLoopLauncher.Detect();
  var preferred=ProductKeyName(active);
  var hasOtherInstallation=installations.Any(other=>!other.Root.Equals(active.Root,StringComparison.OrdinalIgnoreCase)&&ProductKeyName(other).Equals(preferred,StringComparison.OrdinalIgnoreCase));
  var hasCurrentTarget=WindowsHost.DetectTargets().Any(t=>t.EndsWith("\\"+preferred,StringComparison.OrdinalIgnoreCase));
  return hasOtherInstallation||!hasCurrentTarget;
 }

 /// <summary>
 /// Resets Settings to defaults, chooses a target, copies each listed registry value into
 /// LoadedValues, then maps the values that exist as DWORDs or strings onto the editable
 /// properties. LoadedTarget is cleared first and set only on success, which EnsureLoaded checks
 /// before any Plan; a false result leaves Target empty.
 /// </summary>
 public static bool Load(Settings settings, string? target=null) {
  // Returns null for a missing value or any kind other than DWord, so the property keeps the
  // default assigned below.
  static int? Read(Settings current, string name) {
   var v=current.LoadedValues[name];
   return v.Exists&&v.Kind=="DWord"?JsonSerializer.Deserialize<int>(v.Data):null;
  }
  // Deserializes Data as a JSON string without checking its kind, so callers check HasText first.
  static string Text(Settings current, string name)=>JsonSerializer.Deserialize<string>(current.LoadedValues[name].Data)??"";
  // An explicit target wins; otherwise the previously chosen target is kept if it is still listed,
  // else the first (highest ranked) one is used.
  var targets=Targets(); target??=targets.Contains(settings.Target)?settings.Target:targets.FirstOrDefault();
  settings.LoadedTarget=""; settings.LoadedValues.Clear(); settings.EditedFields.Clear(); settings.LoadedDevice=null; settings.ModelEdited=false;
  var defaults=new Settings(); settings.Cpu=defaults.Cpu;settings.Ram=defaults.Ram;settings.Resolution=defaults.Resolution;settings.Dpi=defaults.Dpi;settings.DirectX=defaults.DirectX;settings.Cache=defaults.Cache;
  settings.ShaderCache=defaults.ShaderCache;settings.VSync=defaults.VSync;settings.Gles3=defaults.Gles3;settings.RenderOptimization=defaults.RenderOptimization;settings.DedicatedGpu=defaults.DedicatedGpu;
  // AdbDebug starts false rather than from defaults, and it becomes true only when AdbDisable
  // exists with value 0.
  settings.AdbDebug=false;settings.RootAccess=defaults.RootAccess;settings.AntiAliasing=defaults.AntiAliasing;settings.GameDefinition=defaults.GameDefinition;settings.GameGraphicsQuality=defaults.GameGraphicsQuality;
  settings.Device=defaults.Device;
  // An explicit target that is not in Targets() is rejected here, after the reset, so a failed
  // Load leaves defaults and an empty snapshot.
  if(target==null||!targets.Contains(target)) { settings.Target=""; return false; } settings.Target=target;
  // The snapshot records every field, including absent ones, so Has, CanCreate and the change
  // checks later compare against exactly what was read.
  foreach(var n in Fields) settings.LoadedValues[n]=WindowsHost.RegRead(target,n);
  if(Read(settings,"VMCpuCount") is {} cpu) settings.Cpu=cpu;
  if(Read(settings,"VMMemorySizeInMB") is {} ram) settings.Ram=ram;
  // Resolution is set only when both dimensions exist; width 1920 and height 1080 give
  // "1920x1080".
  if(Read(settings,"VMResWidth") is {} w && Read(settings,"VMResHeight") is {} h) settings.Resolution=$"{w}x{h}";
  if(Read(settings,"VMDPI") is {} dpi) settings.Dpi=dpi;
  // Flags load as true for any nonzero DWORD, so a stored 2 reads as true.
  if(Read(settings,"ForceDirectX") is {} dx) settings.DirectX=dx!=0;
  if(Read(settings,"LocalShaderCacheEnabled") is {} cache) settings.Cache=cache!=0;
  if(Read(settings,"ShaderCacheEnabled") is {} globalCache) settings.ShaderCache=globalCache!=0;
  if(Read(settings,"VSyncEnabled") is {} vsync) settings.VSync=vsync!=0;
  if(Read(settings,"EnableGLESv3") is {} gles) settings.Gles3=gles!=0;
  if(Read(settings,"RenderOptimizeEnabled") is {} opt) settings.RenderOptimization=opt!=0;
  if(Read(settings,"GraphicsCardEnabled") is {} card) settings.DedicatedGpu=card!=0;
  // AdbDisable is inverted: a stored 0 allows debugging and gives AdbDebug true, while 1 or any
  // other value gives false.
  if(Read(settings,"AdbDisable") is {} adb) settings.AdbDebug=adb==0;else settings.AdbDebug=false;
  if(Read(settings,"RootEnabled") is {} root) settings.RootAccess=root!=0;
  if(Read(settings,"FxaaQuality") is {} aa) settings.AntiAliasing=aa;
  if(Read(settings,"com.tencent.ig_ContentScale") is {} gameDefinition) settings.GameDefinition=gameDefinition;
  if(Read(settings,"com.tencent.ig_RenderQuality") is {} gameGraphics) settings.GameGraphicsQuality=gameGraphics;
  // The device is replaced only when both maker and model are strings; a pair not found in
  // Engine.Devices becomes an ad-hoc Device labelled as the installed model, carrying the stored
  // profile or empty text.
  if(HasText(settings,"VMDeviceManufacturer")&&HasText(settings,"VMDeviceModel")) {
   var maker=Text(settings,"VMDeviceManufacturer");var model=Text(settings,"VMDeviceModel");
   var profile=HasText(settings,"VMPhoneDevice")?Text(settings,"VMPhoneDevice"):"";
   settings.Device=Engine.Devices.FirstOrDefault(d=>d.Maker.Equals(maker,StringComparison.OrdinalIgnoreCase)&&d.Model.Equals(model,StringComparison.OrdinalIgnoreCase))??new Device("Installed model · "+maker+" / "+model,maker,model,profile);
   // LoadedDevice keeps the device as loaded, so Plan can detect that a different device has since
   // been selected.
   settings.LoadedDevice=settings.Device;
  }
  settings.LoadedTarget=target; return true;
 }

 /// <summary>
 /// A target counts as holding VM settings only when both the CPU count and the memory size values
 /// exist, whatever their kind.
 /// </summary>
 internal static bool HasVmSettings(string target)=>WindowsHost.RegRead(target,"VMCpuCount").Exists&&WindowsHost.RegRead(target,"VMMemorySizeInMB").Exists;

 /// <summary>
 /// True only for a snapshot value that exists with kind DWord; names that were never loaded give
 /// false.
 /// </summary>
 public static bool Has(Settings settings,string name) {
  if(!settings.LoadedValues.TryGetValue(name,out var v)) return false;
  return v.Exists&&v.Kind=="DWord"&&ReadDword(v)!=null;
 }

 /// <summary>
 /// Like Has but also requires the value 0 or 1; a flag stored as 2 is not editable, and because it
 /// exists CanCreate refuses it too.
 /// </summary>
 public static bool HasFlag(Settings settings,string name) {
  return settings.LoadedValues.TryGetValue(name,out var v)&&v.Exists&&v.Kind=="DWord"&&ReadDword(v) is 0 or 1;
 }

 public static bool HasText(Settings settings,string name) {
  if(!settings.LoadedValues.TryGetValue(name,out var v)) return false;
  return v.Exists&&v.Kind=="String";
 }

 /// <summary>
 /// Allows creating a missing value only for a listed field that was loaded as absent, on a
 /// currently detected HKCU target that either has isInstall set to DWORD 1 or already holds CPU
 /// and memory DWORDs.
 /// </summary>
 public static bool CanCreate(Settings settings,string name) {
  if(!Fields.Contains(name)||!settings.LoadedValues.TryGetValue(name,out var v)||v.Exists) return false;
  // Never manufacture a product key in a HKLM (system-wide) target.
  if(!settings.Target.StartsWith("HKCU|",StringComparison.Ordinal)||!Targets().Contains(settings.Target)) return false;
  return WindowsHost.RegRead(settings.Target,"isInstall")==WindowsHost.Dword(1)||(Has(settings,"VMCpuCount")&&Has(settings,"VMMemorySizeInMB"));
 }

 // Editable when the current installation already exposes the DWORD or
 // explicitly validates its writable engine-config product key.
 public static bool CanEditNumber(Settings settings,string name)=>Has(settings,name)||CanCreate(settings,name);
 public static bool CanEditFlag(Settings settings,string name)=>HasFlag(settings,name)||CanCreate(settings,name);
 public static bool CanEditText(Settings settings,string name)=>HasText(settings,name)||CanCreate(settings,name);

 /// <summary>
 /// Only a loaded catalog device with a string profile value is checked, and every other case
 /// counts as consistent; for that device the stored profile must equal its catalog profile name
 /// encoded by WindowsHost.Text.
 /// </summary>
 public static bool ModelSelectionIsConsistent(Settings settings) {
  if(settings.LoadedDevice==null||!Engine.Devices.Contains(settings.LoadedDevice)||!HasText(settings,"VMPhoneDevice")) return true;
  return settings.LoadedValues["VMPhoneDevice"]==WindowsHost.Text(DeviceCatalog.ProfileName(settings.LoadedDevice));
 }

 static int? ReadDword(ValueState value)
  => value.Exists&&value.Kind=="DWord" ? JsonSerializer.Deserialize<int>(value.Data) : null;

 /// <summary>
 /// Fails when no snapshot was loaded, when Target was switched after loading, or when the target
 /// is no longer detected.
 /// </summary>
 public static void EnsureLoaded(Settings settings) {
  if(string.IsNullOrEmpty(settings.LoadedTarget)||settings.LoadedTarget!=settings.Target||!Targets().Contains(settings.Target))
   throw new IOException("Read the installed GameLoop configuration in GameLoop Studio before saving changes.");
 }

 /// <summary>
 /// Accepts only "WxH" with plain digits (no sign, spaces or separators) from 640x480 up to
 /// 7680x4320; "1920x1080" returns (1920,1080), while "1920X1080" or "800x400" throws.
 /// </summary>
 public static (int Width,int Height) ValidateResolution(string text) {
  var parts=text.Split('x');
  if(parts.Length!=2||!int.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out var w)||!int.TryParse(parts[1],NumberStyles.None,CultureInfo.InvariantCulture,out var h)||w<640||h<480||w>7680||h>4320)
   throw new ArgumentException("Resolution must contain a supported width and height.");
  return (w,h);
 }

 public static readonly string[] NormalResolutions=["1280x720","1600x900","1920x1080","2560x1440"];
 public static readonly string[] IpadResolutions=["960x720","1280x960","1440x1080","1600x1200","1920x1440","2048x1536","2560x1920","2880x2160"];
 /// <summary>
 /// Gives labels for the listed 4:3 sizes; any other value gets the generic 4:3 label.
 /// </summary>
 public static string IpadResolutionUse(string value)=>value switch
 {
  "960x720"=>"Low / 720p",
  "1280x960"=>"Smooth + clear",
  "1440x1080"=>"★ Best for 1080p",
  "1600x1200"=>"★ Sharp iPad view",
  "1920x1440"=>"★ Best for 1440p monitor",
  "2048x1536"=>"High-quality iPad",
  "2560x1920"=>"Very high quality",
  "2880x2160"=>"4K-class / heavy",
  _=>"4:3 iPad view",
 };
 /// <summary>
 /// A size is 4:3 when width*3 equals height*4; 1440x1080 gives 4320 on both sides. Invalid text
 /// returns false instead of throwing.
 /// </summary>
 public static bool IsIpadResolution(string value) {
  try { var size=ValidateResolution(value); return size.Width*3==size.Height*4; }
  catch { return false; }
 }
 /// <summary>
 /// Appends the current resolution so a loaded custom size stays selectable; Distinct drops it when
 /// it is already listed.
 /// </summary>
 public static string[] Resolutions(Settings settings)
  => NormalResolutions.Concat(IpadResolutions).Append(settings.Resolution).Distinct().ToArray();

 /// <summary>
 /// Caps the CPU count at 4 or the host's processor count, whichever is lower. RAM is 8192 MB at 16
 /// GiB host memory or more, 4096 at 8 GiB or more, else 2048, so 12 GiB gives 4096. Marking both
 /// fields edited lets PlanEdited create them if they are absent.
 /// </summary>
 public static void Recommend(Settings settings) {
  settings.Cpu=Math.Min(4,Environment.ProcessorCount);
  var memory=WindowsHost.Memory().Total;
  settings.Ram=memory>=16UL*1024*1024*1024?8192:memory>=8UL*1024*1024*1024?4096:2048;
  settings.MarkEdited("VMCpuCount","VMMemorySizeInMB");
 }

 /// <summary>
 /// Checks the snapshot, then plans edited values against the live registry; when the device
 /// changed, or for the model module, the device catalog's changes come first in the list.
 /// </summary>
 public static List<Change> Plan(string module,Settings settings) {
  EnsureLoaded(settings);
  var changes=PlanEdited(module,settings,name=>WindowsHost.RegRead(settings.Target,name));
  if((module=="studio"||module=="model")&&(settings.ModelEdited||(settings.LoadedDevice!=null&&settings.Device!=settings.LoadedDevice)||module=="model")) {
   var all=DeviceCatalog.Plan();all.AddRange(changes);return all;
  }
  return changes;
 }

 /// <summary>
 /// readCurrent supplies the live value for comparison with the snapshot, and any mismatch throws
 /// instead of overwriting an external edit.
 /// </summary>
 internal static List<Change> PlanEdited(string module,Settings settings,Func<string,ValueState> readCurrent) {
  var changes=new List<Change>();
  void Set(string name,int requested) {
   // Only update a key this installation already exposes in a writable product
   // key, or create a narrow value in that same recognized GameLoop key.
   if(!Has(settings,name)&&!CanCreate(settings,name)) throw new IOException(name+" is not a supported GameLoop DWORD setting in this installation.");
   // Unchanged values add nothing: Cpu 4 against a loaded DWORD 4 returns before the live read.
   var value=settings.LoadedValues[name];var desired=WindowsHost.Dword(requested);
   if(value==desired) return;
   if(readCurrent(name)!=value) throw new IOException(name+" changed since it was loaded. Reload current values before saving.");
   changes.Add(new(){Module=module,Target=settings.Target,Name=name,ExpectedBefore=value,After=desired});
  }
  // Existing 0/1 flags are always passed to Set, which drops unchanged ones; missing flags are
  // created only when the user edited them.
  void Flag(string name,int value) { if(HasFlag(settings,name)||(CanCreate(settings,name)&&settings.EditedFields.Contains(name))) Set(name,value); }
  if(module=="resources"||module=="studio") {
   // Check against the last loaded snapshot, not the live registry: a concurrent
   // external edit must abort the change rather than be silently skipped.
   bool cpu=(Has(settings,"VMCpuCount")&&settings.LoadedValues["VMCpuCount"]!=WindowsHost.Dword(settings.Cpu))||(CanCreate(settings,"VMCpuCount")&&settings.EditedFields.Contains("VMCpuCount"));
   bool ram=(Has(settings,"VMMemorySizeInMB")&&settings.LoadedValues["VMMemorySizeInMB"]!=WindowsHost.Dword(settings.Ram))||(CanCreate(settings,"VMMemorySizeInMB")&&settings.EditedFields.Contains("VMMemorySizeInMB"));
   // Engine.Validate runs only when CPU or memory will change, and it runs before either change is
   // planned.
   if(cpu||ram) Engine.Validate(settings); if(cpu) Set("VMCpuCount",settings.Cpu); if(ram) Set("VMMemorySizeInMB",settings.Ram);
  }
  if(module=="graphics"||module=="studio") {
   // Checked up front even when FxaaQuality will not be written, so an out-of-range choice always
   // fails the plan.
   if(settings.AntiAliasing is<0 or>2) throw new ArgumentException("Choose Off, Balanced or Ultra anti-aliasing.");
   Flag("ForceDirectX",settings.DirectX?1:0);Flag("LocalShaderCacheEnabled",settings.Cache?1:0);Flag("ShaderCacheEnabled",settings.ShaderCache?1:0);Flag("VSyncEnabled",settings.VSync?1:0);Flag("EnableGLESv3",settings.Gles3?1:0);
   Flag("RenderOptimizeEnabled",settings.RenderOptimization?1:0);Flag("GraphicsCardEnabled",settings.DedicatedGpu?1:0);Flag("AdbDisable",settings.AdbDebug?0:1);Flag("RootEnabled",settings.RootAccess?1:0);
   if(Has(settings,"FxaaQuality")||(CanCreate(settings,"FxaaQuality")&&settings.EditedFields.Contains("FxaaQuality"))) if(settings.AntiAliasing is>=0 and<=2) Set("FxaaQuality",settings.AntiAliasing);
  }
  if(module=="resolution"||module=="studio") {
   // A malformed resolution throws before any check of whether the resolution values can be
   // written.
   var size=ValidateResolution(settings.Resolution);
   // Both dimensions are written together: either both already exist, or both were edited and may
   // be created; otherwise the resolution module fails while studio skips them.
   if(CanEditNumber(settings,"VMResWidth")&&CanEditNumber(settings,"VMResHeight")&&((Has(settings,"VMResWidth")&&Has(settings,"VMResHeight"))||((settings.EditedFields.Contains("VMResWidth"))&&settings.EditedFields.Contains("VMResHeight")))) { Set("VMResWidth",size.Width);Set("VMResHeight",size.Height); }
   else if(module=="resolution") throw new IOException("The installed GameLoop render-resolution values are unavailable.");
   // DPI is planned only under the studio module.
   if(module=="studio"&&(Has(settings,"VMDPI")||(CanCreate(settings,"VMDPI")&&settings.EditedFields.Contains("VMDPI")))) Set("VMDPI",settings.Dpi);
  }
  // Game definition and quality are written only when the user edited them, even if the values
  // already exist.
  if(module=="studio") foreach(var (name,requested) in new[]{("com.tencent.ig_ContentScale",settings.GameDefinition),("com.tencent.ig_RenderQuality",settings.GameGraphicsQuality)}) if(settings.EditedFields.Contains(name)) Set(name,requested);
  if(module=="studio"||module=="model") {
   if(settings.ModelEdited||(settings.LoadedDevice!=null&&settings.Device!=settings.LoadedDevice)||module=="model") {
    // Only catalog devices may be written, so an ad-hoc installed-model device from Load must be
    // replaced first.
    if(!Engine.Devices.Contains(settings.Device)) throw new IOException("Select a supplied premium model after reading installed model values.");
    foreach(var (name,text) in new[]{("VMDeviceManufacturer",settings.Device.Maker),("VMDeviceModel",settings.Device.Model),("VMPhoneDevice",DeviceCatalog.ProfileName(settings.Device))}) {
     if(!HasText(settings,name)&&!CanCreate(settings,name)) throw new IOException(name+" is not a supported string setting in this GameLoop installation.");
     // Compares the snapshot with WindowsHost.Text of the wanted string and skips unchanged values
     // before reading the live registry.
     var expected=settings.LoadedValues[name];var desired=WindowsHost.Text(text);if(expected==desired) continue;
     if(readCurrent(name)!=expected) throw new IOException(name+" changed externally. Reload installed values first.");
     changes.Add(new(){Module=module,Target=settings.Target,Name=name,ExpectedBefore=expected,After=desired});
    }
   }
  }
  return changes;
 }
}
