namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// The only part of the notes app transcribe asks anything of.
/// </summary>
public interface ITranscriptNotesApi
{
    /// <summary>
    /// Whether a session is stored to save notes with.
    /// </summary>
    bool SignedIn { get; }

    /// <summary>
    /// Creates a note and returns its id.
    /// </summary>
    Task<long> CreateAsync(string title, string content, string clientId, CancellationToken ct);

    /// <returns>The relative path inside the notes dir — never an address.</returns>
    Task<string> AttachAsync(long noteId, string filePath, CancellationToken ct);

    /// <summary>
    /// Adds a block to the end of a note.
    /// </summary>
    Task AppendAsync(long noteId, string block, CancellationToken ct);

    /// <summary>
    /// Replaces one piece of a note's text with another.
    /// </summary>
    Task ReplaceAsync(long noteId, string old, string replacement, CancellationToken ct);

    /// <summary>
    /// Changes a note's title.
    /// </summary>
    Task RenameAsync(long noteId, string title, CancellationToken ct);

    /// <summary>
    /// This deletes the whole note on the server.
    /// </summary>
    Task DeleteAsync(long noteId, CancellationToken ct);

    /// <summary>
    /// Ids the server has deleted, used to drop any of them the cache still holds.
    /// </summary>
    Task<IReadOnlySet<long>> DeletedIdsAsync(CancellationToken ct);

    /// <summary>
    /// The address that opens the note.
    /// </summary>
    string OpenUrl(long noteId);
}
