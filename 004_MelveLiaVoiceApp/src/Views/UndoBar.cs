using MelveLia.Voice.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace MelveLia.Voice.App.Views;

// The single, app-wide confirmation bar. Deletions raise it with an Undo button,
// and Settings reports saves through it as a plain notice, so the window never
// carries two bars that look alike and disappear differently.
//
// It animates by hand, fading the bar and lifting it through a translation that
// lives on the bar itself, because InfoBar only ever opens and closes instantly.
sealed class UndoBar
{
    /// <summary>
    /// The countdown decides whether the bar should keep waiting; the timer only fires the
    /// dismissal once that wait runs out.
    /// </summary>
    readonly UndoCountdown _countdown = new();
    readonly InfoBar _bar;
    readonly Control _list;
    readonly Thickness _listPadding;
    /// <summary>
    /// One tick is the whole undo window, so the timer is stopped and restarted rather than
    /// counting down in steps.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = UndoCountdown.Window };
    readonly TranslateTransform _lift = new();
    Action? _undo;
    readonly Button _button;
    readonly string _undoName;
    bool _leaving;
    /// <summary>
    /// Generation counter for animations: only the run whose number still matches may finish and
    /// run its completion action.
    /// </summary>
    int _motion;

    public UndoBar(InfoBar bar, Control list, string undoName = "Undo delete")
    {
        _bar = bar;
        _list = list;
        // Kept so every inset is computed from the list's own padding, never added on top of an
        // earlier inset.
        _listPadding = list.Padding;
        _undoName = undoName;

        _button = new Button
        {
            Content = "Undo",
            Style = (Style)Application.Current.Resources["NoticeActionButtonStyle"],
        };
        AutomationProperties.SetName(_button, undoName);
        _button.Click += (_, _) => Undo();
        _bar.ActionButton = _button;
        // The lift lives on the bar, not on a transform set afterwards, so the
        // bar animates from the position it is laid out at.
        _bar.RenderTransform = _lift;
        // A notice belongs to the surface it is raised over, not the shell's
        // current theme, so the bar stays dark.
        _bar.RequestedTheme = ElementTheme.Dark;

        _bar.Closing += (_, e) =>
        {
            // Closes for any other reason go through unchanged; only the close button is rerouted
            // through the animation.
            if (e.Reason != InfoBarCloseReason.CloseButton) return;

            // The close button takes the same animated way out as the countdown.
            e.Cancel = true;
            // Posted rather than run inline, so the slide-out starts after the Closing event has
            // returned with the close cancelled.
            UiQueue.Post(_bar.DispatcherQueue, () => Dismiss(true));
        };
        _bar.Closed += (_, _) =>
        {
            _timer.Stop();
            // Also runs after an instant close, so the countdown and undo action are cleared
            // however the bar was closed.
            _countdown.Close();
            _undo = null;
            Inset();
        };

        _bar.SizeChanged += (_, _) => Inset();
        _bar.PointerEntered += (_, _) =>
        {
            _countdown.Hover(true);
            Hold();
        };
        // Leaving restarts the full window only when the countdown reports it should run again,
        // for example not while focus is still inside.
        _bar.PointerExited += (_, _) => Resume(_countdown.Hover(false));
        _bar.PointerCanceled += (_, _) => Resume(_countdown.Hover(false));
        _bar.GotFocus += (_, _) =>
        {
            _countdown.Focus(true);
            Hold();
        };
        // Focus can move from one child of the bar to another; the countdown is told whether focus
        // is still inside rather than simply that it left.
        _bar.LostFocus += (_, _) => Resume(_countdown.Focus(FocusIsInside()));
        _timer.Tick += (_, _) => Dismiss(true);
    }

    // The undo button's own label and accessible name. It defaults to Undo;
    // the view that raises the bar may say what the button actually does.
    public void Show(string message, Action undo, string? undoName = null,
        string verb = "Undo")
    {
        _button.Content = verb;
        _button.Visibility = Visibility.Visible;
        _undo = undo;
        AutomationProperties.SetName(_button, undoName ?? _undoName);
        _bar.Title = "";
        _bar.Message = message;
        Arrive();
        Inset();
        _countdown.Open();
        _timer.Stop();
        // The timer runs only while the countdown says so, so a bar raised while pointed at or
        // focused stays held.
        if (_countdown.Running) _timer.Start();
    }

    // Settings reports saves and reverts through this bar too, so its feedback and
    // an undo notice cannot drift apart. A notice is the same acknowledgment with
    // nothing to undo, so it gets no button rather than a dead one.
    public void ShowNotice(string message)
    {
        _button.Visibility = Visibility.Collapsed;
        _undo = null;
        _bar.Title = "";
        _bar.Message = message;
        Arrive();
        Inset();
        _countdown.Open();
        _timer.Stop();
        if (_countdown.Running) _timer.Start();
    }

    // Ends the countdown and closes the bar, sliding it away unless told not to.
    public void Dismiss(bool animate = true)
    {
        _timer.Stop();
        _countdown.Close();
        _undo = null;
        if (animate) Leave(); else Close();
    }

    // Opening fades the bar in while it rises from below, so it always arrives the
    // same way. A bar that is still leaving turns back instead.
    void Arrive()
    {
        // A bar already open and settled is left where it is; only a closed or leaving bar
        // animates in.
        if (_bar.IsOpen && !_leaving) return;

        var (dur, lift) = Motion.Notice(SystemMotion.AnimationsEnabled);
        _leaving = false;
        _bar.IsHitTestVisible = true;
        if (!_bar.IsOpen)
        {
            // Starting values for a fresh arrival; a bar that is turning back animates from
            // wherever its exit left it.
            _bar.Opacity = 0;
            _lift.Y = lift;
            _bar.IsOpen = true;
        }
        Animate(1, 0, dur, null);
    }

    // Closing slides the bar out the way it came in, and releases the list's inset
    // only once the bar is gone. `_leaving` keeps a second close from restarting
    // the motion.
    void Leave()
    {
        if (!_bar.IsOpen || _leaving) return;

        var (dur, lift) = Motion.Notice(SystemMotion.AnimationsEnabled);
        _leaving = true;
        // While leaving, the bar no longer takes clicks, so its Undo cannot fire on a bar that is
        // already going.
        _bar.IsHitTestVisible = false;
        Animate(0, lift, dur, Close);
    }

    void Close()
    {
        // Bumping the generation makes any animation still running drop its completion, so it
        // cannot reopen or move the closed bar.
        _motion++;
        _leaving = false;
        _bar.IsOpen = false;
        // Reset so the next arrival sets its own starting values from a known state.
        _bar.Opacity = 1;
        _lift.Y = 0;
        Inset();
    }

    void Animate(double opacity, double lift, TimeSpan duration, Action? done)
    {
        // Each run takes a new generation. On completion the current run writes
        // its end values as local values and stops, so the Storyboard does not
        // keep holding them; a run another has since replaced only stops, and its
        // completion action is dropped.
        var generation = ++_motion;
        var story = new Storyboard();
        story.Children.Add(Track(_bar, "Opacity", opacity, duration));
        story.Children.Add(Track(_lift, "Y", lift, duration));
        story.Completed += (_, _) =>
        {
            if (generation == _motion)
            {
                _bar.Opacity = opacity;
                _lift.Y = lift;
                story.Stop();
                done?.Invoke();
            }
            else
            {
                story.Stop();
            }
        };
        story.Begin();
    }

    // The curve's control points come from Core.Motion rather than WinUI's
    // default ease.
    static DoubleAnimationUsingKeyFrames Track(DependencyObject target, string property, double to, TimeSpan duration)
    {
        var (x1, y1, x2, y2) = Motion.Curve;
        var track = new DoubleAnimationUsingKeyFrames();
        track.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = KeyTime.FromTimeSpan(duration),
            Value = to,
            KeySpline = new KeySpline { ControlPoint1 = new Point(x1, y1), ControlPoint2 = new Point(x2, y2) },
        });
        Storyboard.SetTarget(track, target);
        Storyboard.SetTargetProperty(track, property);
        return track;
    }

    // While the bar is open the list gets extra bottom padding for the bar's
    // height and margins, so its last rows can scroll clear of the bar.
    void Inset()
    {
        var pad = _listPadding;
        // Example: a 48 px bar with 12 px margins above and below adds 72 px to the list's
        // original bottom padding.
        if (_bar.IsOpen) pad.Bottom += _bar.ActualHeight + _bar.Margin.Bottom + _bar.Margin.Top;
        _list.Padding = pad;
    }

    void Hold()
    {
        // Stops the timer only if the countdown has paused; otherwise the running window is left
        // alone.
        if (!_countdown.Running) _timer.Stop();
    }

    void Resume(bool restart)
    {
        if (!restart) return;
        _timer.Stop();
        _timer.Start();
    }

    bool FocusIsInside()
    {
        if (_bar.XamlRoot is null) return false;

        // Walks up from the focused element; reaching the bar itself means focus is somewhere
        // inside it.
        for (var node = FocusManager.GetFocusedElement(_bar.XamlRoot) as DependencyObject;
            node is not null;
            node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, _bar)) return true;
        }

        return false;
    }

    // Dismiss first, then run the undo in a guard, so a throw is logged instead of
    // crashing the app.
    void Undo()
    {
        // Taken before Dismiss, because Dismiss clears the stored action.
        var undo = _undo;
        Dismiss();
        try { undo?.Invoke(); }
        catch (Exception exception) { VoiceLog.Write("undo delete", exception); }
    }
}
