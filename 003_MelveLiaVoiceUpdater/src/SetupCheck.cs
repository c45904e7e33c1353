/*
 * Checks a setup executable before it is run. The file is opened and held with a read-only share,
 * and its SHA-256 is compared with the expected value. Authenticode is then verified through
 * WinVerifyTrust on that same open handle, and the signing certificate's subject must equal a
 * pinned string. The Hold stream must stay open through Verify and the spawn that follows. Verify
 * stops at the first failing check and returns its reason as text, so a hash mismatch never
 * reaches the signature checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelveLia.Voice.Updater;

// The Updater refuses a Setup.exe that is not the one the machine asked for:
// the expected sha256 first, then Authenticode and the pinned signer.
internal static class SetupCheck
{
    // Exact subject string, nothing else accepted.
    public const string PinnedSigner =
        "CN=Example Publisher, O=Example Publisher, L=Springfield, S=WA, C=US";

    // The handle stays open through hash, verify and spawn: with the sharing
    // mode saying no writers, the file cannot be swapped between check and use.
    public static FileStream Hold(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    // Refusal reason, or null when held, sha256 and signer all check out.
    public static string Verify(FileStream held, string path, string expectedSha256, string signer)
    {
        // Rewinds before hashing so that a stream already read from still hashes the whole file.
        held.Position = 0;
        string actual;
        // Hex yields lowercase and the comparison ignores case, so an uppercase expected value
        // still matches. Trim tolerates surrounding whitespace in the expected value.
        using (var sha = SHA256.Create())
            actual = Hex(sha.ComputeHash(held));
        if (!string.Equals(actual, (expectedSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return "sha256 " + actual + " is not the verified " + expectedSha256;

        // The held stream's raw handle is passed alongside the path, so the trust check reads the
        // file that is held open. Zero means trusted. Any other value is reported as eight hex
        // digits.
        int trust = WinTrust.VerifyEmbedded(path, held.SafeFileHandle.DangerousGetHandle());
        if (trust != 0)
            return "Authenticode refused it (0x" + trust.ToString("X8", CultureInfo.InvariantCulture) + ")";

        string subject;
        try
        {
            // CreateFromSignedFile reads the signer certificate by path and throws
            // CryptographicException when there is no signature, which becomes a refusal.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = cert.Subject;
        }
        catch (CryptographicException e)
        {
            return "no signer certificate: " + e.Message;
        }
        // The comparison is ordinal, so the subject must match character for character, including
        // spacing and the order of its parts.
        if (!string.Equals(subject, signer, StringComparison.Ordinal))
            return "signed by " + subject + ", not " + signer;
        return null;
    }

    private static string Hex(byte[] bytes)
    {
        // Each byte becomes two lowercase hex digits, high nibble first. For example, 0xA7 gives
        // "a7", so the 32 hash bytes give 64 characters.
        char[] c = new char[bytes.Length * 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            const string hex = "0123456789abcdef";
            c[2 * i] = hex[bytes[i] >> 4];
            c[2 * i + 1] = hex[bytes[i] & 0xF];
        }
        return new string(c);
    }

    // Authenticode over the held handle. UI_NONE, revocation off and cached URL
    // retrieval only: no window and no network.
    private static class WinTrust
    {
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);

        public static int VerifyEmbedded(string path, IntPtr handle)
        {
            // FilePath points at a native UTF-16 copy of the path. Both that copy and the struct
            // buffer are freed in finally, even if a call throws.
            var info = new FileInfo
            {
                CbStruct = (uint)Marshal.SizeOf(typeof(FileInfo)),
                FilePath = Marshal.StringToHGlobalUni(path),
                File = handle,
            };
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                // StateVerify runs the check and keeps provider state in data.StateData. The
                // second call with StateClose releases that state, so only the first call's result
                // is returned.
                const uint UiNone = 2, RevokeNone = 0, ChoiceFile = 1;
                const uint StateVerify = 1, StateClose = 2;
                const uint CacheOnly = 0x1000;
                var data = new Data
                {
                    CbStruct = (uint)Marshal.SizeOf(typeof(Data)),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    Choice = infoPtr,
                    StateAction = StateVerify,
                    ProvFlags = CacheOnly,
                };
                Guid action = GenericVerifyV2;
                int rv = WinVerifyTrust(NoWindow, ref action, ref data);
                data.StateAction = StateClose;
                WinVerifyTrust(NoWindow, ref action, ref data);
                return rv;
            }
            finally
            {
                Marshal.FreeHGlobal(infoPtr);
                Marshal.FreeHGlobal(info.FilePath);
            }
        }

        private static readonly IntPtr NoWindow = new IntPtr(-1);
        private static readonly Guid GenericVerifyV2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and types mirror the native structure that WinVerifyTrust reads. CbStruct
        /// carries the marshalled size, so fields must not be reordered. Unset fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public uint CbStruct;
            public IntPtr PolicyCallbackData, SipClientData;
            public uint UiChoice, RevocationChecks, UnionChoice;
            public IntPtr Choice;
            public uint StateAction;
            public IntPtr StateData, UrlReference;
            public uint ProvFlags, UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Unicode CharSet matches the UTF-16 path pointer. KnownSubject is left zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint CbStruct;
            public IntPtr FilePath, File, KnownSubject;
        }
    }
}
