/*
 * Drives the keyboard monitor through its hook-client interface with recording effects and timers.
 * It feeds the monitor marshalled low-level key records and checks the hotkey events it raises and
 * the effects it asks for. The Rig builds one monitor per test, with Ctrl+Alt+Win as the capture
 * chord and Ctrl+Alt+Enter as the confirm chord. Key returns whether the monitor swallowed the
 * key, and its time stamps let tests tell a hold from a double tap.
 */
using System.Runtime.InteropServices;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Tests;

public class KeyboardMonitorTests
{
    private const ushort VkF9 = HotkeyChord.VkF9;
    /// <summary>
    /// Every CaptureForeground call answers this one snapshot, so an event's Target can be compared
    /// with it.
    /// </summary>
    private static readonly FocusSnapshot Target = new(42, 43, 0, 0, 0, 0, 0);

    /// <summary>
    /// Records each requested effect as a string in call order; IsKeyDown reports every key as
    /// down.
    /// </summary>
    private sealed class Effects : IHookEffects
    {
        public readonly List<string> Calls = new();
        public void NeutralizeWinStart() => Calls.Add("neutralize");
        public void LiftModifiers() => Calls.Add("lift");
        public void ReplayShiftTab(ushort shift) => Calls.Add($"shift-tab {shift:X}");
        public FocusSnapshot? CaptureForeground() => Target;
        public bool IsKeyDown(ushort vk) => true;
    }

    /// <summary>
    /// Only tracks which timer ids run; delays are ignored and nothing fires by itself, so tests
    /// fire the hold timer with Tick.
    /// </summary>
    private sealed class Timers : IHookTimers
    {
        public readonly HashSet<int> Running = new();
        public void Start(int id, int ms) => Running.Add(id);
        public void Stop(int id) => Running.Remove(id);
    }

    private sealed class Rig
    {
        public readonly Effects Effects = new();
        public readonly Timers Timers = new();
        public readonly List<VoiceHotkeyEvent> Events = new();
        public readonly List<HotkeyChord> Captured = new();
        public readonly KeyboardMonitor Monitor;
        private IHookClient Client => Monitor;

        public Rig(HotkeyChord ptt = default, HotkeyChord toggle = default)
        {
            // An unset ptt falls back to the default push-to-talk chord, which is Ctrl+Win in
            // these tests; toggle stays unset unless given, and the next two arguments are always
            // passed unset.
            Monitor = new KeyboardMonitor(ptt.IsSet ? ptt : HotkeyChord.DefaultPushToTalk, toggle, default, default,
                HotkeyChord.Parse("Ctrl+Alt+Win"), HotkeyChord.Parse("Ctrl+Alt+Enter"), Effects, Timers);
            Monitor.Hotkey += (_, e) => Events.Add(e);
            Monitor.Captured += (_, c) => Captured.Add(c);
        }

        public bool Key(ushort vk, bool up, uint time = 0, uint flags = 0)
        {
            // 0x80 marks a release in the record's flags and is added on top of any caller flags,
            // such as 0x10 for an injected key; the message is 0x101 for up and 0x100 for down.
            var k = new KeyboardMonitor.KbdLlHookStruct { VkCode = vk, Flags = flags | (up ? 0x80u : 0), Time = time };
            var p = Marshal.AllocHGlobal(Marshal.SizeOf(k));
            try
            {
                // The buffer is released in finally even if OnKeyboard throws.
                Marshal.StructureToPtr(k, p, false);
                return Client.OnKeyboard(up ? 0x101 : 0x100, p);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        public void Tick() => Client.OnTimer(KeyboardMonitor.HoldTimer);

        public IEnumerable<VoiceHotkeyEventKind> Kinds => Events.Select(e => e.Kind);
    }

    [Fact]
    public void HoldingCtrlWinTalksAndReleasingEndsIt()
    {
        var rig = new Rig();
        Assert.False(rig.Key(HotkeyChord.VkLcontrol, false, 0));
        Assert.True(rig.Key(HotkeyChord.VkLwin, false, 10)); // Start never sees Win
        // Completing the chord starts the hold timer rather than raising an event, because the
        // double-tap test shows that a first tap of this chord raises no talk event.
        Assert.Contains(KeyboardMonitor.HoldTimer, rig.Timers.Running);
        rig.Tick();
        Assert.True(rig.Key(HotkeyChord.VkLwin, true, 900));
        Assert.Equal(new[] { VoiceHotkeyEventKind.PushToTalkDown, VoiceHotkeyEventKind.PushToTalkUp }, rig.Kinds);
        Assert.Equal(Target, rig.Events[0].Target);
    }

    [Fact]
    public void CtrlWithWinDoubleTappedToggles()
    {
        var rig = new Rig();
        rig.Key(HotkeyChord.VkLcontrol, false, 0);
        Assert.True(rig.Key(HotkeyChord.VkLwin, false, 0));
        Assert.True(rig.Key(HotkeyChord.VkLwin, true, 100));
        Assert.True(rig.Key(HotkeyChord.VkLwin, false, 400));
        rig.Tick(); // a late hold timer after the toggle does nothing
        Assert.True(rig.Key(HotkeyChord.VkLwin, true, 450));
        Assert.Equal(new[] { VoiceHotkeyEventKind.Toggle }, rig.Kinds);
    }

    [Fact]
    public void CapturingTakesTheChordHeldAtTheFirstRelease()
    {
        var rig = new Rig();
        rig.Monitor.Capturing = true;
        Assert.True(rig.Key(HotkeyChord.VkLcontrol, false));
        Assert.True(rig.Key(HotkeyChord.VkLshift, false));
        // Tab with the Shift moves focus back: the Shift leaves the chord and goes back to Windows.
        Assert.True(rig.Key(HotkeyChord.VkTab, false));
        // The Tab release does not end the capture, though it is the first release here.
        rig.Key(HotkeyChord.VkTab, true);
        Assert.True(rig.Key(HotkeyChord.VkLmenu, false));
        Assert.True(rig.Key(VkF9, false));
        // F9's release ends the capture with Ctrl, Alt and F9 held; Ctrl's release after it is
        // still swallowed.
        Assert.True(rig.Key(VkF9, true));
        Assert.True(rig.Key(HotkeyChord.VkLcontrol, true));

        Assert.Equal(new[] { HotkeyChord.Parse("Ctrl+Alt+F9") }, rig.Captured);
        Assert.Contains($"shift-tab {HotkeyChord.VkLshift:X}", rig.Effects.Calls);
        Assert.False(rig.Monitor.Capturing);
        Assert.Empty(rig.Events);
    }

    [Fact]
    public void EscapeWhileCapturingCapturesNothing()
    {
        var rig = new Rig();
        rig.Monitor.Capturing = true;
        Assert.True(rig.Key(HotkeyChord.VkEscape, false));
        // Escape ends the capture at once and reports one unset chord rather than none; it raises
        // no Cancel event.
        Assert.Equal(new[] { default(HotkeyChord) }, rig.Captured);
        Assert.Empty(rig.Events);
    }

    [Fact]
    public void ARawKeyUpEndsAHoldTheHookMissed()
    {
        var rig = new Rig(ptt: HotkeyChord.Parse("Ctrl+F9"));
        // No Tick is fired here, so this chord without Win raises PushToTalkDown without the hold
        // timer.
        rig.Key(HotkeyChord.VkLcontrol, false);
        Assert.True(rig.Key(VkF9, false)); // the trigger is kept from the app
        ((IHookClient)rig.Monitor).OnRawKeyUp(VkF9, 0x43, RawKeys.RiKeyBreak, 500);
        ((IHookClient)rig.Monitor).OnRawKeyUp(VkF9, 0x43, RawKeys.RiKeyBreak, 510); // the hook's own release came first
        Assert.Equal(new[] { VoiceHotkeyEventKind.PushToTalkDown, VoiceHotkeyEventKind.PushToTalkUp }, rig.Kinds);
    }

    [Fact]
    public void ASessionLockEndsTheHoldAndTellsTheSession()
    {
        var rig = new Rig(ptt: HotkeyChord.Parse("Ctrl+F9"));
        rig.Key(HotkeyChord.VkLcontrol, false);
        rig.Key(VkF9, false);
        ((IHookClient)rig.Monitor).OnReset(KeyboardMonitor.LockReason);
        Assert.False(rig.Key(VkF9, true)); // the release after unlock is nothing of ours
        // The reset ends the hold with SessionLocked in place of PushToTalkUp and asks for held
        // modifiers to be lifted.
        Assert.Equal(new[] { VoiceHotkeyEventKind.PushToTalkDown, VoiceHotkeyEventKind.SessionLocked }, rig.Kinds);
        Assert.Contains("lift", rig.Effects.Calls);
    }

    [Theory]
    [InlineData(false, false)] // idle: Escape cancels and still reaches the app
    [InlineData(true, true)]   // busy: Escape is ours
    public void EscapeCancelsAndIsSwallowedOnlyWhileBusy(bool busy, bool swallowed)
    {
        var rig = new Rig();
        // SwallowCancel decides only whether Escape reaches the app; one Cancel is raised either
        // way, for the press and release together.
        rig.Monitor.SwallowCancel = busy;
        Assert.Equal(swallowed, rig.Key(HotkeyChord.VkEscape, false));
        Assert.Equal(swallowed, rig.Key(HotkeyChord.VkEscape, true));
        Assert.Equal(new[] { VoiceHotkeyEventKind.Cancel }, rig.Kinds);
    }

    [Fact]
    public void TheCaptureChordWinsOverCtrlWinAndLeavesStartClosed()
    {
        var rig = new Rig();
        rig.Key(HotkeyChord.VkLwin, false); // Win first, without Ctrl: it goes through
        rig.Key(HotkeyChord.VkLcontrol, false);
        // Alt completes Ctrl+Alt+Win, which is matched ahead of the Ctrl+Win push-to-talk chord
        // inside it, yet the key still passes through.
        Assert.False(rig.Key(HotkeyChord.VkLmenu, false));
        rig.Key(HotkeyChord.VkLmenu, true);
        Assert.False(rig.Key(HotkeyChord.VkLwin, true));
        Assert.Equal(new[] { VoiceHotkeyEventKind.CaptureTaskDown, VoiceHotkeyEventKind.CaptureTaskUp }, rig.Kinds);
        // Win's release passes through too, so the neutralize call is what keeps Start closed.
        Assert.Contains("neutralize", rig.Effects.Calls);
    }

    [Fact]
    public void InjectedKeysAreNeverHotkeys()
    {
        var rig = new Rig(ptt: HotkeyChord.Parse("Ctrl+F9"));
        // 0x10 marks these keys as injected; they pass through and raise nothing, even though they
        // form the push-to-talk chord.
        rig.Key(HotkeyChord.VkLcontrol, false, flags: 0x10);
        Assert.False(rig.Key(VkF9, false, flags: 0x10));
        Assert.Empty(rig.Events);
    }

    [Fact]
    public void ConfirmRunFiresOnlyWhileARunWaits()
    {
        var rig = new Rig();
        rig.Key(HotkeyChord.VkLcontrol, false);
        rig.Key(HotkeyChord.VkLmenu, false);
        Assert.False(rig.Key(HotkeyChord.VkReturn, false));
        rig.Key(HotkeyChord.VkReturn, true);
        rig.Monitor.ConfirmRunActive = true;
        Assert.True(rig.Key(HotkeyChord.VkReturn, false));
        Assert.Equal(new[] { VoiceHotkeyEventKind.ConfirmRun }, rig.Kinds);
    }
}
