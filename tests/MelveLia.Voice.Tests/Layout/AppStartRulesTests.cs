/*
 * Feeds plain values to start-up helpers, so no real window, taskbar or browser is involved;
 * rectangles are given as left, top, right, bottom.
 */
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Capture;

namespace MelveLia.Voice.Tests;

/// <summary>The rules the app's start leans on: one running copy, the tray menu, the pill by the
/// tray, and the link the capture toast opens.</summary>
public class AppStartRulesTests
{
    [Theory]
    [InlineData(new[] { "C:\\app.exe" }, true, false)]
    [InlineData(new[] { "--autostart" }, false, false)]
    [InlineData(new[] { "/AUTOSTART" }, false, false)]
    [InlineData(new[] { "--theme-restart" }, true, true)]
    public void ASecondLaunchShowsTheRunningCopyUnlessItCameAtSignIn(string[] args, bool signal, bool themeRestart)
    {
        // Only the autostart flag, in either spelling and any case, keeps a second launch quiet;
        // the theme-restart flag still signals and is also recognised as a theme restart.
        Assert.Equal(signal, RelaunchPolicy.ShouldSignalRunningInstance(args));
        Assert.Equal(themeRestart, RelaunchPolicy.IsThemeRestart(args));
    }

    [Fact]
    public void TheTrayMenuSwitchesTheOverlayAndOffersARestartOnlyForAReadyUpdate()
    {
        var idle = new AppMenuState(OverlayShown: true, HotkeysPaused: false, SessionIdle: true, UpdateReady: false, HasLastTranscript: false);
        var tray = AppMenu.Items(AppMenuSurface.Tray, idle);
        // On the tray the overlay item is a checked toggle while the overlay is shown; there is no
        // restart item without a ready update, and Copy last is disabled when there is no
        // transcript.
        Assert.Contains(tray, e => e.Id == AppMenuItemId.Overlay && e.IsToggle && e.IsChecked);
        Assert.DoesNotContain(tray, e => e.Id == AppMenuItemId.RestartToUpdate);
        Assert.False(tray.Single(e => e.Id == AppMenuItemId.CopyLast).IsEnabled);
        Assert.Equal(AppMenuItemId.Exit, tray[^1].Id);

        // A running session disables pausing hotkeys, and a ready update puts the restart item
        // just before the last one; on the overlay's own menu the overlay item is no toggle.
        var busy = AppMenu.Items(AppMenuSurface.Overlay, idle with { SessionIdle = false, UpdateReady = true });
        Assert.False(busy.Single(e => e.Id == AppMenuItemId.Overlay).IsToggle);
        Assert.False(busy.Single(e => e.Id == AppMenuItemId.PauseHotkeys).IsEnabled);
        Assert.Equal(AppMenuItemId.RestartToUpdate, busy[^2].Id);
    }

    [Fact]
    public void ThePillDocksBesideTheOverflowButtonOfABottomTray()
    {
        var kids = new[]
        {
            new OverlayTrayChild("ToolbarWindow32", 1500, 1040, 1690, 1080),
            new OverlayTrayChild("Button", 1700, 1044, 1724, 1076),
            new OverlayTrayChild("Button", 1400, 1040, 1600, 1080), // too wide to be the button
        };
        var edge = OverlayTrayDock.InferEdge(0, 1040, 1920, 1080);
        // The edge is Bottom for a wide, short rectangle; of the children, only the 24 px wide
        // button is taken as the overflow button.
        var anchor = OverlayTrayDock.PickOverflow(edge, kids)!.Value;
        Assert.Equal((TaskbarEdge.Bottom, 1700), (edge, anchor.Left));
        // The 32 px pill lands at x 1662, which is 38 px left of the button at 1700 (its width
        // plus 6), and at the button's top, 1044.
        Assert.Equal((1662, 1044), OverlayTrayDock.Place(32, 32, 0, 1040, 1920, 1080,
            anchor.Left, anchor.Top, anchor.Right, anchor.Bottom, edge));
    }

    [Theory]
    [InlineData(0, 0, 48, 1080, TaskbarEdge.Left)]
    [InlineData(1872, 0, 1920, 1080, TaskbarEdge.Right)]
    [InlineData(0, 0, 1920, 40, TaskbarEdge.Top)]
    public void TheTrayEdgeIsReadFromItsShape(int l, int t, int r, int b, TaskbarEdge edge) =>
        Assert.Equal(edge, OverlayTrayDock.InferEdge(l, t, r, b));

    /// <summary>
    /// When registered, the notif=open parameter is dropped and item and user move onto the app's
    /// task link; an unregistered app or user 0 keeps the web link, and a null URL gives an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("https://app.example/?notif=open&item=42&user=7", true, "web+melvelia://task?item=42&user=7")]
    [InlineData("https://app.example/?notif=open&item=42&user=7", false, "https://app.example/?notif=open&item=42&user=7")]
    [InlineData("https://app.example/?notif=open&item=42&user=0", true, "https://app.example/?notif=open&item=42&user=0")]
    [InlineData(null, true, "")]
    public void TheAddedToastOpensTheTaskInTheInstalledAppWhenItIsThere(string? url, bool registered, string link) =>
        Assert.Equal(link, PwaProtocolLink.ForToast(url, registered));
}
