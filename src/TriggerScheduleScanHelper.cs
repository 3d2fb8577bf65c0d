using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// Plugin entry for scheduled driver, hardware and software scans, supported on Windows only.
    /// Triggers may be deferred by a time-range job or a busy-system job, and each path registers a
    /// temporary event that this class removes again.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class TriggerScheduleScanHelper : ITriggerScheduleScanHelper
    {
        #region private variables

        /// <summary>
        /// Object of the IScheduleScanPluginHelper 
        /// </summary>
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;

        /// <summary>
        /// Object of the IDriverScanInstallProcessor
        /// </summary>
        private readonly IDriverScanInstallProcessor _driverScanInstallProcessor;

        /// <summary>
        /// Object of the IHardwareScheduleScanProcessor
        /// </summary>
        private readonly IHardwareScheduleScanProcessor _hardwareScheduleScanProcessor;

        /// <summary>
        /// Object of the ISoftwareDiagsScheduleScanProcessor
        /// </summary>
        private readonly ISoftwareDiagsScheduleScanProcessor _softwareScheduleScanProcessor;

        /// <summary>
        /// Object of the IMandatoryScheduleScan
        /// </summary>
        private readonly IMandatoryScheduleScan _mandatoryScheduleScan;

        /// <summary>
        /// Object of the IRunAllScheduleScan
        /// </summary>
        private readonly IRunAllScheduleScan _runAllScheduleScan;

        /// <summary>
        /// Object of the schedule scan plugin logger
        /// </summary>
        private readonly ILogger logger = LogManager.GetLogger(typeof(TriggerScheduleScanHelper));

        #endregion

        #region public methods

        /// <summary>
        /// Initializes the instance and injects respective dependenices for internal usage.
        /// </summary>
        /// <param name="scheduleScanPluginHelper"></param>
        /// <param name="driverScanInstallProcessor"></param>
        /// <param name="hardwareScheduleScanProcessor"></param>
        /// <param name="softwareScheduleScanProcessor"></param>
        /// <param name="mandatoryScheduleScan"></param>
        /// <param name="runAllScheduleScan"></param>
        public TriggerScheduleScanHelper(IScheduleScanPluginHelper scheduleScanPluginHelper, IDriverScanInstallProcessor driverScanInstallProcessor, IHardwareScheduleScanProcessor hardwareScheduleScanProcessor, ISoftwareDiagsScheduleScanProcessor softwareScheduleScanProcessor, IMandatoryScheduleScan mandatoryScheduleScan, IRunAllScheduleScan runAllScheduleScan)
        {
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _driverScanInstallProcessor = driverScanInstallProcessor;
            _hardwareScheduleScanProcessor = hardwareScheduleScanProcessor;
            _softwareScheduleScanProcessor = softwareScheduleScanProcessor;
            _mandatoryScheduleScan = mandatoryScheduleScan;
            _runAllScheduleScan = runAllScheduleScan;
        }

        /// <summary>
        /// Driver schedule scan trigger event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void InitializeDriverScheduleScan(object sender, EventManagerArgs e)
        {
            try
            {
                // Removes any temporary job and its handlers first, so a deferred trigger fires
                // only once even if the scan is skipped below.
                UnSubscribeForTempEvent(e.EventName);

                // The cycle (monthly or weekly) is decided by the helper; a second trigger in the
                // same cycle returns without scanning.
                if (_scheduleScanPluginHelper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.DriverScan))
                {
                    logger.Info("Driver schedule scan already ran in the current cycle based on the frequency type (Monthly/Weekly). So, scan will be execute in the next cycle");
                    return;
                }

                logger.Info("Initiating driver schedule scan silently...");
                RunScheduleScan(EOperationType.AutomaticDriverDownload);
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while initiating the driver schedule scan process : " + ex.Message);
            }
        }

        /// <summary>
        /// Hardware schedule scan trigger event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void InitializeHardwareScheduleScan(object sender, EventManagerArgs e)
        {
            try
            {
                UnSubscribeForTempEvent(e.EventName);
                if (_scheduleScanPluginHelper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.HardwareScan))
                {
                    logger.Info("Hardware schedule scan already ran in the current cycle based on the frequency type (Monthly/Weekly). So, scan will be execute in the next cycle");
                    return;
                }

                // Runs without asking when silent runs are allowed, or when the scan has been
                // skipped too often. For example, once the skip limit is passed, a user who never
                // answers the notification still gets the scan.
                if (_scheduleScanPluginHelper.CanExecuteScanSilently || _scheduleScanPluginHelper.IsScheduleScanSkipCountExceeded(EScheduleEventName.HardwareSchedule))
                {
                    logger.Info("Initiating hardware schedule scan silently...");
                    RunScheduleScan(EOperationType.AutomaticHardwareScan);
                }
                else if (_scheduleScanPluginHelper.CanPushScheduleScanNotification(ENotificationName.ScheduleScanForHardwareIssuesNotification))
                {
                    logger.Info("Pushing hardware schedule scan notification...");
                    // Waits for the notification to be handled so exceptions land in the catch
                    // below; the empty string is passed as given.
                    _scheduleScanPluginHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.ScheduleScanForHardwareIssuesNotification, "").GetAsyncResult<NotificationBehavior>(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while initiating the hardware schedule scan process : " + ex.Message);
            }
        }

        /// <summary>
        /// Software schedule scan trigger event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void InitializeSoftwareScheduleScan(object sender, EventManagerArgs e)
        {
            try
            {
                UnSubscribeForTempEvent(e.EventName);

                if (_scheduleScanPluginHelper.IsScheduleScanExecutedInCurrentCycle(EScheduleScanName.SoftwareScan))
                {
                    logger.Info("Software schedule scan already ran in the current cycle based on the frequency type (Monthly/Weekly). So, scan will be execute in the next cycle");
                    return;
                }

                // A critical hardware status stops the software scan for this trigger; it is not
                // rescheduled from here.
                if (_scheduleScanPluginHelper.CentralDataStore.GetHardWareStatusAndAlertTypeAsync().ConfigureAwait(false).GetAwaiter().GetResult().Item1 == EHardwareStatus.Critical)
                {
                    logger.Error("Since critical hardware alerts are present so, skipping the software schedule scan");
                    return;
                }

                logger.Info("Initiating software schedule scan silently...");
                RunScheduleScan(EOperationType.AutomaticSoftwareScan);
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while initiating the software schedule scan process : " + ex.Message);
            }
        }

        /// <summary>
        /// Initiates the schedule scan for the respective features when time range is not matched by waiting in respective time
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void InitializeScanBasedOnTimeRange(object sender, EventManagerArgs e)
        {
            try
            {
                // While a mandatory scan job is pending, every time-ranged trigger is dropped for
                // this cycle rather than queued, so the two never run together.
                if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.MandatorySchedule))
                {
                    logger.Info("The mandatory schedule scan job already exists. So, the " + e.EventName + " will be executed in the next cycle.");
                    return;
                }

                List<DomainModel.ScheduleScan> scheduleScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // Nothing happens when no schedule details are stored or the event name is not a
                // known schedule event; both cases log the same error.
                if (scheduleScanDetails.Count > 0 && Enum.TryParse<EScheduleEventName>(e.EventName, out EScheduleEventName scheduleEventName))
                {
                    DomainModel.ScheduleScan scheduleScan = null;
                    switch (scheduleEventName)
                    {
                        case EScheduleEventName.DriverSchedule:
                        case EScheduleEventName.ScheduleScanAfterDriverInstall:
                        // The temporary event re-enters this method from a deferred job, so it
                        // resolves to the same stored schedule as the regular event.
                        case EScheduleEventName.TempDriverScanEvent:
                            scheduleScan = scheduleScanDetails.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.DriverScan.ToString(), StringComparison.InvariantCultureIgnoreCase));
                            break;
                        case EScheduleEventName.HardwareSchedule:
                        case EScheduleEventName.ScheduleScanAfterHardwareInstall:
                        case EScheduleEventName.TempHardwareScanEvent:
                            scheduleScan = scheduleScanDetails.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.HardwareScan.ToString(), StringComparison.InvariantCultureIgnoreCase));
                            break;
                        case EScheduleEventName.SoftwareSchedule:
                        case EScheduleEventName.ScheduleScanAfterSoftwareInstall:
                        case EScheduleEventName.TempSoftwareScanEvent:
                            scheduleScan = scheduleScanDetails.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.SoftwareScan.ToString(), StringComparison.InvariantCultureIgnoreCase));
                            break;
                    }
                    // A schedule with no stored entry for this scan is ignored silently.
                    if (scheduleScan is not null)
                    {
                        if (ScheduleScanHelper.IsScheduleScanTimeRangeMatched(scheduleScan))
                        {
                            InitializeScanWithInTimeRange(sender, e);
                        }
                        else
                        {
                            logger.Info($"{scheduleEventName} is not fall under the exact time range. So, registering a temporary job for the same which will be trigger on the next day...");
                            // The skip count is raised before the check in
                            // RegisterTemporaryScanJobWithTimeRange, so the miss that crosses the
                            // limit gets no new job.
                            _scheduleScanPluginHelper.UpdateScheduleScanSkipCount(scheduleEventName);
                            RegisterTemporaryScanJobWithTimeRange(scheduleScan, scheduleEventName);
                        }
                    }
                }
                else
                {
                    logger.Error("Unable to initiate the schedule scan process for " + e.EventName + " due to invalid parameters");
                }
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while initiating schedule scan process for " + e.EventName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Triggers the schedule scan process based on the notification actions
        /// </summary>
        /// <param name="notificationName">Notification name of the push notification</param>
        public void RunScanBasedOnNotificationAction(ENotificationName notificationName)
        {
            logger.Info($"Initiating the schedule scan process based on the {notificationName} action..");
            switch (notificationName)
            {
                case ENotificationName.RunAllScheduleScanNotification:
                    // Only these three notification actions start work; any other name is logged
                    // and ignored.
                    _runAllScheduleScan.ExecuteScan();
                    break;
                case ENotificationName.MandatoryScheduleScanNotification:
                    _mandatoryScheduleScan.ExecuteScan();
                    break;
                case ENotificationName.ScheduleScanForHardwareIssuesNotification:
                    // Goes straight to the busy check and skips both the cycle check and the
                    // time-range check.
                    RunScheduleScan(EOperationType.AutomaticHardwareScan);
                    break;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Starts the schedule scan process based on the operation type (Driver/hardware/software scan)
        /// </summary>
        /// <param name="operationType">Operation type</param>
        private void RunScheduleScan(EOperationType operationType)
        {
            // When the system is busy, the scan is deferred by a one-time job and nothing runs
            // now.
            if (!IsSystemBusyWithAnotherScan(operationType))
            {
                switch (operationType)
                {
                    //Hardware schedule scan
                    case EOperationType.AutomaticHardwareScan:
                        _hardwareScheduleScanProcessor.PerformHardwareScheduleScan();
                        break;

                    //software schedule scan
                    case EOperationType.AutomaticSoftwareScan:
                        _softwareScheduleScanProcessor.PerformSoftwareScheduleScan();
                        break;

                    //Driver schedule scan
                    case EOperationType.AutomaticDriverDownload:
                        // Marks this as a scheduled scan, not the one that follows a driver
                        // install; it is a static flag shared by all callers.
                        ScheduleScanConstants.IsScanAfterInstall = false;
                        _driverScanInstallProcessor.PerformDriverScheduleScan();
                        break;
                }
            }
        }

        /// <summary>
        /// Checks whether the system is busy with another operations or not
        /// </summary>
        /// <param name="operationType">Operation type</param>
        /// <returns>true if the system busy with another operation, else false</returns>
        private bool IsSystemBusyWithAnotherScan(EOperationType operationType)
        {
            bool isBusy = false;
            // GetSystemState returning false means busy, so the result is inverted.
            if (!_scheduleScanPluginHelper.GetSystemState(operationType, EScanSource.ScheduleScan))
            {
                logger.Info($"System is busy with other operation. So, scheduling a temporary job for the {operationType}");
                // The one-time job and the temporary event handler are registered together; the
                // handler is the direct Initialize method, so the time-range check is not repeated
                // when it fires.
                _scheduleScanPluginHelper.ReregisterOnetimeWithScheduler(operationType);
                switch (operationType)
                {
                    case EOperationType.AutomaticDriverDownload:
                        _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempDriverScanEvent.ToString(), InitializeDriverScheduleScan);
                        break;
                    case EOperationType.AutomaticHardwareScan:
                        _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempHardwareScanEvent.ToString(), InitializeHardwareScheduleScan);
                        break;
                    case EOperationType.AutomaticSoftwareScan:
                        _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempSoftwareScanEvent.ToString(), InitializeSoftwareScheduleScan);
                        break;
                }
                isBusy = true;
            }
            return isBusy;
        }

        /// <summary>
        /// Perform respective schedule scan action when respective time is arrived.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InitializeScanWithInTimeRange(object sender, EventManagerArgs e)
        {
            // TryParse result is ignored; an unparsable name leaves the default enum value, which
            // matches no case here only if that default is not one of the listed events.
            Enum.TryParse<EScheduleEventName>(e.EventName, out EScheduleEventName scheduleEventName);
            switch (scheduleEventName)
            {
                case EScheduleEventName.DriverSchedule:
                case EScheduleEventName.ScheduleScanAfterDriverInstall:
                case EScheduleEventName.TempDriverScanEvent:
                    // Removing before adding keeps exactly one subscription per processor, so a
                    // repeated trigger does not upload twice when the scan completes.
                    _driverScanInstallProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _driverScanInstallProcessor.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    InitializeDriverScheduleScan(sender, e);
                    break;
                case EScheduleEventName.HardwareSchedule:
                case EScheduleEventName.ScheduleScanAfterHardwareInstall:
                case EScheduleEventName.TempHardwareScanEvent:
                    _hardwareScheduleScanProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _hardwareScheduleScanProcessor.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    InitializeHardwareScheduleScan(sender, e);
                    break;
                case EScheduleEventName.SoftwareSchedule:
                case EScheduleEventName.ScheduleScanAfterSoftwareInstall:
                case EScheduleEventName.TempSoftwareScanEvent:
                    _softwareScheduleScanProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _softwareScheduleScanProcessor.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    InitializeSoftwareScheduleScan(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Registers a temporary schedule scan job which will be trigger on the next day
        /// </summary>
        /// <param name="scheduleScan">Schedule details</param>
        /// <param name="scheduleEventName">Schedule event name</param>
        private void RegisterTemporaryScanJobWithTimeRange(DomainModel.ScheduleScan scheduleScan, EScheduleEventName scheduleEventName)
        {
            try
            {
                // Once the skip limit is reached, no further job is registered; the scan waits for
                // its regular trigger.
                if (!_scheduleScanPluginHelper.IsScheduleScanSkipCountExceeded(scheduleEventName))
                {
                    _scheduleScanPluginHelper.RegisterOneTimeScanJobWithTimeRange(scheduleScan);
                    // An unparsable ScanName matches no case, leaving a scheduled job with no
                    // handler.
                    Enum.TryParse<EScheduleScanName>(scheduleScan.ScanName, out EScheduleScanName scheduleScanName);
                    switch (scheduleScanName)
                    {
                        case EScheduleScanName.DriverScan:
                            // The handler is InitializeScanBasedOnTimeRange, so the time range is
                            // checked again on the next day's trigger.
                            _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempDriverScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                            break;
                        case EScheduleScanName.HardwareScan:
                            _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempHardwareScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                            break;
                        case EScheduleScanName.SoftwareScan:
                            _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.TempSoftwareScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                            break;
                    }
                }
                else
                {
                    logger.Info("Already " + scheduleScan.ScanName + " schedule scan job skipped more than 2 time. So, unable to perform action right now");
                }
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while registering temporary schedule scan job for " + scheduleScan.ScanName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Remove subscribed scan (Current and next cycle) event
        /// </summary>
        /// <param name="eventName">Event name to unsubscribe for the respective features</param>
        private void UnSubscribeForTempEvent(string eventName)
        {
            // Only temporary events are cleaned up; regular scheduled events stay registered.
            if (Enum.TryParse<EScheduleEventName>(eventName, out EScheduleEventName scheduleEvent))
            {
                switch (scheduleEvent)
                {
                    case EScheduleEventName.TempDriverScanEvent:
                        // The scheduler job is removed before both possible handlers, since either
                        // the busy path or the time-range path may have registered one.
                        _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.TempDriverScanEvent.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempDriverScanEvent.ToString(), InitializeDriverScheduleScan);
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempDriverScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                        break;
                    case EScheduleEventName.TempHardwareScanEvent:
                        _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.TempHardwareScanEvent.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempHardwareScanEvent.ToString(), InitializeHardwareScheduleScan);
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempHardwareScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                        break;
                    case EScheduleEventName.TempSoftwareScanEvent:
                        _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.TempSoftwareScanEvent.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempSoftwareScanEvent.ToString(), InitializeSoftwareScheduleScan);
                        _scheduleScanPluginHelper.PluginAgent.UnregisterForEvent(EScheduleEventName.TempSoftwareScanEvent.ToString(), InitializeScanBasedOnTimeRange);
                        break;
                }
            }
        }

        /// <summary>
        /// Schedule scan complete event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void ScheduleScan_ScanCompleteEvent(object sender, ScanStatusEventArgs eventArgs)
        {
            try
            {
                logger.Info($"Schedule scan completed for the feature: {eventArgs?.ScanName}");
                // Unhooks from all three processors, because only the one that ran is known from
                // the arguments and each was hooked separately before its scan.
                _driverScanInstallProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                _hardwareScheduleScanProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                _softwareScheduleScanProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;

                // A null argument or a ScanName of None means there is nothing to report, so no
                // upload or usage data is sent.
                if (eventArgs is not null && eventArgs.ScanName != EUiTileName.None)
                {
                    logger.Info("Initiating OnDemand fileupload on complete of the schedule scan process..");
                    // Blocks until the collection upload finishes, so the usage data generated
                    // next is not part of this upload.
                    _scheduleScanPluginHelper.FileUpload.UploadCollectionsAsync(EUploadType.OnDemand).ConfigureAwait(false).GetAwaiter().GetResult();
                    ScheduleScanHelper.GenerateScheduleScanClickFeedData(eventArgs.ScanName, eventArgs.FeedStatus, _scheduleScanPluginHelper.CentralDataStore);
                    // Only a driver scan also pushes the usage data right away; the other scans
                    // leave it for a later upload.
                    if (eventArgs.ScanName == EUiTileName.DriverDownload)
                    {
                        logger.Info("Initiating OnDemand clickfeed upload on complete of the schedule scan process..");
                        _scheduleScanPluginHelper.FileUpload.UploadClickFeedAsync(EUploadType.OnDemand).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred in the schedule scan complete event : " + ex.Message);
            }
        }
        #endregion
    }
}
