/*
 * Runs SafeProcessLauncher in development and real modes inside a temporary folder and reads back
 * the log file FileDiagnosticLogger writes there. One test checks each log level's line format,
 * including an appended exception. Another checks the single line of a memory checkpoint.
 */
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Tests;

public sealed class ProcessAndLoggingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and log file.
    /// </summary>
    private readonly TempFolder _temp = new();
    private readonly FileDiagnosticLogger _logger;

    public ProcessAndLoggingTests() => _logger = new FileDiagnosticLogger(_temp.File("logs/launcher.log"));

    public void Dispose() => _temp.Dispose();

    private string[] LogLines() => File.ReadAllLines(_temp.File("logs/launcher.log"));

    private StructuredLaunchConfiguration Configuration(string? executable, string? workingDirectory)
        => new(executable, workingDirectory, ["\"connect\"", "203.0.113.5:2302"], new Dictionary<string, string>(), "203.0.113.5:2302");

    [Fact]
    public async Task DevelopmentModeLogsTheInvocationAndStartsNothing()
    {
        // When real launches are not allowed, the launcher returns a null session and writes one
        // log line describing the invocation.
        var session = await new SafeProcessLauncher(_logger).LaunchAsync(Configuration("game.sh", _temp.Root), allowRealLaunch: false);

        Assert.Null(session);
        Assert.Contains("Development launch mode (no process started): exe=game.sh;", Assert.Single(LogLines()));
    }

    [Fact]
    public async Task RealModeStartsTheExecutableAndExitedCompletes()
    {
        // The script writes its first two arguments to launched.txt in the working directory and
        // needs the execute bit to start.
        File.WriteAllText(_temp.File("game.sh"), "#!/bin/sh\necho \"$1 $2\" > launched.txt\n");
        File.SetUnixFileMode(_temp.File("game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var session = await new SafeProcessLauncher(_logger).LaunchAsync(Configuration("game.sh", _temp.Root), allowRealLaunch: true);
        // The test waits up to 30 seconds for the process to exit before checking its output.
        await session!.Exited.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(session.ProcessId > 0);
        Assert.Equal("connect 203.0.113.5:2302", File.ReadAllText(_temp.File("launched.txt")).Trim());
        Assert.Contains("[WARN] Starting local ", Assert.Single(LogLines()));
    }

    [Fact]
    public async Task RealModeRefusesMissingHintsAndMissingExecutable()
    {
        var launcher = new SafeProcessLauncher(_logger);

        // A null executable, a blank working directory and a missing file each throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.LaunchAsync(Configuration(null, _temp.Root), true));
        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.LaunchAsync(Configuration("game.sh", " "), true));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.LaunchAsync(Configuration("absent.sh", _temp.Root), true));
        // The message names the temp-folder path, so the executable is resolved against the
        // working directory.
        Assert.Contains(_temp.File("absent.sh"), missing.Message);
    }

    [Fact]
    public void EachLevelAppendsOneTimestampedLine()
    {
        _logger.Info("started");
        _logger.Warn("slow");
        _logger.Error("plain");
        _logger.Error("failed", new InvalidOperationException("boom"));

        var lines = LogLines();
        Assert.Equal(4, lines.Length);
        // Each line begins with a timestamp that parses before the first space.
        Assert.All(lines, line => Assert.True(DateTimeOffset.TryParse(line.Split(' ')[0], out _)));
        Assert.EndsWith("[INFO] started", lines[0]);
        Assert.EndsWith("[WARN] slow", lines[1]);
        Assert.EndsWith("[ERROR] plain", lines[2]);
        // An exception is appended after " :: " as its type and message.
        Assert.EndsWith("[ERROR] failed :: System.InvalidOperationException: boom", lines[3]);
    }

    [Fact]
    public void MemoryCheckpointWritesOneLine()
    {
        // The checkpoint is logged at INFO with its name, the working set, other fields and the
        // allocated bytes, each in MiB.
        MemoryDiagnostics.Log(_logger, "catalogue-loaded", MemoryDiagnostics.AllocatedBytes);

        var line = Assert.Single(LogLines());
        Assert.Matches(@"\[INFO\] Memory checkpoint=catalogue-loaded; working=[\d.]+MiB; .*; allocated=[\d.]+MiB$", line);
    }
}
