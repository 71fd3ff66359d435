/*
 * Tests how NativeExecutionProgressLease turns OperationProgressUpdate reports into AutoCAD
 * progress meters, read back through ProgressMeter.Last, the most recently created meter. Each
 * test gets a fresh lease. Dispose restores the default HostApplicationServices, since one test
 * installs services that always report a user break, and then disposes the lease, which the
 * dispose test has already disposed once.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Plugin;
using Xunit;

namespace LanraLor.Tests.HostPlugin
{
    [Collection(Civil3DHostCollection.Name)]
    public sealed class NativeExecutionProgressLeaseTests : IDisposable
    {
        private readonly NativeExecutionProgressLease lease =
            new NativeExecutionProgressLease("et.gardadex", "et.gardadex.fence", "c1", null);

        public void Dispose()
        {
            HostApplicationServices.Current = new HostApplicationServices();
            lease.Dispose();
        }

        [Fact]
        public void AStageMetersItsUnitsAndOnlyANewStageOrTotalRestartsTheMeter()
        {
            Report("Posts", 0, 3);
            ProgressMeter posts = ProgressMeter.Last!;
            Report("Posts", 3, 3);
            Report("Posts", 2, 3);
            Assert.Same(posts, ProgressMeter.Last);
            // Position stays at 3 after the 2-of-3 report, so that report didn't move the meter
            // back.
            Assert.Equal(("Posts", 3, 3), (posts.DisplayString, posts.Limit, posts.Position));

            // The same stage with a new total, 3 to 4, creates a new meter and stops the old one;
            // a new stage then stops that one too.
            Report("Posts", 0, 4);
            ProgressMeter retotalled = ProgressMeter.Last!;
            Report("Rails", 0, 4);

            Assert.True(posts.Stopped);
            Assert.NotSame(posts, retotalled);
            Assert.True(retotalled.Stopped);
            Assert.Equal("Rails", ProgressMeter.Last!.DisplayString);
        }

        [Fact]
        public void AZeroTotalStageGetsALimitOfOneAndKeepsItsMeter()
        {
            // A total of 0 gives a meter with Limit 1, and repeating the report keeps the same
            // running meter.
            Report("Fence ready", 0, 0);
            ProgressMeter meter = ProgressMeter.Last!;
            Report("Fence ready", 0, 0);

            Assert.Same(meter, ProgressMeter.Last);
            Assert.Equal(1, meter.Limit);
            Assert.False(meter.Stopped);
        }

        [Fact]
        public void AReportBetweenFirstAndLastWithinATenthOfASecondIsDropped()
        {
            Report("Posts", 0, 10);
            // This middle report comes straight after the 0-of-10 report, so it falls inside the
            // tenth of a second and leaves Position at 0, while the closing 10-of-10 report still
            // moves it.
            Report("Posts", 5, 10);
            Assert.Equal(0, ProgressMeter.Last!.Position);

            Report("Posts", 10, 10);
            Assert.Equal(10, ProgressMeter.Last!.Position);
        }

        [Fact]
        public void AUserBreakCancelsTheRunAtItsNextReport()
        {
            // With UserBreak answering true, the next report throws OperationCanceledException and
            // cancels the lease's token.
            HostApplicationServices.Current = new BreakingServices();

            Assert.Throws<OperationCanceledException>(() => Report("Posts", 0, 1));
            Assert.True(lease.CancellationToken.IsCancellationRequested);
        }

        [Fact]
        public void DisposeStopsTheMeterAndALaterReportThrows()
        {
            Report("Posts", 0, 1);
            lease.Dispose();

            Assert.True(ProgressMeter.Last!.Stopped);
            Assert.Throws<ObjectDisposedException>(() => Report("Posts", 1, 1));
        }

        private void Report(string stage, int completed, int total)
        {
            lease.Report(new OperationProgressUpdate(stage, completed, total, string.Empty));
        }

        private sealed class BreakingServices : HostApplicationServices
        {
            public override bool UserBreak()
            {
                return true;
            }
        }
    }
}
