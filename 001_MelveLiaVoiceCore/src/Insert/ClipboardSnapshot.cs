namespace MelveLia.Voice.Core.Insert;

// Clipboard backup + restore planning for the hotkey paste path.
//
// The pure half (this file): per-format classification, the snapshot plan, the post-restore
// consistency predicate and the per-app restore delays. Formats that can't be faithfully
// replayed (owner-display, synthesized display-only variants, the private/GDI-object range,
// bitmaps/metafile pictures without a DIB/enhanced-metafile sibling) block the plan.

internal static class ClipboardSnapshot
{
    public const uint CfText = 1, CfBitmap = 2, CfMetafilePict = 3, CfOemText = 7, CfDib = 8, CfPalette = 9;
    public const uint CfUnicodeText = 13, CfEnhMetafile = 14, CfDibV5 = 17;

    /// <summary>CF_OWNERDISPLAY = 0x0080 — clipboard owners render. Not restorable via SetClipboardData.</summary>
    public const uint CfOwnerDisplay = 0x0080;
    /// <summary>CF_DSPBITMAP .. CF_DSPENHMETAFILE (0x0082–0x008E): synthesized display-only variants.</summary>
    public const uint CfDspBitmap = 0x0082, CfDspMetafilePict = 0x0083, CfDspEnhMetafile = 0x008E;
    /// <summary>CF_PRIVATEFIRST..CF_GDIOBJLAST: app-private / GDI-handle formats.</summary>
    public const uint CfPrivateFirst = 0x0200, CfGdiObjLast = 0x03FF;

    /// <summary>Per-format size cap: a replayed image/RTF is legitimate, but an unbounded private
    /// blob shouldn't be streamed blindly.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    // Apps whose target window lives in another desktop/process (or sits on a virtualized
    // clipboard) and finalize asynchronously — give them longer before reclaiming.
    static readonly HashSet<string> RemoteApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "mstsc", "msrdc", "msrdcw", "windowsapp", "vmconnect", "wfica32",
        "cdviewer", "vncviewer", "tvnviewer", "anydesk", "teamviewer", "rustdesk", "parsecd",
    };
    /// <summary>Apps that finish a paste slowly and need longer before the clipboard is
    /// reclaimed.</summary>
    static readonly HashSet<string> SlowApps = new(StringComparer.OrdinalIgnoreCase)
    { "slack", "discord", "teams", "ms-teams", "msteams", "code", "cursor", "windsurf",
      "obsidian", "notion", "figma", "whatsapp", "signal", "claude", "chatgpt" };

    public const int DefaultRestoreDelayMs = 150;
    public const int SlowAppRestoreDelayMs = 400;
    public const int RemoteRestoreDelayMs = 1000;   // covers remote/virtualized clipboards

    /// <summary>
    /// Per-format keep/skip decision. Owner-display, display-only and private/GDI-range formats
    /// are UNSUPPORTED, as are bitmaps and metafile pictures with no DIB / enhanced-metafile
    /// sibling to carry their content — restore must refuse those payloads.
    /// </summary>
    public static ClipKeep Classify(uint format, IReadOnlyCollection<uint> present)
    {
        // Decisions depend on which sibling formats are present, so the same format can be kept in
        // one snapshot and skipped in another.
        switch (format)
        {
            case CfText:
            case CfOemText:
                // CF_TEXT and CF_OEMTEXT are skipped when Unicode text is present, and OEM text is
                // also skipped beside CF_TEXT, so only the richest text variant is saved.
                return present.Contains(CfUnicodeText) || (format == CfOemText && present.Contains(CfText))
                    ? ClipKeep.Skip
                    : ClipKeep.Global;
            case CfBitmap:
            case CfPalette:
                // A bitmap or palette with no DIB sibling has nothing replayable to carry it, so
                // it blocks the whole plan instead of being dropped.
                return present.Contains(CfDib) || present.Contains(CfDibV5)
                    ? ClipKeep.Skip // DIB carries the pixels
                    : ClipKeep.Unsupported;
            case CfEnhMetafile:
                // Enhanced metafiles are always kept as their own kind, because they are a handle
                // rather than a global memory block.
                return ClipKeep.EnhMetafile;
            case CfMetafilePict:
                // An old-style metafile picture is only droppable when the enhanced metafile
                // sibling can carry the same picture.
                return present.Contains(CfEnhMetafile)
                    ? ClipKeep.Skip // enhanced metafile carries the picture
                    : ClipKeep.Unsupported;
            case CfOwnerDisplay:
            case CfDspBitmap:
            case CfDspMetafilePict:
            case CfDspEnhMetafile:
                return ClipKeep.Unsupported; // render-only; restoring a handle is meaningless
            default:
                // The whole private and GDI-object range (0x0200 to 0x03FF) blocks the plan; every
                // other registered or standard format is copied as global memory.
                if (format is >= CfPrivateFirst and <= CfGdiObjLast)
                    return ClipKeep.Unsupported;
                return ClipKeep.Global;
        }
    }

    /// <summary>
    /// Pure snapshot plan for the enumerated formats. Reports the first blocking format (and an
    /// empty plan) when any present format is UNSUPPORTED; formats classified as Skip are left
    /// out of the plan.
    /// </summary>
    public static bool TryPlan(IReadOnlyList<uint> formats, out List<(uint Format, ClipKeep Keep)> plan, out uint blocking)
    {
        plan = new();
        blocking = 0;
        // Classification looks at the full set before the loop, so order in the list never changes
        // whether a sibling counts as present.
        var present = new HashSet<uint>(formats);
        foreach (var f in formats)
        {
            var keep = Classify(f, present);
            if (keep == ClipKeep.Unsupported)
            {
                // The first unsupported format wins; the plan is cleared so a caller can never act
                // on a partial snapshot.
                blocking = f;
                plan.Clear();
                return false;
            }
            if (keep != ClipKeep.Skip)
                plan.Add((f, keep));
        }
        // An empty format list plans nothing and still succeeds.
        return true;
    }

    /// <summary>
    /// Restore only if the clipboard is still exactly our write. If the sequence number moved,
    /// someone else copied — overwriting them would lose their content, so skip cleanly.
    /// </summary>
    public static bool ShouldRestore(uint sequenceAfterWrite, uint sequenceNow) =>
        sequenceAfterWrite != 0 && sequenceAfterWrite == sequenceNow;

    /// <summary>Delay after SendInput before touching the clipboard again.</summary>
    public static int RestoreDelayMs(string? process)
    {
        var p = ContextMode.NormalizeProcess(process);
        // An empty or missing process name falls back to the default wait of 150 ms.
        if (p.Length == 0) return DefaultRestoreDelayMs;
        // Remote apps are checked before slow apps, so a name in both lists would get 1000 ms, not
        // 400 ms.
        if (RemoteApps.Contains(p)) return RemoteRestoreDelayMs;
        if (SlowApps.Contains(p)) return SlowAppRestoreDelayMs;
        return DefaultRestoreDelayMs;
    }

    /// <summary>
    /// True for remote-desktop style hosts and rdpclip, which sync the clipboard to another
    /// machine; an empty name is never a syncer.
    /// </summary>
    public static bool IsClipboardSyncer(string? process)
    {
        var p = ContextMode.NormalizeProcess(process);
        return p.Length > 0 && (RemoteApps.Contains(p) || p.Equals("rdpclip", StringComparison.OrdinalIgnoreCase));
    }
}
