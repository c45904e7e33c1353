using System;
using System.Globalization;

namespace MelveLia.Voice.Updater;

// Close, install, relaunch - with every operation pulled to the edge so the
// choices between them can be proven without a disk, a process, or Setup.
internal static class UpdaterFlow
{
    // Voice can shut down slowly, but a shutdown that outlasts a reasonable
    // worst case means something is wrong. Two minutes is far beyond "slowly"
    // and far short of waiting the user out forever.
    public static readonly TimeSpan VoiceExitTimeout = TimeSpan.FromMinutes(2);

    public static int Run(UpdaterArgs a, IUpdaterHost host)
    {
        host.Show(UpdaterStage.Closing);
        host.Log("updater waiting for pid=" + a.WaitPid.ToString(CultureInfo.InvariantCulture));
        // A timeout only logs; the install goes ahead regardless.
        if (!host.WaitForExit(a.WaitPid, VoiceExitTimeout))
            host.Log("updater: Voice still running after "
                + VoiceExitTimeout.TotalMinutes.ToString(CultureInfo.InvariantCulture)
                + " min; Setup closes it");

        host.Show(UpdaterStage.Installing);
        // The spawn is last: verification holds the exact handle, and nothing
        // between them may let the file go.
        string refused;
        int exit;
        using (IDisposable held = host.HoldSetup(a.Setup, a.Sha256, out refused))
        {
            if (held == null)
            {
                host.Log("updater refused setup: " + refused);
                // -2 marks a refused setup, so Relaunch shows failure and restarts the old
                // version.
                return Relaunch(host, a, -2);
            }
            host.Log("updater checked setup: sha256 and signer match");
            DateTime t0 = DateTime.UtcNow;
            exit = host.RunSetup(a.Setup, a.SetupCommandLine());
            // The duration is whole milliseconds, computed from UTC so clock changes do not skew
            // it.
            host.Log("updater setup exit=" + exit.ToString(CultureInfo.InvariantCulture)
                + " ms=" + ((long)(DateTime.UtcNow - t0).TotalMilliseconds)
                    .ToString(CultureInfo.InvariantCulture));
        }
        // The handle is released before relaunch, after setup has exited.
        return Relaunch(host, a, exit);
    }

    private static int Relaunch(IUpdaterHost host, UpdaterArgs a, int exit)
    {
        // On failure Setup left the previous version alone, so the user must
        // not be told it was updated.
        host.Show(exit == 0 ? UpdaterStage.Updated : UpdaterStage.Failed);
        host.Log(host.Start(a.Relaunch) ? "updater relaunched Voice" : "updater could not relaunch Voice");
        // Any nonzero setup code, including -1 and -2, collapses to exit 1.
        return exit != 0 ? 1 : 0;
    }
}
