using System;
using System.IO;
using Xunit;

public class ThrottlerRuleTests {
    private static Throttler Make() {
        return new Throttler(new FileLogger(Path.GetTempFileName()));
    }

    [Fact]
    public void FailuresDuringALockNeitherExtendNorChangeIt() {
        var throttler = Make();
        throttler.RecordFailure("a", "first", false);
        throttler.RecordFailure("a", "second", false);
        var until = ((System.Collections.Generic.Dictionary<string, object>) ((System.Collections.Generic.List<object>) throttler.GetStatus()["entries"])[0])["until"];
        throttler.LockMinutes = 60;
        throttler.RecordFailure("a", "third", true);
        var entry = (System.Collections.Generic.Dictionary<string, object>) ((System.Collections.Generic.List<object>) throttler.GetStatus()["entries"])[0];
        Assert.Equal(until, entry["until"]);
        Assert.Equal("second", entry["source"]);
        Assert.Equal(false, entry["permanent"]);
    }

    [Fact]
    public void AnExpiredLockRelocksOnTheNextFailureWithTheOutageStartKept() {
        var throttler = Make();
        throttler.RecordFailure("a", "x", false);
        throttler.RecordFailure("a", "x", false);
        throttler.ReleaseLocks();
        Assert.False(throttler.IsKeyLocked("a"));
        throttler.RecordFailure("a", "y", true);
        Assert.True(throttler.IsKeyLocked("a"));
        Assert.StartsWith("Webhook unreachable since A", throttler.Describe());
    }

    [Fact]
    public void AResetKeepsAnActiveLockButEndsTheOutage() {
        var throttler = Make();
        throttler.RecordFailure("a", "x", false);
        throttler.RecordFailure("a", "x", false);
        throttler.Reset("a");
        Assert.True(throttler.IsKeyLocked("a"));
        Assert.True(throttler.AnyLocked());
        Assert.Null(throttler.Describe());
        Assert.False(throttler.IsKeyLocked("A"));
    }

    [Fact]
    public void ABlockCallRestartsTheReleaseCountAndCapsAttempts() {
        var throttler = Make();
        throttler.Block();
        for(var i = 0; i < 9; i++) throttler.TryRelease();
        throttler.Block();
        Assert.Equal(1, throttler.CapAttempts(5));
        throttler.TryRelease();
        Assert.True(throttler.IsBlocked());
    }
}

public class EntryLoaderRuleTests {
    private static EntryLoader Load(params string[] files) {
        var loader = new EntryLoader(new FileLogger(Path.GetTempFileName()));
        foreach(var text in files) {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            loader.Load(path);
        }
        return loader;
    }

    [Fact]
    public void NonObjectsAreSkippedAndOnlyNonEmptyTextKeysCount() {
        var loader = Load("[1, \"x\", {\"tag\": 7, \"note\": null, \"keyColumns\": [\"\", 3, \"K\"]}]");
        var entry = Assert.Single(loader.GetItems());
        Assert.Equal("7", entry.Name);
        Assert.Equal(string.Empty, entry.Summary);
        Assert.Equal(new[] { "K" }, entry.Tags);
    }

    [Fact]
    public void LoadingAgainAppendsAndTheEarliestDuplicateTagWins() {
        var loader = Load("[{\"tag\": \"one\", \"keyColumns\": [\"K\"]}]", "[{\"tag\": \"two\", \"keyColumns\": [\"k\"]}]", "not json");
        Assert.Equal(2, loader.GetItems().Count);
        Assert.Equal("one", loader.FindByTag("k").Name);
        Assert.Null(loader.FindByTag(""));
    }
}
