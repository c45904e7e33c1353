namespace MelveLia.Voice.Core;

// What a form rectangle should look like.
//
// None     default, the rectangle the window was drawn with
// Hint     text is the ghost prompt — the value is not there
// Error    refused, and the reason is showing
public enum FieldLook
{
    /// <summary>
    /// None is first, so a default FieldLook is the plain rectangle.
    /// </summary>
    None, Hint, Error
}
