namespace MelveLia.Voice.Core;

/// <summary>
/// The catch every window puts around its event-handler work.
///
/// An exception that escapes a handler takes the process down, so the work is wrapped and the
/// failure logged instead.
///
/// The message reads <c>"ui callback {where} failed"</c> with <c>{where}</c> naming which window
/// and which handler. The log goes through <see cref="VoiceLog"/> unless a caller passes
/// somewhere else it would rather the copy went.
/// </summary>
public static class UiCallback
{
    /// <summary>
    /// A null work argument throws when Guard is called, not later when the action runs.
    /// </summary>
    public static Action Guard(
        string where,
        Action work,
        Action<string, Exception>? log = null)
    {
        ArgumentNullException.ThrowIfNull(work);

        return () =>
        {
            try
            {
                // Every exception is caught, because one escaping here would end the process.
                work();
            }
            catch (Exception ex)
            {
                var message = $"ui callback {where} failed";
                if (log is null)
                {
                    VoiceLog.Write(message, ex);
                }
                else
                {
                    log(message, ex);
                }
            }
        };
    }

    /// <summary>
    /// Spells a handler's position as <c>"{file}.{member}:{line}"</c>, with the file's folders
    /// and its <c>.xaml.cs</c> or <c>.cs</c> extension dropped.
    /// </summary>
    public static string Where(
        string file,
        string member,
        int line)
    {
        var fileName = Path.GetFileName(file ?? "");
        // .xaml.cs is tried before .cs, so "Main.xaml.cs" becomes "Main" rather than "Main.xaml".
        foreach (var extension in new[] { ".xaml.cs", ".cs" })
        {
            if (fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^extension.Length];
                break;
            }
        }

        // "C:\x\Main.xaml.cs", "OnClick" and 42 give "Main.OnClick:42".
        return fileName + "." + member + ":" + line;
    }
}
