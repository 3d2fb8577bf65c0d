/*
 * Static helpers for the schedule-scan plugin that write click-feed records, save failed scan
 * results to the central data store and judge scheduled times. The click-feed writer combines one
 * log entry with device, warranty and install details from the data store and hands them to the
 * IClickFeedUtility resolved from ScheduleScanDependencyResolver. The error handlers look up the
 * data store through the plugin resolver using the helper's PluginAgent. They save results stamped
 * with a scheduled launch context, the schedule-scan source and the current time. The time helpers
 * read StartTime, EndTime and FrequencyTime from a ScheduleScan model.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    [SupportedOSPlatform("windows")]
    internal static class ScheduleScanHelper
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ScheduleScanHelper));
        public static DiagnosticScanInformation DiagnosticScanInformation { get; set; } = null;

        /// <summary>
        /// Writes one click-feed entry for a scan's status. The page is SCHEDULESCAN, the section
        /// is the tile name, details1 is the status text and details2 is fixed to NA. The session
        /// id is whatever ScheduleScanConstants.SessionId holds at call time.
        /// </summary>
        public static void GenerateScheduleScanClickFeedData(EUiTileName scanName, EScheduleScanFeedStatus feedStatus, ICentralDataStore cds)
        {
            _logger.Info("BEGIN : Generating schedule scan status feed file");
            List<ClickFeedLogs> clickFeedLogs = new List<ClickFeedLogs>();
            clickFeedLogs.Add(new ClickFeedLogs()
            {
                page = "SCHEDULESCAN",
                pageSection = scanName.ToString(),
                details1 = feedStatus.ToString(),
                details2 = "NA",
                sessionid = ScheduleScanConstants.SessionId
            });
            // The three data-store reads block the calling thread, one after another.
            DeviceDetails deviceDetails = cds.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            WarrantyDetails warrantyDetails = cds.GetWarrantyAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            InstallDetails installDetails = cds.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            // Reading InitializeDependencies builds the container on first use, and that read
            // returns null when the central data store plugin cannot be loaded.
            ScheduleScanDependencyResolver.InitializeDependencies.GetService<IClickFeedUtility>().GenerateClickFeedData(clickFeedLogs, deviceDetails, warrantyDetails, installDetails, false);
            _logger.Debug("END : Generated schedule scan status feed file");
        }

        /// <summary>
        /// Records a hardware diagnostic result with key ERROR and result Error, stamped with the
        /// current time, so that a failed scheduled hardware scan is stored. Nothing is saved when
        /// the data store cannot be loaded.
        /// </summary>
        public static void HandleErrorForHardwareScan(IPluginResolver pluginResolver, IScheduleScanPluginHelper scheduleScanPluginHelper)
        {
            HardwareDiagResults hardwareDiagResults = new HardwareDiagResults();
            hardwareDiagResults.ScriptResultKey = "ERROR";
            hardwareDiagResults.ScriptResult = "Error";
            hardwareDiagResults.ScanSource = EScanSource.SCHEDULE_SCAN;
            hardwareDiagResults.LaunchContext = ELaunchContext.SCHEDULED_LAUNCH;
            hardwareDiagResults.ModifiedTime = DateTime.Now.ToUnixTimeStamp();
            ICentralDataStore centralDataStore = pluginResolver.GetInternalPlugin(scheduleScanPluginHelper.PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
            if (centralDataStore != null)
            {
                centralDataStore.SaveHwDiagResultAsync(hardwareDiagResults);
            }
        }

        /// <summary>
        /// Saves "Error" results for the scan kinds behind messageId; the boost item writes both clean-files
        /// and tune-performance results. Other ids save nothing.
        /// </summary>
        public static void HandleErrorForSoftwareScans(IPluginResolver pluginResolver, IScheduleScanPluginHelper scheduleScanPluginHelper, EApiMessageId messageId = EApiMessageId.UNDEFINED)
        {
            ICentralDataStore centralDataStore = pluginResolver.GetInternalPlugin(scheduleScanPluginHelper.PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
            switch (messageId)
            {
                // Both records carry the same status, launch context and source, but each reads
                // DateTime.Now separately, so their ModifiedTime values can differ if the clock
                // crosses a timestamp boundary between them.
                case EApiMessageId.BoostPerformanceRequest:
                    CleanFile cleanFile = new CleanFile()
                    {
                        LaunchContext = ELaunchContext.SCHEDULED_LAUNCH.ToString(),
                        Status = "Error",
                        ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                        ScanSource = EScanSource.SCHEDULE_SCAN.ToString()
                    };
                    centralDataStore.SaveCleanFilesScanResultAsync(cleanFile, null);
                    TunePerformance tunePerformance = new TunePerformance()
                    {
                        LaunchContext = ELaunchContext.SCHEDULED_LAUNCH.ToString(),
                        Status = "Error",
                        ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                        ScanSource = EScanSource.SCHEDULE_SCAN.ToString()
                    };
                    centralDataStore.SaveTunePerformanceScanResultAsync(tunePerformance, null);
                    break;
                case EApiMessageId.NetworkOptimizationRequest:
                    OptimizeNetwork optimizeNetwork = new OptimizeNetwork()
                    {
                        LaunchContext = ELaunchContext.SCHEDULED_LAUNCH.ToString(),
                        Status = "Error",
                        ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                        ScanSource = EScanSource.SCHEDULE_SCAN.ToString()
                    };
                    centralDataStore.SaveOptimizeNetworkScanResultAsync(optimizeNetwork, null);
                    break;
                case EApiMessageId.SecurityScanRequest:
                    AntiVirus antiVirus = new AntiVirus()
                    {
                        LaunchContext = ELaunchContext.SCHEDULED_LAUNCH.ToString(),
                        Status = "Error",
                        ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                        ScanSource = EScanSource.SCHEDULE_SCAN.ToString()
                    };
                    centralDataStore.SaveAntiVirusScanResultAsync(antiVirus, null);
                    break;
                case EApiMessageId.UNDEFINED:
                    break;
            }
        }

        /// <summary>
        /// Saves a driver scan marked FAILED, with a scheduled launch context, the schedule-scan
        /// type and the current time.
        /// </summary>
        public static void HandleErrorForDNDScan(IPluginResolver pluginResolver, IScheduleScanPluginHelper scheduleScanPluginHelper)
        {
            ICentralDataStore centralDataStore = pluginResolver.GetInternalPlugin(scheduleScanPluginHelper.PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
            DriverScan driverScan = new DriverScan()
            {
                LaunchContext = ELaunchContext.SCHEDULED_LAUNCH,
                Status = EDriverScanStatus.FAILED,
                ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                ScanType = EScanSource.SCHEDULE_SCAN
            };
            centralDataStore.SaveDriverScanAsync(driverScan);
        }

        /// <summary>
        /// Returns the time of day at which to run. With both StartTime and EndTime present, it
        /// uses the parsed start plus ten minutes, so a start of 02:00 gives 02:10; TimeSpan does
        /// not wrap, so 23:55 gives 1.00:05:00. Otherwise FrequencyTime is read as whole hours, so
        /// 3 gives 03:00.
        /// </summary>
        public static TimeSpan GetTimeOfTheDayValue(Torritix.SupportAssist.Client.DomainModel.ScheduleScan scheduleScan)
        {
            TimeSpan timeOfTheDay = new TimeSpan();
            if (!string.IsNullOrEmpty(scheduleScan.StartTime) && !string.IsNullOrEmpty(scheduleScan.EndTime))
            {
                TimeSpan buffer = TimeSpan.FromMinutes(10);
                timeOfTheDay = scheduleScan.StartTime.GetTimeStampFromString().Add(buffer);
            }
            else
            {
                timeOfTheDay = new TimeSpan(scheduleScan.FrequencyTime, 0, 0);
            }

            return timeOfTheDay;
        }
        /// <summary>
        /// Tells whether the current local time falls inside the schedule's window. A schedule
        /// missing StartTime or EndTime always matches.
        /// </summary>
        public static bool IsScheduleScanTimeRangeMatched(Torritix.SupportAssist.Client.DomainModel.ScheduleScan scheduleScan)
        {
            bool isTimeRangeMatched;
            if (!string.IsNullOrEmpty(scheduleScan.StartTime) && !string.IsNullOrEmpty(scheduleScan.EndTime))
            {
                TimeSpan startTime = scheduleScan.StartTime.GetTimeStampFromString();
                TimeSpan endTime = scheduleScan.EndTime.GetTimeStampFromString();
                TimeSpan currentTime = DateTime.Now.TimeOfDay;

                // A start later than the end means the window crosses midnight: with 22:00 to
                // 06:00, both 23:00 and 03:00 match while 12:00 does not. Both bounds are
                // exclusive here.
                if (startTime > endTime)
                {
                    isTimeRangeMatched = startTime < currentTime || currentTime < endTime;
                }
                else
                {
                    // A normal window includes both bounds, so 01:00 to 05:00 matches at exactly
                    // 05:00. Equal start and end match only at that instant.
                    isTimeRangeMatched = startTime <= currentTime && currentTime <= endTime;
                }
            }
            else
            {
                isTimeRangeMatched = true;
            }

            return isTimeRangeMatched;
        }
    }
}
