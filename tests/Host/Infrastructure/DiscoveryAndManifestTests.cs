/*
 * Tests module discovery under an approved root and the manifest parser's rules. Manifest is a
 * valid module document. Each rule test edits one piece of it by text replacement and expects the
 * matching ManifestErrorCode. The discovery tests write bundle folders into a TempFolder and run
 * ApprovedRootModuleDiscovery over the real file system, with Root supplying that folder as the
 * approved root.
 */
using System;
using System.Linq;
using System.Text;
using LanraLor.Host.Core.Discovery;
using LanraLor.Host.Core.Manifests;
using Xunit;

namespace LanraLor.Tests.Host.Infrastructure;

public class DiscoveryAndManifestTests
{
    /// <summary>
    /// In this raw string literal the shared indentation is stripped. Every original value in the
    /// rule theory must occur in it, because Replace leaves the text unchanged, and still valid,
    /// when the search string is absent.
    /// </summary>
    internal const string Manifest = """
        {"schemaVersion":1,"moduleId":"et.gardadex","displayName":"Gardadex","moduleVersion":"1.0.0",
         "hostApi":{"minimum":"1.0","maximumExclusive":"2.0"},"supportedCivil3D":[2024],"entitlementId":"et.gardadex.v1",
         "panel":{"id":"et.gardadex","title":"Gardadex","order":100},
         "tools":[{"toolId":"et.gardadex.fence","title":"Fence","command":"ETROSSFENCE","order":10,
                   "smallImage":"Images/Fence16.png","largeImage":"Images/Fence32.png","help":"Help/Fence.html"}]}
        """;

    private sealed class Root : IBundleRootProvider
    {
        private readonly string path;
        public Root(string path) { this.path = path; }
        public string GetApprovedRoot() => path;
    }

    [Fact]
    public void DiscoveryFindsTheValidBundleAndReportsMissingAndOversizedManifests()
    {
        using var folder = new TempFolder();
        // Four bundles: a valid one, one with no module.json, one with a 65537-byte manifest, and
        // Other.bundle, which produces no module and no issue.
        folder.Write("LanraLor.Gardadex.bundle/Contents/module.json", Encoding.UTF8.GetBytes(Manifest));
        folder.Write("LanraLor.Empty.bundle/Contents/readme.txt", new byte[1]);
        folder.Write("LanraLor.Big.bundle/Contents/module.json", new byte[65537]);
        folder.Write("Other.bundle/Contents/module.json", new byte[1]);

        var result = new ApprovedRootModuleDiscovery(new Root(folder.Path), new PhysicalBundleFileSystem(), new ModuleManifestParser()).Discover();

        var module = Assert.Single(result.Modules);
        Assert.Equal("et.gardadex", module.Manifest.ModuleId);
        Assert.Equal("et.gardadex.fence", Assert.Single(module.Manifest.Tools).ToolId);
        // The oversized manifest appears as ManifestInvalid carrying DocumentTooLarge, listed
        // before the missing one.
        Assert.Equal(new[] { DiscoveryIssueCode.ManifestInvalid, DiscoveryIssueCode.ManifestMissing }, result.Issues.Select(issue => issue.Code).ToArray());
        Assert.Equal(ManifestErrorCode.DocumentTooLarge, result.Issues[0].ManifestIssue!.Code);
    }

    [Fact]
    public void AMissingApprovedRootIsOneIssue()
    {
        var result = new ApprovedRootModuleDiscovery(new Root("/nonexistent/" + Guid.NewGuid()), new PhysicalBundleFileSystem(), new ModuleManifestParser()).Discover();
        Assert.Equal(DiscoveryIssueCode.ApprovedRootUnavailable, Assert.Single(result.Issues).Code);
    }

    [Theory]
    [InlineData("", "", ManifestErrorCode.EmptyDocument)]
    [InlineData("{\"schemaVersion\":1", "{\"schemaVersion\":1,\"schemaVersion\":1", ManifestErrorCode.DuplicateProperty)]
    [InlineData("\"panel\"", "\"extra\":1,\"panel\"", ManifestErrorCode.UnexpectedProperty)]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":\"1\"", ManifestErrorCode.InvalidValueType)]
    [InlineData("\"1.0.0\"", "\"1.0\"", ManifestErrorCode.InvalidVersion)]
    [InlineData("\"maximumExclusive\":\"2.0\"", "\"maximumExclusive\":\"1.0\"", ManifestErrorCode.InvalidHostApiRange)]
    [InlineData("Help/Fence.html", "Help/../Fence.html", ManifestErrorCode.UnsafeRelativePath)]
    [InlineData("ETROSSFENCE", "ROSSFENCE", ManifestErrorCode.InvalidCommand)]
    [InlineData("[2024]", "[2023]", ManifestErrorCode.UnsupportedCivil3DRelease)]
    [InlineData("\"moduleId\":\"et.gardadex\"", "\"moduleId\":\"Et.Gardadex\"", ManifestErrorCode.InvalidIdentifier)]
    public void ManifestRulesReportTheirCode(string original, string replacement, ManifestErrorCode expected)
    {
        // An empty original selects an empty document instead, since string.Replace throws on an
        // empty search string.
        string text = original.Length == 0 ? string.Empty : Manifest.Replace(original, replacement);
        var result = new ModuleManifestParser().Parse(Encoding.UTF8.GetBytes(text));
        Assert.False(result.IsValid);
        // Contains rather than Single, so an edit may raise further issues as long as the expected
        // code is among them.
        Assert.Contains(expected, result.Issues.Select(issue => issue.Code).ToArray());
    }

    [Fact]
    public void AToolsArrayOverThirtyTwoIsRejectedAndAByteOrderMarkIsInvalidJson()
    {
        // Cuts out the single tool object, from its opening brace up to the closing bracket of the
        // tools array.
        int start = Manifest.IndexOf("{\"toolId\"", StringComparison.Ordinal);
        string tool = Manifest.Substring(start, Manifest.LastIndexOf(']') - start);
        // The 33 copies get distinct tool ids and commands, so duplicates cannot explain the
        // failure; only the count can.
        string many = Manifest.Replace(tool, string.Join(",", Enumerable.Range(0, 33).Select(i => tool.Replace("fence", "fence" + i).Replace("ETROSSFENCE", "ETROSSFENCE" + i))));
        Assert.Contains(ManifestErrorCode.CollectionLimitExceeded, new ModuleManifestParser().Parse(Encoding.UTF8.GetBytes(many)).Issues.Select(issue => issue.Code));
        // A UTF-8 preamble before otherwise valid JSON gives exactly one issue, InvalidJson, so
        // the parser does not skip a byte order mark.
        var bom = new ModuleManifestParser().Parse(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Manifest)).ToArray());
        Assert.Equal(ManifestErrorCode.InvalidJson, Assert.Single(bom.Issues).Code);
    }
}
