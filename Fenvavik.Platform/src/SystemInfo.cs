using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// Facts about this PC that sizing decisions rest on.
/// </summary>
public static class SystemInfo
{
    /// <summary>LOGICAL_PROCESSOR_RELATIONSHIP: one record per physical core.</summary>
    private const int RelationProcessorCore = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, nint buffer, ref uint returnedLength);

    /// <summary>
    /// Physical cores, not logical processors: inference threads sharing a core through
    /// hyper-threading slow each other down. When Windows will not say, the logical count stands
    /// in.
    /// </summary>
    public static int PhysicalCoreCount()
    {
        // The first call fails with the size the records need.
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, 0, ref length);
        if (length == 0)
            return Environment.ProcessorCount;

        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                return Environment.ProcessorCount;

            // Each record begins with its relationship (4 bytes) and then its own size (4 bytes),
            // which is how far the next one starts.
            var cores = 0;
            for (var offset = 0; offset < length; offset += Marshal.ReadInt32(buffer, offset + 4))
                cores++;

            return Math.Max(1, cores);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
