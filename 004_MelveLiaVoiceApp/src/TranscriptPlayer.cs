using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Transcribe;
using NAudio.Wave;

namespace MelveLia.Voice.App;

/// <summary>
/// Plays a transcript's recording from a line's time, opened as AudioFile opens it for playback so
/// every format the transcriber reads also plays. One recording at a time; Position is null once
/// nothing is open, which is how the page tells a pause from an end.
/// </summary>
internal sealed class TranscriptPlayer
{
    private WaveStream? _reader;
    private WaveOutEvent? _output;

    /// <summary>Raised, on the audio thread, when the recording plays to its end or fails.</summary>
    public event EventHandler? Stopped;

    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;

    public double? Position => _reader?.CurrentTime.TotalSeconds;

    /// <summary>False when the recording can't be opened or played.</summary>
    public bool PlayFrom(string path, double seconds)
    {
        Close();
        try
        {
            var reader = AudioFile.OpenForPlayback(path);
            reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, reader.TotalTime.TotalSeconds));
            var output = new WaveOutEvent();
            output.Init(reader);
            output.PlaybackStopped += (_, _) =>
            {
                // Only a stop of the recording still open is its end; Close stops the old one.
                if (!ReferenceEquals(_output, output)) return;
                Close();
                Stopped?.Invoke(this, EventArgs.Empty);
            };
            (_reader, _output) = (reader, output);
            output.Play();
            return true;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("transcript play failed", ex);
            Close();
            return false;
        }
    }

    public void Pause() => _output?.Pause();

    public void Resume() => _output?.Play();

    public void Close()
    {
        var (reader, output) = (_reader, _output);
        (_reader, _output) = (null, null);
        output?.Dispose();
        reader?.Dispose();
    }
}
