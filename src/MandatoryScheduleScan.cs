/*
 * Decides whether the one-time mandatory schedule scan should run. It adds two checks to the
 * shared base checks: at least one schedule scan must be enabled, and at least one enabled scan
 * must never have run. When every enabled scan already has a last-run time, it unregisters the
 * MandatorySchedule job so that job stops firing. The scan sequence, rescheduling and cleanup all
 * come from RunAllScheduleScanBase. This class supplies only the operation type, the one-time job
 * name and this extra gating.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    [SupportedOSPlatform("windows")]
    internal class MandatoryScheduleScan : RunAllScheduleScanBase, IMandatoryScheduleScan
    {
        /// <summary>
        /// Used only to narrow the stored schedule scan records down to the enabled ones.
        /// </summary>
        private readonly IScheduleScanProcessor _scheduleScanProcessor;
        private readonly ILogger logger = LogManager.GetLogger(typeof(RunAllScheduleScan));
        /// <summary>
        /// The base receives RunMandatoryScheduleScan, so the base logs, its system-state check and
        /// its app-state removal are all keyed to the mandatory operation.
        /// </summary>
        public MandatoryScheduleScan(IScheduleScanPluginHelper scheduleScanPluginHelper, IDriverScanInstallProcessor driverScanInstallProcessor, IHardwareScheduleScanProcessor hardwareScheduleScan,
            ISoftwareDiagsScheduleScanProcessor softwareDiagsScheduleScan, IScheduleScanProcessor scheduleScanProcessor) : base(EOperationType.RunMandatoryScheduleScan, scheduleScanPluginHelper, driverScanInstallProcessor, hardwareScheduleScan, softwareDiagsScheduleScan)
        {
            _scheduleScanProcessor = scheduleScanProcessor;
        }
        public override bool CanExecuteScan()
        {
            // The base checks run first. If they fail (no records, too early, outside the time
            // range, or an error), the base result is returned and nothing below runs.
            bool status = base.CanExecuteScan();
            if (status)
            {
                // Re-reads the schedule scan records so they can be filtered to the enabled ones.
                var scanDetails = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();
                var enabledScheduleScans = _scheduleScanProcessor.GetEnabledScheduleScanList(scanDetails);
                if (!enabledScheduleScans.Any())
                {
                    logger.Info($"No enabled schedule scans found. So, no need to initiate the mandatory scan.");
                    // This path returns directly, so the prerequisite summary log at the end is
                    // not written here.
                    return false;
                }
                // The Any check above matters here because Enumerable.All returns true for an
                // empty list. Without it, an empty list would unregister the job as though every
                // scan had run.
                if (AreAllScanExecutedAtleastOnce(enabledScheduleScans))
                {
                    logger.Info($"Already all the scans have been executed atleast once. So no need to initiate the {EOperationType.RunMandatoryScheduleScan}");
                    // Removes the job under the same MandatorySchedule name that
                    // RunAllScheduleScan.CanExecuteScan checks before it is willing to run.
                    _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.MandatorySchedule.ToString()).GetAsyncResult();
                    status = false;
                }
            }
            logger.Info($"Prerequisite checks of {EOperationType.RunMandatoryScheduleScan} is: {status}");
            return status;
        }
        public override EScheduleEventName GetScheduleScanOneTimeJobName()
        {
            return EScheduleEventName.MandatorySchedule;
        }
        /// <summary>
        /// Returns true only when every enabled scan's last-run timestamp converts to something
        /// other than DateTime.MinValue. One scan that converts to MinValue makes the result false.
        /// </summary>
        public bool AreAllScanExecutedAtleastOnce(IList<DomainModel.ScheduleScan> enabledScans)
        {
            bool status = false;
            foreach (var item in enabledScans)
            {
                logger.Debug($"Last scan unix timestamp of  {item.ScanName} is: {item.LastScanRunTimeUnixFormat}");
            }
            status = enabledScans.All(x => x.LastScanRunTimeUnixFormat.ConvertToSystemDateTimeFromUnixTimeStamp() != DateTime.MinValue);
            logger.Info($"Are all the scans executed atleast once: {status}");
            return status;
        }
    }
}
