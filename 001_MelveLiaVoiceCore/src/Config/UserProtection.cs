using System.Security.Cryptography;

namespace MelveLia.Voice.Core.Config;

/// <summary>
/// DPAPI for the current Windows user: the one protection the per-user secrets (the MelveLia
/// session, the capture and journal outboxes) share. Tests on a machine without DPAPI turn it off,
/// and the bytes are then kept as they are.
/// </summary>
internal static class UserProtection
{
    internal static bool OffForTests { get; set; }

    // Copies when off, because callers wipe the buffer they hand in.
    public static byte[] Protect(byte[] plain)
        => OffForTests ? [.. plain] : ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] sealedBytes)
        => OffForTests ? [.. sealedBytes] : ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
}
