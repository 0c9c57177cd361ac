using System;
using System.Text;

namespace Fenvavik.Core;

/// <summary>
/// Mirrors Fenvavik.Mac's FenvavikCore/UsageSync.swift InstallIdentity: an install id
/// minted once and kept through a sign-out.
/// </summary>
public static class InstallIdentity
{
    private const string Key = "install-id";
    private static readonly object Gate = new();
    private static string cached;

    public static string Current(ISecretStore store)
    {
        lock (Gate)
        {
            // Cached for the whole process, so later store changes are not seen until a restart.
            if (cached != null) return cached;

            // Reuse a stored id when it parses; otherwise mint and store a new one.
            var bytes = store.Read(Key);
            // A stored value that fails to parse is replaced with a fresh id, which gives the
            // install a new identity.
            if (bytes != null && Guid.TryParse(Encoding.UTF8.GetString(bytes), out var existing))
                return cached = existing.ToString("D");

            var fresh = Guid.NewGuid().ToString("D");
            store.Write(Key, Encoding.UTF8.GetBytes(fresh));
            return cached = fresh;
        }
    }
}
