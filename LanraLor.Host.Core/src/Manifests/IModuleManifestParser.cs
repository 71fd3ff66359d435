/*
 * Contract for parsing manifest JSON supplied as UTF-8 bytes, the error codes a parse can report,
 * and the size, length, count and order limits a manifest is held to.
 */
namespace LanraLor.Host.Core.Manifests
{
    public interface IModuleManifestParser
    {
        ManifestParseResult Parse(byte[] utf8Json);
    }

    public enum ManifestErrorCode
    {
        EmptyDocument,
        DocumentTooLarge,
        InvalidUtf8,
        InvalidJson,
        DuplicateProperty,
        UnexpectedProperty,
        MissingProperty,
        InvalidValueType,
        InvalidValue,
        UnsupportedSchemaVersion,
        InvalidIdentifier,
        InvalidVersion,
        InvalidHostApiRange,
        UnsupportedCivil3DRelease,
        InvalidCommand,
        UnsafeRelativePath,
        CollectionLimitExceeded
    }

    public static class ManifestLimits
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// 64 * 1024 = 65,536 bytes.
        /// </summary>
        public const int MaximumBytes = 64 * 1024;
        public const int MaximumJsonDepth = 16;
        public const int MaximumIdentifierLength = 128;
        public const int MaximumDisplayTextLength = 128;
        public const int MaximumCommandLength = 64;
        public const int MaximumRelativePathLength = 260;
        public const int MaximumButtonsPerPanel = 32;
        /// <summary>
        /// Order values run between these two bounds, 0 and 10000.
        /// </summary>
        public const int MinimumOrder = 0;
        public const int MaximumOrder = 10000;
    }
}
