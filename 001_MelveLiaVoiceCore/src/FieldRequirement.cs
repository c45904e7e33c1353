namespace MelveLia.Voice.Core;

/// <summary>
/// When a form field shows that its value is wrong: not while the first attempt is still being
/// typed (a half-typed time is not an error), but as soon as the field is left unreadable, and from
/// then on at every keystroke until the value reads again.
/// </summary>
public sealed class FieldRequirement
{
    // Set once the field was left holding a value it could not read.
    bool _shown;

    /// <summary>The look after an edit.</summary>
    public FieldLook Typed(bool readable)
    {
        if (readable) return FieldLook.None;
        return _shown ? FieldLook.Error : FieldLook.Hint;
    }

    /// <summary>The look when focus leaves the field.</summary>
    public FieldLook Left(bool readable)
    {
        _shown = !readable;
        return readable ? FieldLook.None : FieldLook.Error;
    }
}
