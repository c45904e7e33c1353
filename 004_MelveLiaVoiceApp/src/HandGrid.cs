using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.Voice.App;

/// <summary>A Grid that shows the hand cursor over its surface.</summary>
public sealed class HandGrid : Grid
{
    /// <summary>
    /// ProtectedCursor is only settable from a subclass, so the hand cursor needs this type.
    /// </summary>
    public HandGrid() =>
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
}
