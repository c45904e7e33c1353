using System.Runtime.CompilerServices;
using MelveLia.Voice.Core;
using Microsoft.UI.Dispatching;

namespace MelveLia.Voice.App;

/// <summary>
/// Work posted to a UI thread, always inside <see cref="UiCallback.Guard"/>: a posted callback
/// that throws is logged with the place that posted it instead of ending the process.
/// </summary>
internal static class UiQueue
{
    /// <summary>False when the queue is shutting down and the work will not run.</summary>
    public static bool Post(DispatcherQueue queue, Action work,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        => queue.TryEnqueue(UiCallback.Guard(UiCallback.Where(file, member, line), work).Invoke);

    public static bool Post(DispatcherQueue queue, DispatcherQueuePriority priority, Action work,
        [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        => queue.TryEnqueue(priority, UiCallback.Guard(UiCallback.Where(file, member, line), work).Invoke);
}
