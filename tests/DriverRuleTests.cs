/*
 * Checks the rules of the scheduled driver scan: when updates may install on their own, which
 * drivers the auto install takes, how a progress response maps to a feed status, and what
 * restart-required installs, catalog failures, progress timeouts and catalog-change rescans leave
 * behind. Most cases seed the machine through TestHost.Started, raise DriverSchedule and wait for
 * a notification or an upload as the sign the scan has got far enough. The status case instead
 * resolves the install processor from the container and calls it directly.
 */
using System.Linq;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>The rules the driver scan rests on: auto install, filtering, status, failures.</summary>
    public class DriverRuleTests
    {
        /// <summary>
        /// Every entry has version 1.0 and Recommended importance, so the cases below differ only
        /// in id, type name and the flags they set afterwards.
        /// </summary>
        private static DriverScanDetails Driver(string id, string type) =>
            new() { DriverId = id, DriverTorritixVersion = "1.0", DriverTypeName = type, DriverImportanceLevel = "Recommended" };

        [Fact]
        public void NoAutoInstallWithoutBkcComplianceOrAfterTheUserOptedOut()
        {
            // A device that isn't BKC compliant and a user opt-out each block installs on their
            // own; each pair is tried on a fresh host.
            foreach (var (setting, value) in new[] { (EAppSetting.IsDeviceBKCCompliant, "false"), (EAppSetting.DriverAutoInstallDefaultValueInKb, "False") })
            {
                var host = TestHost.Started(m => m.AppSettings[setting] = value);

                host.Run("DriverSchedule");

                // The driver notification is awaited as the end of the scan; by then no install
                // may have been requested.
                TestHost.WaitFor(() => host.Notifications.Pushed.Any(x => x.Name == ENotificationName.DriverNotification));
                Assert.Empty(host.Drivers.Installs);
                // The seeded setting must still hold its value after the scan.
                Assert.Equal(value, host.Store.AppSettings[setting]);
            }
        }

        /// <summary>
        /// Only NET-2201, which none of the four entries added here matches, may be installed; the
        /// application, the BIOS version mismatch, the crash-causing driver and AUD-3 are all left
        /// out.
        /// </summary>
        [Fact]
        public void AutoInstallTakesOnlyTheAllowedDrivers()
        {
            var host = TestHost.Started(m =>
            {
                m.BatteryStatus = 1;
                // The allowed id is lower case while the added driver AUD-3 is upper case.
                m.DriverAutoInstallSetting["DriverIDs"] = new[] { "aud-3" };
                m.Drivers.Add(Driver("APP-1", "Application"));
                m.Drivers.Add(Driver("AUD-3", "driver"));
                var mismatch = Driver("VID-7", "Driver");
                mismatch.BiosCodeStatus = EBiosCodeStatus.VersionMismatch;
                var crashing = Driver("NIC-5", "Driver");
                crashing.IsBSodCausing = true;
                m.Drivers.AddRange(new[] { mismatch, crashing });
            });

            host.Run("DriverSchedule");

            // The install batch is expected to be recorded by the time the ScheduleScan upload
            // appears, so no further wait is used.
            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.ScheduleScan));
            // Single().Single() demands exactly one install batch holding exactly one driver.
            Assert.Equal("NET-2201", host.Drivers.Installs.Single().Single().DriverId);
        }

        [Fact]
        public void StatusPrecedenceIsCompletedThenErrorThenCancelled()
        {
            TestHost.Started();
            var processor = TestHost.Get<IDriverScanInstallProcessor>();
            // Wraps a progress response and an optional error in a MessageResponse and asks the
            // processor for the feed status; isInstall selects the install-phase name for success.
            EScheduleScanFeedStatus Status(DriverUpdateProgressResponse response, ErrorDetails error = null, bool isInstall = false) =>
                processor.GetStatusResponse(new MessageResponse { ResponseData = response, ErrorDetails = error }, isInstall);

            // An empty response with no error gives Completed, or InstallationCompleted in the
            // install phase.
            Assert.Equal(EScheduleScanFeedStatus.Completed, Status(new()));
            Assert.Equal(EScheduleScanFeedStatus.InstallationCompleted, Status(new(), isInstall: true));
            // An error carried in the response data and an error on the message itself each give
            // Error, in the install phase too.
            Assert.Equal(EScheduleScanFeedStatus.Error, Status(new() { ErrorInfo = new ErrorDetails() }));
            Assert.Equal(EScheduleScanFeedStatus.Error, Status(new(), new ErrorDetails(), true));
            // IsCancelled wins even with an error present, so cancellation outranks error and
            // error outranks success.
            Assert.Equal(EScheduleScanFeedStatus.Cancelled, Status(new() { IsCancelled = true }, new ErrorDetails()));
        }

        [Fact]
        public void DriverNeedingARestartAsksForItNotifiesAndSkipsTheRescan()
        {
            var host = TestHost.Started(m => m.InstallResults["NET-2201"] = "RequiresReboot");

            host.Run("DriverSchedule");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.SupportAssistClickFeed));
            // Exactly these two notifications, the restart request first, in the order pushed.
            Assert.Equal(new[] { ENotificationName.DriverRestartRequired, ENotificationName.DriverNotification }, host.Notifications.Pushed.Select(x => x.Name));
            // Only the first scan row exists: an install needing a restart skips the rescan that a
            // clean install triggers in the scheduled driver scan test, which expects two rows.
            Assert.Single(host.Store.DriverScans);
        }

        [Fact]
        public void CatalogFailureAndProgressTimeoutRecordAFailedInventoryCheck()
        {
            // A catalog download failure is recorded as a failed inventory check right away; the
            // asserts need no wait, and the driver side must not be left busy.
            var host = TestHost.Started(m => m.CatalogOutcome = CustomCatalogRetryCodes.DownloadFailed);
            host.Run("DriverSchedule");
            Assert.Equal(EDriverScanStatus.CheckingInventoryFailed, host.Store.DriverScans.Single().Status);
            Assert.False(host.Drivers.IsBusy);

            host = TestHost.Started();
            host.Drivers.Unresponsive = true;
            host.Run("DriverSchedule");
            // With no answer the driver side stays busy until the DriverDownloadAndInstallProgress
            // key is expired.
            Assert.True(host.Drivers.IsBusy);
            TestHost.Tracker.Expire(EMessageTrackerkey.DriverDownloadAndInstallProgress);
            Assert.Contains(host.Store.DriverScans, x => x.Status == EDriverScanStatus.CheckingInventoryFailed);
            Assert.False(host.Drivers.IsBusy);
        }

        /// <summary>
        /// A first scan with no earlier scan uploads its result; a rescan whose drivers match the
        /// last completed scan saves a new row but uploads nothing. Both hosts are non-compliant so
        /// no install adds to the uploads.
        /// </summary>
        [Fact]
        public void CatalogChangeScanUploadsOnlyWhenTheRecommendationsChanged()
        {
            var host = TestHost.Started(m => m.AppSettings[EAppSetting.IsDeviceBKCCompliant] = "false");
            host.Run("ScheduleScanAfterClientOrCatalogUpdated");
            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.ScheduleScan));

            host = TestHost.Started(m => m.AppSettings[EAppSetting.IsDeviceBKCCompliant] = "false");
            // Seeds a completed scan with two available updates whose details list exactly the
            // machine's drivers and versions, so the next scan finds the same recommendations.
            var previous = new DriverScan { Status = EDriverScanStatus.Completed, AvailableDriversForUpdate = 2 };
            host.Store.SaveDriverScanAsync(previous);
            host.Store.SaveDriverScanDetails(previous, host.Machine.Drivers.Select(x => new DriverScanDetails { DriverId = x.DriverId, DriverTorritixVersion = x.DriverTorritixVersion }));
            host.Run("ScheduleScanAfterClientOrCatalogUpdated");
            // No upload is expected to wait on, so the plug-in is given TestHost.Wait to finish
            // before the negative asserts.
            host.Settle(TestHost.Wait);
            Assert.Equal(2, host.Store.DriverScans.Count);
            Assert.Empty(host.FileUpload.Uploads);
        }
    }
}
