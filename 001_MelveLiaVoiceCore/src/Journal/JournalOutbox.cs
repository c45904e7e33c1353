using System.Security.Cryptography;
using System.Text.Json;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Journal;

/// <summary>
/// One spoken sentence waiting to reach the journal.
/// </summary>
public sealed class JournalEntry
{
    /// <summary>
    /// When it was spoken, its own moment. The day and the time it reads at come off it, never the
    /// clock at write — a sentence spoken at 9:30pm that waits until after midnight is still that
    /// evening's.
    /// </summary>
    public DateTimeOffset SpokenAt { get; set; }

    /// <summary>
    /// Whose journal it waits for, stamped by whoever is signed in when the sentence is held. Null on
    /// an entry written by a build too old to know that. Falling back to "the current account" for
    /// that one case is right; for a stamped entry, falling back to it loses the entry.
    /// </summary>
    public AccountStamp? Account { get; set; }

    /// <summary>Minted once per sentence, so a send this outbox has to redo is recognisably the one
    /// MelveLia already received.</summary>
    public string ClientId { get; set; } = "";

    public string Day { get; set; } = "";
    public string Heading { get; set; } = "";
    public string Text { get; set; } = "";

    public static JournalEntry Spoken(string text, DateTimeOffset spokenAt) => new()
    {
        ClientId = "voice_journal_" + Guid.NewGuid().ToString("N"),
        SpokenAt = spokenAt,
        Day = JournalDay.Title(spokenAt),
        Heading = JournalDay.Heading(spokenAt),
        Text = text,
    };
}

/// <summary>
/// What Voice has heard and not yet put in MelveLia.
///
/// Its own file, protected for the current Windows user.
///
/// MelveLia holds account members' notes, not transcripts, so a sentence with nowhere to go yet is Voice's
/// to keep until it has.
/// </summary>
public static class JournalOutbox
{
    public static string FilePath => Path.Combine(VoicePaths.Root, "journal-outbox.bin");

    private static readonly object Gate = new();

    /// <summary>
    /// A new sentence, held and stamped with whoever is signed in, unless that same sentence is
    /// already held here.
    ///
    /// False when the file could not be written (disk full, locked): the entry has
    /// nowhere to go, and the sender says so rather than dropping it after claiming it will.
    /// </summary>
    public static bool Enqueue(JournalEntry entry)
    {
        // The account is stamped before the lock, so it reflects who is signed in when the call is
        // made.
        ArgumentNullException.ThrowIfNull(entry);
        // Stamped here, not in Spoken(): that one builds a value and writes nothing, so the account
        // has to be read at the moment the sentence is actually held.
        if (entry.Account is null) entry.Account = AccountStamp.Current();
        lock (Gate)
        {
            // An unreadable file stops the enqueue rather than overwriting entries it could not
            // read.
            if (!TryRead(out var list)) return false;
            // A ClientId already held counts as success, so enqueueing the same sentence twice
            // writes it once.
            if (list.Any(e => e.ClientId == entry.ClientId)) return true;
            list.Add(entry);
            return TryWrite(list);
        }
    }

    /// <summary>
    /// Gives every user-less entry to the account now signed in: pre-self-owning entries named nothing,
    /// and these are the words someone just spoke, which is them. An entry already stamped keeps who it
    /// is for. Returns how many now wait for <paramref name="account"/>.
    /// </summary>
    public static int ClaimWaiting(AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (Gate)
        {
            // Nothing readable means nothing claimed; 0 is returned and the file is left alone.
            if (!TryRead(out var list)) return 0;
            var claimed = list.Where(e => e.Account is null).ToList();
            foreach (var e in claimed) e.Account = account;
            // The count is returned even if the write fails, so it can describe claims that were
            // not saved.
            if (claimed.Count > 0) TryWrite(list);
            // Every entry is stamped at this point, so Account is not null here.
            return list.Count(e => e.Account.SameAccount(account));
        }
    }

    /// <summary>
    /// Deletes whatever was written for this account and is still waiting, and returns how many
    /// entries went. Those are the only rows the account can still reach; an entry already in its journal
    /// is the account's to delete on MelveLia, which Voice may not reach once it is signed out.
    /// </summary>
    public static int DeleteWaiting(AccountStamp account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (Gate)
        {
            if (!TryRead(out var list)) return 0;
            // Unstamped entries are never deleted at sign-out; they are left for the next account
            // to claim.
            var gone = list.RemoveAll(e => e.Account is not null && e.Account.SameAccount(account));
            // A failed write reports 0 although the entries are gone from the in-memory list only;
            // the file still holds them.
            if (gone == 0 || !TryWrite(list)) return 0;
            VoiceLog.Write("journal outbox deleted at sign-out entries=" + gone);
            return gone;
        }
    }

    public static IReadOnlyList<JournalEntry> Load()
    {
        // A read failure looks the same as an empty outbox to the caller.
        lock (Gate) return TryRead(out var list) ? list : [];
    }

    /// <summary>Called once an entry is in MelveLia (or was refused for good and must not be retried).</summary>
    public static void Remove(string clientId)
    {
        lock (Gate)
        {
            // The file is rewritten only when something was actually removed.
            if (TryRead(out var list) && list.RemoveAll(e => e.ClientId == clientId) > 0) TryWrite(list);
        }
    }

    private static bool TryRead(out List<JournalEntry> list)
    {
        list = [];
        var path = FilePath;
        // A missing or empty file is an empty outbox, not an error.
        if (!File.Exists(path)) return true;
        try
        {
            var blob = File.ReadAllBytes(path);
            if (blob.Length == 0) return true;
            var raw = UserProtection.Unprotect(blob);
            list = JsonSerializer.Deserialize<List<JournalEntry>>(raw) ?? [];
            // The decrypted plaintext is wiped once the list is built, so it does not sit in
            // memory.
            CryptographicOperations.ZeroMemory(raw);
            // Rows with no ClientId or no words are dropped, since they cannot be sent or
            // deduplicated.
            list.RemoveAll(e => e is null || string.IsNullOrEmpty(e.ClientId) || string.IsNullOrWhiteSpace(e.Text));
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // Not decodable by this user, or not an outbox at all: set it aside once and start clean.
            // An entry lost here is one this user could not read either way.
            list = [];
            return SetAside(path, ex);
        }
        catch (IOException ex)
        {
            // A transient disk state, not corruption: set nothing aside and report false, so the caller
            // treats saving as paused until it reads again. The record stays on disk.
            VoiceLog.Write("journal outbox unreadable", ex);
            return false;
        }
    }

    private static bool TryWrite(List<JournalEntry> list)
    {
        try
        {
            VoicePaths.EnsureRoot();
            // An empty list deletes the file instead of writing an encrypted empty array.
            if (list.Count == 0) { File.Delete(FilePath); return true; }
            var raw = JsonSerializer.SerializeToUtf8Bytes(list);
            var blob = UserProtection.Protect(raw);
            // The plaintext JSON is wiped before the write, whether or not the write succeeds.
            CryptographicOperations.ZeroMemory(raw);
            DurableFile.WriteAllBytes(FilePath, blob);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            VoiceLog.Write("journal outbox save failed", ex);
            return false;
        }
    }

    private static bool SetAside(string path, Exception why)
    {
        try
        {
            // A random suffix keeps each set-aside file distinct, so an earlier one is never
            // overwritten.
            var aside = path + ".unreadable-" + Guid.NewGuid().ToString("N")[..8];
            File.Move(path, aside);
            VoiceLog.Write($"journal outbox unreadable ({why.GetType().Name}); kept as {Path.GetFileName(aside)}");
            return true;
        }
        catch (Exception ex)
        {
            // Can't set it aside either: leave it for a retry next drain, and say saving has paused.
            VoiceLog.Write("journal outbox set aside failed; saves paused", ex);
            return false;
        }
    }
}
