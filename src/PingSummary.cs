/*
 * Immutable record holding one ping run's counts, optional latency figures and loss percentage.
 */
using System.Net.NetworkInformation;
using System.Text.Json;

namespace GameloopFix;

public record PingSummary(int Sent, int Replies, double? AverageMs, double? JitterMs, double LossPercent);
