/*
 * Name pieces used to find module bundles: the bundle folder prefix and suffix, the Autodesk and
 * ApplicationPlugins directory names, the Contents folder and the manifest file name.
 */
namespace LanraLor.Host.Core.Discovery
{
    public static class BundleDiscoveryConstants
    {
        public const string VendorBundlePrefix = "LanraLor.";
        public const string BundleSuffix = ".bundle";
        public const string AutodeskDirectoryName = "Autodesk";
        public const string ApplicationPluginsDirectoryName = "ApplicationPlugins";
        public const string ContentsDirectoryName = "Contents";
        public const string ManifestFileName = "module.json";
    }
}
