namespace MelveLia.Voice.Core.Wake;

// Tells speech from silence in mic chunks.
public interface ISpeechGate : IDisposable
{
    /// <summary>
    /// Call Reset between utterances so no state carries over from one to the next.
    /// </summary>
    bool IsSpeech(float[] chunk);
    void Reset();
}
