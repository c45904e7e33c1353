namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// Whether the named semaphore this class is named after is being held right now.
///
/// Only probes. It never keeps the lock.
/// </summary>
internal static class MikeSpeech
{
    internal const string Name = "MikeSpeech";

    /// <summary>
    /// True when something holds the lock. False when it is free, does not exist, or cannot be
    /// opened.
    /// </summary>
    internal static bool Held(string name = Name)
    {
        try
        {
            if (!Semaphore.TryOpenExisting(name, out var semaphore))
            {
                return false;
            }

            using (semaphore)
            {
                // A 0ms wait never blocks, and a slot it does take is released at once.
                if (!semaphore.WaitOne(0))
                {
                    // A failed wait with a zero timeout means that no slot was free.
                    return true;
                }

                // The slot is given back at once so that the probe never holds it.
                semaphore.Release();
                return false;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SemaphoreFullException)
        {
            // Cannot tell, so it is reported as free.
            return false;
        }
    }
}
