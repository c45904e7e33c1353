/*
 * Checks AppUpdateService against a local HTTP handler. A signed manifest for a newer build leads
 * to a download in ranged chunks, a hash check, staging under updates, and a hand-off to the
 * updater copied there with setup, hash and wait-pid arguments, while the floor rises to the build
 * time. Manifests with a tampered signature, an older or future build time, an oversize length or
 * a wrong hash are refused: nothing is staged, no .part file remains and apply fails. Manifests
 * are signed with a fresh P-256 key pinned into the options, and StartProcess only records what
 * would start.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Update;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class AppUpdateServiceTests
{
    private const string Commit = "0123456789abcdef0123456789abcdef01234567";
    /// <summary>
    /// The running build is dated three days back, so "older" and "newer" in the tests are measured
    /// from here.
    /// </summary>
    private static readonly DateTimeOffset Local = DateTimeOffset.UtcNow.AddDays(-3);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _root = Directory.CreateTempSubdirectory("voice-update").FullName;
    /// <summary>
    /// One chunk plus 1000 bytes forces exactly two range requests, starting at 0 and at
    /// SetupChunkBytes.
    /// </summary>
    private readonly byte[] _setup = RandomNumberGenerator.GetBytes(AppUpdateClient.SetupChunkBytes + 1000);

    public AppUpdateServiceTests() => VoicePaths.SetRootForTests(_root);

    /// <summary>The feed and the setup, answering ranges as a CDN does.</summary>
    private sealed class Feed(string manifest, byte[] setup) : HttpMessageHandler
    {
        /// <summary>
        /// Only setup requests are recorded, so a non-empty list means a download was attempted.
        /// </summary>
        public List<RangeHeaderValue?> Ranges { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            if (req.RequestUri!.AbsolutePath.EndsWith("latest.json"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) });
            Ranges.Add(req.Headers.Range);
            var r = req.Headers.Range!.Ranges.Single();
            // The end is clamped to the last byte, so the second request gets only the remaining
            // 1000 bytes. Content-Range tells the client the full length.
            var end = Math.Min(r.To!.Value, setup.Length - 1);
            var res = new HttpResponseMessage(HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(setup[(int)r.From!.Value..(int)(end + 1)]),
            };
            res.Content.Headers.ContentRange = new ContentRangeHeaderValue(r.From.Value, end, setup.Length);
            // Every chunk carries the same ETag, so the chunks read as parts of one unchanged
            // file.
            res.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            return Task.FromResult(res);
        }
    }

    /// <summary>
    /// Signs the manifest's SignedText with the test key, then serialises it with snake_case names.
    /// tamper flips one bit of the signature, other hashes different bytes, and size overrides the
    /// stated length.
    /// </summary>
    private string Manifest(DateTimeOffset builtAt, long? size = null, bool tamper = false, byte[]? other = null)
    {
        var m = new AppUpdateManifest("MelveLia Voice", Commit, Commit[..7], builtAt.ToString("o"), AppUpdateClient.SetupLeaf,
            Convert.ToHexStringLower(SHA256.HashData(other ?? _setup)), size ?? _setup.Length, "", "", AppUpdateSignature.Algorithm, "");
        var sig = _key.SignData(Encoding.UTF8.GetBytes(AppUpdateSignature.SignedText(m)), HashAlgorithmName.SHA256);
        if (tamper) sig[5] ^= 1;
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["name"] = m.Name, ["commit"] = m.Commit, ["commit_short"] = m.CommitShort, ["built_at"] = m.BuiltAt,
            ["setup"] = m.Setup, ["sha256"] = m.Sha256, ["size_bytes"] = m.SizeBytes, ["url"] = "",
            ["sig"] = Convert.ToBase64String(sig), ["sig_alg"] = m.SignatureAlg,
        });
    }

    private (AppUpdateService Service, List<ProcessStartInfo> Started, UpdateFloor Floor) Service(Feed feed)
    {
        var install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "MelveLia.Voice.App.exe"), "app");
        File.WriteAllText(Path.Combine(install, "MelveLia.Voice.Updater.exe"), "updater");
        var started = new List<ProcessStartInfo>();
        var floor = new UpdateFloor(Path.Combine(_root, "floor.txt"));
        // AutoUpdate returning true lets a check go on to download, and a zero RetryDelay keeps
        // any retries from slowing the test.
        var service = new AppUpdateService(new AppUpdateOptions
        {
            InstallDir = install,
            ProcessPath = Path.Combine(install, "MelveLia.Voice.App.exe"),
            CreateHandler = () => feed,
            UpdatesRoot = Path.Combine(_root, "updates"),
            Floor = floor,
            LocalCommit = "1.0.4+fedcba9876543210",
            LocalBuiltAt = Local,
            AutoUpdate = () => true,
            PinnedPublicKeys = AppUpdateSignature.Pin([Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo())]),
            StartProcess = started.Add,
            RetryDelay = _ => TimeSpan.Zero,
        });
        return (service, started, floor);
    }

    [Fact]
    public async Task NewerBuildIsFetchedInRangesVerifiedStagedAndHandedToTheUpdater()
    {
        // One hour ago is newer than the running build and not in the future.
        var builtAt = DateTimeOffset.UtcNow.AddHours(-1);
        var feed = new Feed(Manifest(builtAt), _setup);
        var (service, started, floor) = Service(feed);
        using (service)
        {
            await service.CheckNowAsync();

            Assert.True(service.UpdateReady, service.StatusText);
            Assert.Equal([0L, AppUpdateClient.SetupChunkBytes], feed.Ranges.Select(r => r!.Ranges.Single().From!.Value));
            var staged = Path.Combine(_root, "updates", AppUpdateClient.SetupLeaf);
            Assert.Equal(_setup, File.ReadAllBytes(staged));

            Assert.True(service.TryStartApply());
            var args = started.Single().ArgumentList;
            // The updater runs from its copy in updates, not from the install directory.
            Assert.Equal(Path.Combine(_root, "updates", "MelveLia.Voice.Updater.exe"), started[0].FileName);
            Assert.Equal(staged, args[args.IndexOf("--setup") + 1]);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(_setup)), args[args.IndexOf("--sha256") + 1]);
            // The updater receives this process's id in --wait-pid.
            Assert.Equal(Environment.ProcessId.ToString(), args[args.IndexOf("--wait-pid") + 1]);
            // Starting the apply raises the floor to the manifest's build time, compared to the
            // second.
            Assert.Equal(builtAt.ToUnixTimeSeconds(), floor.Current!.Value.ToUnixTimeSeconds());
            Assert.Contains("apply started", File.ReadAllText(VoicePaths.UpdateLogFile));
        }
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("older")]
    [InlineData("future")]
    [InlineData("size")]
    [InlineData("hash")]
    public async Task RefusedReleaseIsNeitherStagedNorApplied(string fault)
    {
        // "older" is a day before the running build, "future" three days ahead, and the default
        // case states a size one byte over MaxSetupBytes.
        var feed = new Feed(fault switch
        {
            "signature" => Manifest(DateTimeOffset.UtcNow, tamper: true),
            "older" => Manifest(Local.AddDays(-1)),
            "future" => Manifest(DateTimeOffset.UtcNow.AddDays(3)),
            "hash" => Manifest(DateTimeOffset.UtcNow, other: [1, 2, 3]),
            _ => Manifest(DateTimeOffset.UtcNow, size: AppUpdateClient.MaxSetupBytes + 1),
        }, _setup);
        var (service, started, _) = Service(feed);
        using (service)
        {
            await service.CheckNowAsync();
            Assert.False(service.UpdateReady);
            // Only a manifest that passes is worth a download; bytes that fail their hash are dropped.
            Assert.Equal(fault == "hash", feed.Ranges.Count > 0);
            Assert.False(File.Exists(Path.Combine(_root, "updates", AppUpdateClient.SetupLeaf)));
            // A failed download leaves no partial .part file anywhere under the root.
            Assert.Empty(Directory.GetFiles(_root, "*.part", SearchOption.AllDirectories));
            Assert.False(service.TryStartApply());
            Assert.Empty(started);
        }
    }
}
