/*
 * Plain records: a process entry and lists of removal targets.
 */
namespace GameloopFix;


public record CleanerProcess(int Pid,string Identity,string Name,string Path);

public record RemovalPlan(
  string InstallRoot,
  string[] Directories,
  string[] RegistryTargets,
  string[] Services,
  string[] Shortcuts);
