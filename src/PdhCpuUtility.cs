/*
 * Reads total processor utility through the Windows PDH counter API. The constructor opens a
 * query, adds the counter and takes a first sample. On any failure, Dispose runs, the handles are
 * left zero and Read returns null. Each Read collects a fresh sample and formats it as a double.
 */
using System.Runtime.InteropServices;

namespace GameloopFix;

public sealed class PdhCpuUtility : IDisposable
{
    [StructLayout(LayoutKind.Sequential)] private struct FormattedValue { public uint Status; public double Value; }
    private const uint PdhFmtDouble = 0x200;
    private IntPtr query, counter;
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string? source, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out FormattedValue value);
    [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

    public PdhCpuUtility()
    {
        if (PdhOpenQueryW(null, IntPtr.Zero, out query) != 0) return;
        // The first collect gives Read an earlier sample to compute the rate against.
        if (PdhAddEnglishCounterW(query, @"\Processor Information(_Total)\% Processor Utility", IntPtr.Zero, out counter) != 0 || PdhCollectQueryData(query) != 0) Dispose();
    }

    public double? Read()
    {
        if (query == IntPtr.Zero || counter == IntPtr.Zero || PdhCollectQueryData(query) != 0) return null;
        bool failed = PdhGetFormattedCounterValue(counter, PdhFmtDouble, out _, out var value) != 0;
        // Status values 0 and 1 are accepted as valid data; anything else, a non-finite value or a
        // negative value yields null.
        if (failed || value.Status > 1 || !double.IsFinite(value.Value) || value.Value < 0) return null;
        // Values above 100 read as 100.
        return Math.Clamp(value.Value, 0, 100);
    }

    public void Dispose()
    {
        if (query == IntPtr.Zero) return;
        PdhCloseQuery(query);
        // Zeroing the handles makes Dispose repeatable and makes later Read calls return null.
        query = counter = IntPtr.Zero;
    }
}
