using Fenvavik.Core;

// Storage is process-wide, so tests that touch it take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenvavik.Tests;

/// <summary>
/// Points Storage at a fresh temporary folder through the operating system's own variable for the
/// local data folder, and removes it afterwards.
/// </summary>
public sealed class TempData : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("fenvavik-").FullName;

    public TempData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(Root, recursive: true); } catch { /* best effort */ }
    }
}
