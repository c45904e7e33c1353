using MelveLia.Voice.Core;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Transcribe;
using Microsoft.UI.Xaml;

namespace MelveLia.Voice.App;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Speaker labelling runs as a child of this same executable.
        if (SpeakerLabels.IsChild(args))
        {
            // The child's exit code is returned as the process exit code, and no UI is started.
            return SpeakerLabels.RunChild(args);
        }

        // "Forget everything" spawns this same file with its arguments. Clearing the session here
        // instead would race a live capture in the running app for the same physical folders.
        if (ForgetEverything.IsHelper(args))
        {
            // The helper exits before the window starts, so it never holds the app's UI or
            // session.
            return ForgetEverything.RunHelper(args, () => MelveLiaAccount.Default.DisconnectAsync(),
                Environment.ProcessPath);
        }

        // COM wrappers are set up before Application.Start, which depends on them.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // Async continuations in the app resume on the UI thread through this context.
            SynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }
}
