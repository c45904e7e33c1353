namespace MelveLia.Voice.Core.Wake;

// Spots a wake word in mic chunks.
public interface IWakeSpotter : IDisposable
{
    /// <summary>
    /// The result is WakeWord.None when no wake word is heard in the chunk.
    /// </summary>
    WakeWord Accept(float[] chunk);
    void Reset();
}
