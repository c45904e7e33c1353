using MelveLia.Voice.App.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Power;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using winui = Microsoft.UI.Xaml;

namespace MelveLia.Voice.App.Views;

public sealed partial class SettingsPage : Page {
    /// <summary>
    /// Shown in-page for notices, so a message can surface without opening a separate dialog.
    /// </summary>
    private readonly UndoBar _notice;
    private bool _ready;
    private bool _melveliaBusy;
    private bool _probeKicked;
    /// <summary>
    /// Holds a row name requested before the panes are built, so the jump can run once they exist
    /// instead of being lost.
    /// </summary>
    private string _pendingRow; // scroll target seen before built
    private bool _asPage;       // hosted full page (Window.Content) +narrow fallback
    /// <summary>
    /// Tracks whether a detail pane is open, so the master list and the detail can each be shown
    /// alone when space is narrow.
    /// </summary>
    private bool _sectionOpen;  // master-detail: a category is shown
    /// <summary>Category panes the master list navigates between.</summary>
    internal const string ShortcutsSection = "shortcuts";
    internal const string CleanupSection = "cleanup";
    /// <summary>Jump target for modes from the Cleanup pane (a real row, surfaced).</summary>
    internal const string ModesRow = "RowModes";
}
