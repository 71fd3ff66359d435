/*
 * Provides typed reads from JsonElement values that report problems as ManifestValidationIssue
 * entries instead of throwing. Each getter returns null on any problem, so callers must check both
 * the returned value and the issue list. An absent property returns null with no issue, and a
 * non-object parent also returns null silently; missing properties are reported only by
 * RequireProperties. Issue paths are built by appending "." and the property name, for example
 * "$.panel" becomes "$.panel.title".
 */
using LanraLor.Host.Core.Manifests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LanraLor.Host.Core.Manifests;

internal static class ManifestJsonAccessor
{
    /// <summary>
    /// With an empty optional set, every property in the set is both required and the only one
    /// allowed.
    /// </summary>
    public static void RequireExactProperties(JsonElement element, string path, ISet<string> allowedProperties, ICollection<ManifestValidationIssue> issues) => RequireProperties(element, path, allowedProperties, [], issues);

    /// <summary>
    /// A non-object element gets a single InvalidValueType issue and no property checks. Name
    /// matching is ordinal, so "ModuleId" does not satisfy "moduleId".
    /// </summary>
    public static void RequireProperties(JsonElement element, string path, ISet<string> requiredProperties, IEnumerable<string> optionalProperties, ICollection<ManifestValidationIssue> issues)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            issues.Add(new(ManifestErrorCode.InvalidValueType, path, "An object is required."));
            return;
        }
        var allowed = new HashSet<string>(requiredProperties, StringComparer.Ordinal);
        allowed.UnionWith(optionalProperties);
        foreach (var property in element.EnumerateObject())
            if (!allowed.Contains(property.Name))
                issues.Add(new(ManifestErrorCode.UnexpectedProperty, path + "." + property.Name, "Property '" + property.Name + "' is not part of manifest schema V1."));
        // Unknown names are reported before missing ones, so a misspelled property yields both an
        // UnexpectedProperty and a MissingProperty issue.
        foreach (var required in requiredProperties)
            if (!element.TryGetProperty(required, out _))
                issues.Add(new(ManifestErrorCode.MissingProperty, path + "." + required, "Required property '" + required + "' is missing."));
    }

    public static JsonElement? GetObject(JsonElement parent, string propertyName, string path, ICollection<ManifestValidationIssue> issues) => GetElementOfKind(parent, propertyName, path, JsonValueKind.Object, issues);
    public static JsonElement? GetArray(JsonElement parent, string propertyName, string path, ICollection<ManifestValidationIssue> issues) => GetElementOfKind(parent, propertyName, path, JsonValueKind.Array, issues);

    /// <summary>
    /// The value must be a JSON string that is not blank and not longer than maximumLength. For
    /// example, with a limit of 64, a 65-character value or "   " gives InvalidValue and a null
    /// result.
    /// </summary>
    public static string? GetString(JsonElement parent, string propertyName, string path, int maximumLength, ICollection<ManifestValidationIssue> issues)
    {
        var value = GetElementOfKind(parent, propertyName, path, JsonValueKind.String, issues);
        if (value is null) return null;
        var result = value.Value.GetString();
        if (result is null || string.IsNullOrWhiteSpace(result) || result.Length > maximumLength)
        {
            issues.Add(new(ManifestErrorCode.InvalidValue, path + "." + propertyName, $"A non-blank value no longer than {maximumLength} characters is required."));
            return null;
        }
        return result;
    }

    /// <summary>
    /// If the property is absent or the parent is not an object, it returns null with no issue. A
    /// present value is held to the same string, non-blank and length rules as GetString.
    /// </summary>
    public static string? GetOptionalString(JsonElement parent, string propertyName, string path, int maximumLength, ICollection<ManifestValidationIssue> issues)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(propertyName, out var element)) return null;
        if (element.ValueKind != JsonValueKind.String)
        {
            issues.Add(new(ManifestErrorCode.InvalidValueType, path + "." + propertyName, "A JSON string is required."));
            return null;
        }
        var result = element.GetString();
        if (result is null || string.IsNullOrWhiteSpace(result) || result.Length > maximumLength)
        {
            issues.Add(new(ManifestErrorCode.InvalidValue, path + "." + propertyName, $"A non-blank value no longer than {maximumLength} characters is required."));
            return null;
        }
        return result;
    }

    /// <summary>
    /// A number that does not fit Int32, such as 1.5 or 3000000000, has the right JSON kind, so it
    /// gets InvalidValue rather than InvalidValueType.
    /// </summary>
    public static int? GetInt32(JsonElement parent, string propertyName, string path, ICollection<ManifestValidationIssue> issues)
    {
        var value = GetElementOfKind(parent, propertyName, path, JsonValueKind.Number, issues);
        if (value is null) return null;
        if (!value.Value.TryGetInt32(out var result))
        {
            issues.Add(new(ManifestErrorCode.InvalidValue, path + "." + propertyName, "A 32-bit integer is required."));
            return null;
        }
        return result;
    }

    /// <summary>
    /// The message names the kind in lower case, for example "A JSON number is required." for
    /// JsonValueKind.Number.
    /// </summary>
    private static JsonElement? GetElementOfKind(JsonElement parent, string propertyName, string path, JsonValueKind requiredKind, ICollection<ManifestValidationIssue> issues)
    {
        if (parent.ValueKind != JsonValueKind.Object) return null;
        if (!parent.TryGetProperty(propertyName, out var element)) return null;
        if (element.ValueKind != requiredKind)
        {
            issues.Add(new(ManifestErrorCode.InvalidValueType, path + "." + propertyName, "A JSON " + requiredKind.ToString().ToLowerInvariant() + " is required."));
            return null;
        }
        return element;
    }
}
