/*
 * Checks the schedule-scan rules against a fresh TestHost for each test. Each test seeds the
 * shipped machine file through a lambda, starts the plug-in and fires scheduler events by name
 * through host.Run. It then reads back the fake scheduler jobs, the store, notifications, hardware
 * requests and uploads. ScheduleScanHelper is called statically, while IScheduleScanPluginHelper
 * and IScheduleScanProcessor come from the container only after TestHost.Started, because Create
 * clears and rebuilds it. Many expectations depend on the wall clock, so times are built relative
 * to DateTime.Now and interval checks allow one minute either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.Utilities;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>The rules the scheduling rests on: windows, cycles, skip counts, editions, configuration changes.</summary>
    public class ScheduleRuleTests
    {
        /// <summary>
        /// Builds an enabled scan record whose last run is stored as a Unix timestamp, so a test
        /// can place that run inside or before the current week or month.
        /// </summary>
        private static DomainModel.ScheduleScan Record(string name, string frequencyType, DateTime lastRun) =>
            new() { ScanName = name, FrequencyType = frequencyType, IsAutoScanEnabled = true, LastScanRunTimeUnixFormat = lastRun.ToUnixTimeStamp() };

        [Fact]
        public void TimeWindowMatchesInsideTheWindowAndAcrossMidnight()
        {
            // Only the window is set on the record, so the result depends on StartTime and EndTime
            // alone.
            bool Matches(string start, string end) => ScheduleScanHelper.IsScheduleScanTimeRangeMatched(new DomainModel.ScheduleScan { StartTime = start, EndTime = end });

            // A record with no start and no end counts as inside the window.
            Assert.True(Matches(null, null));
            Assert.True(Matches(TestHost.TimeOfDay(-1), TestHost.TimeOfDay(1)));
            // A window that opens an hour from now has not started yet.
            Assert.False(Matches(TestHost.TimeOfDay(1), TestHost.TimeOfDay(2)));
            // Here the end falls an hour before the start on the clock, so the window is read as
            // wrapping past midnight, and the current time falls inside it.
            Assert.True(Matches(TestHost.TimeOfDay(-1), TestHost.TimeOfDay(-2)));
            // With a start and an end the expected value is 02:10. With a start alone the
            // frequency time of 7 comes back as 07:00.
            Assert.Equal(new TimeSpan(2, 10, 0), ScheduleScanHelper.GetTimeOfTheDayValue(new DomainModel.ScheduleScan { StartTime = "02:00", EndTime = "04:00", FrequencyTime = 7 }));
            Assert.Equal(new TimeSpan(7, 0, 0), ScheduleScanHelper.GetTimeOfTheDayValue(new DomainModel.ScheduleScan { StartTime = "02:00", FrequencyTime = 7 }));
        }

        [Fact]
        public void ScanCountsAsRunInTheCurrentWeekOrMonthOnly()
        {
            var host = TestHost.Started();
            var helper = TestHost.Get<IScheduleScanPluginHelper>();
            // The first day of the previous month is always outside the current monthly cycle,
            // whatever today's date is.
            var firstOfLastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);

            // DriverScan and SoftwareScan ran now. HardwareScan ran seven days ago, which always
            // lands in an earlier week. SoftwareDiags ran last month.
            host.Store.SaveScheduleScanDetailsAsync(new List<DomainModel.ScheduleScan> { Record("DriverScan", "WEEKLY", DateTime.Now), Record("HardwareScan", "WEEKLY", DateTime.Now.AddDays(-7)), Record("SoftwareScan", "MONTHLY", DateTime.Now), Record("SoftwareDiags", "MONTHLY", firstOfLastMonth) });

            Assert.True(helper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.DriverScan));
            Assert.False(helper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.HardwareScan));
            Assert.True(helper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.SoftwareScan));
            Assert.False(helper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.SoftwareDiags));
            // HardwareShopping has no saved record, so it counts as not run.
            Assert.False(helper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.HardwareShopping));
        }

        [Fact]
        public void HardwareScanAsksFirstAndRunsSilentlyOnceSkippedTwice()
        {
            // This takes the consent path with the schedule-scan notification preference on, so
            // the hardware schedule asks the user before running.
            var host = TestHost.Started(m => { TestHost.ConsentPath(m); m.Preferences[EPreference.DTScheduleScanNotification] = "true"; });

            host.Run("HardwareSchedule");
            Assert.Equal(ENotificationName.ScheduleScanForHardwareIssuesNotification, host.Notifications.Pushed.Single().Name);
            // The first run only pushes the prompt and sends no hardware request.
            Assert.Empty(host.Hardware.Requests);

            host.Run("run-later:ScheduleScanUpdatesAvailable");
            host.Run("run-later:ScheduleScanUpdatesAvailable");
            // After two run-later replies, the third run goes ahead without a prompt.
            // Assert.Single confirms that only the first notification was ever pushed.
            host.Run("HardwareSchedule");
            // The hardware request is made asynchronously, so the test polls for up to the host's
            // 30-second wait.
            TestHost.WaitFor(() => host.Hardware.Requests.Count == 1);
            Assert.Single(host.Notifications.Pushed);
        }

        [Fact]
        public void DeferredNotificationRetriesThenRetriesNextDayThenGivesUp()
        {
            // While the user is busy, every push attempt is refused and handled through the retry
            // job instead.
            var host = TestHost.Started(m => m.NotificationState = UserNotificationState.UserBusy);
            var helper = TestHost.Get<IScheduleScanPluginHelper>();
            int Retry() => host.Scheduler.Jobs["SecureDownloadRetryDriversScan"].TimeIntervalInMinutes;

            Assert.False(helper.CanPushScheduleScanNotification(ENotificationName.DriverScan));
            // The first refusal registers the retry job at 30 minutes.
            Assert.Equal(30, Retry());
            helper.CanPushScheduleScanNotification(ENotificationName.DriverScan);
            helper.CanPushScheduleScanNotification(ENotificationName.DriverScan);
            // By the third refusal the retry has moved to roughly the next day, which is more than
            // 1400 of the 1440 minutes in a day.
            Assert.True(Retry() > 1400);
            for (int i = 0; i < 3; i++)
            {
                helper.CanPushScheduleScanNotification(ENotificationName.DriverScan);
            }
            // Three further refusals remove the retry job, so the helper stops retrying.
            Assert.False(host.Scheduler.Jobs.ContainsKey("SecureDownloadRetryDriversScan"));

            host.Notifications.State = UserNotificationState.InValid;
            // An invalid notification state is refused outright and registers no retry job.
            Assert.False(helper.CanPushScheduleScanNotification(ENotificationName.DriverScan));
            Assert.False(host.Scheduler.Jobs.ContainsKey("SecureDownloadRetryDriversScan"));
        }

        [Fact]
        public void TimeRangeMissRaisesTheSkipCountAndSetsANextDayJob()
        {
            // The window opens two hours from now and closes three hours from now, so the run at
            // the current time falls before it.
            var start = DateTime.Now.AddHours(2);
            var host = TestHost.Started(m =>
            {
                TestHost.ConsentPath(m);
                m.ScheduleScans.Single(x => x.ScanName == "DriverScan").StartTime = start.ToString("HH:mm:ss");
                m.ScheduleScans.Single(x => x.ScanName == "DriverScan").EndTime = TestHost.TimeOfDay(3);
            });

            host.Run("DriverSchedule");

            // The missed window raises the DriverSchedule skip count to 1.
            Assert.Equal(1, TestHost.Get<IScheduleScanPluginHelper>().ScanDeferrals["DriverSchedule"]);
            var job = host.Scheduler.Jobs["TempDriverScanEvent"];
            Assert.Equal(PrimaryTriggerCondition.ONE_TIME_TRIGGER, job.PrimaryTriggerCondition);
            // The one-shot job fires at tomorrow's start time. For example, at 10:00 with a 12:00
            // start, tomorrow plus 12:00 minus now gives 26 hours, or 1560 minutes, checked to
            // within one minute.
            Assert.InRange(job.TimeIntervalInMinutes, (DateTime.Today.AddDays(1) + start.TimeOfDay - DateTime.Now).TotalMinutes - 1, (DateTime.Today.AddDays(1) + start.TimeOfDay - DateTime.Now).TotalMinutes + 1);
            Assert.Equal(1, host.Agent.Subscriptions()["TempDriverScanEvent"]);
            // No driver scan is stored, because the run was deferred rather than carried out.
            Assert.Empty(host.Store.DriverScans);
        }

        [Fact]
        public void PendingMandatoryJobHoldsBackTimeRangeAndRunAllScans()
        {
            var host = TestHost.Started(TestHost.ConsentPath);
            // A pending MandatorySchedule job is registered before the runs.
            host.Scheduler.RegisterOrUpdateAsync(new SchedulerConfiguration(), "MandatorySchedule", 0, false);

            host.Run("HardwareSchedule");
            host.Run("RunAllSchedule");

            Assert.Empty(host.Hardware.Requests);
            Assert.Empty(host.Store.DriverScans);
            // Neither run goes ahead and no deferral is counted, so the pending mandatory job
            // holds the scans back instead of counting them as skips.
            Assert.Empty(TestHost.Get<IScheduleScanPluginHelper>().ScanDeferrals);
        }

        [Fact]
        public void RunAllScanIsSkippedWhenEveryScanRanThisCycle()
        {
            var host = TestHost.Started(m =>
            {
                TestHost.ConsentPath(m);
                m.ScheduleScans.Add(Record("DriversScan", "WEEKLY", DateTime.Now));
                // Every record, including the added DriversScan, is marked as run now, so each
                // scan counts as done for this cycle.
                m.ScheduleScans.ForEach(x => x.LastScanRunTimeUnixFormat = DateTime.Now.ToUnixTimeStamp());
            });

            host.Run("RunAllSchedule");

            Assert.Empty(host.Store.DriverScans);
            Assert.Empty(host.Hardware.Requests);
        }

        [Fact]
        public void MandatoryScanEndsItsJobOnceEveryEnabledScanRanAndWaitsForTheStartTime()
        {
            // With every scan run this cycle, the mandatory run removes its own job and starts no
            // scan.
            var host = TestHost.Started(m => m.ScheduleScans.ForEach(x => x.LastScanRunTimeUnixFormat = DateTime.Now.ToUnixTimeStamp()));
            host.Run("MandatorySchedule");
            Assert.False(host.Scheduler.Jobs.ContainsKey("MandatorySchedule"));
            Assert.Empty(host.Store.DriverScans);

            host = TestHost.Started(m => m.ScheduleScans[0].StartTime = "23:59:59");
            host.Run("MandatorySchedule");
            // 86399 seconds past midnight is 23:59:59, so the job is expected to be re-registered
            // for the minutes left until the first scan's start time today.
            double minutes = (DateTime.Today.AddSeconds(86399) - DateTime.Now).TotalMinutes;
            Assert.InRange(host.Scheduler.Jobs["MandatorySchedule"].TimeIntervalInMinutes, minutes - 1, minutes + 1);
            Assert.Empty(host.Store.DriverScans);
        }

        [Fact]
        public void CommercialEditionEnablesEachSoftwareItemByItsOwnPreference()
        {
            // The commercial edition has only the SRui scan-scheduler preference switched on.
            TestHost.Started(m => { m.ProjectType = EProjectType.Commercial; m.Preferences[EPreference.EnableSRuiScanScheduler] = "true"; });
            var processor = TestHost.Get<IScheduleScanProcessor>();
            var scans = new List<DomainModel.ScheduleScan> { new() { ScanName = "SoftwareDiags" }, new() { ScanName = "DriverScan" } };

            Assert.IsType<ScheduleScanCommercialProcessor>(processor);
            Assert.True(processor.IsScheduleScanEnabled(EScheduleScanName.HardwareDiags));
            Assert.True(processor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags, EApiMessageId.BoostPerformanceRequest));
            // The boost request is allowed, but the network-optimization request is not, because
            // it is checked against a separate preference that is left unset.
            Assert.False(processor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags, EApiMessageId.NetworkOptimizationRequest));
            Assert.True(processor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags, EApiMessageId.Undefined));
            // Both the SoftwareDiags record and the DriverScan record are listed as enabled.
            Assert.Equal(2, processor.GetEnabledScheduleScanList(scans).Count);

            TestHost.Started(m => m.ProjectType = EProjectType.Commercial);
            // Without the preference, SoftwareDiags drops out and only DriverScan stays enabled.
            Assert.Equal("DriverScan", TestHost.Get<IScheduleScanProcessor>().GetEnabledScheduleScanList(scans).Single().ScanName);
        }

        [Fact]
        public void CommercialEditionRunsTheScheduledDriverScan()
        {
            var host = TestHost.Started(m =>
            {
                m.ProjectType = EProjectType.Commercial;
                // The chained assignment sets all three scan-scheduler preferences to "true".
                m.Preferences[EPreference.EnableSRuiScanScheduler] = m.Preferences[EPreference.EnableSRHDScanScheduler] = m.Preferences[EPreference.EnableOSScanScheduler] = "true";
            });

            host.Run("DriverSchedule");

            TestHost.WaitFor(() => host.Store.DriverScans.Count > 0);
        }

        [Fact]
        public void ConsumerEditionFollowsTheAutoScanFlagAndUploadsOnlyAfterACompletedFix()
        {
            var host = TestHost.Started(m => m.ScheduleScans.Single(x => x.ScanName == "Driver").IsAutoScanEnabled = false);
            var processor = TestHost.Get<IScheduleScanProcessor>();

            Assert.False(processor.IsScheduleScanEnabled(EScheduleScanName.Driver));
            Assert.True(processor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags));
            // Five of the machine file's records are expected to be enabled once Driver's
            // auto-scan flag is off.
            Assert.Equal(5, processor.GetEnabledScheduleScanList(host.Store.ScheduleScans).Count);

            var messageIds = new List<EApiMessageId> { EApiMessageId.NetworkOptimizationRequest };
            host.Store.SaveOptimizeNetworkScanResultAsync(new OptimizeNetwork { Status = "Error", ScanSource = "Scheduler" }, null);
            processor.UploadCollectionAfterSoftwareScheduleScan(messageIds);
            // A scheduler-sourced network result with status Error triggers no upload.
            Assert.Empty(host.FileUpload.Uploads);
            host.Store.SaveOptimizeNetworkScanResultAsync(new OptimizeNetwork { Status = "Completed", ScanSource = "Scheduler" }, null);
            processor.UploadCollectionAfterSoftwareScheduleScan(messageIds);
            // A Completed result triggers exactly one upload, of the Scheduled type.
            Assert.Equal(EUploadType.Scheduled, host.FileUpload.Uploads.Single().Type);
        }

        [Fact]
        public void SiteConfigurationReregistersTheCombinedJobOnlyWhenTheDriverScheduleOrWindowChanged()
        {
            var host = TestHost.Started(m =>
            {
                m.ScheduleScans.ForEach(x => x.FrequencyType = "WEEKLY");
                m.SiteConfiguration.NewConfiguration.ScanSchedules = new ScanSchedules { SwScanFrequency = "WEEKLY", DriverScanFrequency = "WEEKLY", StartTime = "09:00", EndTime = "17:00" };
            });
            // An interval of 7 marks the existing job, so its survival shows that the job was not
            // re-registered.
            host.Scheduler.RegisterOrUpdateAsync(new SchedulerConfiguration { TimeIntervalInMinutes = 7 }, "RunAllSchedule", 0, false);

            host.Run("site-config");
            // With the driver frequency and the window unchanged, the marker interval stays at 7.
            Assert.Equal(7, host.Scheduler.Jobs["RunAllSchedule"].TimeIntervalInMinutes);

            host.Machine.SiteConfiguration.NewConfiguration.ScanSchedules.DriverScanFrequency = "MONTHLY";
            host.Run("site-config");
            // Changing the driver frequency re-registers the combined job, which now carries a
            // weekly trigger.
            Assert.Equal(PrimaryTriggerCondition.WEEKLY_TRIGGER, host.Scheduler.Jobs["RunAllSchedule"].PrimaryTriggerCondition);
        }

        [Fact]
        public void SiteConfigurationWithoutConsentRemovesJobsHandlersAndSchedules()
        {
            var host = TestHost.Started(m => m.ScheduleScans.Clear());
            // Consent is withdrawn and no schedule records exist, so the site-configuration run
            // removes everything it owns.
            host.Store.Preferences[EPreference.DTScheduleScanConsent] = "false";

            host.Run("site-config");

            // Only MandatorySchedule is expected to stay registered.
            Assert.Equal(new[] { "MandatorySchedule" }, host.Scheduler.Jobs.Keys);
            Assert.Empty(host.Store.ScheduleScans);
            Assert.False(host.Agent.Subscriptions().ContainsKey("DriverSchedule"));
        }
    }
}
