/*
 * Holds one command's settings as init-only properties and builds a one-line summary of them in
 * Preview.
 */
namespace MelveLia.Voice.App.Views;

public sealed class CommandRow
{
    public string Cue { get; init; } = "";
    public string Path { get; init; } = "";
    public string Arguments { get; init; } = "";
    public bool HandsFree { get; init; }
    public string Window { get; init; } = "";

    public string Preview
    {
        get
        {
            var app = global::System.IO.Path.GetFileName(Path) ?? Path;
            // The comparison ignores case, so "Hidden" also counts; any other value, empty
            // included, shows as "window".
            var win = string.Equals(Window, "hidden", global::System.StringComparison.OrdinalIgnoreCase)
                ? "hidden"
                : "window";
            if (HandsFree) win += " · hands-free";
            // E.g. Path "C:\Tools\rec.exe", Arguments "-q", HandsFree true gives "rec.exe -q ·
            // window · hands-free"; blank arguments are dropped along with their space.
            return string.IsNullOrWhiteSpace(Arguments)
                ? $"{app} · {win}"
                : $"{app} {Arguments} · {win}";
        }
    }
}
