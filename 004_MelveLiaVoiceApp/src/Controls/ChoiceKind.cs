/*
 * Declares ChoiceKind, a plain enum with three members: Segmented, Cards and CheckList.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.Voice.App.Controls;

public enum ChoiceKind
{
    Segmented,
    Cards,
    CheckList,
}
