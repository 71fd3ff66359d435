/*
 * Screens raw manifest bytes before any JSON object model is built. The stages run in order: empty
 * check, size check, strict UTF-8 decoding, duplicate property scan, then parsing with strict
 * options. The first failing stage adds one issue and returns null. On success the caller owns the
 * returned JsonDocument and must dispose it.
 */
using LanraLor.Host.Core.Manifests;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace LanraLor.Host.Core.Manifests;

internal static class StrictJsonDocumentReader
{
    /// <summary>
    /// The second argument makes invalid byte sequences throw DecoderFallbackException instead of
    /// being replaced silently; the first disables emitting a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static JsonDocument? Read(byte[] content, ICollection<ManifestValidationIssue> issues)
    {
        if (content.Length == 0)
        {
            issues.Add(new(ManifestErrorCode.EmptyDocument, "$", "The manifest is empty."));
            return null;
        }
        if (content.Length > ManifestLimits.MaximumBytes)
        {
            issues.Add(new(ManifestErrorCode.DocumentTooLarge, "$", $"The manifest exceeds the {ManifestLimits.MaximumBytes}-byte limit."));
            return null;
        }
        // The character count is discarded; the call is there only to force a full strict decode
        // of the bytes.
        try { StrictUtf8.GetCharCount(content); }
        catch (DecoderFallbackException)
        {
            issues.Add(new(ManifestErrorCode.InvalidUtf8, "$", "The manifest is not strict UTF-8."));
            return null;
        }
        try
        {
            // Malformed JSON surfaces here first, because the duplicate scan's Utf8JsonReader
            // throws JsonException, which is reported below as InvalidJson.
            RejectDuplicateProperties(content, issues);
            // After the earlier stages returned, any issue now present means the scan found a
            // duplicate, provided the caller passed an empty collection as Parse does.
            if (issues.Count != 0) return null;
            return JsonDocument.Parse(content, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = ManifestLimits.MaximumJsonDepth });
        }
        catch (JsonException exception)
        {
            issues.Add(new(ManifestErrorCode.InvalidJson, "$", exception.Message));
            return null;
        }
    }

    /// <summary>
    /// Keeps one name set per open object; arrays push nothing. So {"a":1,"b":{"a":2}} passes,
    /// while {"a":1,"a":2} is rejected. Only the first duplicate is reported, and its path is the
    /// bare property name.
    /// </summary>
    private static void RejectDuplicateProperties(byte[] content, ICollection<ManifestValidationIssue> issues)
    {
        var reader = new Utf8JsonReader(content, new JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = ManifestLimits.MaximumJsonDepth });
        var stack = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject) stack.Push(new(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject) stack.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString() ?? string.Empty;
                if (!stack.Peek().Add(name))
                {
                    issues.Add(new(ManifestErrorCode.DuplicateProperty, name, $"Property '{name}' occurs more than once in the same object."));
                    return;
                }
            }
        }
    }
}
