namespace MelveLia.Voice.Core.Config;

/// <summary>
/// Replaces a file whole or not at all: the bytes go to a temp beside it, are flushed to disk,
/// then moved over the old file, so a crash mid-write leaves the old record, not half a new one.
/// </summary>
internal static class DurableFile
{
    /// <summary>
    /// A temp that outlives a failed write is named <c>&lt;file&gt;.tmp.&lt;32 hex&gt;</c>,
    /// the shape StoreSweep deletes.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
