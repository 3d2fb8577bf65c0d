/*
 * Gates and names the recurring run-all schedule scan. It first defers to a pending mandatory scan
 * job, then applies the shared base checks. It declines when the driver, hardware and software
 * scans have all run in the current cycle. Running the scans is inherited from
 * RunAllScheduleScanBase, and its delayed one-time jobs are registered under
 * RunAllRunLaterTimeEvent.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    [SupportedOSPlatform("windows")]
    internal class RunAllScheduleScan : RunAllScheduleScanBase, IRunAllScheduleScan
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(RunAllScheduleScan));
        /// <summary>
        /// Passes RunAllScheduleScan as the operation type, which the base uses for logging, the
        /// system-state check and app-state removal.
        /// </summary>
        public RunAllScheduleScan(IScheduleScanPluginHelper scheduleScanPluginHelper, IDriverScanInstallProcessor driverScanInstallProcessor, IHardwareScheduleScanProcessor hardwareScheduleScan,
              ISoftwareDiagsScheduleScanProcessor softwareDiagsScheduleScan) : base(EOperationType.RunAllScheduleScan, scheduleScanPluginHelper, driverScanInstallProcessor, hardwareScheduleScan, softwareDiagsScheduleScan)
        {
        }
        /// <summary>
        /// The base uses this name when it registers delayed retries and when it unregisters the
        /// job after the last scan completes.
        /// </summary>
        public override EScheduleEventName GetScheduleScanOneTimeJobName()
        {
            return EScheduleEventName.RunAllRunLaterTimeEvent;
        }
        public override bool CanExecuteScan()
        {
            // This check comes before the base checks. While the mandatory job exists, none of the
            // base rescheduling side effects happen.
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.MandatorySchedule))
            {
                logger.Info($"Skipping the {EScheduleEventName.RunAllScheduleScanJob} to execute in the next cycle as the mandatory schedule scan job has yet to run");
                return false;
            }
            // The && short-circuits, so the per-cycle check runs only when the base checks pass.
            // The scan proceeds if at least one of the three scans has not run this cycle.
            bool status = base.CanExecuteScan() && !IsAllScanExecutedInCurrentCycle();
            logger.Info($"Prerequisite checks of {EOperationType.RunAllScheduleScan} is: {status}");
            return status;
        }
        /// <summary>
        /// Collects one flag per scan name and is true only if all three are true. For example,
        /// drivers and hardware ran but software did not: [true, true, false] gives false, so
        /// CanExecuteScan can still return true.
        /// </summary>
        public bool IsAllScanExecutedInCurrentCycle()
        {
            var schedulerScanFeaturesList = new List<EScheduleScanName>
            {
                EScheduleScanName.DriversScan,
                EScheduleScanName.HardwareScan,
                EScheduleScanName.SoftwareScan
            };
            var scanStatus = new List<bool>();
            schedulerScanFeaturesList.ForEach(scanItem => scanStatus.Add(_scheduleScanPluginHelper.IsScheduleScanExecutedInCurrentCycle(scanItem)));
            bool status = scanStatus.All(status => status);
            logger.Info($"Is the {EScheduleEventName.RunAllScheduleScanJob} been executed in the current cycle: {status}");
            return status;
        }
    }
}
