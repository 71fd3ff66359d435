/*
 * Reads an RSA public key from a small JSON file and returns its modulus and exponent as
 * RSAParameters. The file must be an object with exactly the four expected properties, schema
 * version 1 and algorithm RS256. Each failed check throws InvalidDataException, and parse, format
 * and I/O errors inside the try are rewrapped as that type, so callers handle one exception kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LanraLor.Host.Infrastructure.Licensing;

public static class TrustedPublicKeyFileLoader
{
    /// <summary>
    /// Ordinal comparison makes names case-sensitive, so "Modulus" is rejected.
    /// </summary>
    private static readonly HashSet<string> ExpectedProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "schemaVersion",
        "algorithm",
        "modulus",
        "exponent",
    };
    /// <summary>
    /// Empty files and files over 16384 bytes are refused before reading.
    /// </summary>
    private const int MaximumBytes = 16 * 1024;

    public static System.Security.Cryptography.RSAParameters Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A trusted public-key path is required.", nameof(path));
        }

        var file = new FileInfo(System.IO.Path.GetFullPath(path));

        if (!file.Exists || file.Length <= 0 || file.Length > MaximumBytes)
        {
            throw new InvalidDataException("The trusted public-key file is missing or invalid.");
        }

        try
        {
            var bytes = File.ReadAllBytes(file.FullName);
            // Comments and trailing commas fail to parse, and MaxDepth 3 caps nesting.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 3,
            });

            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The trusted public key must be a JSON object.");
            }

            var seenProperties = new HashSet<string>(StringComparer.Ordinal);

            foreach (var property in root.EnumerateObject())
            {
                // Unknown names and repeated names both fail, since Add returns false on a
                // duplicate.
                if (!ExpectedProperties.Contains(property.Name) || !seenProperties.Add(property.Name))
                {
                    throw new InvalidDataException("The trusted public-key schema is invalid.");
                }
            }

            // With no unknowns or duplicates, a count of four proves every expected property is
            // present, so the GetProperty calls cannot miss.
            if (seenProperties.Count != ExpectedProperties.Count
                || !root.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion)
                || schemaVersion != 1
                || !string.Equals(root.GetProperty("algorithm").GetString(), "RS256", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The trusted public-key metadata is invalid.");
            }

            // A null string becomes empty, decodes to zero bytes and fails the length check below.
            var modulus = Convert.FromBase64String(root.GetProperty("modulus").GetString() ?? string.Empty);
            var exponent = Convert.FromBase64String(root.GetProperty("exponent").GetString() ?? string.Empty);

            // 256 bytes is a 2048-bit modulus; the exponent must be 1 to 8 bytes.
            if (modulus.Length < 256 || exponent.Length is < 1 or > 8)
            {
                throw new InvalidDataException("The trusted RSA public key must be at least 2048 bits.");
            }

            return new System.Security.Cryptography.RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent,
            };
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException or IOException)
        {
            throw new InvalidDataException("The trusted public-key file could not be validated.", exception);
        }
    }
}
