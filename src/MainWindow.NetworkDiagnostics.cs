/*
 * Runs the Network Analyzer's read-only diagnostics: a throttled emulator status line, a
 * diagnostic session, popup reports, a before/after latency comparison and a route trace.
 * StartNetworkSession stores a baseline from NetworkSamples in networkBefore and clears
 * networkAfter, and RunNetworkComparison later fills networkAfter and compares the two averages.
 * The async handlers use their cancellation-source field or busy flag as a re-entry guard. Each
 * one writes its outcome into a note field and redraws only if the user is still on the Dashboard
 * tab.
 */
using System; using System.Collections.ObjectModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Management; using System.Net; using System.Net.NetworkInformation; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using Microsoft.Win32; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media; namespace GameloopFix;
public sealed partial class MainWindow:Window{
/// <summary>
/// Returns early unless the Dashboard tab is visible and at least three seconds have passed since
/// the last read, so frequent refresh calls query WindowsHost at most once per three seconds.
/// </summary>
private void RefreshNetworkEmulatorStatus(){if(page!="Network Analyzer"||networkTab!="Dashboard"||networkEmulatorStatus==null||DateTime.Now-networkStatusReadAt<TimeSpan.FromSeconds(3))return;networkStatusReadAt=DateTime.Now;bool running=WindowsHost.EmulatorRunning;networkEmulatorStatus.Text=running?"●  EMULATOR RUNNING":"●  DISCONNECTED";networkEmulatorStatus.Foreground=Brush(running?"#3BE6A2":"#FF6D81");}

/// <summary>
/// Stops any session first, then uses the selected adapter or falls back to the first one. DNS is
/// restored only when the journal holds an unrestored "dns" entry for that adapter; otherwise
/// Windows settings are left untouched.
/// </summary>
private void RestoreNetworkDefaults(){if(networkSessionActive)StopNetworkSession();var adapter=DnsOptimizer.Adapters().FirstOrDefault(a=>a.Id==dnsAdapter)??DnsOptimizer.Adapters().FirstOrDefault();if(adapter==null){Say("No active IPv4 adapter is available for restoration.");return;}dnsAdapter=adapter.Id;var owned=engine.Journal.Entries.Any(e=>e.Kind=="dns"&&e.Target==adapter.Id&&e.Status!="restored");if(owned){RestoreDns(false);return;}Say("No GameLoopFix-owned network configuration is active. Windows settings were not reset.");}
/// <summary>
/// Gateway and DNS addresses come from the live NetworkInterface with the same Id as each listed
/// adapter, and adapter blocks are separated by a blank line.
/// </summary>
private void ShowAdapterDiagnostics(){var list=DnsOptimizer.Adapters();string rows=list.Length==0?"No active IPv4 adapter detected.":string.Join("\n\n",list.Select(a=>{var props=NetworkInterface.GetAllNetworkInterfaces().First(x=>x.Id==a.Id).GetIPProperties();return a.Name+"\n"+a.Description+"\nGateway: "+string.Join(", ",props.GatewayAddresses.Select(x=>x.Address))+"\nDNS: "+string.Join(", ",props.DnsAddresses);}));ShowText("Network adapter diagnostics",rows+"\n\nRead-only. No adapter settings were changed.");}
private void ShowCongestionDiagnostics(){var recent=networkHistory.Where(x=>x.Time>DateTime.Now.AddMinutes(-networkMinutes)&&x.Target=="1.1.1.1").ToArray();if(recent.Length<5){ShowText("Network congestion detection","Collect at least five Internet probe samples to analyze observations. This does not measure the complete link utilization.");return;}var summary=NetworkDiagnostics.Summarize(recent.Select(p=>p.Ms).ToArray());string conclusion=summary.LossPercent>5||summary.JitterMs>15?"Possible instability observed":"No instability detected in these probes";ShowText("Network congestion detection",conclusion+$"\nEndpoint: 1.1.1.1\nReplies: {summary.Replies}/{summary.Sent}\nAverage latency: {summary.AverageMs?.ToString("F1")??"—"} ms\nMean consecutive RTT change: {summary.JitterMs?.ToString("F1")??"—"} ms\nICMP no-reply: {summary.LossPercent:F1}%\n\nThese observations do not identify the cause or prove PUBG packet loss.");}
/// <summary>
/// The summary is computed even for an empty sample set, but it is only shown when at least one
/// recent probe exists.
/// </summary>
private void ShowNetworkRecommendations(){var recent=networkHistory.Where(x=>x.Time>DateTime.Now.AddMinutes(-networkMinutes)&&x.Target=="1.1.1.1").ToArray();var summary=NetworkDiagnostics.Summarize(recent.Select(x=>x.Ms).ToArray());string evidence=recent.Length==0?"No recent Internet probes. Start monitoring for local observations.":$"Internet endpoint 1.1.1.1: {summary.Replies}/{summary.Sent} replies, {summary.AverageMs?.ToString("F1")??"—"} ms average, {summary.JitterMs?.ToString("F1")??"—"} ms mean RTT change.";ShowText("Safe network recommendations",evidence+"\n\nFor comparable play sessions, prefer a wired connection when available and pause large downloads. Compare the same endpoint under similar load. DNS changes require explicit selection in the DNS tabs; none are applied automatically.");}
/// <summary>
/// networkSessionBusy blocks a second start while the baseline is still being collected, and the
/// finally block clears it. A missing adapter throws so the catch block records the reason in the
/// note.
/// </summary>
private async void StartNetworkSession(){if(networkSessionBusy||networkSessionActive)return;networkSessionBusy=true;networkSessionNote="Collecting baseline · no settings changed";Navigate("Network Analyzer");try{if(DnsOptimizer.Adapters().Length==0)throw new InvalidOperationException("No active IPv4 adapter detected.");using var cancel=new CancellationTokenSource();
// Clearing networkAfter makes a later comparison measure fresh values against this baseline. The
// analyzer is started in Internet mode only when none is already running.
networkBefore=await NetworkSamples(networkComparisonTarget,cancel.Token);networkAfter=null;networkSessionActive=true;networkSessionNote="Diagnostic session active · supported GameLoop-specific network changes unavailable; Windows settings unchanged";if(analyzerCancel==null){networkMode="Internet";StartAnalyzer("");}engine.Log("Network diagnostic session started; no system network settings modified.");}catch(Exception ex){networkSessionNote="Session unavailable: "+ex.Message;engine.Log(networkSessionNote);}finally{networkSessionBusy=false;if(page=="Network Analyzer"&&networkTab=="Dashboard")Navigate(page);}}
/// <summary>
/// Marking the session inactive before cancelling the analyzer means later redraws no longer show
/// it as active.
/// </summary>
private void StopNetworkSession(){networkSessionActive=false;analyzerCancel?.Cancel();// Nothing else was applied by the session.
networkSessionNote="Session stopped · no system settings needed restoration";engine.Log("Network diagnostic session stopped; no system network settings modified.");Navigate("Network Analyzer");}

private void NetworkDiagnosticCard(){var card=Card("Connection quality","Measure local-gateway and chosen-endpoint latency, jitter and no-reply rate. Read-only diagnostics help investigate inconsistent gameplay; no hit-registration boost is promised.");
var software=new TextBox{Text="1.1.1.1",MaxWidth=350,HorizontalAlignment=HorizontalAlignment.Left,ToolTip="Diagnostic endpoint IP or hostname · not a PUBG server"};card.Children.Add(software);
// start is declared before B so the click lambda can pass the button itself to networkDiagnostic,
// and the returned task is discarded.
var result=T("Ready · eight probes per destination",12,"#A8B4C4");card.Children.Add(result);var row=Row(card);Button start=null;start=B("Test connection quality",()=>_=networkDiagnostic(software,result,start));row.Children.Add(start);var stop=B("Cancel network test",()=>networkDiagnosticCancel?.Cancel());row.Children.Add(stop);}
/// <summary>
/// comparisonCancel doubles as the busy flag, and the finally block resets it to null so a new
/// comparison can run.
/// </summary>
private async void RunNetworkComparison(){if(comparisonCancel!=null)return;using var cancel=new CancellationTokenSource();comparisonCancel=cancel;networkSessionNote="Measuring the same Internet endpoint with eight ICMP probes…";Navigate("Network Analyzer");
// If no baseline exists, both measurements are taken back to back. Changes under 1 ms count as
// none; for example, 30.0 ms before and 27.5 ms after gives a delta of −2.5 and reports a 2.5 ms
// decrease.
try{if(networkBefore==null)networkBefore=await NetworkSamples(networkComparisonTarget,cancel.Token);networkAfter=await NetworkSamples(networkComparisonTarget,cancel.Token);
// Compare explicitly identical endpoint measurements; no unrelated values are implied as attributable benefit.
if(networkBefore.AverageMs.HasValue&&networkAfter.AverageMs.HasValue){double delta=networkAfter.AverageMs.Value-networkBefore.AverageMs.Value;networkSessionNote=Math.Abs(delta)<1?"No measurable latency change in this test":(delta<0?$"Measured latency decreased {Math.Abs(delta):F1} ms; this does not establish a game benefit":$"Measured latency increased {delta:F1} ms in this test");}else networkSessionNote="Comparison limited: endpoint did not return enough ICMP replies";engine.Log("Network comparison: "+networkSessionNote);}catch(OperationCanceledException){networkSessionNote="Comparison cancelled · no settings changed";}catch(Exception ex){networkSessionNote="Comparison unavailable: "+ex.Message;}finally{comparisonCancel=null;if(page=="Network Analyzer"&&networkTab=="Dashboard")Navigate(page);}}
/// <summary>
/// Uses routeTarget if one is set, otherwise the comparison target. A validation failure is
/// reported before routeCancel is set, so it doesn't block later traces, and the validated value
/// replaces routeTarget.
/// </summary>
private async void TraceNetworkRoute(){if(routeCancel!=null)return;string target;try{target=ValidateEndpoint(routeTarget.Length>0?routeTarget:networkComparisonTarget);}catch(Exception ex){Fail(ex);return;}using var cancel=new CancellationTokenSource();routeCancel=cancel;routeTarget=target;routeNote="Tracing "+target+"…";Navigate("Network Analyzer");try{routeHops=await NetworkRoute.Trace(target,cancel.Token);routeNote=$"{routeHops.Length} measured diagnostic hops to {target}";engine.Log("Route diagnostic: "+routeNote);}catch(OperationCanceledException){routeNote="Route trace cancelled.";}catch(Exception ex){routeNote="Route unavailable: "+ex.Message;}finally{routeCancel=null;if(page=="Network Analyzer"&&networkTab=="Dashboard")Navigate(page);}}
/// <summary>
/// Sends eight probes with a 1200 ms timeout each and a 150 ms pause between probes, with no pause
/// after the last. Failed or timed-out probes leave a null slot that Summarize counts as no reply.
/// A PingException only skips that probe, while cancellation propagates to the caller.
/// </summary>
private async Task<PingSummary> NetworkSamples(string target,CancellationToken cancel){var ms=new double?[8];for(int i=0;i<ms.Length;i++){using var ping=new Ping();try{var reply=await ping.SendPingAsync(target,TimeSpan.FromMilliseconds(1200),Array.Empty<byte>(),null,cancel);if(reply.Status==IPStatus.Success)ms[i]=reply.RoundtripTime;}catch(PingException){}if(i<ms.Length-1)await Task.Delay(150,cancel);}return NetworkDiagnostics.Summarize(ms);}
/// <summary>
/// A null summary shows "Not measured", a missing average or jitter shows a dash, and the no-reply
/// rate is rounded to a whole percent.
/// </summary>
private static string ComparisonValue(PingSummary value)=>value==null?"Not measured":$"{value.AverageMs?.ToString("F1")??"—"} ms · jitter {value.JitterMs?.ToString("F1")??"—"} ms · no reply {value.LossPercent:F0}%";
}
