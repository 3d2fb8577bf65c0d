/*
 * Drives the hardware and software scans through their failure paths and checks what the data
 * store and the host's diagnostics objects hold afterwards. Each case starts a fresh host with
 * TestHost.Started, optionally seeding the machine first, and raises a job's event by name with
 * Run. It then either polls with WaitFor until the scan settles, or expires a progress-tracker key
 * so the timeout path runs without waiting out the tracker's seconds. Asserts that follow an
 * Expire with no wait rely on the timeout handling finishing within that call.
 */
using System.Linq;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>The error and timeout paths of the hardware and software scans.</summary>
    public class DiagnosticsRuleTests
    {
        /// <summary>
        /// Covers both ways a hardware run can fail, each on its own fresh host, and expects one
        /// ERROR result either way.
        /// </summary>
        [Fact]
        public void HardwareRunErrorAndTimeoutSaveAnErrorResult()
        {
            var host = TestHost.Started();
            host.Hardware.RunError = new ErrorDetails { Code = 5, Description = "device lost" };
            host.Run("HardwareSchedule");
            // Polls until the hardware side is idle and at least one result is saved; Single below
            // then also proves the error produced exactly one result, not one per test.
            TestHost.WaitFor(() => !host.Hardware.IsBusy && host.Store.HardwareResults.Any());
            Assert.Equal("ERROR", host.Store.HardwareResults.Single().ScriptResultKey);

            host = TestHost.Started();
            // The run never answers, so only expiring RunTestProgress moves the scan on; without
            // that Expire the scan would stay busy.
            host.Hardware.Unresponsive = true;
            host.Run("HardwareSchedule");
            TestHost.Tracker.Expire(EMessageTrackerkey.RunTestProgress);
            Assert.Equal("ERROR", host.Store.HardwareResults.Single().ScriptResultKey);
            Assert.False(host.Hardware.IsBusy);
        }

        /// <summary>
        /// A boost item that ends in Error or in Cancelled must stop the chain: no later item is
        /// requested and no network-optimization row is saved.
        /// </summary>
        [Fact]
        public void SoftwareErrorOrCancelStopsTheRemainingItems()
        {
            foreach (var outcome in new[] { "Error", "Cancelled" })
            {
                var host = TestHost.Started(m => m.SoftwareOutcomes["BoostPerformanceRequest"] = outcome);

                host.Run("SoftwareSchedule");

                TestHost.WaitFor(() => !host.Software.IsBusy);
                // Single shows the boost request was the only one sent before the chain stopped.
                Assert.Equal("BoostPerformanceRequest", host.Software.Requests.Single().ScanID);
                Assert.Empty(host.Store.OptimizeNetworks);
            }
        }

        [Fact]
        public void SoftwareTimeoutRecordsAnErrorAndMovesToTheNextItem()
        {
            // Switching the virus scan off leaves two items, boost and network optimization, which
            // is why two requests are awaited below.
            var host = TestHost.Started(m => m.FeatureStates[EFeatureName.VirusScan] = false);
            host.Software.Unresponsive = true;

            host.Run("SoftwareSchedule");
            // One timeout on the boost item saves an Error row in both the clean-files and the
            // tune-performance tables, filtered to the SCHEDULE_SCAN source.
            TestHost.Tracker.Expire(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey);

            Assert.Equal("Error", host.Store.CleanFiles.Single(x => x.ScanSource == "SCHEDULE_SCAN").Status);
            Assert.Equal("Error", host.Store.TunePerformances.Single(x => x.ScanSource == "SCHEDULE_SCAN").Status);
            // Unlike an Error or Cancelled outcome, a timeout doesn't stop the chain: the next
            // item's request is still sent.
            TestHost.WaitFor(() => host.Software.Requests.Count == 2);
            Assert.Equal("NetworkOptimizationRequest", host.Software.Requests.Last().ScanID);
            // The second expiry times out the network item, the last one, after which the software
            // side must be idle.
            TestHost.Tracker.Expire(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey);
            Assert.Equal("Error", host.Store.OptimizeNetworks.Single(x => x.ScanSource == "SCHEDULE_SCAN").Status);
            Assert.False(host.Software.IsBusy);
        }

        /// <summary>
        /// A Critical hardware status blocks the software scan before any request; the assert
        /// follows Run directly because nothing is expected to start.
        /// </summary>
        [Fact]
        public void SoftwareScanIsSkippedWhileHardwareIsCritical()
        {
            var host = TestHost.Started(m => m.HardwareStatus = EHardwareStatus.Critical);

            host.Run("SoftwareSchedule");

            Assert.Empty(host.Software.Requests);
        }
    }
}
