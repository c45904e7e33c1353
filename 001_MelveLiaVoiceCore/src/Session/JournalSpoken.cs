/*
 * Immutable record pairing a spoken text with when it was spoken.
 */
using System;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.Core.Session
{
    /// <summary>
    /// Record equality compares Text and SpokenAt, so repeated text at another time is a different
    /// value.
    /// </summary>
    public sealed record JournalSpoken(string Text, DateTimeOffset SpokenAt);
}
