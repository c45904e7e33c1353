using Windows.UI.ViewManagement;

namespace MelveLia.Voice.App;

/// <summary>
/// What Windows itself says about motion: the OS half of reduced motion, read live rather than
/// from the app's own setting. One place answers it, here; every surface that animates asks this
/// instead of reading UISettings on its own.
/// </summary>
internal static class SystemMotion
{
    private static UISettings? _ui;

    /// <summary>True when Windows does not ask for reduced motion. Settings that cannot be read
    /// answer true.</summary>
    public static bool AnimationsEnabled
    {
        get
        {
            try
            {
                // One UISettings instance is made lazily and then reused for every read.
                _ui ??= new UISettings();
                return _ui.AnimationsEnabled;
            }
            catch
            {
                // Failing to read the setting leaves animations on.
                return true;
            }
        }
    }
}
