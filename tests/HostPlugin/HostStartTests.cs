/*
 * Starts HostExtensionApplication as AutoCAD loads it. The constructor lays out an installed
 * Gardadex bundle under a temp root, copies the repository trust anchor to its installed place,
 * makes root the current directory, captures editor output, opens a document if none is active and
 * resets HostApi; Dispose reverses each step. One test runs a tool up to the licence check, then
 * terminates the host and checks that everything is unhooked; the theory breaks the anchor.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Plugin;
using LanraLor.Host.Plugin.CompactToolbar;
using LanraLor.Host.Plugin.SupplementalGraphics;
using Xunit;

namespace LanraLor.Tests.HostPlugin
{
    /// <summary>
    /// Starts the host as AutoCAD does, from a folder holding the installed Gardadex bundle, with the
    /// shipped trust anchor beside the host assembly's folder.
    /// </summary>
    [Collection(Civil3DHostCollection.Name)]
    public sealed class HostStartTests : IDisposable
    {
        private const string RepairMessage =
            "The LanraLor licensing trust configuration is unavailable. Repair the Host and try again.";
        /// <summary>
        /// The first GetDirectoryName gives the host assembly's folder and the second gives its
        /// parent, so an assembly at C:\app\bin\Host.dll gives
        /// C:\app\Licensing\trusted-public-key.json.
        /// </summary>
        private static readonly string AnchorPath = Path.Combine(
            Path.GetDirectoryName(Path.GetDirectoryName(typeof(HostExtensionApplication).Assembly.Location))!,
            "Licensing",
            "trusted-public-key.json");
        private readonly string root = Path.Combine(Path.GetTempPath(), "lanralor-start-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes the current directory, so that Dispose can
        /// restore it.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly StringWriter output = new StringWriter();

        public HostStartTests()
        {
            string contents = Path.Combine(root, "Autodesk", "ApplicationPlugins", "LanraLor.Gardadex.bundle", "Contents");
            Directory.CreateDirectory(contents);
            File.Copy(RepositoryFile("LanraLor.Gardadex.Plugin/module.json"), Path.Combine(contents, "module.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(AnchorPath)!);
            File.Copy(RepositoryFile("LanraLor.Host/Licensing/trusted-public-key.json"), AnchorPath, true);
            Environment.CurrentDirectory = root;
            Editor.Output = output;
            // The tests share one process-wide document manager, so a document is opened only when
            // none is active yet.
            if (Application.DocumentManager.MdiActiveDocument is null)
            {
                Application.DocumentManager.Open(null);
            }

            HostApi.ResetForTesting();
        }

        public void Dispose()
        {
            HostApi.ResetForTesting();
            Editor.Output = TextWriter.Null;
            Environment.CurrentDirectory = previousDirectory;
            // The anchor lies outside root, so deleting root would not undo the theory's deletion
            // or replacement; copying it back lets later tests start from the shipped key.
            File.Copy(RepositoryFile("LanraLor.Host/Licensing/trusted-public-key.json"), AnchorPath, true);
            Directory.Delete(root, true);
        }

        [Fact]
        public void StartPublishesTheHostWhoseToolRunsMeetTheLicenceCheckAndTerminateUnhooksEverything()
        {
            // A palette set exists before Initialize, so the host's ribbon tab can be found on it
            // below.
            RibbonServices.CreateRibbonPaletteSet();
            var application = new HostExtensionApplication();
            application.Initialize();

            bool ran = false;
            ToolResult result = HostApi.Current.ToolExecutor.Execute(
                "et.gardadex",
                "et.gardadex.fence",
                context => { ran = true; return ToolResult.Succeeded(); });

            Assert.DoesNotContain("could not initialize", output.ToString());
            Assert.Equal(new Version(1, 0), HostApi.Current.Version.ContractVersion);
            // The Gardadex bundle was discovered and catalogued: the run reached the licence check,
            // which the shipped public key leaves closed.
            Assert.False(ran);
            Assert.Equal(ToolOutcome.Rejected, result.Outcome);
            Assert.Contains("Marketplace", result.UserMessage);
            // The rejection text is the last thing written to the editor output.
            Assert.EndsWith(result.UserMessage, output.ToString());
            Assert.Contains(ComponentManager.Ribbon!.Tabs, tab => tab.Id == "lanralor.ribbon.tab");
            Assert.NotNull(CompactToolbarCommandServices.Model);
            Assert.NotNull(SupplementalGraphicsCommandServices.Preferences);

            application.Terminate();

            // A fresh palette set after Terminate would prompt any ribbon handler that is still
            // hooked, and the empty tab list shows that none is.
            RibbonServices.CreateRibbonPaletteSet();
            Assert.Empty(ComponentManager.Ribbon!.Tabs);
            Assert.Null(CompactToolbarCommandServices.Model);
            Assert.Null(SupplementalGraphicsCommandServices.Preferences);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AMissingOrReplacedTrustAnchorDeniesEveryToolWithTheRepairMessage(bool replaced)
        {
            File.Delete(AnchorPath);
            if (replaced)
            {
                using (RSA other = RSA.Create())
                {
                    RSAParameters key = other.ExportParameters(false);
                    // Writes a well-formed anchor that holds a freshly generated public key,
                    // different from the shipped one; a missing anchor and a mismatched one must
                    // give the same repair message.
                    File.WriteAllText(
                        AnchorPath,
                        "{\"schemaVersion\":1,\"algorithm\":\"RS256\",\"modulus\":\"" + Convert.ToBase64String(key.Modulus!) +
                        "\",\"exponent\":\"" + Convert.ToBase64String(key.Exponent!) + "\"}");
                }
            }

            var application = new HostExtensionApplication();
            application.Initialize();
            ToolResult result = HostApi.Current.ToolExecutor.Execute("et.gardadex", "et.gardadex.fence", context => ToolResult.Succeeded());
            application.Terminate();

            Assert.Equal(ToolOutcome.Rejected, result.Outcome);
            Assert.Equal(RepairMessage, result.UserMessage);
        }

        /// <summary>
        /// CallerFilePath supplies this source file's compile-time path, and from tests/HostPlugin
        /// two parent steps reach the repository root, so the source tree must be present when the
        /// tests run.
        /// </summary>
        private static string RepositoryFile(string path, [CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(source)!, "..", "..", path);
        }
    }
}
