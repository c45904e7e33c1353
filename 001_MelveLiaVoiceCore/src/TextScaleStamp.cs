using System;

namespace MelveLia.Voice.Core;

/// <summary>
/// Decides whether a window's token sync needs one more pass, given the text scale it
/// published when it was built.
///
/// This is the state each window keeps about its own last pass, and <see cref="Returned"/> is
/// the one question that state answers.
/// </summary>
public sealed class TextScaleStamp
{
    private double _shown;

    public TextScaleStamp(double scale) => _shown = scale;

    /// <summary>
    /// Records a scale without asking whether it changed.
    /// </summary>
    public void Left(double scale) => _shown = scale;

    /// <summary>
    /// True when the scale moved since the last pass, and records that pass as done. False
    /// again afterward for the same scale.
    ///
    /// Tolerant rather than exact: a difference under 0.001 counts as no change.
    /// </summary>
    public bool Returned(double scale)
    {
        // Moving from 1.0 to 1.0005 counts as unchanged, while 1.0 to 1.001 counts as changed. The
        // new scale is recorded either way.
        var changed = Math.Abs(scale - _shown) >= 0.001;
        _shown = scale;
        return changed;
    }
}
