using System.Collections.Generic;

namespace MelveLia.Voice.Core.Capture;

/// <summary>A span of transcript text labelled with the token it represents.</summary>
public sealed record TaskToken(
    string Kind,
    int Start,
    int End,
    string Text);

/// <summary>Structured repeat rule of a task.</summary>
public sealed record TaskRepeat(
    string Type,
    int Interval,
    string Days,
    bool FromCompletion = false);

/// <summary>
/// Parsed result of one spoken sentence; Tokens hold the marked transcript spans the other fields
/// were read from. Priority is null when none was spoken, and Deadline defaults to null.
/// </summary>
public sealed record ParsedTask(
    string Title,
    string DatePart,
    string TimePart,
    string DueDate,
    IReadOnlyList<int> ReminderMinutes,
    int? Priority,
    TaskRepeat Repeat,
    IReadOnlyList<string> Tags,
    string List,
    IReadOnlyList<TaskToken> Tokens,
    string Deadline = null);

/// <summary>Structured reminder of a task.</summary>
public sealed record TaskReminder(
    string Type,
    int Minutes = 0,
    int Days = 0,
    string Time = "");
