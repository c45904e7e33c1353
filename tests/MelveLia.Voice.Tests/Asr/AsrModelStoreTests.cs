/*
 * Exercises the speech-model download against an in-memory HTTP handler that serves four random
 * files by name, honours Range on demand and can drop one file's first response partway. Each test
 * points VoicePaths at a fresh temp folder and installs the handler through
 * AsrModelStore.HandlerForTests, and Dispose clears both. Model() pins each file to the SHA-256 of
 * its random bytes, so a resumed or reused part only passes if its bytes join up exactly. Progress
 * wording, byte formatting and failure messages are checked as pure functions alongside the
 * downloads.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Tests;

[Collection("VoicePaths")]
public sealed class AsrModelStoreTests : IDisposable
{
    /// <summary>
    /// Contents are random on every run, so only a byte-exact download matches the pins. The
    /// encoder is larger than ModelServer.CutAt (81,920), so a cut on it lands mid-file; the four
    /// sizes sum to 201,200 bytes.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new()
    {
        ["tokens.txt"] = RandomNumberGenerator.GetBytes(300),
        ["decoder.onnx"] = RandomNumberGenerator.GetBytes(500),
        ["joiner.onnx"] = RandomNumberGenerator.GetBytes(400),
        ["encoder.onnx"] = RandomNumberGenerator.GetBytes(200_000),
    };
    private readonly ModelServer _server;

    public AsrModelStoreTests()
    {
        VoicePaths.SetRootForTests(Directory.CreateTempSubdirectory("voice-asr").FullName);
        _server = new ModelServer(_files);
        // The factory hands back the same server every time, so CutFile, HonourRange and the
        // request log carry across both download attempts in a test.
        AsrModelStore.HandlerForTests = () => _server;
    }

    public void Dispose()
    {
        AsrModelStore.HandlerForTests = null;
        VoicePaths.SetRootForTests(null);
    }

    [Fact]
    public async Task DownloadCutShortFailsOfflineThenResumesFromThePartAndCompletes()
    {
        var model = Model();
        var phases = new List<AsrDownloadPhase>();
        // Appends and the final read take the same lock on the list; the phase is read from Status
        // at each event.
        EventHandler record = (_, _) => { lock (phases) phases.Add(AsrDownload.Status.Phase); };
        AsrDownload.Changed += record;
        try
        {
            // One-shot: the first encoder response ends after CutAt bytes with ResponseEnded,
            // which the store reports as Offline, leaving an encoder part behind.
            _server.CutFile = "encoder.onnx";
            await AsrDownload.StartAsync(model);
            var failed = AsrDownload.Status;
            Assert.Equal(AsrDownloadPhase.Failed, failed.Phase);
            Assert.Equal(ModelDownloadError.Message(ModelDownloadErrorKind.Offline), failed.Error);
            Assert.True(AsrModelStore.HasPartial(model));
            Assert.False(AsrModelStore.IsReady(model.Id));

            // Nothing is cut this time, so the store has to pick the encoder up from its part.
            await AsrDownload.StartAsync(model);
        }
        finally { AsrDownload.Changed -= record; }

        Assert.Equal(AsrDownloadPhase.Complete, AsrDownload.Status.Phase);
        Assert.True(AsrModelStore.IsReady(model));
        Assert.False(AsrModelStore.HasPartial(model));
        Assert.Equal(_files["encoder.onnx"], File.ReadAllBytes(AsrModelStore.FilePath(model, "encoder.onnx")));
        // The resumed request starts exactly at CutAt, and four requests from zero mean each file
        // was fetched from the start only once.
        Assert.Contains($"encoder.onnx:{ModelServer.CutAt}", _server.Requests);
        Assert.Equal(4, _server.Requests.Count(r => r.EndsWith(":0")));
        // Consecutive repeats collapse, e.g. D,D,D,F,D,C becomes D,F,D,C, so how often Changed
        // fires within one phase doesn't matter.
        lock (phases)
            Assert.Equal([AsrDownloadPhase.Downloading, AsrDownloadPhase.Failed, AsrDownloadPhase.Downloading, AsrDownloadPhase.Complete],
                phases.Where((p, i) => i == 0 || phases[i - 1] != p));
        Assert.Empty(ModelCheck.BeforeLoad(model.Id, AsrModelStore.Pinned(model)));
    }

    [Fact]
    public async Task FileFailingItsPinIsRefusedAndNothingOfItStays()
    {
        // The joiner's pin is 64 zeros, which its random bytes won't hash to, so only that file
        // fails verification.
        var model = Model(badPin: "joiner.onnx");
        await AsrDownload.StartAsync(model);
        Assert.Equal(AsrDownloadPhase.Failed, AsrDownload.Status.Phase);
        Assert.Equal(ModelDownloadError.Message(ModelDownloadErrorKind.Damaged), AsrDownload.Status.Error);
        // The decoder stays, the joiner goes along with its part, and the encoder is never
        // requested, so the run ends at the first bad file.
        Assert.True(AsrModelStore.IsPresent(model, "decoder.onnx"));
        Assert.False(AsrModelStore.IsPresent(model, "joiner.onnx"));
        Assert.False(File.Exists(AsrModelStore.FilePath(model, "joiner.onnx") + ".part"));
        Assert.DoesNotContain(_server.Requests, r => r.StartsWith("encoder.onnx"));
    }

    [Theory]
    [InlineData(50_000, false)]   // the server ignores Range: the part is written over, not added to
    [InlineData(200_000, true)]   // the part is already whole: the server answers 416 and the part is verified
    public async Task PartLeftByAnEarlierRunEndsVerified(int held, bool rangeHonoured)
    {
        var model = Model();
        Directory.CreateDirectory(AsrModelStore.Dir(model));
        File.WriteAllBytes(AsrModelStore.FilePath(model, "encoder.onnx") + ".part", _files["encoder.onnx"][..held]);
        // Ignoring Range makes the server resend from byte 0, so appending would double the first
        // 50,000 bytes; honouring it with 200,000 held makes from equal the length.
        _server.HonourRange = rangeHonoured;

        await AsrModelStore.DownloadAsync(model, null, CancellationToken.None);

        Assert.True(AsrModelStore.IsReady(model));
        Assert.Equal(_files["encoder.onnx"], File.ReadAllBytes(AsrModelStore.FilePath(model, "encoder.onnx")));
    }

    [Fact]
    public void ProgressOfOneFileReadsAsTheWholeModel()
    {
        var model = Model();
        Directory.CreateDirectory(AsrModelStore.Dir(model));
        // Only tokens.txt (300 bytes) is on disk, so it counts as received ahead of the decoder.
        File.WriteAllBytes(AsrModelStore.FilePath(model, "tokens.txt"), _files["tokens.txt"]);

        // The name in another case still resolves to the decoder, file 2 of 4; overall received is
        // 300 + 100 = 400, over the model's ExpectedBytes.
        var step = AsrProgress.ForFile(model, "DECODER.onnx", 100, 500, "downloading");

        Assert.Equal((2, 4), (step.FileNumber, step.FileCount));
        Assert.Equal(400, AsrProgress.OverallReceived(step));
        Assert.Equal(model.ExpectedBytes, AsrProgress.OverallTotal(step));
        var report = new ModelDownloadProgress { FileName = "decoder.onnx", BytesReceived = 250, TotalBytes = 500, Status = "downloading" };
        // Percent is received over total: 250 of 500 gives 50, and with no total it is null.
        Assert.Equal(50, AsrProgress.Percent(report));
        Assert.Equal("decoder.onnx · 250 B of 500 B", AsrProgress.FormatLine(report));
        Assert.Null(AsrProgress.Percent(new ModelDownloadProgress { FileName = "decoder.onnx", BytesReceived = 250 }));
        // LoadingEngine reads as 100, an empty FileName formats to an empty line, and 700 of 670
        // is capped at 100.
        Assert.Equal(100, AsrProgress.Percent(AsrProgress.LoadingEngine(model)));
        Assert.Equal("", AsrProgress.FormatLine(new ModelDownloadProgress { Status = "downloading" }));
        Assert.Equal(100, AsrProgress.Percent(new AsrDownloadStatus { ModelId = "m", BytesReceived = 700, TotalBytes = 670 }));
    }

    /// <summary>
    /// Units step by 1,000: 670,478,772 gives 670 MB (it would be 639 with 1,024), and gigabytes
    /// keep one decimal.
    /// </summary>
    [Theory]
    [InlineData(999, "999 B")]
    [InlineData(12_345, "12 KB")]
    [InlineData(670_478_772, "670 MB")]
    [InlineData(1_036_613_791, "1.0 GB")]
    public void BytesReadInTheCatalogsUnits(long bytes, string expected)
        => Assert.Equal(expected, AsrProgress.FormatBytes(bytes));

    /// <summary>
    /// An HTTP error with a status code reads as a server fault, one without a status or a cut-off
    /// body as offline, a hash mismatch as damage, and any other IOException as Other.
    /// </summary>
    public static TheoryData<Exception, ModelDownloadErrorKind> Failures => new()
    {
        { new HttpRequestException("503", null, HttpStatusCode.ServiceUnavailable), ModelDownloadErrorKind.Server },
        { new HttpRequestException("no route"), ModelDownloadErrorKind.Offline },
        { new HttpIOException(HttpRequestError.ResponseEnded), ModelDownloadErrorKind.Offline },
        { new AsrHashMismatchException("m", "f"), ModelDownloadErrorKind.Damaged },
        { new IOException("This model is not available for download yet."), ModelDownloadErrorKind.Other },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void FailureIsWordedByWhatWentWrong(Exception error, ModelDownloadErrorKind kind)
        => Assert.Equal(ModelDownloadError.Message(kind), ModelDownloadError.Describe(error, "670 MB"));

    /// <summary>
    /// An IOException with this HResult is worded with the size passed in; unchecked is needed
    /// because the value exceeds int.MaxValue.
    /// </summary>
    [Fact]
    public void FullDiskNamesTheSizeTheModelNeeds()
        => Assert.Contains("about 670 MB", ModelDownloadError.Describe(new IOException("full", unchecked((int)0x80070070)), "670 MB"));

    /// <summary>
    /// Each pin is the lowercase hex SHA-256 of the file, except badPin, which gets 64 zeros.
    /// </summary>
    private AsrModel Model(string? badPin = null) => new()
    {
        Id = "test-asr", Title = "Test", Chip = "Test", Detail = "", HistoryLabel = "Test", SizeLabel = "201 KB",
        Kind = AsrModelKind.NemoTransducer, FeatureDim = 80, HuggingFaceRepo = "test/asr", Revision = "r1",
        TokensFile = "tokens.txt", EncoderFile = "encoder.onnx", DecoderFile = "decoder.onnx", JoinerFile = "joiner.onnx",
        ExpectedBytes = _files.Values.Sum(f => (long)f.Length),
        Sha256 = _files.ToDictionary(f => f.Key, f => f.Key == badPin ? new string('0', 64) : Convert.ToHexStringLower(SHA256.HashData(f.Value))),
    };

    /// <summary>Serves the model's files by name, with Range; can cut one file's first answer short.</summary>
    private sealed class ModelServer(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        public const int CutAt = 81920;
        /// <summary>
        /// Cleared on first use, so only the first request for this file is cut.
        /// </summary>
        public string? CutFile;
        /// <summary>
        /// When false, any Range header is ignored and every answer is a 200 from byte 0.
        /// </summary>
        public bool HonourRange = true;
        /// <summary>
        /// Each entry is name:offset, the start byte served.
        /// </summary>
        public List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The file name is the last URI segment; an unknown name throws from the dictionary
            // lookup.
            var name = request.RequestUri!.Segments[^1];
            var body = files[name];
            var from = HonourRange ? (int)(request.Headers.Range?.Ranges.First().From ?? 0) : 0;
            lock (Requests) Requests.Add($"{name}:{from}");
            // A start at or past the end, such as a whole part resuming from 200,000, gets 416
            // with no content.
            if (from >= body.Length)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
            var rest = body[from..];
            Stream stream = new MemoryStream(rest);
            if (name == CutFile) { CutFile = null; stream = new CutStream(rest); }
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = new StreamContent(stream) };
            // Content-Length announces the whole remainder even for a cut stream, so the client
            // sees a short body rather than a clean end.
            response.Content.Headers.ContentLength = rest.Length;
            // A partial answer is 206 with Content-Range from that byte to the last, e.g. bytes
            // 81920-199999/200000.
            if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
            return Task.FromResult(response);
        }
    }

    /// <summary>A body whose connection drops after <see cref="ModelServer.CutAt"/> bytes.</summary>
    private sealed class CutStream(byte[] data) : MemoryStream(data, 0, ModelServer.CutAt)
    {
        /// <summary>
        /// When the truncated buffer runs out, the read that would return 0 throws ResponseEnded,
        /// as a dropped connection does.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => await base.ReadAsync(buffer, ct) is > 0 and var n ? n : throw new HttpIOException(HttpRequestError.ResponseEnded);
    }
}
