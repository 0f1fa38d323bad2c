/*
 * Starts a process from a structured launch configuration; the returned session exposes the
 * process id and a task tracking exit.
 */
using Launcher.Core.Models;

namespace Launcher.Core.Abstractions;

public sealed record ProcessLaunchSession(int ProcessId, Task Exited);

public interface IProcessLauncher
{
    Task<ProcessLaunchSession> LaunchAsync(
        StructuredLaunchConfiguration configuration,
        bool allowRealLaunch,
        CancellationToken cancellationToken = default);
}
