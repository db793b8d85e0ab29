/*
 * Records for a per-process frame-rate candidate and an FPS reading whose values may be absent.
 */
namespace GameloopFix;


public record FrameCandidate(int ProcessId, string Application, string SwapChain, double Fps, double FrameMs, int Frames, DateTime LastFrame);

public record FpsReading(double? Fps, double? FrameMs, string Status, int? ProcessId = null, string Application = "", string Identity = "", string SwapChain = "");
