namespace MelveLia.Voice.Core.Journal;

// Every remote step the journal send makes, behind an interface so the send
// can be driven end to end from a test without a network.
public interface IJournalApi
{
    /// <summary>
    /// Null means no note exists for the day yet, which is when CreateDayAsync is used.
    /// </summary>
    Task<long?> FindDayAsync(string day, CancellationToken ct);
    /// <summary>
    /// The clientId is passed with the create.
    /// </summary>
    Task<long> CreateDayAsync(string day, string content, string clientId, CancellationToken ct);
    Task AppendAsync(long noteId, string block, CancellationToken ct);

    // Returns null when the section is already gone.
    Task<string?> RemoveAsync(long noteId, string block, CancellationToken ct);

    /// <summary>
    /// DeleteAsync removes the whole note, while RemoveAsync takes out only one section.
    /// </summary>
    Task DeleteAsync(long noteId, CancellationToken ct);
    /// <summary>
    /// This is synchronous and builds the address from the id alone, with no remote call.
    /// </summary>
    string OpenUrl(long noteId);
}
