namespace MelveLia.Voice.Core;

/// <summary>
/// Whether the machine is short of memory, read from the runtime's view of the system's memory
/// load. The session frees its engines and file decoding stops early when it is, rather than
/// pushing the machine into paging.
/// </summary>
public static class MemoryPressure
{
    /// <summary>
    /// True once the memory load reaches the runtime's high-load threshold (90% of physical memory
    /// by default). Before the first collection both read zero, which counts as not low.
    /// </summary>
    public static bool IsLow()
    {
        var info = GC.GetGCMemoryInfo();
        return info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes;
    }
}
