using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Voice.Core.Update;

/// <summary>
/// Checks a manifest's <c>sig</c> against the public keys this build trusts. The signature is
/// ECDSA P-256 over SHA-256 (<c>sig_alg</c> "ecdsa-p256-sha256"), base64, in IEEE P1363 form,
/// and each key is a base64 SubjectPublicKeyInfo.
/// </summary>
/// <remarks>
/// What is signed is <see cref="SignedText"/>: the fields that say which bytes to install and
/// whether they beat this build. <c>setup_file</c> is left out on purpose: Parse only keeps it
/// when its name carries the first hex of the signed sha256, so a tampered name falls back to
/// the steady leaf rather than failing the release.
/// </remarks>
public static class AppUpdateSignature
{
    public const string Algorithm = "ecdsa-p256-sha256";

    /// <summary>
    /// The keys this build ships. None: no maker's key is pinned here, so Parse skips the check
    /// until a key is added; tests pin their own through <see cref="Pin"/>.
    /// </summary>
    public static IReadOnlyList<string> PinnedPublicKeys { get; } = [];

    /// <summary>The keys as given, trimmed, blanks dropped.</summary>
    public static IReadOnlyList<string> Pin(string[] publicKeysBase64) =>
        publicKeysBase64.Select(k => (k ?? "").Trim()).Where(k => k.Length > 0).ToArray();

    /// <summary>One line per signed field, in a fixed order, each ending in a newline.</summary>
    public static string SignedText(AppUpdateManifest m) =>
        "commit=" + m.Commit + "\n"
        + "built_at=" + m.BuiltAt + "\n"
        + "setup=" + m.Setup + "\n"
        + "sha256=" + m.Sha256 + "\n"
        + "size_bytes=" + m.SizeBytes.ToString(CultureInfo.InvariantCulture) + "\n";

    /// <summary>
    /// True when <paramref name="signature"/> verifies against any one key. An unknown
    /// algorithm, a malformed signature or key, or no keys at all verifies nothing.
    /// </summary>
    public static bool VerifyAny(AppUpdateManifest manifest, string signature, string algorithm,
        IReadOnlyList<string> publicKeys)
    {
        if (!string.Equals(algorithm, Algorithm, StringComparison.OrdinalIgnoreCase)) return false;
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }
        var data = Encoding.UTF8.GetBytes(SignedText(manifest));
        foreach (var key in publicKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                // Only a P-256 key is taken, so the name in sig_alg stays true.
                if (ecdsa.KeySize != 256) continue;
                if (ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // A bad pinned key is skipped; the others may still verify.
            }
        }
        return false;
    }
}
