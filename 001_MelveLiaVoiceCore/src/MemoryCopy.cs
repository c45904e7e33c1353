using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core;

/// <summary>The words of Settings' memory row: what is loaded now, and the idle-unload choices.</summary>
public static class MemoryCopy
{
    /// <summary>"Speech engine and AI rewrite (DirectML) loaded · 1.4 GB in use".</summary>
    public static string LoadedLine(bool engineLoaded, bool rewriteReady, string device, long workingSetBytes)
    {
        var rewrite = device.Length > 0 ? $"AI rewrite ({device})" : "AI rewrite";
        var loaded = (engineLoaded, rewriteReady) switch
        {
            (true, true) => "Speech engine and " + rewrite + " loaded",
            (true, false) => "Speech engine loaded",
            (false, true) => rewrite + " loaded",
            _ => "Nothing loaded",
        };
        return loaded + " · " + Size(workingSetBytes) + " in use";
    }

    /// <summary>One idle-unload choice, in minutes: after each take, never (0), or a duration.</summary>
    public static string IdleLabel(int minutes) => minutes switch
    {
        VoiceConfig.UnloadAfterEachTake => "After each take",
        0 => "Never",
        60 => "1 hour",
        _ when minutes > 60 && minutes % 60 == 0 => $"{minutes / 60} hours",
        _ => $"{minutes} min",
    };

    static string Size(long bytes) => bytes >= 1L << 30
        ? (bytes / (double)(1L << 30)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"
        : (bytes >> 20) + " MB";
}
