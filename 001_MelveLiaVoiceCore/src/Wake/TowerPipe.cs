using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Hands a spoken question to the Tower app, a separate program, over a local named pipe: one
/// JSON line out (<c>{"question", "wake_at"}</c>), one JSON line back (<c>{"ok", "error"}</c>).
/// Only the text goes; the audio never leaves this process.
/// </summary>
public static class TowerPipe
{
    public const string NotRunning = "not_running";
    public const string Timeout = "timeout";
    public const string BadReply = "bad_reply";
    public const string Busy = "busy";
    public const string SignedOut = "signed_out";

    /// <summary>The pipe the Tower app listens on while it runs; tests listen on their own.</summary>
    internal static string PipeName { get; set; } = "HarborConsole.Tower";

    internal static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(2);
    internal static TimeSpan ReplyTimeout { get; } = TimeSpan.FromSeconds(10);

    // Where the Tower app installs itself per user.
    internal static string InstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Harbor Console");

    public static async Task<TowerReply> SendAsync(string question, DateTimeOffset wakeAt, CancellationToken ct)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                return TowerReply.Failed(NotRunning);
            }
            var line = JsonSerializer.Serialize(new Question(question, wakeAt)) + "\n";
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(ReplyTimeout);
            string? reply;
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                reply = await reader.ReadLineAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return TowerReply.Failed(Timeout);
            }
            return Parse(reply);
        }
        catch (IOException)
        {
            // The app went away mid-question.
            return TowerReply.Failed(NotRunning);
        }
    }

    private static TowerReply Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return TowerReply.Failed(BadReply);
        try
        {
            var answer = JsonSerializer.Deserialize<Answer>(line);
            if (answer is null) return TowerReply.Failed(BadReply);
            return answer.Ok ? TowerReply.Sent : TowerReply.Failed(string.IsNullOrWhiteSpace(answer.Error) ? BadReply : answer.Error);
        }
        catch (JsonException)
        {
            return TowerReply.Failed(BadReply);
        }
    }

    /// <summary>The overlay's short line for a refused question.</summary>
    public static string ErrorText(string? error) => error switch
    {
        NotRunning => "Tower isn't running",
        Timeout => "Tower didn't answer",
        Busy => "Tower is busy",
        SignedOut => "Sign in to Tower",
        _ => "Tower couldn't take that",
    };

    /// <summary>The longer line under it, saying what to do.</summary>
    public static string ErrorDetail(string? error) => error switch
    {
        NotRunning => "Open Harbor Console, then say “Hey Tower” again.",
        Timeout => "Harbor Console didn't reply in time. Ask again in a moment.",
        Busy => "Tower is still answering. Ask again when it's done.",
        SignedOut => "Sign in to Harbor Console, then ask again.",
        _ => "The question wasn't sent. Ask again.",
    };

    /// <summary>True when the Tower app is installed for this user, or running now.</summary>
    public static bool TowerInstalled()
    {
        try
        {
            return Directory.Exists(InstallDir) || File.Exists(@"\\.\pipe\" + PipeName);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private sealed record Question(
        [property: JsonPropertyName("question")] string Text,
        [property: JsonPropertyName("wake_at")] DateTimeOffset WakeAt);

    private sealed record Answer(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("error")] string? Error);
}
