/*
 * Tests the rewrite model downloader against an in-memory HTTP handler: resuming from a partial
 * file, checking each file's SHA-256, and re-checking files on disk before loading. Each test
 * installs the handler through HandlerForTests and removes it on disposal. The served weights can
 * be swapped to force a hash mismatch.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public class RewriteModelStoreTests : IDisposable
{
    /// <summary>
    /// Random weights make the expected hash meaningful. They are generated once and shared by
    /// every test in the class.
    /// </summary>
    private static readonly byte[] Weights = RandomNumberGenerator.GetBytes(300_000);
    private static readonly byte[] Config = "{\"model\":{}}"u8.ToArray();
    /// <summary>
    /// One entry per request: the Range header as text, or null when the whole file was asked for.
    /// </summary>
    private readonly List<string?> _ranges = [];
    private byte[] _served = Weights;

    public RewriteModelStoreTests()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-models").FullName);
        RewriteModelStore.HandlerForTests = () => new Server(this);
    }

    public void Dispose() => RewriteModelStore.HandlerForTests = null;

    /// <summary>Serves the two files, honouring a Range request as a server does.</summary>
    private sealed class Server(RewriteModelStoreTests test) : HttpMessageHandler
    {
        /// <summary>
        /// With a 100,000-byte part file the request asks for "bytes=100000-". The handler then
        /// answers 206 with the remaining 200,000 bytes and a Content-Range of
        /// 100000-299999/300000. Without a Range it returns 200 and the whole body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.RequestUri!.AbsolutePath.EndsWith("model.onnx") ? test._served : Config;
            var from = request.Headers.Range?.Ranges.Single().From ?? 0;
            test._ranges.Add(request.Headers.Range?.ToString());
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            { Content = new ByteArrayContent(body[(int)from..]) };
            if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// The hashes come from the exact bytes the handler serves, and ExpectedBytes is their summed
    /// length.
    /// </summary>
    private static readonly RewriteModel Model = new()
    {
        Id = "test-model", Title = "Test", SizeLabel = "0.3 MB", BaseUrl = "https://models.invalid/test/", Device = "cpu",
        Files = ["genai_config.json", "model.onnx"],
        Sha256 = new Dictionary<string, string>
        {
            ["genai_config.json"] = Convert.ToHexStringLower(SHA256.HashData(Config)),
            ["model.onnx"] = Convert.ToHexStringLower(SHA256.HashData(Weights)),
        },
        ExpectedBytes = Weights.Length + Config.Length,
    };

    private sealed class Reports : List<ModelDownloadProgress>, IProgress<ModelDownloadProgress>
    {
        public void Report(ModelDownloadProgress value) => Add(value);
    }

    [Fact]
    public async Task AModelDownloadsResumesVerifiesAndPassesTheLoadCheck()
    {
        Directory.CreateDirectory(RewriteModelStore.Dir(Model));
        // Seeds a part file with the first third of the weights, so the download has to resume.
        File.WriteAllBytes(RewriteModelStore.PartPath(Model, "model.onnx"), Weights[..100_000]);
        var reports = new Reports();
        await RewriteModelStore.DownloadAsync(Model, reports, CancellationToken.None);

        Assert.True(RewriteModelStore.IsReady(Model));
        Assert.Equal(Weights, File.ReadAllBytes(RewriteModelStore.FilePath(Model, "model.onnx")));
        // The config is fetched whole, then the weights resume from byte 100,000.
        Assert.Equal([null, "bytes=100000-"], _ranges);
        Assert.True(RewriteModelStore.CheckBeforeLoad(Model));
        Assert.Contains(reports, r => r is { Status: "complete", FileName: "model.onnx", TotalBytes: 300_000, ModelTotalBytes: > 0 });
    }

    [Fact]
    public async Task AFileFailingItsHashIsRefusedAndLeavesNothing()
    {
        _served = RandomNumberGenerator.GetBytes(300_000);
        await Assert.ThrowsAsync<AsrHashMismatchException>(() => RewriteModelStore.DownloadAsync(Model, null, CancellationToken.None));
        // After a mismatch, neither the finished file nor its part file is left.
        Assert.False(RewriteModelStore.IsPresent(Model, "model.onnx"));
        Assert.False(File.Exists(RewriteModelStore.PartPath(Model, "model.onnx")));
    }

    [Fact]
    public async Task AFileChangedOnDiskFailsTheLoadCheckAndIsRemoved()
    {
        await RewriteModelStore.DownloadAsync(Model, null, CancellationToken.None);
        var path = RewriteModelStore.FilePath(Model, "model.onnx");
        // Reversing the bytes keeps the length but changes the hash, so the load check fails and
        // deletes the file.
        File.WriteAllBytes(path, _served.Reverse().ToArray());
        Assert.False(RewriteModelStore.CheckBeforeLoad(Model));
        Assert.False(File.Exists(path));
        Assert.False(RewriteModelStore.IsReady(Model));
    }
}
