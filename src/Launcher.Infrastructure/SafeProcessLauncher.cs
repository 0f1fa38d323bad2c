/*
 * Turns a structured launch configuration into either a logged dry run or a real start of the
 * game's BattlEye executable. When allowRealLaunch is false nothing starts and the result is null.
 * Otherwise both hints must be present and the resolved executable must exist, or
 * InvalidOperationException is thrown. The returned session pairs the process id with a task that
 * completes, and disposes the Process, when the game exits.
 */
using System.Diagnostics;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Never starts DayZ without an explicit install decision.
/// Logs the structured intent before any launch.
/// </summary>
public sealed class SafeProcessLauncher : IProcessLauncher
{
    private readonly IDiagnosticLogger _logger;

    public SafeProcessLauncher(IDiagnosticLogger logger) => _logger = logger;

    public Task<ProcessLaunchSession?> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default)
    {
        // The text is built before the mode check so the dry-run and real-launch log entries
        // record the same invocation.
        var invocation = $"exe={configuration.ExecutableHint}; cwd={configuration.WorkingDirectoryHint}; args=[{string.Join(' ', configuration.Arguments)}]; connect={configuration.ConnectSummary}";
        if (!allowRealLaunch)
        {
            _logger.Info($"Development launch mode (no process started): {invocation}");
            return Task.FromResult<ProcessLaunchSession?>(null);
        }

        if (string.IsNullOrWhiteSpace(configuration.WorkingDirectoryHint) || string.IsNullOrWhiteSpace(configuration.ExecutableHint))
        {
            throw new InvalidOperationException("Real game launch requires a detected BattlEye-enabled DayZ install (DayZ_BE.exe and DayZ_x64.exe).");
        }

        // A relative executable hint is resolved against the working directory, so DayZ_BE.exe
        // with cwd C:\Games\DayZ becomes C:\Games\DayZ\DayZ_BE.exe.
        var launcherPath = Path.IsPathRooted(configuration.ExecutableHint)
            ? configuration.ExecutableHint
            : Path.Combine(configuration.WorkingDirectoryHint, configuration.ExecutableHint);

        if (!File.Exists(launcherPath))
        {
            throw new InvalidOperationException($"DayZ BattlEye launcher not found at {launcherPath}");
        }

        // Shell execution is off so the file runs directly and ArgumentList passes each argument
        // as its own entry.
        var psi = new ProcessStartInfo
        {
            FileName = launcherPath,
            WorkingDirectory = configuration.WorkingDirectoryHint,
            UseShellExecute = false
        };

        foreach (var arg in configuration.Arguments)
        {
            // Surrounding double quotes are stripped because ArgumentList quotes entries itself
            // when needed, so "-mod=@A;@B" is passed as -mod=@A;@B.
            psi.ArgumentList.Add(arg.Trim('"'));
        }

        _logger.Warn($"Starting local DayZ process: {invocation}");
        var process = Process.Start(psi) ?? throw new InvalidOperationException("DayZ process could not be started.");
        // The wait task starts at once and is not awaited here; the session holds it, and it owns
        // the Process until the game exits.
        return Task.FromResult<ProcessLaunchSession?>(new ProcessLaunchSession(process.Id, WaitForExitAndDisposeAsync(process)));
    }

    private static async Task WaitForExitAndDisposeAsync(Process process)
    {
        // Disposing after the wait releases the process handle only once the game has exited, or
        // when waiting throws.
        using (process)
        {
            await process.WaitForExitAsync();
        }
    }
}
