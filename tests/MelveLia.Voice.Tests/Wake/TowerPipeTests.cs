/*
 * These tests run TowerPipe over a real named pipe, with a local server task playing Tower's side,
 * and each test uses a fresh GUID pipe name. They check the JSON question that is sent, including
 * its wake_at offset. They check that a busy refusal maps to its error code and wording, and that
 * a missing listener, a non-JSON reply, or a refusal with no reason each come back as a failure
 * code. The last tests check how TowerQuestion cleans a transcript and how it decides that a take
 * starts with the wake phrase.
 */
using System.IO.Pipes;
using System.Text.Json;
using MelveLia.Voice.Core.Wake;

namespace MelveLia.Voice.Tests;

public class TowerPipeTests
{
    // Plays the Tower app's end: reads one question line, answers with the given line.
    private static async Task<string?> TowerAnswers(string pipe, string answer)
    {
        // A single server instance is enough for one exchange, and the Asynchronous option lets
        // the connection wait be awaited.
        await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        // leaveOpen stops the reader and the writer from closing the shared pipe stream; the
        // server is disposed by its own await using.
        using var reader = new StreamReader(server, leaveOpen: true);
        var question = await reader.ReadLineAsync();
        await using var writer = new StreamWriter(server, leaveOpen: true);
        await writer.WriteLineAsync(answer);
        // Flushing pushes the answer line to the client before the server is disposed.
        await writer.FlushAsync();
        return question;
    }

    [Fact]
    public async Task AQuestionGoesOverThePipeAndARefusalIsWorded()
    {
        TowerPipe.PipeName = "voice-tower-" + Guid.NewGuid().ToString("N");
        var wakeAt = new DateTimeOffset(2025, 3, 4, 9, 30, 0, TimeSpan.FromHours(1));

        // The server task is started before SendAsync so a listener exists. It is awaited
        // afterwards to get the line the client sent.
        var tower = TowerAnswers(TowerPipe.PipeName, """{"ok":true}""");
        var reply = await TowerPipe.SendAsync("What's on my calendar?", wakeAt, CancellationToken.None);
        Assert.True(reply.Ok);
        using var sent = JsonDocument.Parse((await tower)!);
        Assert.Equal("What's on my calendar?", sent.RootElement.GetProperty("question").GetString());
        // The offset of +01:00 must survive the trip, not just the instant.
        Assert.Equal(wakeAt, sent.RootElement.GetProperty("wake_at").GetDateTimeOffset());

        // The first server has been disposed, so the second question needs a new listener on the
        // same name.
        tower = TowerAnswers(TowerPipe.PipeName, """{"ok":false,"error":"busy"}""");
        reply = await TowerPipe.SendAsync("And tomorrow?", wakeAt, CancellationToken.None);
        await tower;
        Assert.Equal(TowerPipe.Busy, reply.Error);
        Assert.Equal("Tower is busy", TowerPipe.ErrorText(reply.Error));
    }

    [Theory]
    [InlineData(null, TowerPipe.NotRunning)]            // nobody listening
    [InlineData("not json", TowerPipe.BadReply)]
    [InlineData("""{"ok":false}""", TowerPipe.BadReply)] // a refusal with no reason
    public async Task FailuresComeBackAsErrorCodes(string? answer, string error)
    {
        TowerPipe.PipeName = "voice-tower-" + Guid.NewGuid().ToString("N");
        // With a short timeout, the case with no listener gives up quickly and returns NotRunning.
        TowerPipe.ConnectTimeout = TimeSpan.FromMilliseconds(200);
        var tower = answer is null ? Task.FromResult<string?>(null) : TowerAnswers(TowerPipe.PipeName, answer);
        var reply = await TowerPipe.SendAsync("Hello?", DateTimeOffset.Now, CancellationToken.None);
        await tower;
        Assert.Equal(TowerReply.Failed(error), reply);
        // No failure code may use the same wording as Busy.
        Assert.NotEqual(TowerPipe.ErrorText(TowerPipe.Busy), TowerPipe.ErrorText(error));
    }

    [Theory]
    [InlineData("Hey Tower, what's the weather?", "What's the weather?", false)]
    [InlineData("hey towers\nwhen is standup", "When is standup", false)]
    [InlineData("Hey Tower. Never mind.", "", true)]
    [InlineData("Tower, forget it", "", true)]
    [InlineData("Hey tower...", "", false)]
    public void TheQuestionLosesItsWakePhraseAndNeverMindCallsItOff(string transcript, string text, bool neverMind)
    {
        // The wake phrase, including "towers" and a following comma, period or newline, is removed
        // and the first letter is capitalised. "Never mind" or "forget it" empties the text and
        // sets the flag, while a bare phrase gives empty text without the flag.
        var q = TowerQuestion.Clean(transcript);
        Assert.Equal(new TowerQuestionText(text, neverMind), q);
    }

    /// <summary>
    /// A sentence that only begins with the word "Tower" must not open a take.
    /// </summary>
    [Theory]
    [InlineData("Hey Tower what time is it", true)]
    [InlineData("Tower Bridge is in London", false)]
    public void OnlyTheWholePhraseOpensADictatedTake(string raw, bool starts) =>
        Assert.Equal(starts, TowerQuestion.StartsWithWakePhrase(raw));
}
