/*
 * Checks the dashboard's layout helpers with plain numbers, settings search against its row
 * catalogue, a field's validation look across typing and leaving, and dropdown card placement.
 */
using MelveLia.Voice.Core;

namespace MelveLia.Voice.Tests;

/// <summary>The layout and search rules the dashboard's pages rest on.</summary>
public class DashboardRulesTests
{
    /// <summary>
    /// 1000 px at text scale 1 gives 4 columns; 639 px, or scale 2 at 1000 px, gives 2; 300 px
    /// gives 1.
    /// </summary>
    [Theory]
    [InlineData(1000, 1.0, 4)]
    [InlineData(639, 1.0, 2)]
    [InlineData(1000, 2.0, 2)]
    [InlineData(300, 1.0, 1)]
    public void Stat_columns_fold_to_whole_rows_as_width_shrinks_or_text_grows(double width, double scale, int columns)
        => Assert.Equal(columns, DashboardLayout.StatColumns(width, scale));

    /// <summary>
    /// At 800 px a 1.5 scale brings the rail while 1.0 does not; NaN and 0.5 give no rail.
    /// </summary>
    [Theory]
    [InlineData(800, 1.0, false)]
    [InlineData(800, 1.5, true)]
    [InlineData(800, double.NaN, false)]
    [InlineData(800, 0.5, false)]
    public void Nav_becomes_a_rail_sooner_at_larger_text(double width, double scale, bool rail)
        => Assert.Equal(rail, DashboardLayout.IsRail(width, scale));

    [Fact]
    public void Window_floor_scales_with_text_and_dpi_but_never_passes_the_work_area()
    {
        // Scales 1.0 and 2.0 give 1040 by 960 inside a 4000 work area; with scales 2.25 and 1.0
        // the floor is cut down to the 800 by 600 work area.
        Assert.Equal((1040, 960), DashboardLayout.WindowFloor(1.0, 2.0, 4000, 4000));
        Assert.Equal((800, 600), DashboardLayout.WindowFloor(2.25, 1.0, 800, 600));
    }

    /// <summary>
    /// Count is the number of rows left. Removing index 2 of 5 keeps focus at 2, removing index 5
    /// with 5 left moves focus to 4, and with none left there is nothing to focus.
    /// </summary>
    [Theory]
    [InlineData(2, 5, 2)]
    [InlineData(5, 5, 4)]
    [InlineData(0, 0, null)]
    public void Focus_after_remove_takes_the_row_in_its_place_or_the_new_last(int removed, int count, int? index)
        => Assert.Equal(index, FocusAfterRemove.Index(removed, count));

    [Fact]
    public void Search_finds_a_settings_row_by_a_word_it_is_known_by_and_opens_its_section()
    {
        var hit = Assert.Single(DashboardSearch.Match("autostart", _ => true));
        Assert.Equal(("settings", "general", "RowLaunchAtLogin"), (hit.PageTag, hit.SettingsSection, hit.RowId));
        Assert.Equal("snippets", Assert.Single(DashboardSearch.Match("snippets", _ => true)).PageTag);
    }

    [Fact]
    public void Search_needs_every_word_leaves_out_hidden_rows_and_puts_title_matches_first()
    {
        Assert.Empty(DashboardSearch.Match("theme xylophone", _ => true));
        Assert.DoesNotContain(DashboardSearch.Match("hey tower", row => row != "RowWakeTower"), h => h.RowId == "RowWakeTower");
        var hits = DashboardSearch.Match("overlay", _ => true);
        Assert.True(hits.Count > 1);
        Assert.All(hits, h => Assert.Equal("widget", h.SettingsSection));
        Assert.Equal("Hide when idle", DashboardSearch.Match("hide", _ => true)[0].Title);
        Assert.Empty(DashboardSearch.Match("   ", _ => true));
    }

    [Fact]
    public void A_field_warns_quietly_while_typed_and_shows_the_error_once_left_unreadable()
    {
        // Typing something unreadable shows a hint, and leaving it unreadable shows an error that
        // stays while typing remains unreadable. A readable value clears it, after which
        // unreadable typing shows only a hint again.
        var field = new FieldRequirement();
        Assert.Equal(FieldLook.Hint, field.Typed(false));
        Assert.Equal(FieldLook.Error, field.Left(false));
        Assert.Equal(FieldLook.Error, field.Typed(false));
        Assert.Equal(FieldLook.None, field.Typed(true));
        Assert.Equal(FieldLook.None, field.Left(true));
        Assert.Equal(FieldLook.Hint, field.Typed(false));
    }

    /// <summary>
    /// In a 0 to 1000 area, a 300 card under 140 fits below, and under 840 it goes above at 500. A
    /// 700 card under 340 has 660 below against 300 above, so it opens below capped at 660. Over a
    /// 600 to 640 anchor it opens from 0 capped at 600.
    /// </summary>
    [Theory]
    [InlineData(100, 140, 300, 140, null)]
    [InlineData(800, 840, 300, 500, null)]
    [InlineData(300, 340, 700, 340, 660.0)]
    [InlineData(600, 640, 700, 0, 600.0)]
    public void Chooser_card_opens_below_else_above_else_capped_on_the_roomier_side(double top, double bottom, double card, double placedTop, double? cap)
        => Assert.Equal(new MenuPlacement.Placed(placedTop, cap), MenuPlacement.Place(top, bottom, 0, 1000, card));
}
