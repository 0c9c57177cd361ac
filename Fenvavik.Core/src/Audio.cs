/*
 * Exposes one shared audio setting as a compile-time constant.
 */
namespace Fenvavik.Core;

public static class Audio
{
    /// <summary>
    /// Samples per second.
    /// </summary>
    public const int SampleRate = 16000;
}
