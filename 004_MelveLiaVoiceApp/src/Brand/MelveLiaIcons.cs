namespace MelveLia.Brand;

/// <summary>
/// The brand's marks as path data on a 24-unit grid, drawn as strokes (DkIcon strokes them at
/// one weight with round ends, so a zero-length segment is a dot). Kept as plain strings so
/// anything that is not XAML can carry them too; the constant's name is the icon's name.
/// </summary>
public static class MelveLiaIcons
{
    /// <summary>
    /// Z closes an outline so the start corner is joined rather than left as two round ends.
    /// </summary>
    public const string Play = "M8,5 L19,12 L8,19 Z";
    public const string Pause = "M8,5 V19 M16,5 V19";
    public const string Stop = "M6,6 H18 V18 H6 Z";
    public const string Mic = "M9,5 A3,3 0 0 1 15,5 V11 A3,3 0 0 1 9,11 Z M5,11 A7,7 0 0 0 19,11 M12,18 V21 M8,21 H16";
    /// <summary>
    /// Each "M x,y L x,y" is a zero-length segment, which the round stroke draws as a dot.
    /// </summary>
    public const string More = "M5,12 L5,12 M12,12 L12,12 M19,12 L19,12";
    public const string ChevronDown = "M6,9 L12,15 L18,9";
    public const string ChevronRight = "M9,6 L15,12 L9,18";
    public const string ChevronLeft = "M15,6 L9,12 L15,18";
    public const string Add = "M12,5 V19 M5,12 H19";
    public const string Check = "M5,12 L10,17 L19,7";
    public const string Close = "M6,6 L18,18 M18,6 L6,18";
    public const string Delete = "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16";
    public const string Edit = "M4,20 H8 L19,9 L15,5 L4,16 Z M13,7 L17,11";
    public const string Copy = "M8,8 H20 V20 H8 Z M4,16 V4 H16";
    public const string Send = "M4,12 L20,4 L14,20 L11,13 Z M11,13 L20,4";
    public const string Document = "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9,13 H16 M9,17 H16";
    public const string Rename = "M4,7 H14 M4,12 H10 M4,17 H8 M12,20 V17 L19,10 L22,13 L15,20 Z";
    /// <summary>
    /// The large-arc flag makes the arc sweep most of the circle. 17.7,6.3 lies on radius 8 around
    /// 12,12 at 45 degrees: 12 + 5.66 and 12 - 5.66.
    /// </summary>
    public const string Refresh = "M20,12 A8,8 0 1 1 17.7,6.3 M20,4 V9 H15";
    public const string OpenExternal = "M14,4 H20 V10 M20,4 L11,13 M18,14 V20 H4 V6 H10";
    public const string FolderOpen = "M3,19 V5 H9 L11,7 H19 V10 M3,19 L6,10 H21 L18,19 Z";
    public const string Download = "M12,4 V15 M7,10 L12,15 L17,10 M5,20 H19";
    public const string Dictionary = "M5,18 V6 A2,2 0 0 1 7,4 H19 V16 H7 A2,2 0 0 0 5,18 A2,2 0 0 0 7,20 H19 V16 M9,8 H15";
    public const string Terminal = "M4,5 H20 V19 H4 Z M7,9 L10,12 L7,15 M12,15 H17";
    public const string Home = "M4,11 L12,4 L20,11 M6,9 V20 H18 V9 M10,20 V14 H14 V20";
    /// <summary>
    /// A circle is drawn as two half arcs, because an SVG arc whose end equals its start draws
    /// nothing.
    /// </summary>
    public const string Settings = "M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M5,5 L7,7 M17,17 L19,19 M5,19 L7,17 M17,7 L19,5";
    public const string AudioFile = "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M11,17 V11 L15,10 M11,17 A1.5,1.5 0 1 1 8,17 A1.5,1.5 0 1 1 11,17";
    public const string Reveal = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z M12,9 A3,3 0 1 1 12,15 A3,3 0 1 1 12,9 Z";
    public const string Memory = "M7,7 H17 V17 H7 Z M10,4 V7 M14,4 V7 M10,17 V20 M14,17 V20 M4,10 H7 M4,14 H7 M17,10 H20 M17,14 H20";
    /// <summary>
    /// The arc ends lie on radius 8 around 12,12: 18,6.7 is 6 across and 5.3 up, since 6² + 5.3² ≈
    /// 64.
    /// </summary>
    public const string Update = "M4,12 A8,8 0 0 1 18,6.7 M20,12 A8,8 0 0 1 6,17.3 M18,3 V7 H14 M6,21 V17 H10";
    public const string Power = "M12,3 V12 M7,6 A8,8 0 1 0 17,6";
    public const string Enhance = "M12,3 L14,10 L21,12 L14,14 L12,21 L10,14 L3,12 L10,10 Z";
    /// <summary>
    /// The bullets are zero-length segments, drawn as dots.
    /// </summary>
    public const string List = "M9,6 H20 M9,12 H20 M9,18 H20 M4,6 L4,6 M4,12 L4,12 M4,18 L4,18";
    public const string Calendar = "M4,6 H20 V20 H4 Z M4,10 H20 M8,3 V7 M16,3 V7";
    public const string Deadline = "M5,21 V4 M5,4 H17 L15,8 L17,12 H5";
    public const string Repeat = "M4,11 V9 A3,3 0 0 1 7,6 H19 M16,3 L19,6 L16,9 M20,13 V15 A3,3 0 0 1 17,18 H5 M8,21 L5,18 L8,15";
    /// <summary>
    /// The bottom zero-length segment is the exclamation point's dot.
    /// </summary>
    public const string Priority = "M12,4 V15 M12,20 L12,20";
    public const string Bell = "M6,17 V11 A6,6 0 0 1 18,11 V17 L20,19 H4 Z M10,21 H14";
    /// <summary>
    /// The zero-length segment draws the tag's hole as a dot.
    /// </summary>
    public const string Tag = "M3,12 L12,3 H20 V11 L11,20 Z M16,7 L16,7";
    public const string Message = "M4,5 H20 V16 H10 L5,20 V16 H4 Z";
    public const string Email = "M3,6 H21 V18 H3 Z M3,6 L12,13 L21,6";
    public const string Shield = "M12,3 L20,6 V12 C20,17 16,20 12,21 C8,20 4,17 4,12 V6 Z";
}
