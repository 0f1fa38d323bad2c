/*
 * Logs one info line of process and GC memory figures in MiB at a named checkpoint. Passing a
 * value captured earlier from AllocatedBytes adds the bytes allocated since that point.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure;

/// <summary>Memory checkpoints for profiling launcher memory spikes.</summary>
public static class MemoryDiagnostics
{
    public static long AllocatedBytes => GC.GetTotalAllocatedBytes(precise: false);

    public static void Log(
        IDiagnosticLogger logger,
        string checkpoint,
        long? allocatedBytesAtStart = null)
    {
        using var process = Process.GetCurrentProcess();
        // Refresh makes the working-set and private-memory figures current for this read.
        process.Refresh();

        var gc = GC.GetGCMemoryInfo();
        // The imprecise allocation counter is clamped at zero, so a lower reading never logs a
        // negative value.
        var allocated = allocatedBytesAtStart is null
            ? 0
            : Math.Max(0, AllocatedBytes - allocatedBytesAtStart.Value);

        logger.Info(
            $"Memory checkpoint={checkpoint}; " +
            $"working={Format(process.WorkingSet64)}; " +
            $"private={Format(process.PrivateMemorySize64)}; " +
            $"managed={Format(GC.GetTotalMemory(forceFullCollection: false))}; " +
            $"gc-committed={Format(gc.TotalCommittedBytes)}; " +
            $"gc-available={Format(gc.TotalAvailableMemoryBytes)}" +
            (allocatedBytesAtStart is null ? "" : $"; allocated={Format(allocated)}"));
    }

    /// <summary>
    /// Converts bytes to MiB with one decimal place; for example, 1572864 bytes gives "1.5MiB".
    /// </summary>
    private static string Format(long bytes) => $"{bytes / 1024d / 1024d:F1}MiB";
}
