using MelveLia.Voice.Core.Config;

namespace MelveLia.Voice.Tests;

public class DurableFileTests
{
    [Fact]
    public void WriteReplacesTheFileWholeAndLeavesNoTemp()
    {
        var dir = Directory.CreateTempSubdirectory("voice-durable").FullName;
        var path = Path.Combine(dir, "a.json");
        File.WriteAllText(path, "old");
        DurableFile.WriteAllBytes(path, "new"u8.ToArray());
        Assert.Equal("new", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(dir));
    }
}
