using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelveLia.Voice.Core.Transcribe;

/// <summary>
/// How far a file transcription has gotten, for the window that shows it.
/// </summary>
/// <param name="Fraction">
/// How far through the file the transcription has gotten, 0 to 1, or
/// <c>null</c> where that is not known.
/// </param>
/// <param name="Paused">
/// Whether the work is paused while the user talks.
/// </param>
/// <param name="Step">
/// What the pass is doing now, so the window can name it.
/// </param>
/// <param name="Left">
/// How long the pass looks like taking from here, or <c>null</c> where
/// that is not known.
/// </param>
public readonly record struct TranscribeProgress(double? Fraction, bool Paused,
	TranscribeStep Step = TranscribeStep.Reading, TimeSpan? Left = null)
{
    /// <summary>
    /// The status line shown in the window: the step, followed by the
    /// time left where it is known, or that the work is paused.
    /// </summary>
    public string Words()
    {
        // Paused wins over step and time left, so a paused pass always shows the same line
        // whatever else it carries.
        if (this.Paused)
        {
            return "Paused while you talk";
        }

        // Any step not named here, Reading included, falls to the reading line.
        string word = this.Step switch
        {
            TranscribeStep.Speakers => "Finding who’s speaking…",
            TranscribeStep.Transcribing => "Transcribing…",
            _ => "Reading the file…",
        };

        // A null time left shows the step alone, with no separator.
        if (this.Left is not { } left)
        {
            return word;
        }

        return $"{word} · {LeftWords(left)}";
    }

    /// <summary>
    /// Every shape the status line can take, one per step with and
    /// without a time left, and the paused one.
    /// </summary>
    public static IReadOnlyList<string> Shapes { get; } =
    [
        .. Enum.GetValues<TranscribeStep>().SelectMany(step =>
                new TimeSpan?[] { null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(888) }
                    .Select(left => new TranscribeProgress(0, false, step, left).Words())),
        new TranscribeProgress(0, true).Words(),
    ];

    /// <summary>
    /// Under 60 seconds gives a fixed phrase; otherwise minutes round half away from zero, so 90
    /// seconds reads "About 2 min left" and 888 minutes "About 888 min left".
    /// </summary>
    internal static string LeftWords(TimeSpan left) => left.TotalSeconds < 60
        ? "Less than a minute left"
        : "About " + Math.Round(left.TotalMinutes,
            MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + " min left";
}
