using System;
using System.IO;
using System.Runtime.InteropServices;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.App;

/// <summary>An unhandled native exception never runs our managed handlers, so the
/// process would die without a log line. SetUnhandledExceptionFilter captures the
/// faulting code and address into the exit log in the temp folder. Never handled;
/// the OS still terminates the process after the filter runs.</summary>
internal static class NativeCrashLog
{
    private static Native.UnhandledExceptionFilter? _filter;

    public static void Install()
    {
        // The delegate is kept in a static field so the collector cannot free it while native code
        // holds the pointer.
        _filter = OnFilter;
        Native.SetUnhandledExceptionFilter(_filter);
        // Register for restart: no extra command line, no flags.
        try { Native.RegisterApplicationRestart(null, 0); }
        catch (Exception) { }
    }

    private static int OnFilter(nint exceptionInfo)
    {
        uint code = 0;
        nint address = 0;
        try
        {
            // The record is read only through non-null pointers; otherwise code and address log as
            // zero.
            if (exceptionInfo != IntPtr.Zero)
            {
                var pointers = Marshal.PtrToStructure<Native.ExceptionPointers>(exceptionInfo);
                if (pointers.ExceptionRecord != IntPtr.Zero)
                {
                    var record = Marshal.PtrToStructure<Native.ExceptionRecord>(pointers.ExceptionRecord);
                    code = record.ExceptionCode;
                    address = record.ExceptionAddress;
                }
            }
            string line = DateTime.Now.ToString("o")
                + $" native-unhandled pid={Environment.ProcessId}"
                + $" code=0x{code:X8} addr=0x{address:X}" + Environment.NewLine;
            VoiceLog.Write($"native-unhandled code=0x{code:X8} addr=0x{address:X}");
            // Written straight to the temp folder too, so a line survives even if the VoiceLog
            // write is lost when the process dies.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "melvelia-voice-exit.log"), line);
        }
        catch (Exception) { }
        // Returning 0 lets the crash continue to the OS, which ends the process.
        return 0; // EXCEPTION_CONTINUE_SEARCH
    }

    private static class Native
    {
        /// <summary>
        /// Field order must match the native EXCEPTION_RECORD header; nint keeps pointer fields
        /// correct on both 32 and 64 bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ExceptionRecord
        {
            public uint ExceptionCode;
            public uint ExceptionFlags;
            public nint ExceptionRecordNext;
            public nint ExceptionAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ExceptionPointers
        {
            public nint ExceptionRecord;
            public nint ContextRecord;
        }

        public delegate int UnhandledExceptionFilter(nint exceptionInfo);

        [DllImport("kernel32.dll")]
        public static extern nint SetUnhandledExceptionFilter(UnhandledExceptionFilter lpTopLevelExceptionFilter);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterApplicationRestart(string? pwzCommandLine, int dwFlags);
    }
}
