using System.Runtime.InteropServices;

namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// Whether a window's process runs at a higher integrity level than ours. User Interface
/// Privilege Isolation drops SendInput aimed at such a window without an error, so typing into
/// an admin app must fall back to the clipboard.
/// </summary>
internal static class TargetIntegrity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenIntegrityLevel = 25;
    private const int ErrorAccessDenied = 5;

    public static bool BlocksInput(nint hwnd) => BlocksInput(hwnd, out _);

    /// <param name="reason">The levels compared, for the log; empty when nothing blocks.</param>
    public static bool BlocksInput(nint hwnd, out string reason)
    {
        reason = "";
        if (hwnd == nint.Zero) return false;
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0 || pid == (uint)Environment.ProcessId) return false;
        var own = Level(Native.GetCurrentProcess(), out _);
        var process = Native.OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == nint.Zero) return false;
        try
        {
            var target = Level(process, out var error);
            // A medium process may not read an elevated process's token: that refusal is the tell.
            if (target < 0 && error == ErrorAccessDenied && own >= 0)
            {
                reason = $"pid={pid} token=denied own=0x{own:X}";
                return true;
            }
            if (target < 0 || own < 0 || target <= own) return false;
            reason = $"pid={pid} target=0x{target:X} own=0x{own:X}";
            return true;
        }
        finally
        {
            Native.CloseHandle(process);
        }
    }

    // The mandatory label's RID (0x2000 medium, 0x3000 high, 0x4000 system), or -1 with the Win32 error.
    private static long Level(nint process, out int error)
    {
        error = 0;
        if (!Native.OpenProcessToken(process, TokenQuery, out var token))
        {
            error = Marshal.GetLastWin32Error();
            return -1;
        }
        try
        {
            Native.GetTokenInformation(token, TokenIntegrityLevel, nint.Zero, 0, out var size);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!Native.GetTokenInformation(token, TokenIntegrityLevel, buffer, size, out _))
                {
                    error = Marshal.GetLastWin32Error();
                    return -1;
                }
                // TOKEN_MANDATORY_LABEL starts with the SID pointer; the level is its last sub-authority.
                var sid = Marshal.ReadIntPtr(buffer);
                var count = Marshal.ReadByte(Native.GetSidSubAuthorityCount(sid));
                return (uint)Marshal.ReadInt32(Native.GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            Native.CloseHandle(token);
        }
    }

    private static class Native
    {
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll")]
        public static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(nint hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, nint tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll")]
        public static extern nint GetSidSubAuthorityCount(nint pSid);

        [DllImport("advapi32.dll")]
        public static extern nint GetSidSubAuthority(nint pSid, uint nSubAuthority);
    }
}
