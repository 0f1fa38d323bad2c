namespace Launcher.Tests;

/// <summary>
/// A fresh folder per test instance, removed when xunit disposes the test class.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-tests").FullName;

    public string File(string name) => Path.Combine(Root, name);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
