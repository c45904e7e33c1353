namespace MelveLia.Voice.Core.Update;

/// <summary>
/// One release as the feed describes it, after <see cref="AppUpdateClient.Parse(string?)"/>
/// has checked every field. <see cref="SetupFile"/> is empty unless its name names the same
/// bytes as <see cref="Sha256"/>.
/// </summary>
public sealed record AppUpdateManifest(
    string Name,
    string Commit,
    string CommitShort,
    string BuiltAt,
    string Setup,
    string Sha256,
    long SizeBytes,
    string Url,
    string Signature,
    string SignatureAlg,
    string SetupFile)
{
    /// <summary>
    /// The leaf the setup is fetched from: the versioned name when the manifest carries one,
    /// else the steady one. It is staged under <see cref="Setup"/> either way.
    /// </summary>
    public string DownloadLeaf => SetupFile.Length > 0 ? SetupFile : Setup;
}
