/*
 * Hides app windows or, when the policy forbids hiding, parks them at the policy's retreat
 * position and size, then puts them back later. Two static collections keyed by AppWindow id hold
 * the shared state. Saved stores each window's position, size and switcher flag, captured before
 * it is hidden or parked. Retreated marks windows that are currently parked. HideOrRetreat asks
 * XamlLifetimePolicy.CanHide whether hiding is allowed, based on whether any other app window is
 * visible. Restore then consumes the snapshot, so it is meaningful only after a HideOrRetreat.
 */
using MelveLia.Voice.App.Views;
using MelveLia.Voice.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace MelveLia.Voice.App.Win32;

internal static class XamlLifetime
{
    /// <summary>
    /// Each entry is overwritten on every Save and removed only by Restore.
    /// </summary>
    private static readonly Dictionary<ulong, (PointInt32 Position, SizeInt32 Size, bool IsShownInSwitchers)> Saved = new();
    /// <summary>
    /// An id is added when its window is parked and removed by ClearRetreat or Restore.
    /// </summary>
    private static readonly HashSet<ulong> Retreated = new();

    /// <summary>
    /// Checks the overlay, dashboard, download and tray menu windows other than self. Any exception
    /// answers false, the same as "none visible".
    /// </summary>
    internal static bool AnotherVisible(AppWindow self)
    {
        try
        {
            var app = App.Current;
            return IsShownOther(app.Overlay?.AppWindow, self)
                || IsShownOther(app.Dashboard?.AppWindow, self)
                || IsShownOther(app.Download?.AppWindow, self)
                || IsShownOther(app.TrayMenu?.AppWindow, self);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static bool IsRetreated(AppWindow? window)
    {
        if (window is null)
        {
            return false;
        }

        try
        {
            // A window also counts as retreated if its position alone satisfies the policy check,
            // even when it is not in the set.
            if (Retreated.Contains(window.Id.Value))
            {
                return true;
            }

            var position = window.Position;
            return XamlLifetimePolicy.IsRetreated(position.X, position.Y);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the hide path ran. It returns false if the window was already
    /// retreated or if it was parked now, including when parking threw.
    /// </summary>
    internal static bool HideOrRetreat(Window window, string tag, bool minimizeIfHiding = false)
    {
        var appWindow = window.AppWindow;
        // This early return comes before Save, so a parked window's retreat geometry never
        // overwrites its real snapshot.
        if (IsRetreated(appWindow))
        {
            return false;
        }

        Save(appWindow);
        if (XamlLifetimePolicy.CanHide(AnotherVisible(appWindow)))
        {
            try
            {
                // Minimizing is optional and applies only to windows with an overlapped presenter.
                // It happens before Hide.
                if (minimizeIfHiding && appWindow.Presenter is OverlappedPresenter presenter)
                {
                    presenter.Minimize();
                }

                appWindow.Hide();
                VoiceLog.Write(tag + " hide");
            }
            catch (Exception ex)
            {
                VoiceLog.Write(tag + " hide", ex);
            }

            // True is returned even when Hide threw, because that exception is only logged.
            return true;
        }

        try
        {
            // While parked, the window is kept out of task switchers, shown without activation and
            // recorded in Retreated.
            appWindow.IsShownInSwitchers = false;
            appWindow.Move(new PointInt32(XamlLifetimePolicy.RetreatX, XamlLifetimePolicy.RetreatY));
            appWindow.Resize(new SizeInt32(XamlLifetimePolicy.RetreatWidth, XamlLifetimePolicy.RetreatHeight));
            if (!appWindow.IsVisible)
            {
                appWindow.Show(false);
            }

            _ = Retreated.Add(appWindow.Id.Value);
            VoiceLog.Write(tag + " retreat");
        }
        catch (Exception ex)
        {
            VoiceLog.Write(tag + " retreat", ex);
        }

        return false;
    }

    /// <summary>
    /// Only the retreat flag is dropped. Any saved snapshot stays, so a later Restore still applies
    /// it.
    /// </summary>
    internal static void ClearRetreat(AppWindow appWindow)
    {
        try
        {
            _ = Retreated.Remove(appWindow.Id.Value);
        }
        catch (Exception)
        {
        }
    }

    internal static void Restore(Window window)
    {
        var appWindow = window.AppWindow;
        var id = appWindow.Id.Value;
        // The flag is cleared even when there is no snapshot to restore.
        _ = Retreated.Remove(id);
        if (!Saved.Remove(id, out var snapshot))
        {
            return;
        }

        // A snapshot taken at the retreat spot, or one at most 1 pixel wide or high (such as
        // 1×300), is discarded without moving the window.
        if (XamlLifetimePolicy.IsRetreated(snapshot.Position.X, snapshot.Position.Y)
            || snapshot.Size.Width <= 1
            || snapshot.Size.Height <= 1)
        {
            return;
        }

        try
        {
            appWindow.Move(snapshot.Position);
            appWindow.Resize(snapshot.Size);
            appWindow.IsShownInSwitchers = snapshot.IsShownInSwitchers;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("xaml restore", ex);
        }
    }

    private static void Save(AppWindow appWindow)
    {
        try
        {
            // Failures are ignored, which leaves any earlier snapshot for this id in place.
            Saved[appWindow.Id.Value] = (appWindow.Position, appWindow.Size, appWindow.IsShownInSwitchers);
        }
        catch (Exception)
        {
        }
    }

    private static bool IsShownOther(AppWindow? candidate, AppWindow self)
    {
        if (candidate is null)
        {
            return false;
        }

        try
        {
            // Comparing ids keeps the asking window from counting itself as visible.
            return candidate.Id.Value != self.Id.Value && candidate.IsVisible;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
