using System.Collections.Concurrent;
using System.Diagnostics;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// A readable app name for a process name ("winword" -> "Microsoft Word"), for History rows
/// and their filter. Looked up once per process name.
/// </summary>
public static class AppName
{
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file description of a running copy of the program when one can be read, else the
    /// process name without ".exe", first letter raised.
    /// </summary>
    public static string For(string exe) => Cache.GetOrAdd(ContextMode.NormalizeProcess(exe) is { Length: > 0 } n ? n : exe, Lookup);

    private static string Lookup(string name)
    {
        try
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    var description = p.MainModule?.FileVersionInfo.FileDescription;
                    if (!string.IsNullOrWhiteSpace(description)) return description.Trim();
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
    }
}
