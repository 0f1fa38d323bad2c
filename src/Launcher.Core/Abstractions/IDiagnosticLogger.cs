/*
 * Logging contract with three severity levels; errors optionally carry an exception.
 */
namespace Launcher.Core.Abstractions;

public interface IDiagnosticLogger
{
    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception exception = null);
}
