/*
 * Runs the work shared by the run-all and mandatory schedule scans. CanExecuteScan reads the first
 * stored schedule record and compares the current time with that record's start time and allowed
 * range. When it is too early or out of range, it registers a delayed one-time job under the
 * subclass's job name. ExecuteScan asks the helper whether the system state allows a scan, then
 * starts a chain in which the driver, hardware and software scans run one after another.
 * InitiateScan starts each scan and ScheduleScan_ScanCompleteEvent advances to the next through
 * the shared scanCounter. After the last scan, or on an error, FlushState clears the event
 * handlers, the stored app state, the counter and the helper flag.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    [SupportedOSPlatform("windows")]
    internal abstract class RunAllScheduleScanBase : IScheduleScanBase
    {
        #region Private variables
        /// <summary>
        /// Index into scanFeatures of the scan in progress. The completion handler advances it,
        /// FlushState resets it to 0, and ExecuteScan's error log reads it.
        /// </summary>
        int scanCounter;
        private readonly EOperationType _operationType;
        protected IScheduleScanPluginHelper _scheduleScanPluginHelper;
        protected IDriverScanInstallProcessor _driverScanInstallProcessor;
        protected IHardwareScheduleScanProcessor _hardwareScheduleScan;
        protected ISoftwareDiagsScheduleScanProcessor _softwareDiagsScheduleScan;
        private readonly ILogger logger = LogManager.GetLogger(typeof(IRunAllScheduleScan));
        /// <summary>
        /// Fixes both the run order and the chain length. InitiateScan dispatches on
        /// scanFeatures[scanCounter], and the chain ends once the counter reaches Count (3).
        /// </summary>
        private readonly IList<EFeatureName> scanFeatures = new List<EFeatureName>() { EFeatureName.Driver, EFeatureName.Hardware, EFeatureName.Software };

        #endregion

        #region Constructor
        protected RunAllScheduleScanBase(EOperationType operationType, IScheduleScanPluginHelper scheduleScanPluginHelper, IDriverScanInstallProcessor driverScanInstallProcessor,
            IHardwareScheduleScanProcessor hardwareScheduleScan, ISoftwareDiagsScheduleScanProcessor softwareDiagsScheduleScan)
        {
            _operationType = operationType;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _driverScanInstallProcessor = driverScanInstallProcessor;
            _hardwareScheduleScan = hardwareScheduleScan;
            _softwareDiagsScheduleScan = softwareDiagsScheduleScan;
        }
        #endregion


        #region Public methods
        /// <summary>
        /// Returns true only when records exist, the current time is at or past today's start time,
        /// and the time-range matcher accepts the record. Every other path returns false, some of
        /// them after registering a one-time job.
        /// </summary>
        public virtual bool CanExecuteScan()
        {
            try
            {
                logger.Info($"Start checking all the prerequisites before initiating the {_operationType}");
                var scheduleScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();
                if (scheduleScanDetails is null || scheduleScanDetails.Count == 0)
                {
                    logger.Info($"Schedule scan records are not available. So, unable to initiate the {_operationType}");
                    return false;
                }
                // Only the first record is consulted for the start time and the range.
                var scheduleScanItem = scheduleScanDetails.ElementAt(0);
                var currentDate = DateTime.Now;
                var scheduleScanTime = scheduleScanItem.StartTime.GetTimeStampFromString();
                // Combines today's date with the stored time of day. For example, start time
                // 14:30:00 checked at 10:00 gives today 14:30, which is later, so the scan is
                // deferred.
                DateTime scheduleScanDatetime = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, scheduleScanTime.Hours, scheduleScanTime.Minutes, scheduleScanTime.Seconds);
                logger.Debug($"Schedule Scan Start DateTime: {scheduleScanDatetime} | Schedule Scan Trigger DateTime: {currentDate}");
                if (currentDate < scheduleScanDatetime)
                {
                    logger.Info($"The schedule scan will be trigger today after: {scheduleScanDatetime:hh:mm tt}");
                    // Minutes until today's start, rounded by Convert.ToInt32. For example, 10:00
                    // against 14:30 gives 270, and the job is re-registered for 270 minutes later.
                    int frequencyTime = Convert.ToInt32(scheduleScanDatetime.Subtract(DateTime.Now).TotalMinutes);
                    RescheduleScheduleScanJob(frequencyTime);
                    return false;
                }
                // Reached only when the current time is at or past today's start. Here the stored
                // range decides whether the scan may still run today.
                bool scheduleScanExecutionTimeRangeAvailability = ScheduleScanHelper.IsScheduleScanTimeRangeMatched(scheduleScanItem);
                logger.Debug($"Is schedule scan trigger time falls under the time range: {scheduleScanExecutionTimeRangeAvailability}");
                if (!scheduleScanExecutionTimeRangeAvailability)
                {
                    logger.Info($"{_operationType} is not fall under the exact time range. So, registering a new job which will be trigger on the next day with specified time range...");

                    var nextDay = DateTime.Now.AddDays(1);
                    var scheduleScanTimestamp = scheduleScanItem.StartTime.GetTimeStampFromString();
                    // Builds tomorrow's start time with seconds fixed at 0. For example, 18:00 now
                    // with a 14:30 start gives tomorrow 14:30, which is 1230 minutes ahead.
                    var nextdayOccurance = new DateTime(nextDay.Year, nextDay.Month, nextDay.Day, scheduleScanTimestamp.Hours, scheduleScanTimestamp.Minutes, 0);
                    var frequencyTime = Convert.ToInt32(nextdayOccurance.Subtract(DateTime.Now).TotalMinutes);
                    // Only FrequencyTime is set on the passed record. It carries the minutes until
                    // the next attempt.
                    _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = frequencyTime }, GetScheduleScanOneTimeJobName());
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading records, parsing the start time or registering a job
                // yields false, and no retry is registered from this path.
                this.logger.Error($"An internal error occurred while validating all the pre-checks before initiating {_operationType}: {ex.Message}");
                return false;
            }
            logger.Info($"All the {_operationType} prerequisite checks have been validated successfully.");
            return true;
        }
        /// <summary>
        /// Returns once the first scan has been started. The rest of the chain continues inside the
        /// completion handler.
        /// </summary>
        public virtual void ExecuteScan()
        {
            try
            {
                // When this returns false, the scan is not started and a retry is registered 30
                // minutes out under the subclass's job name.
                var canInitiateScan = _scheduleScanPluginHelper.GetSystemState(_operationType, EScanSource.ScheduleScan);
                if (canInitiateScan)
                {
                    // The flag stays true until FlushState clears it at the end of the chain or on
                    // an error.
                    _scheduleScanPluginHelper.IsRunAllScheduleScanTriggered = true;
                    // scanCounter is 0 here on a fresh instance or after FlushState, so the chain
                    // begins with the driver scan.
                    InitiateScan();
                }
                else
                {
                    this.logger.Info($"The SupportAssist is busy with other job. So, re-scheduling the {_operationType} to execute in next 30 mins");
                    _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = 30 }, GetScheduleScanOneTimeJobName());
                }
            }
            catch (Exception ex)
            {
                // Logs the feature at the current index, then flushes so handlers and stored app
                // state do not outlive a failed start.
                this.logger.Error($"An internal error occurred while triggering the {_operationType} process for {scanFeatures[scanCounter]} : {ex.Message}");
                FlushState();
            }
        }
        public abstract EScheduleEventName GetScheduleScanOneTimeJobName();
        #endregion

        #region Private methods
        /// <summary>
        /// Detaches from all three processors whatever the sender, then either starts the next scan
        /// or finishes. Counter 0 becomes 1 (hardware), 1 becomes 2 (software), and 2 becomes 3,
        /// which equals Count, so the finishing steps run.
        /// </summary>
        private void ScheduleScan_ScanCompleteEvent(object sender, ScanStatusEventArgs eventArgs)
        {
            logger.Info($"Schedule scan completed for the feature: {eventArgs?.ScanName}");
            try
            {
                // Detaching before the next scan starts means a further event from the previous
                // processor cannot advance the counter again.
                _driverScanInstallProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                _hardwareScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                _softwareDiagsScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                scanCounter++;
                if (scanCounter < scanFeatures.Count)
                    InitiateScan();
                else
                {
                    this.logger.Info($"Schedule scan completed for all the items");
                    // Removes the one-time job under the subclass's name now that every scan has
                    // completed.
                    _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(GetScheduleScanOneTimeJobName().ToString()).GetAsyncResult();
                    PushDriverNotification();
                    _scheduleScanPluginHelper.FileUpload.UploadCollectionsAsync(EUploadType.SupportAssistCollections).GetAsyncResult();
                    // Click-feed data is generated and uploaded only when event args were
                    // supplied, using the last scan's name and feed status.
                    if (eventArgs != null)
                    {
                        ScheduleScanHelper.GenerateScheduleScanClickFeedData(eventArgs.ScanName, eventArgs.FeedStatus, _scheduleScanPluginHelper.CentralDataStore);
                        _scheduleScanPluginHelper.FileUpload.UploadClickFeedAsync(EUploadType.SupportAssistClickFeed).GetAsyncResult();
                    }
                    FlushState();
                }
            }
            catch (Exception ex)
            {
                // A failure while starting the next scan or in the finishing steps flushes state,
                // so any remaining scans in the chain are not started.
                this.logger.Error("An internal error occurred while executing schedule scan complete event : " + ex.Message);
                FlushState();
            }
        }
        /// <summary>
        /// Removing before adding keeps at most one subscription of the handler per processor if
        /// the same feature is started again. Removing a handler that is not attached does nothing
        /// in C#.
        /// </summary>
        private void InitiateScan()
        {
            // There is no default branch, so a feature outside these three cases starts nothing
            // and attaches no handler.
            switch (scanFeatures[scanCounter])
            {
                case EFeatureName.Driver:
                    _driverScanInstallProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _driverScanInstallProcessor.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    _driverScanInstallProcessor.PerformDriverScheduleScan();
                    break;
                case EFeatureName.Hardware:
                    _hardwareScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _hardwareScheduleScan.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    _hardwareScheduleScan.PerformHardwareScheduleScan();
                    break;
                case EFeatureName.Software:
                    _softwareDiagsScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
                    _softwareDiagsScheduleScan.ScanCompleteEvent += ScheduleScan_ScanCompleteEvent;
                    _softwareDiagsScheduleScan.PerformSoftwareScheduleScan();
                    break;
            }
        }
        /// <summary>
        /// Pushes the driver-update notification only when the preference, the app setting and the
        /// ManageDriver policy entitlement are all true.
        /// </summary>
        private void PushDriverNotification()
        {
            try
            {
                var driverNotificationPreference = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.BuildInDriversNotifications).GetAsyncResult().GetBoolValueFromString();
                var driverNotificationEnabled = _scheduleScanPluginHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DriverNotificationEnabled).GetAsyncResult().GetBoolValueFromString();
                var driverNotificationEntitled = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.ManageDriver, ELaunchContext.ScheduleScan).GetAsyncResult();
                logger.Debug($"ManageDriver Preference : {driverNotificationPreference} | Can Push Notification: {driverNotificationEnabled} | Driver Notification Entitled: {driverNotificationEntitled}");
                if (!driverNotificationPreference || !driverNotificationEnabled || !driverNotificationEntitled)
                {
                    logger.Info("Driver notification is not entitled to push");
                    return;
                }
                logger.Info("Driver notification is entitled to push");
                // Takes the record with the highest ID among those launched by the schedule scan.
                var recentDriverScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetDriverDetailsAsync().GetAsyncResult().OrderByDescending(x => x.ID).FirstOrDefault(item => item.LaunchContext == ELaunchContext.ScheduleScan);
                var driverScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetDriverScanDetailsAsync().GetAsyncResult();
                // Keeps the scan items belonging to that record. With no such record, the ID
                // compares against null and no items match.
                var driverItems = driverScanDetails?.Where(x => x.DriverScan.ID == recentDriverScanDetails?.ID);
                // The push also needs the scan to have items and a status other than
                // NoUpdatesAvailable.
                if (driverItems != null && driverItems.Count() > 0 && recentDriverScanDetails.Status != EDriverScanStatus.NoUpdatesAvailable)
                {
                    // At least one item must be neither BSOD-causing nor Optional. Importance is
                    // compared as its enum name string.
                    if (driverItems.Any(x => !x.IsBSodCausing && x.DriverImportanceLevel != EDriverImportanceLevel.Optional.ToString()))
                    {
                        logger.Info($"Driver notification initiated...");
                        _scheduleScanPluginHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.DriverUpdates, string.Empty).GetAsyncResult();
                        return;
                    }
                }
                logger.Info($"Driver notification didn't push due to no updates available");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the uploads and FlushState that follow in
                // the completion handler still run.
                logger.Error("An internal error occurred while pushing the driver update notification : " + ex.Message);
            }
        }
        /// <summary>
        /// Registers a one-time job under the subclass's name, delayed by minuteValue minutes.
        /// </summary>
        private void RescheduleScheduleScanJob(int minuteValue)
        {
            logger.Info("Rescheduling the schedule scan job");
            _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = minuteValue }, GetScheduleScanOneTimeJobName());
        }
        /// <summary>
        /// Returns the instance to idle so the next ExecuteScan starts from the driver scan with no
        /// leftover handlers.
        /// </summary>
        private void FlushState()
        {
            _driverScanInstallProcessor.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
            _hardwareScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
            _softwareDiagsScheduleScan.ScanCompleteEvent -= ScheduleScan_ScanCompleteEvent;
            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(_operationType, EScanSource.ScheduleScan).GetAsyncResult();
            scanCounter = 0;
            _scheduleScanPluginHelper.IsRunAllScheduleScanTriggered = false;
        }

        #endregion
    }
}
