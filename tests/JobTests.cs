/*
 * Runs each scheduled job end to end against the host objects: loading, first start, start order,
 * stop, the driver, hardware and software scans, time-range consent scans, deferral while the
 * service is busy, the mandatory and run-all chains, notification actions, rescans after a failed
 * restore, and schedule changes from site configuration and user settings. Each test builds a host
 * with TestHost, seeds it with a lambda or the shared seeders ConsentPath and BoostOnly, raises
 * events by name through Run, and reads the outcome from recorded state: store rows, scheduler
 * jobs, agent subscriptions, pushed notifications and uploads. Completion is detected by waiting
 * for an upload or a store count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>One test for each job, driven as the host drives the plug-in.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadAndDescribe()
        {
            // The host is created but not started, so the plug-in is checked in its uninitialized
            // state.
            var plugin = new ScheduleScan(TestHost.Create().Agent);

            var info = plugin.GetAgentPluginInfo();
            Assert.Equal(EPluginExecutionState.UnInitialized, plugin.PluginState);
            // Compares name, GUID, version, enabled flag and state in a single tuple assert.
            Assert.Equal(("ScheduleScan", new Guid("0111557f-979c-461d-aad5-324393d2be06"), "1.0", true, "UnInitialized"), (info.PluginName, info.PluginGuid, info.PluginVersion, info.PluginEnabled, info.PluginState));
            Assert.Equal(EServiceType.SupportAssistSchedScan, plugin.GetServiceTypeAsync().Result);
            // NotifyAsync with an empty response must complete within TestHost.Wait.
            Assert.True(plugin.NotifyAsync(new MessageResponse()).Wait(TestHost.Wait));
        }

        [Fact]
        public void FirstStartSavesTheDefaultSchedulesAndRegistersTheirJobs()
        {
            // Clearing the seeded schedules makes the first start save the defaults: three scans
            // and four jobs, one of them the hourly mandatory job (60 minutes).
            var host = TestHost.Started(m => m.ScheduleScans.Clear());

            Assert.Equal(new[] { "DriversScan", "HardwareShopping", "SoftwareScan" }, host.Store.ScheduleScans.Select(x => x.ScanName).OrderBy(x => x));
            Assert.Equal(new[] { "DriverSchedule", "HardwareSchedule", "MandatorySchedule", "SoftwareSchedule" }, host.Scheduler.Jobs.Keys.OrderBy(x => x));
            Assert.Equal(PrimaryTriggerCondition.MONTHLY_TRIGGER, host.Scheduler.Jobs["SoftwareSchedule"].PrimaryTriggerCondition);
            Assert.Equal(PrimaryTriggerCondition.WEEKLY_TRIGGER, host.Scheduler.Jobs["HardwareSchedule"].PrimaryTriggerCondition);
            Assert.Equal(60, host.Scheduler.Jobs["MandatorySchedule"].TimeIntervalInMinutes);
            Assert.Equal("false", host.Store.Preferences[EPreference.IsMandatoryScanJobNotFound]);
            // Each event handler is subscribed exactly once.
            Assert.Equal(1, host.Agent.Subscriptions()["DriverSchedule"]);
            Assert.Equal(1, host.Agent.Subscriptions()["SaveSiteConfigurationEvent"]);
        }

        [Fact]
        public void StartWaitsForTheDataStoreAndRegistersEachHandlerOnce()
        {
            // With no data store available, constructing the plug-in must not initialize its
            // dependencies.
            var host = TestHost.Create();
            host.Agent.AddInternalPlugin(typeof(ICentralDataStore), null);
            new ScheduleScan(host.Agent);
            Assert.Null(ScheduleScanDependencyResolver.InitializeDependencies);

            host.Agent.AddInternalPlugin(typeof(ICentralDataStore), host.Store);
            Assert.True(host.Start());
            // After the real store is added, start succeeds and exactly three handlers are in the
            // container.
            Assert.Equal(3, TestHost.Get<IEnumerable<IBaseHandler>>().Count());
        }

        [Fact]
        public void StopDetachesTheScanAndCatalogChangeHandlers()
        {
            var host = TestHost.Started();

            host.Run("stop");

            Assert.Equal(EPluginExecutionState.UnInitialized, host.Plugin.PluginState);
            var subscriptions = host.Agent.Subscriptions();
            // After stop no subscription remains for any event ending in Schedule or for the
            // catalog-change rescan.
            Assert.DoesNotContain(subscriptions.Keys, x => x.EndsWith("Schedule") || x == "ScheduleScanAfterClientOrCatalogUpdated");
        }

        [Fact]
        public void ScheduledDriverScanInstallsTheUpdatesAndScansAgain()
        {
            var host = TestHost.Started();

            host.Run("DriverSchedule");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.ScheduleScan));
            // Expiring DriverInstall ends the install wait so the rescan can run.
            TestHost.Tracker.Expire(EMessageTrackerkey.DriverInstall);
            // One install batch with NET-2201 then BIOS-1.9, in that order.
            Assert.Equal(new[] { "NET-2201", "BIOS-1.9" }, host.Drivers.Installs.Single().Select(x => x.DriverId));
            // Two scan rows: the first scan Completed, then the rescan after the install found
            // nothing left.
            Assert.Equal(new[] { EDriverScanStatus.Completed, EDriverScanStatus.NoUpdatesAvailable }, host.Store.DriverScans.Select(x => x.Status));
            Assert.Contains(host.Notifications.Pushed, x => x.Name == ENotificationName.DriverNotification);
            // Single means the ScheduleScan upload is the only one; it carries records, so it is a
            // click-feed upload, and they include the install completion.
            Assert.Contains(host.FileUpload.Uploads.Single().Records, x => x.Log.pageSection == "DriverDownload" && x.Log.details1 == "InstallationCompleted");
        }

        [Fact]
        public void ScheduledHardwareScanSavesTheResultsAndRaisesAlertsForFailedTests()
        {
            // Of the three seeded tests only Memory fails, so one alert and one failure
            // notification are expected.
            var host = TestHost.Started(m => m.HardwareTests["Memory"] = "Failed");

            host.Run("HardwareSchedule");

            TestHost.WaitFor(() => host.Store.HardwareResults.Count == 3 && !host.Hardware.IsBusy);
            Assert.Equal("Failed", host.Store.HardwareResults.Single(x => x.ScriptResultKey == "Memory").ScriptResult);
            // The run is one request for one device using the scheduled test script.
            Assert.Equal("scheduled-tests.xml", host.Hardware.Requests.Single().SelectedDevices.Single().ScriptFileName);
            Assert.Single(host.Alerts.Alerts);
            Assert.Contains(host.Notifications.Pushed, x => x.Name == ENotificationName.HardwareFailureDetected);
        }

        [Fact]
        public void ScheduledSoftwareScanRunsTheEntitledItemsInTurnAndUploadsAfterAFix()
        {
            // With the virus scan off the entitled items are boost and network optimization, run
            // in that order, and no antivirus row is saved.
            var host = TestHost.Started(m => m.FeatureStates[EFeatureName.VirusScan] = false);

            host.Run("SoftwareSchedule");

            TestHost.WaitFor(() => host.Software.Requests.Count == 2 && !host.Software.IsBusy);
            Assert.Equal(new[] { "BoostPerformanceRequest", "NetworkOptimizationRequest" }, host.Software.Requests.Select(x => x.ScanID));
            Assert.Equal("Completed", host.Store.OptimizeNetworks.Single().Status);
            Assert.Empty(host.Store.AntiViruses);
            // A fix in the chain leads to a Collections upload of type Scheduled.
            Assert.Contains(host.FileUpload.Uploads, x => x.Kind == "Collections" && x.Type == EUploadType.Scheduled);
        }

        [Fact]
        public void TimeRangeScanInsideItsWindowRunsAndUploadsOnCompletion()
        {
            // Seeded by ConsentPath, the scan inside its window uploads both click feed and
            // collections as OnDemand.
            var host = TestHost.Started(TestHost.ConsentPath);

            host.Run("DriverSchedule");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Kind == "ClickFeed" && x.Type == EUploadType.OnDemand));
            Assert.Contains(host.FileUpload.Uploads, x => x.Kind == "Collections" && x.Type == EUploadType.OnDemand);
            Assert.NotEmpty(host.Store.DriverScans);
        }

        [Fact]
        public void BusySystemDefersTheScanToAOneTimeJob()
        {
            // The service is busy with a scheduler-owned scan, so the driver scan is not run but
            // moved to a one-time job 30 minutes out.
            var host = TestHost.Started(m => m.AppState = new StateInfo { IsServiceBusy = true, OperationType = EOperationType.Scan, CurrentOwner = EScanSource.Scheduler });

            host.Run("DriverSchedule");

            Assert.Empty(host.Store.DriverScans);
            Assert.Equal(30, host.Scheduler.Jobs["TempDriverScanEvent"].TimeIntervalInMinutes);
            // The service is freed first so the deferred event can run; the temporary job and its
            // subscription must then both be gone.
            host.Run("idle");
            host.Run("TempDriverScanEvent");
            TestHost.WaitFor(() => host.Store.DriverScans.Count > 0);
            Assert.False(host.Scheduler.Jobs.ContainsKey("TempDriverScanEvent"));
            Assert.False(host.Agent.Subscriptions().ContainsKey("TempDriverScanEvent"));
        }

        [Fact]
        public void ScansInTurnEachRunAndLeaveTheServiceFree()
        {
            // The hardware scan starts only after the driver scan's upload; at the end the service
            // is free and no Temp job shows neither scan was deferred.
            var host = TestHost.Started();

            host.Run("DriverSchedule");
            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.ScheduleScan));
            host.Run("HardwareSchedule");

            TestHost.WaitFor(() => host.Store.HardwareResults.Count == 3 && !host.Store.IsServiceBusyAsync().Result);
            Assert.DoesNotContain(host.Scheduler.Jobs.Keys, x => x.StartsWith("Temp"));
        }

        [Fact]
        public void MandatoryScanRunsTheChainAndRemovesItsJob()
        {
            // BoostOnly limits the software part to boost, which is why a single clean-files row
            // is expected.
            var host = TestHost.Started(TestHost.BoostOnly);
            Assert.True(host.Scheduler.Jobs.ContainsKey("MandatorySchedule"));

            host.Run("MandatorySchedule");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.SupportAssistClickFeed));
            // The mandatory job runs once: after the chain its job is removed.
            Assert.False(host.Scheduler.Jobs.ContainsKey("MandatorySchedule"));
            Assert.Contains(host.FileUpload.Uploads, x => x.Kind == "Collections" && x.Type == EUploadType.SupportAssistCollections);
            Assert.NotEmpty(host.Store.DriverScans);
            Assert.Equal(3, host.Store.HardwareResults.Count);
            Assert.Single(host.Store.CleanFiles);
        }

        [Fact]
        public void RunAllScanRunsTheChain()
        {
            // Combines both seeders, so the chain ends with one tune-performance row.
            var host = TestHost.Started(m => { TestHost.ConsentPath(m); TestHost.BoostOnly(m); });

            host.Run("RunAllSchedule");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.SupportAssistClickFeed));
            Assert.NotEmpty(host.Store.DriverScans);
            Assert.Equal(3, host.Store.HardwareResults.Count);
            Assert.Single(host.Store.TunePerformances);
        }

        [Fact]
        public void NotificationActionForRunAllScansNow()
        {
            var host = TestHost.Started(TestHost.BoostOnly);

            // The trigger action on the run-all notification starts the chain right away, with the
            // same hardware and clean-files results as the scheduled chain.
            host.Run("trigger:RunAllScheduleScanNotification");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.SupportAssistClickFeed));
            Assert.Equal(3, host.Store.HardwareResults.Count);
            Assert.Single(host.Store.CleanFiles);
        }

        [Fact]
        public void RunLaterRegistersTheJobAgainInThirtyMinutes()
        {
            // The service is busy with a mandatory scan owned by the plug-in, so run-later defers
            // the run-all scan.
            var host = TestHost.Started(m => m.AppState = new StateInfo { IsServiceBusy = true, OperationType = EOperationType.PerformMandatoryScan, CurrentOwner = EScanSource.ScheduleScan });

            host.Run("run-later:RunAllScheduleScanNotification");

            // The run-all job comes back in 30 minutes and its deferral count is one; the store
            // holds no app state afterwards.
            Assert.Equal(30, host.Scheduler.Jobs["RunAllRunLaterTimeEvent"].TimeIntervalInMinutes);
            Assert.Equal(1, TestHost.Get<IScheduleScanPluginHelper>().ScanDeferrals["RunAllSchedule"]);
            Assert.Null(host.Store.AppState);
        }

        [Fact]
        public void DriverScanAfterAFailedRestoreUploadsItsClickFeed()
        {
            // After a failed restore point a reboot triggers a driver scan that saves one row,
            // uploads its click feed and installs nothing.
            var host = TestHost.Started(m => m.RestoreStatus = ERestorePoint.RestorePointFailed);

            host.Run("reboot");

            TestHost.WaitFor(() => host.FileUpload.Uploads.Any(x => x.Type == EUploadType.ScheduleScan));
            Assert.Single(host.Store.DriverScans);
            Assert.Empty(host.Drivers.Installs);
        }

        [Fact]
        public void SiteConfigurationWithConsentRegistersPerScanJobsAndTimeRangeHandlers()
        {
            var host = TestHost.Started();

            host.Run("site-config");

            Assert.Equal(new[] { "DriverSchedule", "HardwareSchedule", "MandatorySchedule", "SoftwareSchedule" }, host.Scheduler.Jobs.Keys.OrderBy(x => x));
            // The site configuration puts the driver job at ten past midnight today.
            Assert.Equal(DateTime.Today.AddMinutes(10), host.Scheduler.Jobs["DriverSchedule"].TimeOfTheDay);
            // The run-all handler is subscribed exactly once.
            Assert.Equal(1, host.Agent.Subscriptions()["RunAllSchedule"]);
        }

        [Fact]
        public void UserSettingsChangeRegistersThePerScanJobsAgain()
        {
            var host = TestHost.Started();

            host.Run("ui-settings");

            // The user's settings move the driver job to Thursday, the hardware job to day 20 and
            // the software job to day 21.
            Assert.Equal(DayOfWeek.Thursday, host.Scheduler.Jobs["DriverSchedule"].DayOfWeek);
            Assert.Equal(20, host.Scheduler.Jobs["HardwareSchedule"].DayOfMonth);
            Assert.Equal(21, host.Scheduler.Jobs["SoftwareSchedule"].DayOfMonth);
        }
    }
}
