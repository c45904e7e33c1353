namespace MelveLia.Voice.Core.Capture;

// One save the network refused, queued for flushing behind the
// window. The draft carries the ORIGINAL phrase too (its phraseLine) and `TranscriptWasKept` is
// encoded in it: an entry whose transcript was amended records the edit and its hash, one not
// amended records none — so the flush's idempotency key is exactly the one
// CaptureReviewRunner's own Save would have sent.
public sealed class OutboxEntry
{
    public CaptureDraft Draft { get; set; } = new();

    /// <summary>
    /// Recorded per entry so that a flush can tell how long an entry has waited in the queue.
    /// </summary>
    public DateTimeOffset QueuedAt { get; set; }

    // The account this entry is FOR. An entry from one account
    // must never be sent under another — same account ID, different URL or email, or no account at
    // all — even when the two servers are network-identical (a host swap, A→B→A). The owner and a
    // superseding save live in the idempotency key and the server's natural key; this is the
    // device's own bookkeeping.
    public MelveLia.Voice.Core.OAuth.AccountStamp? Account { get; set; }
}
