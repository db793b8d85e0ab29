/*
 * Converts raw readings into percentages, turning an idle figure into CPU busy and finding GPU
 * load as the busiest 3D engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GameloopFix;

/// <summary>Pure telemetry transformations.</summary>
public static class TelemetryValues
{
    /// <summary>
    /// Non-finite or negative idle yields null, and idle above 100 clamps busy to 0.
    /// </summary>
    public static double? BusyFromIdle(double idle) => double.IsFinite(idle) && idle >= 0 ? Math.Clamp(100 - idle, 0, 100) : null;
    public static double? Busiest3DEngine(IEnumerable<(string Name, double Value)> values)
    {
        var engines = values.Where(v => double.IsFinite(v.Value) && v.Value >= 0 && v.Name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase))
            .GroupBy(v => Regex.Replace(v.Name, @"^pid_\d+_", "", RegexOptions.IgnoreCase))
            .Select(g => Math.Clamp(g.Sum(v => v.Value), 0, 100)).ToArray();
        return engines.Length == 0 ? null : engines.Max();
    }
}
