/*
 * Tests RibbonLifecycle, which runs its ensure delegate on Start and on palette-set and workspace
 * events until it is disposed, and passes any exception from that delegate to its second delegate
 * instead of throwing it.
 */
using System;
using Autodesk.AutoCAD.Ribbon;
using LanraLor.Host.Plugin;
using Xunit;

namespace LanraLor.Tests.HostPlugin
{
    [Collection(Civil3DHostCollection.Name)]
    public sealed class RibbonLifecycleTests
    {
        [Fact]
        public void TheRibbonIsEnsuredAtStartAndOnEachPaletteSetAndWorkspaceUntilDisposed()
        {
            int ensured = 0;
            // Rethrowing from the failure delegate makes any ensure failure fail the test.
            var lifecycle = new RibbonLifecycle(() => ensured++, exception => throw exception);
            lifecycle.Start();
            RibbonPaletteSet first = RibbonServices.CreateRibbonPaletteSet();
            first.LoadWorkspace();
            RibbonPaletteSet second = RibbonServices.CreateRibbonPaletteSet();
            first.LoadWorkspace();
            second.LoadWorkspace();
            Assert.Equal(5, ensured);

            // After Dispose neither a workspace load nor a new palette set triggers ensure, so the
            // count stays at 5.
            lifecycle.Dispose();
            second.LoadWorkspace();
            RibbonServices.CreateRibbonPaletteSet();
            Assert.Equal(5, ensured);
        }

        [Fact]
        public void ARibbonFailureIsRecordedAndNeverRaised()
        {
            var failure = new InvalidOperationException("ribbon");
            Exception? recorded = null;
            var lifecycle = new RibbonLifecycle(() => throw failure, exception => recorded = exception);

            lifecycle.Start();
            // Cleared after Start, so the assertion shows that the failure from the later
            // palette-set event was recorded and is not just left over from Start.
            recorded = null;
            RibbonServices.CreateRibbonPaletteSet().LoadWorkspace();
            lifecycle.Dispose();

            Assert.Same(failure, recorded);
        }
    }
}
