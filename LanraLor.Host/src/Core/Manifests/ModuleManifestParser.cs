/*
 * Turns manifest bytes into a ModuleManifest and collects every validation problem instead of
 * stopping at the first. The bytes pass through StrictJsonDocumentReader first. The root is then
 * checked for its exact property set, and each field is read by an independent helper that appends
 * issues and returns null on failure. A manifest is built only when no issue was recorded and
 * every part is non-null; otherwise all partial results are discarded and the full issue list is
 * returned.
 */
using LanraLor.Host.Core.Manifests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanraLor.Host.Core.Manifests;

public sealed class ModuleManifestParser : IModuleManifestParser
{
    /// <summary>
    /// The first segment allows no hyphens, later segments do, and at least one dot is required, so
    /// "lanralor.roads-tools" passes and "lanralor" fails.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("^[a-z][a-z0-9]*(?:\\.[a-z][a-z0-9-]*)+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires "ET" followed by at least one uppercase letter or digit. "ETROADS" passes, while
    /// "ET" and "etroads" fail.
    /// </summary>
    private static readonly Regex CommandPattern = new("^ET[A-Z0-9]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// All root properties are required and no others are allowed.
    /// </summary>
    private static readonly HashSet<string> RootProperties = PropertySet("schemaVersion", "moduleId", "displayName", "moduleVersion", "hostApi", "supportedCivil3D", "entitlementId", "panel", "tools");
    private static readonly HashSet<string> HostApiProperties = PropertySet("minimum", "maximumExclusive");
    private static readonly HashSet<string> PanelProperties = PropertySet("id", "title", "order");
    /// <summary>
    /// Tool objects require every property here and may also carry only supplementalGraphic.
    /// </summary>
    private static readonly HashSet<string> ToolProperties = PropertySet("toolId", "title", "command", "order", "smallImage", "largeImage", "help");
    private static readonly HashSet<string> OptionalToolProperties = PropertySet("supplementalGraphic");

    public ManifestParseResult Parse(byte[] utf8Json)
    {
        // A null array throws; an empty array becomes an EmptyDocument issue from the reader.
        if (utf8Json is null) throw new ArgumentNullException(nameof(utf8Json));
        var issues = new List<ManifestValidationIssue>();
        // The document is disposed when Parse returns, so every value is extracted as a string,
        // number or Version before then.
        using var document = StrictJsonDocumentReader.Read(utf8Json, issues);
        if (document is null) return ManifestParseResult.Failure(issues);
        var root = document.RootElement;
        ManifestJsonAccessor.RequireExactProperties(root, "$", RootProperties, issues);
        // A missing schemaVersion adds no issue here, because the exact-property check above
        // already reported it as missing.
        ValidateSchemaVersion(ManifestJsonAccessor.GetInt32(root, "schemaVersion", "$", issues), issues);
        var moduleId = ReadIdentifier(root, "moduleId", "$", issues);
        var displayName = ManifestJsonAccessor.GetString(root, "displayName", "$", ManifestLimits.MaximumDisplayTextLength, issues);
        var moduleVersion = ReadVersion(root, "moduleVersion", "$", true, issues);
        var entitlementId = ReadIdentifier(root, "entitlementId", "$", issues);
        var hostApi = ReadHostApi(root, issues);
        var releases = ReadReleases(root, issues);
        var panel = ReadPanel(root, issues);
        var tools = ReadTools(root, issues);
        // The issue count must be checked as well as the nulls. ReadReleases and ReadTools return
        // lists even after recording issues, dropping invalid entries.
        if (issues.Count != 0 || moduleId is null || displayName is null || moduleVersion is null || entitlementId is null || hostApi is null || releases is null || panel is null || tools is null) return ManifestParseResult.Failure(issues);
        return ManifestParseResult.Success(new ModuleManifest(moduleId, displayName, moduleVersion, hostApi, entitlementId, releases, panel, tools));
    }

    /// <summary>
    /// Both bounds accept two to four components. Example: minimum "1.0" with maximumExclusive
    /// "2.0" is accepted, but "2.0" with "2.0" gives InvalidHostApiRange because the minimum must
    /// be strictly lower.
    /// </summary>
    private static HostApiRange? ReadHostApi(JsonElement root, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetObject(root, "hostApi", "$", issues);
        if (value is null) return null;
        ManifestJsonAccessor.RequireExactProperties(value.Value, "$.hostApi", HostApiProperties, issues);
        var minimum = ReadVersion(value.Value, "minimum", "$.hostApi", false, issues);
        var maximum = ReadVersion(value.Value, "maximumExclusive", "$.hostApi", false, issues);
        if (minimum is null || maximum is null) return null;
        if (minimum.CompareTo(maximum) >= 0)
        {
            issues.Add(new(ManifestErrorCode.InvalidHostApiRange, "$.hostApi", "The minimum Host API version must be lower than maximumExclusive."));
            return null;
        }
        return new(minimum, maximum);
    }

    /// <summary>
    /// Each element must be an integer defined in Civil3DRelease. For example, [2025, 2025] adds
    /// InvalidValue at "$.supportedCivil3D[1]". An empty array, or one whose entries were all
    /// rejected, also gets the "at least one" issue.
    /// </summary>
    private static List<Civil3DRelease>? ReadReleases(JsonElement root, ICollection<ManifestValidationIssue> issues)
    {
        var values = ManifestJsonAccessor.GetArray(root, "supportedCivil3D", "$", issues);
        if (values is null) return null;
        var releases = new List<Civil3DRelease>();
        var index = 0;
        foreach (var value in values.Value.EnumerateArray())
        {
            var path = $"$.supportedCivil3D[{index}]";
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || !Enum.IsDefined(typeof(Civil3DRelease), number))
                issues.Add(new(ManifestErrorCode.UnsupportedCivil3DRelease, path, "Only Civil 3D releases 2024, 2025, 2026, and 2027 are supported by schema V1."));
            else if (!releases.Contains((Civil3DRelease)number)) releases.Add((Civil3DRelease)number);
            else issues.Add(new(ManifestErrorCode.InvalidValue, path, "Civil 3D releases must be unique."));
            // Index advances for every element, including rejected ones, so issue paths match
            // positions in the JSON array.
            index += 1;
        }
        if (releases.Count == 0) issues.Add(new(ManifestErrorCode.InvalidValue, "$.supportedCivil3D", "At least one supported release is required."));
        return releases;
    }

    /// <summary>
    /// Returns a panel only when id, title and order are all valid. Unknown or missing panel
    /// properties are still recorded as issues.
    /// </summary>
    private static PanelManifest? ReadPanel(JsonElement root, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetObject(root, "panel", "$", issues);
        if (value is null) return null;
        ManifestJsonAccessor.RequireExactProperties(value.Value, "$.panel", PanelProperties, issues);
        var identifier = ReadIdentifier(value.Value, "id", "$.panel", issues);
        var title = ManifestJsonAccessor.GetString(value.Value, "title", "$.panel", ManifestLimits.MaximumDisplayTextLength, issues);
        var order = ReadOrder(value.Value, "order", "$.panel", issues);
        return identifier is not null && title is not null && order is not null ? new(identifier, title, order.Value) : null;
    }

    /// <summary>
    /// An invalid tool is left out of the list but still counted. The 1-to-MaximumButtonsPerPanel
    /// limit applies to the raw element count, so 0 elements gives CollectionLimitExceeded. A
    /// non-object element gets one InvalidValueType issue, and its field reads return null
    /// silently.
    /// </summary>
    private static List<ToolManifest>? ReadTools(JsonElement root, ICollection<ManifestValidationIssue> issues)
    {
        var values = ManifestJsonAccessor.GetArray(root, "tools", "$", issues);
        if (values is null) return null;
        var tools = new List<ToolManifest>();
        var index = 0;
        foreach (var value in values.Value.EnumerateArray())
        {
            var path = $"$.tools[{index}]";
            ManifestJsonAccessor.RequireProperties(value, path, ToolProperties, OptionalToolProperties, issues);
            var toolId = ReadIdentifier(value, "toolId", path, issues);
            var title = ManifestJsonAccessor.GetString(value, "title", path, ManifestLimits.MaximumDisplayTextLength, issues);
            var command = ReadCommand(value, path, issues);
            var order = ReadOrder(value, "order", path, issues);
            var smallImage = ReadRelativePath(value, "smallImage", path, issues);
            var largeImage = ReadRelativePath(value, "largeImage", path, issues);
            var help = ReadRelativePath(value, "help", path, issues);
            // supplementalGraphic is optional, so it does not decide whether the tool is added; it
            // is null when absent.
            var supplemental = ReadOptionalIdentifier(value, "supplementalGraphic", path, issues);
            if (toolId is not null && title is not null && command is not null && order is not null && smallImage is not null && largeImage is not null && help is not null) tools.Add(new(toolId, title, command, order.Value, smallImage, largeImage, help, supplemental));
            index += 1;
        }
        if (index == 0 || index > ManifestLimits.MaximumButtonsPerPanel) issues.Add(new(ManifestErrorCode.CollectionLimitExceeded, "$.tools", $"A module must contain between 1 and {ManifestLimits.MaximumButtonsPerPanel} tools."));
        return tools;
    }

    /// <summary>
    /// The length limit is applied before the pattern. "lanralor.roads" passes, while
    /// "Lanralor.roads" or "roads" gives InvalidIdentifier.
    /// </summary>
    private static string? ReadIdentifier(JsonElement parent, string property, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetString(parent, property, path, ManifestLimits.MaximumIdentifierLength, issues);
        if (value is not null && !IdentifierPattern.IsMatch(value))
        {
            issues.Add(new(ManifestErrorCode.InvalidIdentifier, path + "." + property, "A lowercase, dot-namespaced identifier is required."));
            return null;
        }
        return value;
    }
    private static string? ReadOptionalIdentifier(JsonElement parent, string property, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetOptionalString(parent, property, path, ManifestLimits.MaximumIdentifierLength, issues);
        if (value is not null && !IdentifierPattern.IsMatch(value))
        {
            issues.Add(new(ManifestErrorCode.InvalidIdentifier, path + "." + property, "A lowercase, dot-namespaced identifier is required."));
            return null;
        }
        return value;
    }
    /// <summary>
    /// The pattern is only tested when GetString returned a value, so a missing or blank command
    /// produces only the issue from the accessor.
    /// </summary>
    private static string? ReadCommand(JsonElement parent, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetString(parent, "command", path, ManifestLimits.MaximumCommandLength, issues);
        if (value is not null && !CommandPattern.IsMatch(value))
        {
            issues.Add(new(ManifestErrorCode.InvalidCommand, path + ".command", "A vendor-prefixed uppercase command beginning with ET is required."));
            return null;
        }
        return value;
    }

    /// <summary>
    /// The value must be non-empty forward-slash segments with no "." or "..", no backslash, no
    /// colon and no leading slash. "images/icon.png" passes; "images//icon.png", "images/", "../x",
    /// "C:/x" and "a\\b" give UnsafeRelativePath.
    /// </summary>
    private static string? ReadRelativePath(JsonElement parent, string property, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetString(parent, property, path, ManifestLimits.MaximumRelativePathLength, issues);
        var segments = value?.Split('/') ?? [];
        if (value is not null && (value.StartsWith("/", StringComparison.Ordinal) || value.Contains("\\") || value.Contains(":") || segments.Any(segment => segment.Length == 0 || segment == "." || segment == "..")))
        {
            issues.Add(new(ManifestErrorCode.UnsafeRelativePath, path + "." + property, "A canonical bundle-relative path using forward slashes is required."));
            return null;
        }
        return value;
    }

    /// <summary>
    /// Bounds are inclusive and taken from ManifestLimits. A value outside them gives InvalidValue
    /// and null.
    /// </summary>
    private static int? ReadOrder(JsonElement parent, string property, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetInt32(parent, property, path, issues);
        if (value is not null && (value < ManifestLimits.MinimumOrder || value > ManifestLimits.MaximumOrder))
        {
            issues.Add(new(ManifestErrorCode.InvalidValue, path + "." + property, $"Order must be between 0 and 10000."));
            return null;
        }
        return value;
    }

    /// <summary>
    /// The component count is the number of dots plus one, with a limit of 128 characters. With
    /// three components required, "1.2" fails. "1.2.3.4.5" fails in either mode, and "1.2.x" passes
    /// the count but fails Version.TryParse. A null value adds no issue here, because the accessor
    /// or the property check has already reported it.
    /// </summary>
    private static Version? ReadVersion(JsonElement parent, string property, string path, bool requireThreeComponents, ICollection<ManifestValidationIssue> issues)
    {
        var value = ManifestJsonAccessor.GetString(parent, property, path, 128, issues);
        // A null value makes the expression null, so the count becomes 0.
        var components = value?.Count(character => character == '.') + 1 ?? 0;
        var minimum = requireThreeComponents ? 3 : 2;
        if (value is null || components < minimum || components > 4 || !Version.TryParse(value, out var version))
        {
            if (value is not null) issues.Add(new(ManifestErrorCode.InvalidVersion, path + "." + property, "A numeric dotted version is required."));
            return null;
        }
        return version;
    }

    /// <summary>
    /// An absent or non-integer schemaVersion is skipped here because other checks have already
    /// reported it.
    /// </summary>
    private static void ValidateSchemaVersion(int? version, ICollection<ManifestValidationIssue> issues)
    {
        if (version.HasValue && version.Value != ManifestLimits.SchemaVersion) issues.Add(new(ManifestErrorCode.UnsupportedSchemaVersion, "$.schemaVersion", $"Only manifest schema version {ManifestLimits.SchemaVersion} is supported."));
    }

    /// <summary>
    /// The sets are ordinal, which keeps schema property names case-sensitive.
    /// </summary>
    private static HashSet<string> PropertySet(params string[] values) => new(values, StringComparer.Ordinal);
}
