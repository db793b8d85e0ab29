/*
 * Connects the main window to the Windows desktop: two global hotkeys and a tray menu call back
 * into the window to show it, the live monitor or the mini overlay. Static helpers bring a running
 * GameLoop window forward or start AppMarket.exe, post close requests to verified GameLoop
 * windows, and create or remove a desktop shortcut. The constructor hooks the owner's message
 * source and registers the hotkeys against its handle, and Dispose undoes them in pairs. Shortcut
 * creation writes a hash record, and removal deletes a shortcut only while its hash still matches
 * that record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WForms = System.Windows.Forms;

namespace GameloopFix;

public sealed class DesktopTools : IDisposable {
    /// <summary>
    /// hotO and hotM record whether each hotkey registration succeeded, so Dispose unregisters only
    /// those that were taken and HotkeyStatus can report the others.
    /// </summary>
    readonly Window owner; readonly Action overlay, monitor; readonly HwndSource source; readonly WForms.NotifyIcon tray; readonly bool hotO, hotM; readonly Icon brandIcon;
    [DllImport("user32.dll",SetLastError=true)] static extern bool RegisterHotKey(nint h,int id,uint modifiers,uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint h,int id);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h,int cmd);
    public string HotkeyStatus => "Ctrl+Shift+O overlay: " + (hotO ? "registered" : "unavailable / already in use") + "; Ctrl+Shift+M live monitor: " + (hotM ? "registered" : "unavailable / already in use");
    public DesktopTools(Window owner,Action overlay,Action monitor,Action exit) {
        // The owner must already have a window handle; with a zero handle FromHwnd gives no source
        // and AddHook fails.
        this.owner=owner; this.overlay=overlay; this.monitor=monitor; source=HwndSource.FromHwnd(new WindowInteropHelper(owner).Handle); source.AddHook(Hook);
        // RegisterHotKey returns false when another program holds the combination, and that is
        // kept rather than thrown. Ids 101 and 102 are the values Hook matches.
        hotO=RegisterHotKey(source.Handle,101,0x4006/*Ctrl+Shift, no repeat*/,0x4F);
        hotM=RegisterHotKey(source.Handle,102,0x4006,0x4D);
        // The stock icon is cloned when no associated icon is found, giving brandIcon its own
        // instance for Dispose to release.
        brandIcon=Icon.ExtractAssociatedIcon(Environment.ProcessPath)??(Icon)SystemIcons.Application.Clone();
        tray=new WForms.NotifyIcon{Text="GameloopFix - By Lorveza",Icon=brandIcon,Visible=true};
        var c=new WForms.ContextMenuStrip();
        // Each menu handler goes through the owner's dispatcher with Invoke, which runs the action
        // on the window's thread before the handler returns.
        c.Items.Add("Open dashboard",null,(_,_)=>owner.Dispatcher.Invoke(()=>{Show(); if(owner is MainWindow m) m.OpenDashboard();}));
        c.Items.Add("Live monitor",null,(_,_)=>owner.Dispatcher.Invoke(()=>{Show(); monitor();}));
        c.Items.Add("Toggle mini overlay",null,(_,_)=>owner.Dispatcher.Invoke(overlay));
        c.Items.Add("Exit",null,(_,_)=>owner.Dispatcher.Invoke(exit));
        tray.ContextMenuStrip=c; tray.DoubleClick+=(_,_)=>owner.Dispatcher.Invoke(Show);
    }
    /// <summary>
    /// Shows a hidden window and restores a minimized one before activating it, so it comes forward
    /// from either state.
    /// </summary>
    public void Show() { owner.Show(); owner.WindowState=WindowState.Normal; owner.Activate(); }
    public void Status(string text) { if(owner is MainWindow m) m.ShowStatus(text); }
    /// <summary>The targets are pages of this window; <paramref name="opened"/> runs once the page is shown.</summary>
    public void LaunchApp(string target,Action opened) { if(owner is MainWindow m) m.OpenPage(target); opened(); }
    nint Hook(nint hwnd,int msg,nint w,nint l,ref bool handled) {
        // 786 is WM_HOTKEY, and w carries the id given to RegisterHotKey. The message is marked
        // handled for any id, and 0 is returned for every message.
        if(msg==786){ if(w.ToInt32()==101) overlay(); if(w.ToInt32()==102){ Show(); monitor(); } handled=true; }
        return 0;
    }
    public static void Launch(string exe) {
        // Rejects a missing file or any file not named AppMarket.exe, compared case-insensitively,
        // before anything is started.
        if(!File.Exists(exe)||!Path.GetFileName(exe).Equals("AppMarket.exe",StringComparison.OrdinalIgnoreCase)) throw new IOException("Select GameLoop's AppMarket.exe.");
        // An existing instance is reused first: each emulator or AppMarket process with a main
        // window is restored (9 is SW_RESTORE), and the method returns at the first one that takes
        // the foreground. Processes that exit or deny access are skipped, and each Process is
        // disposed.
        foreach(var name in WindowsHost.EmulatorNames.Concat(["AppMarket"])) foreach(var p in Process.GetProcessesByName(name)) using(p) try{ if(p.MainWindowHandle!=0){ ShowWindow(p.MainWindowHandle,9); if(SetForegroundWindow(p.MainWindowHandle)) return; } }catch{}
        // Reached only when no running window came forward.
        Process.Start(new ProcessStartInfo(exe){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(exe)!});
    }
    public static bool FocusEmulator(string root) {
        // The trailing separator stops the prefix test matching a sibling folder: for root
        // C:\G\Loop, C:\G\Loop2\a.exe does not start with C:\G\Loop\.
        var real=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        foreach(var name in WindowsHost.EmulatorNames) foreach(var p in Process.GetProcessesByName(name)) using(p) try{
            // Only the first matching process with a window is used, and the result reports
            // whether it took the foreground.
            if(p.MainWindowHandle!=0 && WindowsHost.ProcessImage(p).StartsWith(real,StringComparison.OrdinalIgnoreCase)){ ShowWindow(p.MainWindowHandle,9); return SetForegroundWindow(p.MainWindowHandle); }
        }catch{}
        return false;
    }
    public static void CloseEmulator() => RequestEmulatorClose();
    public static string RequestEmulatorClose() => RequestGameLoopClose(false);
    public static string RequestGameLoopClose() => RequestGameLoopClose(true);
    static string RequestGameLoopClose(bool includeLauncher) {
        var root=GameLoopCleaner.InstallRoot(); var real=root+Path.DirectorySeparatorChar; var processes=new Dictionary<int,string>(); var notes=new List<string>();
        var names=includeLauncher ? WindowsHost.EmulatorNames.Concat(["AppMarket"]) : WindowsHost.EmulatorNames;
        // First pass maps each matching process id to an identity string. A failure becomes a note
        // instead of ending the scan.
        foreach(var name in names) foreach(var process in Process.GetProcessesByName(name)) using(process) try { if(WindowsHost.ProcessImage(process).StartsWith(real,StringComparison.OrdinalIgnoreCase)) processes[process.Id]=WindowsHost.IdentityOf(process); } catch(Exception ex) { notes.Add($"{name}: identity unavailable: {ex.Message}"); }
        int requests=0;
        // Second pass walks top-level windows, and the callback returns true in each case so
        // enumeration covers all of them.
        EnumWindows((window,_)=>{
            GetWindowThreadProcessId(window,out var processId); if(!IsWindowVisible(window)||!processes.TryGetValue((int)processId,out var identity)) return true;
            // The process is reopened by id and its identity and image are checked again, so a
            // window whose id now belongs to a different process is left alone.
            try{ using var process=Process.GetProcessById((int)processId); if(WindowsHost.IdentityOf(process)!=identity || !WindowsHost.ProcessImage(process).StartsWith(real,StringComparison.OrdinalIgnoreCase)) return true;
                // PostMessage queues WM_CLOSE without waiting, so the count is requests sent, not
                // windows closed. A process with two visible windows gets two requests.
                if(PostMessage(window,0x0010/*WM_CLOSE*/,0,0)) requests++; else notes.Add("Normal close request denied for PID "+processId);
            }catch(Exception ex){ notes.Add("Normal close unavailable: "+ex.Message); }
            return true;
        },0);
        // For example, two posted windows plus one identity failure read "2 verified window(s)..."
        // followed by that one note.
        return $"{requests} verified window(s) received a normal close request. "+string.Join("; ",notes);
    }
    public static string ShortcutPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"GameloopFix - GameLoop.lnk");
    internal static string? ShortcutTarget(string path) {
        // WScript.Shell is reached through late-bound COM, and TargetPath is read from the
        // shortcut object it opens.
        var shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new IOException("Windows shortcut reader unavailable."))!; var shortcut=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,[path]);
        try { return (string?)shortcut!.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.GetProperty,null,shortcut,null); }
        finally { Marshal.FinalReleaseComObject(shortcut!); Marshal.FinalReleaseComObject(shell); }
    }
    static string Manifest => Path.Combine(WindowsHost.StateDir,"shortcut.txt");
    public static void Shortcut(string exe) => CreateShortcut(exe,ShortcutPath,Manifest);
    internal static void CreateShortcut(string exe,string shortcut,string manifest) {
        if(!File.Exists(exe)||!Path.GetFileName(exe).Equals("AppMarket.exe",StringComparison.OrdinalIgnoreCase)) throw new IOException("Select a valid AppMarket.exe first.");
        // An existing shortcut or record of either kind stops creation, so neither is overwritten.
        if(File.Exists(shortcut)||File.Exists(manifest)) throw new IOException("Shortcut or ownership record already exists. Remove the owned shortcut first to replace it.");
        var shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new IOException("Windows Script Host unavailable."))!; var sc=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,[shortcut])!;
        try { sc.GetType().InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,sc,[exe]); sc.GetType().InvokeMember("Arguments",System.Reflection.BindingFlags.SetProperty,null,sc,[""]); sc.GetType().InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,sc,[Path.GetDirectoryName(exe)!]); sc.GetType().InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,sc,["Launch GameLoop — GameloopFix by Lorveza"]); sc.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,sc,null); }
        finally { Marshal.FinalReleaseComObject(sc); Marshal.FinalReleaseComObject(shell); }
        // If the record cannot be written, both files are deleted as far as possible and the
        // original error is rethrown, so the shortcut is not left without a record.
        try { File.WriteAllText(manifest,WindowsHost.Hash(shortcut)); } catch { try{ File.Delete(shortcut); }catch{} try{ File.Delete(manifest); }catch{} throw; }
    }
    public static void RemoveShortcut() => RemoveShortcut(ShortcutPath,Manifest);
    internal static void RemoveShortcut(string shortcut,string manifest) {
        // A leftover record with no shortcut is cleared. The method throws only when both are
        // absent.
        if(!File.Exists(shortcut)) { if(File.Exists(manifest)) File.Delete(manifest); else throw new IOException("Shortcut not found."); return; }
        // A shortcut changed after creation, or one with no record, makes the method throw and
        // stays in place.
        if(!File.Exists(manifest) || File.ReadAllText(manifest)!=WindowsHost.Hash(shortcut)) throw new IOException("Shortcut changed or is not owned by this app; leaving it untouched.");
        File.Delete(shortcut); File.Delete(manifest);
    }
    /// <summary>
    /// Uses the same handle and ids as registration. The tray icon is hidden before it is disposed.
    /// </summary>
    public void Dispose() { if(hotO) UnregisterHotKey(source.Handle,101); if(hotM) UnregisterHotKey(source.Handle,102); source.RemoveHook(Hook); tray.Visible=false; tray.Dispose(); brandIcon.Dispose(); }

    /// <summary>
    /// EnumWindows calls the delegate only while the call runs, so a lambda passed directly is
    /// enough.
    /// </summary>
    delegate bool EnumWindowProc(nint window,nint data);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback,nint data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window,out uint pid);
    [DllImport("user32.dll",SetLastError=true)] static extern bool PostMessage(nint window,uint message,nint wParam,nint lParam);
}
