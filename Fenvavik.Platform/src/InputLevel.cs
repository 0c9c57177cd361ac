using System;
using NAudio.CoreAudioApi;

namespace Fenvavik.Platform;

/// <summary>
/// The input device's level, as read from its endpoint volume before we listen.
/// </summary>
public readonly record struct InputLevelReading(
    string Device,
    float Scalar,
    float Decibels,
    float MaxDecibels,
    bool Muted,
    bool HardwareBacked)
{
    /// <summary>dB still available above the current level; 0 when the device is already at its ceiling.</summary>
    public float HeadroomDb => Math.Max(0, MaxDecibels - Decibels);
}

/// <summary>
/// Raising the level is done only through the scalar, so the device maps 1.0 to its own maximum
/// decibels.
/// </summary>
public static class InputLevel
{
    /// <summary>Above this the device is, for our purposes, at its ceiling — rewriting
    /// <see cref="AudioEndpointVolume.MasterVolumeLevelScalar"/> would be no change at all.</summary>
    private const float FullEnough = 0.999f;

    /// <summary>The current level of <paramref name="device"/>, or null when the endpoint does
    /// not answer.</summary>
    public static InputLevelReading? Read(MMDevice device)
    {
        try
        {
            var evol = device.AudioEndpointVolume;

            return new InputLevelReading(
                device.FriendlyName,
                evol.MasterVolumeLevelScalar,
                evol.MasterVolumeLevel,
                evol.VolumeRange.MaxDecibels,
                evol.Mute,
                (evol.HardwareSupport & EEndpointHardwareSupport.Volume) != 0);
        }
        catch
        {
            // Any failure while reading, such as the device being unplugged, gives null instead of
            // an exception.
            return null;
        }
    }

    /// <summary>Sets the input to its device ceiling and hands back the reading taken
    /// before; null when the device is already at its ceiling or does not answer.</summary>
    public static InputLevelReading? RaiseToFull(MMDevice device)
    {
        var before = Read(device);
        // Both a failed read and an unanswered device return null, the same as being at the
        // ceiling, so callers cannot tell them apart.
        if (before is not { } b) return null;

        // A level of 0.999 or more is left alone, since writing 1.0 would change nothing.
        if (b.Scalar >= FullEnough) return null;

        try
        {
            device.AudioEndpointVolume.MasterVolumeLevelScalar = 1.0f;

            // The reading from before the change is returned so the caller can restore it later.
            return b;
        }
        catch
        {
            return null;
        }
    }
}
