namespace MelveLia.Voice.Core.Packs;

public static partial class AppPackIpc
{
    /// <summary>
    /// Sends one fixed action. Play and Pause set the play status through the player's user
    /// message; every other action posts its command number as WM_COMMAND.
    /// </summary>
    public static bool Send(nint hwnd, AppPackAction action) => action switch
    {
        AppPackAction.Play => Deliver(hwnd, WmUser, PotSetPlayStatus, PotPlay) is not null,
        AppPackAction.Pause => Deliver(hwnd, WmUser, PotSetPlayStatus, PotPause) is not null,
        _ => CommandId(action) is { } id && Deliver(hwnd, WmCommand, (nuint)id, 0) is not null,
    };

    /// <summary>
    /// Moves the position by <paramref name="deltaMs"/> from where it is now, kept between the
    /// start and the end of the file, so "back ten minutes" near the start lands on the start.
    /// </summary>
    public static bool SeekRelative(nint hwnd, int deltaMs)
    {
        if (Deliver(hwnd, WmUser, PotGetCurrentTime, 0) is not { } now) return false;
        var total = Deliver(hwnd, WmUser, PotGetTotalTime, 0) ?? 0;
        var target = Math.Max(0, (long)now + deltaMs);
        if (total > 0) target = Math.Min(target, total);
        return Deliver(hwnd, WmUser, PotSetCurrentTime, (nint)target) is not null;
    }

    private static nint? Deliver(nint hwnd, uint msg, nuint wParam, nint lParam) =>
        SendOverride is { } send ? send(hwnd, msg, wParam, lParam) : NativeSend(hwnd, msg, wParam, lParam);
}
