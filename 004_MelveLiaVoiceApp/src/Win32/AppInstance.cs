using MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Win32;

/// <summary>
/// One running copy per sign-in session: the first launch owns a named mutex, and a later launch
/// signals the named show event (<see cref="RelaunchPolicy.ShowEventName"/>) for the owner to bring
/// its dashboard up, then exits.
/// </summary>
/// <remarks>
/// Not <c>Microsoft.Windows.AppLifecycle.AppInstance</c>: that one redirects activations through
/// the package's registration, and this app is unpackaged. A named mutex is released by Windows
/// when its owner dies, so a crashed copy never locks the next launch out.
/// </remarks>
internal static class AppInstance
{
    private const string MutexName = @"Local\MelveLia.Voice.Instance";

    private static Mutex? _mutex;
    private static EventWaitHandle? _show;
    private static RegisteredWaitHandle? _listening;

    /// <summary>
    /// Takes ownership, waiting up to <paramref name="wait"/> for a copy that is quitting (a theme
    /// restart) to let go. Must run on the thread that later calls <see cref="Release"/>: a mutex
    /// belongs to the thread that took it.
    /// </summary>
    public static bool TryOwn(TimeSpan wait)
    {
        var mutex = new Mutex(false, MutexName);
        try
        {
            if (mutex.WaitOne(wait))
            {
                _mutex = mutex;
                return true;
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing it; the wait still handed it to us.
            VoiceLog.Write("instance mutex abandoned by the last copy, taken over");
            _mutex = mutex;
            return true;
        }
        mutex.Dispose();
        return false;
    }

    /// <summary>Asks the running copy to show its dashboard; false when no copy is listening.</summary>
    public static bool SignalRunningInstance()
    {
        try
        {
            using var show = EventWaitHandle.OpenExisting(RelaunchPolicy.ShowEventName);
            return show.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs <paramref name="onShow"/> on a pool thread each time a later launch signals; the caller
    /// posts it to its UI queue.
    /// </summary>
    public static void ListenForShow(Action onShow)
    {
        if (_show is not null) return;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, RelaunchPolicy.ShowEventName);
        _listening = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => onShow(), null,
            Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Lets go before exit, so a theme-restart copy waiting in <see cref="TryOwn"/> can take over.</summary>
    public static void Release()
    {
        _listening?.Unregister(null);
        _listening = null;
        _show?.Dispose();
        _show = null;
        if (_mutex is null) return;
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException ex) { VoiceLog.Write("instance release", ex); }
        _mutex.Dispose();
        _mutex = null;
    }
}
