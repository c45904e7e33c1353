using System.Text;

namespace MelveLia.Voice.Core;

/// <summary>
/// Appends text to one file, and keeps that file from growing without bound.
///
/// When the file would pass <see cref="MaxBytes"/> on an append, it is renamed to
/// <c>&lt;path&gt;.1</c> first, replacing whatever backup was already there. Two files at
/// most, so disk use stays bounded at roughly twice the limit.
///
/// Every failure is swallowed and dropped. A logger is called from inside catch blocks, and one
/// that throws there replaces the error it was meant to record.
/// </summary>
public sealed class RotatingLog
{
    private readonly Func<string> _path;
    private readonly Func<long> _maxBytes;
    private readonly object _gate = new();

    public RotatingLog(Func<string> path, Func<long> maxBytes)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _maxBytes = maxBytes ?? throw new ArgumentNullException(nameof(maxBytes));
    }

    /// <summary>A fixed cap rather than a moving one, for the logs that have no per-log setting.</summary>
    public RotatingLog(Func<string> path, long maxBytes)
        : this(path, () => maxBytes)
    {
    }

    /// <summary>
    /// The ceiling a rotation is judged against right now, read from the function this log was
    /// built with rather than from a copy taken at construction.
    /// </summary>
    public long MaxBytes => _maxBytes();

    /// <summary>
    /// Deletes the log and its rotated copy, if either exists.
    ///
    /// Takes the same lock as <see cref="Append"/>, so no append runs while the files go.
    /// </summary>
    /// <returns>
    /// False when a file that existed could not be removed. True otherwise, including when
    /// neither file existed.
    /// </returns>
    public bool Clear()
    {
        lock (_gate)
        {
            var path = _path();
            // If one file fails to delete, the other is still attempted, and the result becomes
            // false.
            var clean = true;

            // The backup's name is the log path plus ".1". It has to stay in step with the name
            // RotateIfNeeded moves the log to.
            foreach (var file in new[] { path, path + ".1" })
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Held open elsewhere, or not ours to delete.
                    clean = false;
                }
            }

            return clean;
        }
    }

    /// <summary>
    /// How many times this instance has actually created the log's directory. Tracked
    /// directly rather than counted off the filesystem, so a test cannot pass by accident
    /// when exercising Append's recovery path stopped doing any real work.
    /// </summary>
    internal int DirectoryCreates { get; private set; }

    public void Append(string text)
    {
        // Empty text returns before the lock is taken, so it never creates the directory or
        // triggers a rotation.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Everything is swallowed here, including a failure of the retry inside the catch.
        try
        {
            lock (_gate)
            {
                var path = _path();
                // A directory removed after it was first created still passes this check through
                // the cache, and the DirectoryNotFoundException handler below recovers from that.
                EnsureDirectory(path, force: false);

                try
                {
                    AppendCore(path, text);
                }
                catch (DirectoryNotFoundException)
                {
                    // The cached decision was wrong, so drop it before re-deciding,
                    // otherwise EnsureDirectory would trust the same stale entry again
                    // and skip the create it exists to perform.
                    EnsureDirectory(path, force: true);
                    // There is exactly one retry. A second failure falls through to the outer
                    // catch.
                    AppendCore(path, text);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void AppendCore(string path, string text)
    {
        // Rotation is measured in UTF-8 bytes because that is what AppendAllText writes. Text that
        // is 10 characters long but holds multibyte letters counts for more than 10 bytes.
        RotateIfNeeded(path, Encoding.UTF8.GetByteCount(text));
        File.AppendAllText(path, text);
    }

    private void EnsureDirectory(string path, bool force)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        // Created once per instance rather than checked on every append. The cache is bypassed
        // when an append finds the directory missing.
        if (!force && string.Equals(directory, _ensuredDir, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Directory.CreateDirectory(directory);
        DirectoryCreates++;
        _ensuredDir = directory;
    }

    // The directory this instance last created, so later appends skip the create.
    private string? _ensuredDir;

    /// <summary>
    /// Moves the file aside when appending <paramref name="incomingBytes"/> would take it past
    /// the cap.
    ///
    /// Moving the whole file aside instead of splitting the text across the boundary keeps every
    /// line intact.
    /// </summary>
    private void RotateIfNeeded(string path, int incomingBytes)
    {
        var info = new FileInfo(path);

        // A single append that is larger than the cap still goes in whole, into a fresh file,
        // after the rotation.
        if (!info.Exists || info.Length + incomingBytes <= _maxBytes())
        {
            return;
        }

        var backup = path + ".1";

        // overwrite: true drops the previous backup, so there are never more than two files.
        File.Move(path, backup, overwrite: true);
    }
}
