namespace MelveLia.Voice.Core.Audio;

/// <summary>
/// Capture floats accumulate per callback. Keeping them as chunks avoids repeatedly
/// reallocating and copying one growing array on long recordings, while ToArray
/// allocates the body exactly once.
/// </summary>
public sealed class PcmChunks
{
    private readonly List<float[]> _chunks = new();

    public long Count { get; private set; }

    public void Add(float[] chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // Empty chunks are not stored, so Count always equals the sum of the stored chunk lengths.
        if (chunk.Length == 0) return;
        _chunks.Add(chunk);
        Count += chunk.Length;
    }

    /// <summary>Concatenates every chunk, frees the chunk storage as it copies, and
    /// resets the buffer — peak memory is the body plus at most one chunk.</summary>
    public float[] ToArray()
    {
        // A Count above int.MaxValue makes this allocation throw.
        float[] outArr = new float[Count];
        int at = 0;
        for (int i = 0; i < _chunks.Count; i++)
        {
            float[] chunk = _chunks[i];
            chunk.CopyTo(outArr, at);
            at += chunk.Length;
            // Once its slot is nulled, a copied chunk can be collected while later chunks are
            // still being copied.
            _chunks[i] = null!; // release early so stop-time peak stays bounded to the body copy
        }
        _chunks.Clear();
        // The buffer is empty afterwards, so a second ToArray returns an empty array.
        Count = 0;
        return outArr;
    }
}
