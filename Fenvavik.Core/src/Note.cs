namespace Fenvavik.Core;

/// <summary>
/// A note captured by voice or dropped on the shelf. The app it came from is kept so the shelf
/// can say where it was made; Done and Pinned are the user's own marks on the shelf.
/// Immutable, so the store can hand the same instance to any thread without copying it.
/// </summary>
public sealed record Note(string Id, string Text, DateTime WhenUtc, string? AppName, string? AppPath,
                          bool Done = false, bool Pinned = false);
