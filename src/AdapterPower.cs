/*
 * Reads, plans and applies two network-adapter power settings (selective suspend and device sleep
 * on disconnect) through PowerShell scripts run by PowerShellBridge. Read produces a normalized
 * JSON snapshot wrapped in a ValueState, Disabled derives a target snapshot from a fresh Read, and
 * Write checks that target against another fresh Read before applying it.
 */
using System.Text.Json.Serialization; namespace GameloopFix;
/// <summary>
/// Holds each setting as a normalized name such as "Enabled", serialized as the ValueState data.
/// </summary>
public record AdapterPowerState(string SelectiveSuspend,string DeviceSleepOnDisconnect);
/// <summary>
/// Both script prefixes fail unless exactly one adapter and one power record match; the name is
/// wildcard-escaped and then matched case-sensitively. Normalize maps numeric codes, so "2" becomes
/// "Enabled" and "7" becomes "Unknown (7)".
/// </summary>
public static class AdapterPower{const string Select="$a=Get-NetAdapter -IncludeHidden | Where-Object { [guid]$_.InterfaceGuid -eq [guid]$d.Id }; if(@($a).Count -ne 1){throw 'Adapter identity changed'}; ";const string GetPower="$p=@(Get-NetAdapterPowerManagement -Name ([System.Management.Automation.WildcardPattern]::Escape($a.Name)) -IncludeHidden -ErrorAction Stop | Where-Object {$_.Name -ceq $a.Name}); if($p.Count -ne 1){throw 'Power-management identity unavailable'}; $p=$p[0]; ";internal static string Normalize(string value)=>value switch{"0"=>"Unsupported","1"=>"Disabled","2"=>"Enabled","3"=>"Inactive","Unsupported" or "Disabled" or "Inactive" or "Enabled"=>value,_=>"Unknown ("+value+")"};
public static ValueState Read(string id){GameloopFix.DnsOptimizer.RequireAdapter(id);var s=System.Text.Json.JsonSerializer.Deserialize<AdapterPowerState>(PowerShellBridge.Run(Select+GetPower+"[pscustomobject]@{SelectiveSuspend=$p.SelectiveSuspend.ToString();DeviceSleepOnDisconnect=$p.DeviceSleepOnDisconnect.ToString()} | ConvertTo-Json -Compress",new{Id=id}))??throw new System.IO.IOException("Adapter power controls unavailable");return new ValueState(true,nameof(AdapterPower),System.Text.Json.JsonSerializer.Serialize(new AdapterPowerState(Normalize(s.SelectiveSuspend),Normalize(s.DeviceSleepOnDisconnect))));}
/// <summary>
/// Only Enabled or Disabled values are switched off, so {Enabled, Unsupported} becomes {Disabled,
/// Unsupported}; it throws only when neither setting is switchable.
/// </summary>
public static ValueState Disabled(string id){static bool supported(string s)=>s is "Enabled" or "Disabled";var original=System.Text.Json.JsonSerializer.Deserialize<AdapterPowerState>(Read(id).Data)!;if(!supported(original.SelectiveSuspend)&&!supported(original.DeviceSleepOnDisconnect))throw new System.IO.IOException("This adapter does not expose supported sleep controls.");return new ValueState(true,"AdapterPower",System.Text.Json.JsonSerializer.Serialize(new AdapterPowerState(supported(original.SelectiveSuspend)?"Disabled":original.SelectiveSuspend,supported(original.DeviceSleepOnDisconnect)?"Disabled":original.DeviceSleepOnDisconnect)));}
/// <summary>
/// A desired value other than Enabled or Disabled must equal the current value, and the script
/// passes only Enabled or Disabled values to Set-NetAdapterPowerManagement, so other values are
/// left unchanged.
/// </summary>
public static void Write(string id,ValueState value){if(!WindowsHost.Admin)throw new System.UnauthorizedAccessException("Adapter power changes require administrator access");var desired=System.Text.Json.JsonSerializer.Deserialize<AdapterPowerState>(value.Data)??throw new System.IO.IOException("Invalid adapter power state");var current=System.Text.Json.JsonSerializer.Deserialize<AdapterPowerState>(Read(id).Data)!;foreach(var(want,have)in(new[]{(desired.SelectiveSuspend,current.SelectiveSuspend),(desired.DeviceSleepOnDisconnect,current.DeviceSleepOnDisconnect)}))if(want is not("Enabled" or "Disabled") && want!=have)throw new System.IO.IOException("Cannot write unsupported power states");PowerShellBridge.Run(Select+GetPower+"$powerParams=@{NoRestart=$true;ErrorAction='Stop'}; if($d.SelectiveSuspend -in @('Enabled','Disabled')){$powerParams.SelectiveSuspend=$d.SelectiveSuspend}; if($d.DeviceSleepOnDisconnect -in @('Enabled','Disabled')){$powerParams.DeviceSleepOnDisconnect=$d.DeviceSleepOnDisconnect}; $p | Set-NetAdapterPowerManagement @powerParams",new{id,desired.SelectiveSuspend,desired.DeviceSleepOnDisconnect});}}
