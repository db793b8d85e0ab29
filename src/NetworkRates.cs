/*
 * Turns two snapshots of cumulative per-interface byte counters into download and upload rates in
 * bytes per second, summed over interfaces present in both snapshots.
 */
using System.Collections.Generic;

namespace GameloopFix;

/// <summary>Pure interface-statistic delta math.
/// The first call (or any call without a previous sample) deliberately publishes unknown rates.</summary>
public static class NetworkRates
{
    public static (double? Download, double? Upload) Calculate(IReadOnlyDictionary<string, (long In, long Out)> previous,
                                                       IReadOnlyDictionary<string, (long In, long Out)> current,
                                                       double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return (null, null);
        double downBytes = 0, upBytes = 0;
        int measured = 0;
        foreach (var (id, value) in current)
        {
            // Skips interfaces missing from the previous snapshot or whose counters decreased, so
            // no negative delta is summed.
            if (!previous.TryGetValue(id, out var old) || value.In < old.In || value.Out < old.Out) continue;
            downBytes += value.In - old.In; upBytes += value.Out - old.Out; measured++;
        }
        // If no interface qualified, the rates are unknown rather than zero; 1000 bytes over 2
        // seconds gives 500.
        return measured == 0 ? (null, null) : (downBytes / seconds, upBytes / seconds);
    }
}
