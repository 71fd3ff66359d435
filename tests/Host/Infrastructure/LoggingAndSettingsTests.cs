/*
 * Tests the file logger and the settings stores against a TempFolder. The logger writes host.log
 * with the active scope values and rolls over to new files by size, keeping a fixed number of
 * them. Scoped settings hold byte values per module and tool. Each preference store keeps one
 * flag, falls back to a default when its file is missing or broken, and reports write failures
 * through an out message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanraLor.Host.Infrastructure.Logging;
using LanraLor.Host.Infrastructure.Settings;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LanraLor.Tests.Host.Infrastructure;

public sealed class LoggingAndSettingsTests : IDisposable
{
    private readonly TempFolder folder = new();
    public void Dispose() => folder.Dispose();

    [Fact]
    public void LogLinesCarryTheirScopeAndRollOverKeepingTheRetainedCount()
    {
        // Files of at most 400 bytes with three kept; the 30 warnings below force several
        // rollovers.
        using (var factory = new BoundedFileLoggerFactory(folder.Path, 400, 3))
        {
            ILogger logger = factory.CreateLogger("et.gardadex.et.gardadex.fence");
            using (logger.BeginScope(new Dictionary<string, object> { ["ToolId"] = "et.gardadex.fence", ["CorrelationId"] = "abc" })) logger.LogInformation("inside");
            logger.LogInformation("outside");
            // Read while the factory is still open, so each line is on disk as soon as it is
            // logged.
            string[] lines = File.ReadAllLines(Path.Combine(folder.Path, "host.log"));
            Assert.Contains("{ToolId=et.gardadex.fence, CorrelationId=abc}: inside", lines[0]);
            // The second line was logged after the scope ended, so it carries no scope values.
            Assert.DoesNotContain("CorrelationId", lines[1]);
            for (int index = 0; index < 30; index++) logger.LogWarning("line {Index}", index);
        }
        string[] files = Directory.GetFiles(folder.Path);
        Assert.Equal(3, files.Length);
        // Every kept file holds between 1 and 400 bytes, and the newest line ends host.log, so
        // host.log holds the latest entries.
        Assert.All(files, file => Assert.InRange(new FileInfo(file).Length, 1, 400));
        Assert.EndsWith("line 29", File.ReadAllLines(Path.Combine(folder.Path, "host.log")).Last());
    }

    [Fact]
    public void ScopedSettingsRoundTripWithinOneModuleTool()
    {
        var factory = new FileScopedSettingsStoreFactory(folder.Path);
        var store = factory.Create("et.gardadex", "et.gardadex.fence");
        Assert.False(store.TryRead("Yard_1", out byte[]? absent));
        Assert.Null(absent);
        store.WriteAtomically("Yard_1", new byte[] { 1, 2 });
        // The second write replaces the first entirely, and a new store from the same factory
        // reads it back, so values live on disk rather than in the store object.
        store.WriteAtomically("Yard_1", new byte[] { 3 });
        Assert.True(factory.Create("et.gardadex", "et.gardadex.fence").TryRead("Yard_1", out byte[]? value));
        Assert.Equal(new byte[] { 3 }, value);
        // Another tool of the same module sees nothing, because stores are keyed by both module
        // and tool.
        Assert.False(factory.Create("et.gardadex", "et.gardadex.riprap").TryRead("Yard_1", out _));
        // Keys containing path steps such as .. are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.WriteAtomically("../Yard_1", new byte[1]));
    }

    [Fact]
    public void PreferenceStoresDefaultThenKeepWhatWasWritten()
    {
        string ribbonPath = Path.Combine(folder.Path, "Settings", "ribbon-visibility.json"), graphicsPath = Path.Combine(folder.Path, "Settings", "supplemental-graphics.json");
        // With no files present, the ribbon is not hidden and graphics are enabled by default.
        Assert.False(new RibbonVisibilityPreferenceStore(ribbonPath).LoadHiddenOrDefault());
        Assert.True(new SupplementalGraphicsPreferenceStore(graphicsPath).LoadEnabledOrDefault());
        Assert.True(new RibbonVisibilityPreferenceStore(ribbonPath).TryWriteHidden(true, out string error), error);
        Assert.True(new SupplementalGraphicsPreferenceStore(graphicsPath).TryWriteEnabled(false, out error), error);
        Assert.True(new RibbonVisibilityPreferenceStore(ribbonPath).LoadHiddenOrDefault());
        Assert.False(new SupplementalGraphicsPreferenceStore(graphicsPath).LoadEnabledOrDefault());
        File.WriteAllText(graphicsPath, "{broken");
        // Unparsable JSON falls back to the default instead of throwing.
        Assert.True(new SupplementalGraphicsPreferenceStore(graphicsPath).LoadEnabledOrDefault());
        // A folder that cannot be made (a file stands in its place) is reported, not thrown.
        Assert.False(new RibbonVisibilityPreferenceStore(Path.Combine(graphicsPath, "ribbon-visibility.json")).TryWriteHidden(true, out error));
        Assert.NotEmpty(error);
    }
}
