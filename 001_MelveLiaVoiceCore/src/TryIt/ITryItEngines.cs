using MelveLia.Voice.Core.Text;

namespace MelveLia.Voice.Core.TryIt;

/// <summary>
/// The engine work Try it asks of the app.
/// </summary>
/// <remarks>
/// Takes the model's id and returns this platform's concrete engine as the platform-neutral
/// <see cref="ILocalRewriter"/>.
/// </remarks>
public interface ITryItEngines
{
    /// <summary>
    /// Downloads the model if it is missing and warms it.
    /// </summary>
    Task PrepareAsync(string modelId, CancellationToken cancellationToken);

    /// <summary>
    /// The samples must be 16 kHz mono, and the model is named by id just as in PrepareAsync.
    /// </summary>
    Task<string> TranscribeAsync(string modelId, float[] samples16kHzMono, CancellationToken cancellationToken);

    /// <summary>
    /// The rewriter a Settings device is reaching, cast to the platform-neutral contract
    /// this project holds them behind, or null.
    /// </summary>
    ILocalRewriter? Rewriter(TryItRewrite device);
}
