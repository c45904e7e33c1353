using System.Net.Http;

namespace MelveLia.Voice.Core.Asr;

/// <summary>
/// Words a failed model download by what went wrong, never by the exception's own text, so the user
/// reads what to do next rather than a stack of network jargon.
/// </summary>
public static class ModelDownloadError
{
    /// <summary>A disk that is full names the size the model needs.</summary>
    public static string Describe(Exception error, string sizeLabel) => KindOf(error) switch
    {
        ModelDownloadErrorKind.DiskFull => $"Not enough free disk space. The model needs about {sizeLabel}; free some space, then retry.",
        var kind => Message(kind),
    };

    public static string Message(ModelDownloadErrorKind kind) => kind switch
    {
        ModelDownloadErrorKind.Offline => "Couldn't reach the download server. Check your internet connection, then retry.",
        ModelDownloadErrorKind.DiskFull => "Not enough free disk space. Free some space, then retry.",
        ModelDownloadErrorKind.Server => "The download server had a problem. Try again in a few minutes.",
        ModelDownloadErrorKind.Damaged => "A downloaded file didn't match its checksum and was discarded. Retry to download it again.",
        _ => "The download failed. Select Retry to try again.",
    };

    /// <summary>
    /// A reply with a status code is the server's fault; a request that got no reply, or a body
    /// cut short, is the connection's. Disk full is told by its Windows error codes.
    /// </summary>
    private static ModelDownloadErrorKind KindOf(Exception error) => error switch
    {
        AsrHashMismatchException => ModelDownloadErrorKind.Damaged,
        HttpRequestException { StatusCode: not null } => ModelDownloadErrorKind.Server,
        HttpRequestException or HttpIOException => ModelDownloadErrorKind.Offline,
        IOException { HResult: DiskFull or HandleDiskFull } => ModelDownloadErrorKind.DiskFull,
        _ => ModelDownloadErrorKind.Other,
    };

    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);
}
