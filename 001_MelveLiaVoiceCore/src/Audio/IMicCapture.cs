/*
 * Contract for a disposable microphone source that raises sample chunks and returns samples when
 * stopped.
 */
namespace MelveLia.Voice.Core.Audio;

public interface IMicCapture : IDisposable
{
    bool IsRecording { get; }
    event Action<float[]> ChunkAvailable;
    void Start();
    float[] Stop();
}
