/*
 * Reduces a session's raw samples into one benchmark record and turns two such records into a
 * before/after text report. Summarize averages CPU and FPS readings, takes the 95th and 99th
 * percentiles of frame intervals and the peak emulator memory. Any statistic with no readings
 * stays null. Compare refuses pairs that are too thin or share a timestamp.
 */
using System.IO;
namespace GameloopFix;

public record SessionBenchmark(DateTime Time,int Samples,int FrameSamples,double? CpuAverage,double? FpsAverage,double? FrameP95,double? FrameP99,double? EmulatorMemoryPeak);

public static class SessionComparison
{
    public static double? Percentile(IEnumerable<double> input,double quantile)
    {
        var s=input.Where(double.IsFinite).Order().ToArray();
        // Nearest-rank percentile over finite values only, or null if none remain. For 10 values
        // at .95, Ceiling(9.5)=10 gives index 9, the largest. The clamp keeps a quantile of 0 at
        // index 0.
        return s.Length==0 ? null : s[Math.Clamp((int)Math.Ceiling(s.Length*quantile)-1,0,s.Length-1)];
    }
    public static SessionBenchmark Summarize(IEnumerable<Sample> source)
    {
        var samples=source.ToArray();
        var cpu=samples.Where(s=>s.Cpu.HasValue).Select(s=>s.Cpu!.Value).ToArray();
        var fps=samples.Where(s=>s.Fps.HasValue).Select(s=>s.Fps!.Value).ToArray();
        var memory=samples.Where(s=>s.EmulatorMb.HasValue).Select(s=>s.EmulatorMb!.Value).ToArray();
        // FrameSamples counts FPS readings, not frame-interval ones. Time is the moment of
        // summarizing, which Compare uses to tell recordings apart.
        return new(DateTime.Now,samples.Length,fps.Length,cpu.Length==0?null:cpu.Average(),fps.Length==0?null:fps.Average(),Percentile(samples.Where(s=>s.FrameMs.HasValue).Select(s=>s.FrameMs!.Value),.95),Percentile(samples.Where(s=>s.FrameMs.HasValue).Select(s=>s.FrameMs!.Value),.99),memory.Length==0?null:memory.Max());
    }
    public static string Compare(SessionBenchmark baseline,SessionBenchmark current)
    {
        if(baseline.FrameSamples<2||current.FrameSamples<2) throw new IOException("Both sessions need at least two real GameLoop frame samples. Start capture and play GameLoop before recording.");
        // Equal timestamps are treated as the same recording compared with itself.
        if(baseline.Time==current.Time) throw new IOException("Complete another recording after saving the baseline; comparing a recording with itself would not be a before/after test.");
        // Null statistics print as "Unavailable"; others print with two decimals.
        string F(double? value)=>value?.ToString("F2")??"Unavailable";
        return $"BASELINE {baseline.Time:g} → CURRENT {current.Time:g}\n\nGameLoop presentation FPS: {F(baseline.FpsAverage)} → {F(current.FpsAverage)}\nPresentation interval p95: {F(baseline.FrameP95)} → {F(current.FrameP95)} ms\nPresentation interval p99: {F(baseline.FrameP99)} → {F(current.FrameP99)} ms\nWhole-PC CPU average: {F(baseline.CpuAverage)} → {F(current.CpuAverage)}%\nGameLoop process-memory peak: {F(baseline.EmulatorMemoryPeak)} → {F(current.EmulatorMemoryPeak)} MB\nFrame sample counts: {baseline.FrameSamples} / {current.FrameSamples}\n\nUse the same game scene, duration and background workload. This is an observed comparison, not proof that a particular tweak caused the difference. Presentation intervals are sampling-window readings, not per-frame benchmark traces; p95/p99 are percentiles of those readings.";
    }
}
