using System.Globalization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Update;

/// <summary>
/// The oldest build stamp this install will still take, kept in <c>update-floor.txt</c> beside
/// the other update files. It only ever rises, so a feed that is rolled back, or a by-hand build
/// with no stamp of its own, can never be walked down to a build older than one already run or
/// handed to the updater.
/// </summary>
public sealed class UpdateFloor
{
    public const string FileName = "update-floor.txt";

    /// <summary>The floor under the current <see cref="VoicePaths.UpdatesRoot"/>.</summary>
    public static UpdateFloor Default { get; } = new(null);

    private readonly string? _path;
    private readonly object _gate = new();

    /// <summary>Null follows <see cref="VoicePaths.UpdatesRoot"/> on every access.</summary>
    internal UpdateFloor(string? path) => _path = path;

    private string FilePath => _path ?? Path.Combine(VoicePaths.UpdatesRoot, FileName);

    /// <summary>The floor now; null when none is kept or the file is unreadable.</summary>
    public DateTimeOffset? Current
    {
        get
        {
            lock (_gate)
            {
                try { return File.Exists(FilePath) ? AppUpdateClient.ParseBuiltAt(File.ReadAllText(FilePath)) : null; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            }
        }
    }

    /// <summary>
    /// Raises the floor to the running build, but only for the installed copy: a build run from
    /// anywhere else says nothing about what is installed. True when the floor rose.
    /// </summary>
    public bool SeedFromRunningBuild(DateTimeOffset? localBuiltAt, string? processPath, string? installDir)
    {
        if (localBuiltAt is not { } built || string.IsNullOrEmpty(processPath)
            || !AppUpdateClient.RunsFromProgramsInstall(processPath, installDir))
            return false;
        return Raise(built);
    }

    /// <summary>Raises the floor to a build handed to the updater.</summary>
    public void Accept(DateTimeOffset builtAt) => Raise(builtAt);

    /// <summary>True when the feed's stamp is further ahead of this PC's clock than skew explains.</summary>
    public bool IsFromTheFuture(string builtAt) =>
        AppUpdateClient.ParseBuiltAt(builtAt) is { } at && AppUpdateClient.IsFromTheFuture(at, DateTimeOffset.UtcNow);

    /// <summary>
    /// Whether the remote build may replace this one: it must beat the running build
    /// (<see cref="AppUpdateClient.NeedsUpdate(string, string, DateTimeOffset?, string?, DateTimeOffset?)"/>)
    /// and not lie below the floor. A build at the floor is still taken, so a setup that failed
    /// after its hand-off is offered again.
    /// </summary>
    public bool Admits(string localCommit, DateTimeOffset? localBuiltAt, string remoteCommit, string remoteBuiltAt)
    {
        if (!AppUpdateClient.NeedsUpdate(localCommit, remoteCommit, localBuiltAt, remoteBuiltAt)) return false;
        return Current is not { } floor || AppUpdateClient.ParseBuiltAt(remoteBuiltAt) >= floor;
    }

    private bool Raise(DateTimeOffset builtAt)
    {
        lock (_gate)
        {
            if (Current is { } floor && floor >= builtAt) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, builtAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                UpdateLog.Write("floor not written: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }
    }
}
