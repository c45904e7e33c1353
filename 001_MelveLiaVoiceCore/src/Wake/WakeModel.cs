using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// The wake-word listener's model files, among them the voice-activity model that file
/// transcription also uses to find speech. They live under the models folder, apart from the
/// speech engines, so the Models screen never lists them.
/// </summary>
public static partial class WakeModel
{
    public static string PathOf(string file) => Path.Combine(VoicePaths.ModelsRoot, "wake", file);
}
