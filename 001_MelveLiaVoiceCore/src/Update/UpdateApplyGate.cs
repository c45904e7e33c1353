using System.Globalization;
using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Core.Update;

/// <summary>
/// When an auto-update that is staged and ready may restart the app. The app asks it on every
/// ready signal, busy edge and one-second tick, and shows, hides or applies as it answers.
/// </summary>
/// <remarks>
/// A countdown of <see cref="Countdown"/> runs while the session is idle; dictation cancels it
/// (<see cref="UpdatePromptAction.WaitForIdle"/>) and the next idle moment starts it afresh, so
/// the restart never lands mid-sentence and the warning is always the whole countdown. A
/// postpone holds off for <see cref="PostponeFor"/> and is kept in
/// <see cref="VoicePaths.UpdatePostponeFile"/>, so restarting the app does not bring it back
/// sooner. Driven from the UI thread only.
/// </remarks>
public sealed class UpdateApplyGate
{
    public static readonly TimeSpan Countdown = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan PostponeFor = TimeSpan.FromHours(1);

    private readonly string _postponeFile;
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset? _postponedUntil;
    private DateTimeOffset? _deadline;
    private bool _accepted;

    public UpdateApplyGate() : this(VoicePaths.UpdatePostponeFile, () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>Test seam: where the postpone is kept and what time it is.</summary>
    internal UpdateApplyGate(string postponeFile, Func<DateTimeOffset> now)
    {
        _postponeFile = postponeFile;
        _now = now;
        try
        {
            if (File.Exists(postponeFile))
                _postponedUntil = AppUpdateClient.ParseBuiltAt(File.ReadAllText(postponeFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public bool IsArmed { get; private set; }

    public bool IsCountingDown => IsArmed && _deadline is not null;

    /// <summary>Whole seconds left, rounded up; the full countdown when none is running.</summary>
    public int RemainingSeconds => _deadline is { } d
        ? Math.Max(0, (int)Math.Ceiling((d - _now()).TotalSeconds))
        : (int)Countdown.TotalSeconds;

    /// <summary>A staged update is ready: start answering ticks.</summary>
    public UpdatePromptAction Arm(bool busy)
    {
        IsArmed = true;
        return Tick(busy);
    }

    public UpdatePromptAction Tick(bool busy)
    {
        if (!IsArmed) return UpdatePromptAction.None;
        if (_accepted) return UpdatePromptAction.ApplyNow;
        var now = _now();
        if (_postponedUntil is { } until && now < until)
        {
            _deadline = null;
            return UpdatePromptAction.None;
        }
        if (busy)
        {
            _deadline = null;
            return UpdatePromptAction.WaitForIdle;
        }
        _deadline ??= now + Countdown;
        return now >= _deadline ? UpdatePromptAction.ApplyNow : UpdatePromptAction.ShowCountdown;
    }

    /// <summary>The session started or stopped working; answered as a tick at once.</summary>
    public UpdatePromptAction OnBusyChanged(bool busy) => Tick(busy);

    /// <summary>Another build was staged: its countdown starts from the top.</summary>
    public void ResetForNewUpdate()
    {
        _deadline = null;
        _accepted = false;
    }

    /// <summary>The person chose to update now; a postpone they set earlier no longer holds.</summary>
    public void AcceptNow()
    {
        _accepted = true;
        SetPostpone(null);
    }

    public void Postpone()
    {
        _deadline = null;
        SetPostpone(_now() + PostponeFor);
    }

    public void Disarm()
    {
        IsArmed = false;
        _deadline = null;
        _accepted = false;
    }

    private void SetPostpone(DateTimeOffset? until)
    {
        _postponedUntil = until;
        try
        {
            if (until is { } u)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_postponeFile)!);
                File.WriteAllText(_postponeFile, u.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            }
            else if (File.Exists(_postponeFile))
            {
                File.Delete(_postponeFile);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateLog.Write("postpone not kept: " + ex.GetType().Name + " " + ex.Message);
        }
    }
}
