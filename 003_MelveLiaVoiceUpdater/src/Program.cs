using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MelveLia.Voice.Updater;

/// <summary>
/// Entry point of the updater. Exit codes: 0 updated, 1 setup failed, refused or worker threw, 2
/// bad arguments.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] argv)
    {
        // The snapshot mode runs before argument parsing, so the harness needs none of the update
        // contract.
        if (argv.Length == 3 && argv[0] == "--snapshot")
            return Snapshot(argv[1], argv[2]);

        UpdaterArgs args;
        MachineHost host;
        try
        {
            args = UpdaterArgs.Parse(argv);
        }
        catch (FormatException e)
        {
            // No log path is known yet, so the argument errors land in the
            // default update log.
            new MachineHost(DefaultUpdateLog()).Log("updater bad arguments: " + e.Message);
            // Exit 2 is kept apart from the flow's 1 so a bad command line can be told from a
            // failed install.
            return 2;
        }
        host = new MachineHost(args.UpdateLog);

        // A window that will not draw must not cost the user the update.
        if (args.NoWindow)
            return UpdaterFlow.Run(args, host);

        ProgressWindow window;
        try
        {
            // A badge path that does not exist is dropped here, so the window shows no image
            // rather than failing to load one.
            window = new ProgressWindow(
                args.Badge != null && File.Exists(args.Badge) ? args.Badge : null);
        }
        catch (Exception e)
        {
            host.Log("updater window failed: " + e.GetType().Name + " " + e.Message);
            // Falls back to the windowless flow so a broken window never stops the install.
            return UpdaterFlow.Run(args, host);
        }
        return RunWithWindow(args, host, window);
    }

    // Setup runs on a worker thread and blocks in WaitForExit; route the host's
    // stage calls through the window's dispatcher so the UI stays on its thread.
    private static int RunWithWindow(UpdaterArgs args, MachineHost host, ProgressWindow window)
    {
        Dispatcher ui = window.Window.Dispatcher;
        // BeginInvoke does not wait, so the worker never blocks on the UI thread while setup runs.
        host.OnShow = stage => ui.BeginInvoke(new Action(() => window.Show(stage)));

        // Stays 1 if the worker throws before Run returns, so an exception reads as failure.
        int exit = 1;
        Thread worker = new Thread(() =>
        {
            try
            {
                exit = UpdaterFlow.Run(args, host);
                // The updated app is running again when setup finishes.
                WaitForFreshVoice(args.WaitPid, TimeSpan.FromSeconds(15));
                // Hold the result long enough to be read before the window closes.
                Thread.Sleep(2000);
            }
            catch (Exception e)
            {
                host.Log("updater failed: " + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                // Closing the main window ends Application.Run under OnMainWindowClose; without
                // this the UI thread would never return.
                ui.BeginInvoke(new Action(() => window.Window.Close()));
            }
        });
        worker.Start();

        try
        {
            // Run blocks on this thread until the worker closes the window.
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(window.Window);
        }
        catch (Exception e)
        {
            host.Log("updater window stopped: " + e.GetType().Name + " " + e.Message);
        }
        // Join makes sure exit has been written by the worker before it is returned.
        worker.Join();
        return exit;
    }

    /// <summary>
    /// Polls every 250 ms for an MelveLia.Voice.App process whose id is not the old pid, giving up
    /// at the deadline.
    /// </summary>
    private static void WaitForFreshVoice(int oldPid, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Process[] running = Process.GetProcessesByName("MelveLia.Voice.App");
            bool fresh = running.Any(candidate => candidate.Id != oldPid);
            // Each Process holds a handle, so every one is disposed, whether or not it matched.
            foreach (Process p in running)
                p.Dispose();
            if (fresh)
                return;
            Thread.Sleep(250);
        }
    }

    private static string DefaultUpdateLog() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelveLia", "Voice", "update.log");

    // Render the window at a stage to a PNG for the look-and-feel harness.
    private static int Snapshot(string png, string stageName)
    {
        // Case-insensitive, so "installing" names UpdaterStage.Installing; an unknown name throws
        // and the harness run fails.
        UpdaterStage stage = (UpdaterStage)Enum.Parse(typeof(UpdaterStage), stageName, true);
        ProgressWindow w = new ProgressWindow(null);
        w.Show(stage);
        // With no timer running, the bar is set directly: 0.6 mid-install, the closing target, or
        // full.
        w.LayOut(stage == UpdaterStage.Installing ? 0.6
            : stage == UpdaterStage.Closing ? UpdaterText.ClosingTarget : 1.0);
        PngBitmapEncoder enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(ProgressWindow.Capture(w)));
        using (FileStream f = File.Create(png))
            enc.Save(f);
        return 0;
    }
}
