using MelveLia.Voice.Core.TryIt;

namespace MelveLia.Voice.Core.Wake;

/// <summary>The one line under Settings' wake words that says whether they are heard right now,
/// and if not, why.</summary>
public static class WakeCopy
{
    public static string Status(WakeStatus status, bool voice, bool tower, bool journal)
    {
        if (!voice && !tower && !journal) return "Wake words are off.";
        return status switch
        {
            WakeStatus.Listening => "Listening for " + Phrases(voice, tower, journal) + ".",
            WakeStatus.Starting => "Starting to listen…",
            WakeStatus.PausedLocked => "Paused while the PC is locked.",
            WakeStatus.PausedBattery => "Paused on battery power.",
            WakeStatus.NoMicrophone => "Not listening: no microphone found.",
            WakeStatus.NoModel => "Not listening: the wake word model is missing.",
            _ => "Not listening.",
        };
    }

    // "“Hey Voice”, “Hey Tower” and journal entries".
    static string Phrases(bool voice, bool tower, bool journal)
    {
        var names = new List<string>();
        if (voice) names.Add("“Hey Voice”");
        if (tower) names.Add("“Hey Tower”");
        if (journal) names.Add("journal entries");
        return TryItSetup.JoinAnd(names);
    }
}
