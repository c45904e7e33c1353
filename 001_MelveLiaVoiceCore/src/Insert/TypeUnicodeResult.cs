namespace MelveLia.Voice.Core.Insert;

/// <summary>
/// How a SendInput run went. <see cref="Chars"/> counts the text's UTF-16 code units that went
/// out whole, so a caller can tell how much of a cut-short run landed and erase exactly that.
/// </summary>
public readonly record struct TypeUnicodeResult(
    bool Ok,
    int Chars,
    bool Aborted = false,
    int EventsSent = 0,
    int EventsExpected = 0,
    int LastError = 0);
