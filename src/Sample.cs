/*
 * An immutable snapshot of one telemetry reading, where a null metric means the value was
 * unavailable and the string fields hold status text about each value's source.
 */
using System;

namespace GameloopFix;

/// <summary>
/// Only the first seven values are required, and every later parameter has a default, so callers
/// can set them by name.
/// </summary>
public record Sample(DateTime Time, double? Cpu, double RamPercent, double RamGb, double? EmulatorMb, double? Gpu, double? Disk,
    double? DownBps = null, double? UpBps = null, double UptimeSeconds = 0, double? DiskFreeGb = null, double? DiskTotalGb = null,
    double? CpuTemp = null, double? GpuTemp = null, double? Fps = null, double? FrameMs = null,
    string CpuTempSource = "Waiting for sensor", string GpuTempSource = "Waiting for sensor",
    string FpsSource = "Capture not started", string CpuSource = "Whole PC · Windows system times",
    double? RamAvailableGb = null, double? RamTotalGb = null, double? CommitGb = null, double? CommitLimitGb = null,
    uint? ProcessCount = null, uint? ThreadCount = null, uint? HandleCount = null, bool EmulatorRunning = false,
    double? SensorAgeSeconds = null, string CounterSource = "Windows counters warming up");
