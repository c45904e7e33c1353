using MelveLia.Voice.Core.Insert;

namespace MelveLia.Voice.Tests;

public class InsertRulesTests
{
    [Theory]
    [InlineData("consent.exe", true)]   // the UAC prompt
    [InlineData("LogonUI", true)]
    [InlineData("notepad", false)]
    [InlineData(null, false)]
    public void NothingIsTypedIntoTheSecureSurfaces(string? process, bool blocked) =>
        Assert.Equal(blocked, InsertGuard.MustNotType(process));

    [Theory]
    [InlineData("hello wo", "Hello world", 0, "rld")] // a capital first letter alone retypes nothing
    [InlineData("the cat sat", "the dog sat", 7, "dog sat")]
    [InlineData("done", "", 4, "")]
    public void TheLiveDraftIsMendedFromTheCommonPrefix(string typed, string want, int backspaces, string suffix) =>
        Assert.Equal(new LiveInsertPlan(backspaces, suffix), LiveInsertPlan.From(typed, want));

    [Theory]
    [InlineData(new uint[] { 13, 1, 7 }, true, 1)]   // Unicode text stands for CF_TEXT and CF_OEMTEXT
    [InlineData(new uint[] { 2 }, false, 0)]        // a bitmap without its DIB can't be put back
    [InlineData(new uint[] { 0x0200, 13 }, false, 0)]
    public void APasteSavesOnlyAClipboardItCanPutBack(uint[] formats, bool planned, int kept)
    {
        Assert.Equal(planned, ClipboardSnapshot.TryPlan(formats, out var plan, out _));
        Assert.Equal(kept, plan.Count);
    }
}
