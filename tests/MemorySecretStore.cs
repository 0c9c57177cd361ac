using Fenvavik.Core;

namespace Fenvavik.Tests;

/// <summary>
/// Keeps secrets in memory, standing where the Windows secret store will in the app.
/// </summary>
public sealed class MemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, byte[]> items = new();

    public byte[] Read(string key) { lock (items) return items.TryGetValue(key, out var data) ? data : null!; }

    public void Write(string key, byte[] data) { lock (items) items[key] = data; }

    public void Delete(string key) { lock (items) items.Remove(key); }
}
