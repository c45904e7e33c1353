using System.Diagnostics;
using System.Text.Json;

namespace MelveLia.Voice.Core.Text;

/// <summary>
/// The dedicated memory of the graphics adapter the rewrite helper would pick, learned by running
/// the helper's <c>adapters</c> command once, so Core picks the build with the same adapter
/// the helper will run on.
/// </summary>
public static class RewriteAdapterProbe
{
    private static readonly object Gate = new();
    private static Task<long?>? _probe;

    /// <summary>The picked adapter's bytes, null when none; runs the probe when nothing is cached.</summary>
    public static long? PickedGpuBytes => Start().GetAwaiter().GetResult();

    /// <summary>The cached answer without starting the probe; false when there is none yet.</summary>
    public static bool TryPeek(out long? gpuBytes)
    {
        lock (Gate)
        {
            if (_probe is { IsCompletedSuccessfully: true } done) { gpuBytes = done.Result; return true; }
        }
        gpuBytes = null;
        return false;
    }

    /// <summary>Starts the probe off the caller's thread, or joins the one running.</summary>
    public static Task WarmAsync() => Start();

    private static Task<long?> Start()
    {
        lock (Gate) return _probe ??= Task.Run(Run);
    }

    private static long? Run()
    {
        try
        {
            var exe = LocalRewriteHost.HelperExe();
            if (!File.Exists(exe)) return null;
            using var proc = Process.Start(new ProcessStartInfo(exe, "adapters")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            var output = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(15000))
            {
                try { proc.Kill(entireProcessTree: true); } catch (Exception) { }
                VoiceLog.Write("rewrite adapter probe timed out");
                return null;
            }
            return PickedBytes(output.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            VoiceLog.Write("rewrite adapter probe", ex);
            return null;
        }
    }

    /// <summary>The <c>defaultFactory.dedicatedBytes</c> of the helper's report; null when it picked none.</summary>
    internal static long? PickedBytes(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.TryGetProperty("defaultFactory", out var pick)
            && pick.ValueKind == JsonValueKind.Object
            && pick.TryGetProperty("dedicatedBytes", out var bytes)
            ? bytes.GetInt64()
            : null;
    }
}
