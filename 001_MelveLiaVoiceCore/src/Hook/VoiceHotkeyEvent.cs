using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Core.Hook;

/// <summary>
/// One hotkey action from <see cref="KeyboardMonitor"/>. <see cref="Target"/> is the window that
/// had focus when the key went down, captured on the hook thread before anything can steal focus;
/// it is empty for releases and for events no key raised.
/// </summary>
public sealed record VoiceHotkeyEvent(VoiceHotkeyEventKind Kind, FocusSnapshot Target = default);
