/*
 * A titled choice carrying a tag object and an optional line.
 */
using System.Runtime.CompilerServices;

namespace MelveLia.Voice.App.Controls;

public sealed record ChoiceOption(string Title, object Tag, string? Line = null)
{
}
