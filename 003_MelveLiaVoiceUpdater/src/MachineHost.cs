/*
 * Carries out the updater's side effects on the real machine: appending timestamped lines to the
 * update log, waiting for the old app process, holding and verifying the setup file, running setup
 * to completion and launching the relaunch target. Stage changes are not drawn here; they go to
 * whatever OnShow callback the caller assigns, so the caller decides which thread draws them.
 * HoldSetup must come before RunSetup, and its returned handle must stay open until RunSetup
 * returns, because that open handle is what keeps the verified file unchanged. Refusals of the
 * setup file and failures to start setup or the relaunch target come back as return values and log
 * lines, not exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MelveLia.Voice.Updater;

// Production host: real processes, real files, and only one window shape.
internal sealed class MachineHost : IUpdaterHost
{
    private readonly string _logPath;

    public MachineHost(string logPath)
    {
        _logPath = logPath;
    }

    /// <summary>
    /// Null until a caller assigns it, and while it is null Show does nothing.
    /// </summary>
    public Action<UpdaterStage> OnShow { get; set; }

    public void Show(UpdaterStage stage) => OnShow?.Invoke(stage);

    // FileShare is stated so other writers of the same log are not locked out.
    public void Log(string message)
    {
        // The "o" format gives a round-trip timestamp that includes the local offset, and the line
        // is built once so every retry writes the same text.
        string line = DateTimeOffset.Now.ToString("o") + " " + message + Environment.NewLine;
        // Up to three attempts are made. An IOException, such as another writer briefly holding
        // the file, waits 50 ms and retries. After the third failure the message is dropped
        // without throwing.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                // The log folder is created on every attempt so the first-ever write succeeds. The
                // null-forgiving operator relies on _logPath having a directory part, which an
                // absolute path has.
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                using var out_ = new FileStream(
                    _logPath, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                byte[] b = System.Text.Encoding.UTF8.GetBytes(line);
                out_.Write(b, 0, b.Length);
                break;
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied is not retried, since waiting does not change permissions.
                break;
            }
        }
    }

    public bool WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and the handler
            // below treats that as already exited.
            using var p = Process.GetProcessById(pid);
            // A reused pid belongs to another app: nothing to wait for.
            if (!string.Equals(p.ProcessName, "MelveLia.Voice.App", StringComparison.OrdinalIgnoreCase))
                return true;
            // Returns false only when the timeout passes with the process still running. The cast
            // truncates the timeout to whole milliseconds.
            return p.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
            return true;  // already gone
        }
        catch (InvalidOperationException)
        {
            // Reading ProcessName throws InvalidOperationException once the process has exited, so
            // this case also counts as gone.
            return true;
        }
    }

    // Held from verification until the spawn returns. The sharing mode does the
    // guard: nothing can write or delete the file while the handle is open.
    public IDisposable HoldSetup(string setup, string sha256, out string refused)
    {
        FileStream held = null;
        try
        {
            held = SetupCheck.Hold(setup);
            refused = SetupCheck.Verify(held, setup, sha256, SetupCheck.PinnedSigner);
            if (refused != null)
                return null;
            // Ownership passes to the caller. Setting held to null stops the finally block from
            // disposing the handle being returned.
            FileStream keep = held;
            held = null;
            return keep;
        }
        catch (Exception e)
        {
            // Exceptions from opening or hashing, such as a missing or locked file, become the
            // refusal text, so the caller sees only a null result plus a reason.
            refused = e.GetType().Name + " " + e.Message;
            return null;
        }
        finally
        {
            held?.Dispose();
        }
    }

    public int RunSetup(string setup, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(setup, arguments) { UseShellExecute = false };
            // Setup runs with its own folder as the working directory. The ?? "" covers a root
            // path, for which GetDirectoryName returns null.
            psi.WorkingDirectory = Path.GetDirectoryName(setup) ?? "";
            using Process p = Process.Start(psi);
            if (p == null)
                return -1;
            // Blocks with no timeout until setup exits, so callers must run this off the UI
            // thread.
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception e)
        {
            Log("updater could not start setup: " + e.GetType().Name + " " + e.Message);
            return -1;
        }
    }

    public bool Start(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
            psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            // The started app is not waited for. Disposing only releases this Process object.
            Process p = Process.Start(psi);
            p?.Dispose();
            return true;
        }
        catch (Exception e)
        {
            Log("updater start failed: " + e.GetType().Name + " " + e.Message);
            return false;
        }
    }
}
