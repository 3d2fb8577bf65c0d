/*
 * Manages when scans run: it builds random default weekly and monthly scan settings, turns each
 * scan's settings into a scheduler configuration with trigger conditions, and registers or removes
 * the matching scheduler events. It also sets up one-time retry jobs when a scan or its
 * notification has to wait. Each collaborator (data store, scheduler, policy manager, notification
 * manager) is looked up again through PluginResolver and PluginAgent on every property access, so
 * both must be set before any method runs. Deferral state lives only in memory: ScanDeferrals
 * counts skipped runs per scheduler event, and notificationDeferrals tracks pushed and skipped
 * notification attempts. Most asynchronous calls are waited on synchronously.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// Marked as Windows-only, so platform compatibility analyzers flag calls to this class from
    /// code not guarded for Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class ScheduleScanPluginHelper : IScheduleScanPluginHelper
    {
        #region Fields
        private readonly ILogger logger = LogManager.GetLogger(typeof(ScheduleScanPluginHelper));

        /// <summary>
        /// Temp variable to store the count of notification deferrals. Key is push count and Value is deferred count 
        /// </summary>
        private readonly Dictionary<ENotificationName, KeyValuePair<int, int>> notificationDeferrals = new();

        #endregion

        #region Properties

        /// <summary>
        /// PluginAgent (ISA Agent) to access Framework capabilities
        /// </summary>
        public IAgent PluginAgent { get; set; }

        /// <summary>
        /// Access the container registered plugins deployed across the SA Agent
        /// </summary>
        public IPluginResolver PluginResolver { get; set; }

        /// <summary>
        /// Provides access to the central data store interface.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Each collaborator property resolves the internal plugin again on every access
                // instead of caching it. The as cast gives null when the resolved object is not of
                // the requested interface. The getter throws if PluginResolver has not been
                // assigned.
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }


        /// <summary>
        /// Provides access to the Scheduler interface.
        /// </summary>
        public IScheduler Scheduler
        {
            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(IScheduler)) as IScheduler;
            }
        }

        /// <summary>
        /// Provides access to the UI Plugin interface.
        /// </summary>
        public IUIPlugin UIPlugin
        {
            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(IUIPlugin)) as IUIPlugin;
            }
        }

        /// <summary>
        /// Provides access to the Policy Manager interface.
        /// </summary>
        public IPolicyManager PolicyManager
        {
            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }

        /// <summary>
        /// Provides access to the File upload interface.
        /// </summary>
        public IFileUpload FileUpload
        {
            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(IFileUpload)) as IFileUpload;
            }
        }

        /// <summary>
        /// Access the notification manager to publish notifications (private or public)
        /// </summary>
        public INotificationManager NotificationManager
        {

            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(INotificationManager)) as INotificationManager;
            }
        }

        /// <summary>
        /// Access the driver manager interface
        /// </summary>
        public IDriverManager DriverManager
        {
            get
            {
                return PluginResolver.GetInternalPlugin(PluginAgent, typeof(IDriverManager)) as IDriverManager;
            }
        }

        /// <summary>
        /// True / False whether schedule scan feature can perform schedule scan or not
        /// </summary>
        public bool CanPerformScheduleScan { get; set; } = true;

        /// <summary>
        /// True / False whether the run all scans task initiated or not
        /// </summary>
        public bool IsRunAllScheduleScanTriggered { get; set; }

        /// <summary>
        /// True / False whether the scan execution should be silent or not during schedule
        /// </summary>
        public bool CanExecuteScanSilently { get; set; } = true;

        /// <summary>
        /// Key value collection to store the count of the scan deferral
        /// </summary>
        public Dictionary<string, int> ScanDeferrals { get; private set; } = new Dictionary<string, int>();

        #endregion

        #region Public methods

        /// <summary>
        /// Save the default settings of the schedule scan feature
        /// </summary>
        public void SaveScheduleScanDefaultSettings()
        {
            // The policy state of the ScheduleScan feature is read synchronously. It only decides
            // whether the hardware scan below is weekly or monthly; the drivers and software
            // defaults are built the same way either way.
            bool isScheduleUpdateEnabled = PolicyManager.GetFeatureStateAsync(EFeatureName.ScheduleScan, ELaunchContext.DEFAULT).ConfigureAwait(false).GetAwaiter().GetResult();
            Random random = new Random();
            // Every call draws new random values. Random.Next has an exclusive upper bound, so the
            // drivers weekday is 0 to 5, the software day of month is 1 to 26 and the start hour
            // is 6 to 22.
            int driversScanFrequency = random.Next(0, 6);
            int cycleForSoftwareScan = random.Next(1, 27);
            // The same random start hour is used for all three default scans.
            int scanHour = random.Next(6, 23);
            // Drivers scans default to weekly. FrequencyPeriod is read as a DayOfWeek number when
            // the scheduler configuration is built, where 0 is Sunday, so 3 means Wednesday.
            DomainModel.ScheduleScan driversScanDetails = new DomainModel.ScheduleScan
            {
                FrequencyType = EScanScheduled.WEEKLY.ToString(),
                ScanName = EScheduleScanName.DriversScan.ToString(),
                FrequencyPeriod = driversScanFrequency,
                FrequencyTime = scanHour,
                IsAutoScanEnabled = true
            };
            // Software scans default to monthly, and FrequencyPeriod is used directly as the
            // scheduler's DayOfMonth.
            DomainModel.ScheduleScan softwareScanDetails = new DomainModel.ScheduleScan
            {
                FrequencyType = EScanScheduled.MONTHLY.ToString(),
                ScanName = EScheduleScanName.SoftwareScan.ToString(),
                FrequencyPeriod = cycleForSoftwareScan,
                FrequencyTime = scanHour,
                IsAutoScanEnabled = true
            };
            DomainModel.ScheduleScan hardwareScanDetails;
            if (isScheduleUpdateEnabled)
            {
                // The weekly hardware scan falls one weekday after the drivers scan. For example,
                // a drivers period of 2 (Tuesday) gives 3 (Wednesday), so the two weekly scans do
                // not share a day.
                int weeklyHardwareScanFrequency = (driversScanFrequency == 6) ? 1 : driversScanFrequency + 1;
                hardwareScanDetails = new DomainModel.ScheduleScan
                {
                    FrequencyType = EScanScheduled.WEEKLY.ToString(),
                    ScanName = EScheduleScanName.HardwareShopping.ToString(),
                    FrequencyPeriod = weeklyHardwareScanFrequency,
                    FrequencyTime = scanHour,
                    IsAutoScanEnabled = true
                };

            }
            else
            {
                // The monthly hardware scan takes the day after the software scan. With software
                // on day 1 to 26, hardware falls on day 2 to 27, and every month has those days.
                hardwareScanDetails = new DomainModel.ScheduleScan
                {
                    FrequencyType = EScanScheduled.MONTHLY.ToString(),
                    ScanName = EScheduleScanName.HardwareShopping.ToString(),
                    FrequencyPeriod = cycleForSoftwareScan + 1,
                    FrequencyTime = scanHour,
                    IsAutoScanEnabled = true
                };
            }
            List<DomainModel.ScheduleScan> scanDetails = new List<DomainModel.ScheduleScan> { driversScanDetails, softwareScanDetails, hardwareScanDetails };
            // All three settings are stored first, and that store call is waited on. Each Register
            // call then receives isSettingsUpdated as false.
            CentralDataStore.SaveScheduleScanDetailsAsync(scanDetails).GetAsyncResult(false);
            RegisterDriverScanWithScheduler(driversScanDetails, false);
            RegisterSoftwareScanWithScheduler(softwareScanDetails, false);
            RegisterHardwareScanWithScheduler(hardwareScanDetails, false);
        }

        /// <summary>
        /// Register hardware schedule scan with the scheduler
        /// </summary>
        /// <param name="hardwareScheduleScan">Hardware schedule scan details</param>
        /// <param name="isSettingsUpdated">True / False whether schedule scan settings updation</param>
        public void RegisterHardwareScanWithScheduler(DomainModel.ScheduleScan hardwareScheduleScan, bool isSettingsUpdated)
        {
            logger.Debug("Trying to register hardware schedule scan with scheduler");
            // Registration goes ahead when either the scan's own auto-scan flag or
            // CanPerformScheduleScan is true. CanPerformScheduleScan starts as true, so a scan
            // with auto scan turned off is still registered unless that property has been cleared.
            if (hardwareScheduleScan.IsAutoScanEnabled || this.CanPerformScheduleScan)
            {
                int expiryHour;
                // Only the hours and minutes of the returned span are used; they are placed on
                // today's date with seconds set to zero.
                TimeSpan timeSpan = ScheduleScanHelper.GetTimeOfTheDayValue(hardwareScheduleScan);
                SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration
                {
                    TimeOfTheDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, timeSpan.Hours, timeSpan.Minutes, 0)
                };
                // This block builds the same values as GetScheduleScanSettings. Monthly scans get
                // expiry 360 and DayOfMonth from FrequencyPeriod. Any other FrequencyType is
                // treated as weekly, with expiry 72.
                if (hardwareScheduleScan.FrequencyType.Equals(EScanScheduled.MONTHLY.ToString()))
                {
                    schedulerConfiguration.PrimaryTriggerCondition = PrimaryTriggerCondition.MONTHLY_TRIGGER;
                    expiryHour = 360;
                    schedulerConfiguration.DayOfMonth = hardwareScheduleScan.FrequencyPeriod;
                }
                else
                {
                    schedulerConfiguration.PrimaryTriggerCondition = PrimaryTriggerCondition.WEEKLY_TRIGGER;
                    expiryHour = 72;
                    // Enum.TryParse accepts the numeric string of FrequencyPeriod, so 0 maps to
                    // Sunday and 5 to Friday.
                    schedulerConfiguration.DayOfWeek = Enum.TryParse(hardwareScheduleScan.FrequencyPeriod.ToString(), out DayOfWeek dayofWeek) ? dayofWeek : DayOfWeek.Monday;
                }
                // Hardware scans get the longest list of secondary conditions. It includes
                // PEAK_WORKING_HOURS and SYSTEM_IN_SLEEP, which the software and drivers
                // registrations leave out.
                schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                {
                    SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                    SecondaryTriggerCondition.SIGNED_OUT,
                    SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE,
                    SecondaryTriggerCondition.PEAK_WORKING_HOURS,
                    SecondaryTriggerCondition.SYSTEM_IN_SLEEP
                };
                // The event is keyed by the HardwareSchedule name, and isSettingsUpdated is passed
                // through unchanged from the caller.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HardwareSchedule.ToString(), expiryHour, isSettingsUpdated);
                logger.Info("Registration of Hardware schedule scan is done with scheduler");
            }
            else
            {
                // When registration is not allowed, the hardware path removes any existing
                // HardwareSchedule event and waits for the removal to finish. The software and
                // drivers methods do not do this.
                Scheduler.UnRegisterAsync(EScheduleEventName.HardwareSchedule.ToString()).GetAsyncResult(false);
                logger.Info("Auto scan not enabled for the software scan. So, unable to register with the scheduler");
            }
        }

        /// <summary>
        /// Register software schedule scan with the scheduler
        /// </summary>
        /// <param name="softwareScheduleScan">Software schedule scan details</param>
        /// <param name="isSettingsUpdated">True / False whether schedule scan settings updation</param>
        public void RegisterSoftwareScanWithScheduler(DomainModel.ScheduleScan softwareScheduleScan, bool isSettingsUpdated)
        {
            logger.Debug("Trying to register software schedule scan with scheduler");
            if (softwareScheduleScan.IsAutoScanEnabled || this.CanPerformScheduleScan)
            {
                // The shared helper supplies the time of day, primary trigger, day and expiry.
                // Only the secondary conditions set below differ between scan types.
                GetScheduleScanSettings(softwareScheduleScan, out int expiryHour, out SchedulerConfiguration schedulerConfiguration);
                schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                {
                    SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                    SecondaryTriggerCondition.SIGNED_OUT,
                    SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                };
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.SoftwareSchedule.ToString(), expiryHour, isSettingsUpdated);
                logger.Info("Registration of software schedule scan is done with scheduler");
            }
            else
            {
                // Nothing is unregistered on this path, so a SoftwareSchedule event registered
                // earlier stays in the scheduler.
                logger.Error("Auto scan not enabled for the software scan. So, unable to register with the scheduler");
            }
        }

        /// <summary>
        /// Register drivers scan with the scheduler
        /// </summary>
        /// <param name="driverScheduleScan">Drivers schedule scan details</param>
        /// <param name="isSettingsUpdated">True / False whether schedule scan settings updation</param>
        public void RegisterDriverScanWithScheduler(DomainModel.ScheduleScan driverScheduleScan, bool isSettingsUpdated)
        {
            logger.Debug("Trying to register Drivers scan with scheduler");
            if (driverScheduleScan.IsAutoScanEnabled || this.CanPerformScheduleScan)
            {
                GetScheduleScanSettings(driverScheduleScan, out int expiryHour, out SchedulerConfiguration schedulerConfiguration);
                // Drivers scans check METERED_CONNECTION instead of the SYSTEM_ON_BATTERY
                // condition used in the software and hardware lists.
                schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                {
                    SecondaryTriggerCondition.METERED_CONNECTION,
                    SecondaryTriggerCondition.SIGNED_OUT,
                    SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                };
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.DriverSchedule.ToString(), expiryHour, isSettingsUpdated);
                logger.Info("Registration of Drivers scan is done with scheduler");
            }
            else
            {
                // As with software scans, a DriverSchedule event registered earlier is left in
                // place here.
                logger.Error("Auto scan not enabled for the Drivers Scan. So, unable to register with the scheduler");
            }
        }

        /// <summary>
        /// Get the supportassist availability state for the scan execution
        /// </summary>
        /// <param name="eOperationType">Operation type</param>
        /// <param name="scanSource">Scan source</param>
        /// <returns></returns>
        public bool GetSystemState(EOperationType eOperationType, EScanSource scanSource)
        {
            // Availability starts as true and is cleared only when the data store reports the
            // service as busy.
            bool isSystemAvailable = true;
            try
            {
                if (CentralDataStore.IsServiceBusyAsync().GetAsyncResult(false))
                {
                    isSystemAvailable = false;
                }

                if (isSystemAvailable)
                {
                    // When the service is free, the method saves a scheduler-context state with
                    // IsServiceBusy true and the given source and operation type as owner. When
                    // the service is busy, nothing is written and false is returned.
                    CentralDataStore.SaveCurrentAppStateAsync(new StateInfo
                    {
                        Context = ELaunchContext.SCHEDULER,
                        CurrentOwner = scanSource,
                        IsServiceBusy = true,
                        IsUIBusy = false,
                        OperationType = eOperationType
                    }).GetAsyncResult(false);
                }



                return isSystemAvailable;
            }
            catch (Exception ex)
            {
                // A failure in either store call is logged and reported as unavailable, so callers
                // treat errors the same as a busy service.
                logger.Error("Error occurred while fetching/setting System State: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Re-register the one-time job with the scheduler for SoftwareRepair, ClusterUpgrade and DriversScanNotSigned operations and for scheduled scans deferred while busy
        /// </summary>
        /// <param name="eOperationType">Operation type to re-register with the scheduler</param>
        public void ReregisterOnetimeWithScheduler(EOperationType eOperationType)
        {
            logger.Info($"Trying to register one time job for {eOperationType} in the scheduler...");
            // Every case uses a ONE_TIME_TRIGGER that fires after TimeIntervalInMinutes, with
            // decimal zero as the expiry. Whether the event already exists in the scheduler is
            // passed as the update flag.
            SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration { PrimaryTriggerCondition = PrimaryTriggerCondition.ONE_TIME_TRIGGER };
            // Operation types not listed in these cases register nothing.
            switch (eOperationType)
            {
                case EOperationType.DriversScanNotSigned:
                    // A scan stopped because the user was not signed in retries in 30 minutes and
                    // checks only the sign-out and idle conditions.
                    schedulerConfiguration.TimeIntervalInMinutes = 30;
                    schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                    {
                        SecondaryTriggerCondition.SIGNED_OUT,
                        SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                    };
                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                        EScheduleEventName.SecureDownloadRetryNotSigned.ToString(),
                        decimal.Zero,
                        this.IsAlreadyExistsScheduleScanJob(EScheduleEventName.SecureDownloadRetryNotSigned));
                    break;

                case EOperationType.SoftwareRepair:
                case EOperationType.ClusterUpgrade:
                    // Software repair and cluster upgrade share one retry event, set 90 minutes
                    // out, with the same five conditions the hardware scan uses.
                    schedulerConfiguration.TimeIntervalInMinutes = 90;
                    schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                    {
                        SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                        SecondaryTriggerCondition.SIGNED_OUT,
                        SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE,
                        SecondaryTriggerCondition.PEAK_WORKING_HOURS,
                        SecondaryTriggerCondition.SYSTEM_IN_SLEEP
                    };
                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                        EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients.ToString(),
                        decimal.Zero,
                        this.IsAlreadyExistsScheduleScanJob(EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients));
                    break;

                case EOperationType.DriversScanNotPublished:
                    // A drivers scan stopped as not published retries in 60 minutes, with three
                    // secondary conditions.
                    schedulerConfiguration.TimeIntervalInMinutes = 60;
                    schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                    {
                        SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                        SecondaryTriggerCondition.SIGNED_OUT,
                        SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                    };
                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                        EScheduleEventName.SecureDownloadRetryOfNotPublished.ToString(),
                        decimal.Zero,
                        this.IsAlreadyExistsScheduleScanJob(EScheduleEventName.SecureDownloadRetryOfNotPublished));
                    break;

                // A scheduled scan deferred while the system is busy retries in 30 minutes on the
                // temporary event its handler waits for.
                case EOperationType.AutomaticDriverDownload:
                case EOperationType.AutomaticHardwareScan:
                case EOperationType.AutomaticSoftwareScan:
                    // No secondary conditions are set for these temporary events. The nested
                    // conditional maps AutomaticDriverDownload to the driver temp event,
                    // AutomaticHardwareScan to the hardware one and AutomaticSoftwareScan to the
                    // software one.
                    schedulerConfiguration.TimeIntervalInMinutes = 30;
                    EScheduleEventName tempEventName = eOperationType == EOperationType.AutomaticDriverDownload ? EScheduleEventName.TempDriverScanEvent
                        : eOperationType == EOperationType.AutomaticHardwareScan ? EScheduleEventName.TempHardwareScanEvent : EScheduleEventName.TempSoftwareScanEvent;
                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, tempEventName.ToString(), decimal.Zero, this.IsAlreadyExistsScheduleScanJob(tempEventName));
                    break;
            }
        }

        /// <summary>
        /// Register the schedule scan job
        /// </summary>
        public void RegisterScheduleScanJob(DomainModel.ScheduleScan scheduleScan, EScheduleEventName scheduleEventName)
        {
            logger.Info($"Registering {scheduleEventName} with the scheduler...");
            // The configuration stays null for event names not handled below, so for those names
            // the method only logs and registers nothing.
            SchedulerConfiguration schedulerConfiguration = null;
            // Retry and one-off events keep an expiry of 0. Only the RunAllSchedule event takes a
            // weekly or monthly expiry.
            int expiryHour = 0;
            switch (scheduleEventName)
            {
                case EScheduleEventName.SecureDownloadRetrySoftwareScan:
                case EScheduleEventName.SecureDownloadRetryDriversScan:
                case EScheduleEventName.MandatorySchedule:
                case EScheduleEventName.RunAllRunLaterTimeEvent:
                    // For these retry-style events, FrequencyTime is used as a delay in minutes,
                    // not as an hour. HandleDeferredScheduleScanNotifications passes its computed
                    // delay this way.
                    schedulerConfiguration = new SchedulerConfiguration
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.DESIRED_HOURS_OF_THE_DAY,
                        SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                        {
                            SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE,
                            SecondaryTriggerCondition.SIGNED_OUT,
                            SecondaryTriggerCondition.SYSTEM_ON_BATTERY
                        },
                        TimeIntervalInMinutes = scheduleScan.FrequencyTime
                    };
                    break;

                case EScheduleEventName.RunAllSchedule:
                    // RunAllSchedule takes the same weekly or monthly settings as the recurring
                    // scans, so expiryHour becomes 72 or 360 here instead of 0.
                    GetScheduleScanSettings(scheduleScan, out expiryHour, out schedulerConfiguration);
                    schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                    {
                        SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                        SecondaryTriggerCondition.SIGNED_OUT,
                        SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                    };
                    break;
            }
            if (schedulerConfiguration != null)
            {
                // This call blocks until the scheduler finishes the registration, unlike the
                // registrations in the Register*WithScheduler methods.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, scheduleEventName.ToString(), expiryHour, this.IsAlreadyExistsScheduleScanJob(scheduleEventName)).GetAsyncResult(false);
                logger.Info($"Successfully registered the {scheduleEventName} with the scheduler");
            }
        }

        /// <summary>
        /// Register the one-time scan job in the time range by determining the random time interval between the current time and start time
        /// </summary>
        /// <param name="scheduleScanInfo">Schedule scan informationl</param>
        public void RegisterOneTimeScanJobWithTimeRange(DomainModel.ScheduleScan scheduleScanInfo)
        {
            // ScanName must parse as an EScheduleScanName; otherwise the method does nothing. Only
            // DriverScan, SoftwareScan and HardwareScan lead to a registration.
            if (Enum.TryParse(scheduleScanInfo.ScanName, out EScheduleScanName eScheduleScanName))
            {
                logger.Info($"Registering temporary {scheduleScanInfo.ScanName} schedule scan job in the scheduler...");
                // The job is aimed at StartTime on the next calendar day. For example, if
                // StartTime gives 09:00 and it is now 14:20, the target is tomorrow at 09:00 and
                // the interval is 18 h 40 min, which is 1120 minutes.
                DateTime dateTime = DateTime.Now.AddDays(1);
                TimeSpan startTime = ExtensionUtility.GetTimeStampFromString(scheduleScanInfo.StartTime);
                DateTime nextDayStart = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, startTime.Hours, startTime.Minutes, startTime.Seconds);
                TimeSpan timeUntilNextDayStart = nextDayStart - DateTime.Now;
                // Convert.ToInt32 rounds the fractional minutes to the nearest whole number, with
                // ties going to the even value.
                SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration { PrimaryTriggerCondition = PrimaryTriggerCondition.ONE_TIME_TRIGGER, TimeIntervalInMinutes = Convert.ToInt32(timeUntilNextDayStart.TotalMinutes) };
                // Each scan name maps to its own temporary event. The driver job checks only
                // sign-out and idle, the software job checks all five conditions, and the hardware
                // job checks three.
                switch (eScheduleScanName)
                {
                    case EScheduleScanName.DriverScan:
                        schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                        {
                            SecondaryTriggerCondition.SIGNED_OUT,
                            SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                        };

                        Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                            EScheduleEventName.TempDriverScanEvent.ToString(),
                            decimal.Zero,
                            IsAlreadyExistsScheduleScanJob(EScheduleEventName.TempDriverScanEvent));
                        break;

                    case EScheduleScanName.SoftwareScan:
                        schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                        {
                            SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                            SecondaryTriggerCondition.SIGNED_OUT,
                            SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE,
                            SecondaryTriggerCondition.PEAK_WORKING_HOURS,
                            SecondaryTriggerCondition.SYSTEM_IN_SLEEP
                        };

                        Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                            EScheduleEventName.TempSoftwareScanEvent.ToString(),
                            decimal.Zero,
                            IsAlreadyExistsScheduleScanJob(EScheduleEventName.TempSoftwareScanEvent));
                        break;

                    case EScheduleScanName.HardwareScan:
                        schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                        {
                            SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                            SecondaryTriggerCondition.SIGNED_OUT,
                            SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE
                        };

                        Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                            EScheduleEventName.TempHardwareScanEvent.ToString(),
                            decimal.Zero,
                            IsAlreadyExistsScheduleScanJob(EScheduleEventName.TempHardwareScanEvent));
                        break;
                }
                logger.Info($"Registered temporary {scheduleScanInfo.ScanName} schedule scan job in the scheduler");
            }
        }

        /// <summary>
        /// Check whether schedule scan job already exists in the scheduler or not.
        /// </summary>
        /// <param name="eventName">Event name</param>
        /// <returns>True / False</returns>
        public bool IsAlreadyExistsScheduleScanJob(EScheduleEventName eventName) => Scheduler.IsScheduledCriteriaAvailableAsync(eventName.ToString()).GetAsyncResult(false);
        /// <summary>
        /// Un-register all the schedule scans job in the scheduler
        /// </summary>
        public void UnRegisterScheduleScanJobs()
        {
            logger.Info($"Un-registering all the schedule scan jobs in the scheduler..");
            // Removes the recurring drivers, software and hardware events, RunAllSchedule, and the
            // software secure-download retry, waiting for each in turn. The temporary events and
            // the other retry events are not touched here.
            Scheduler.UnRegisterAsync(EScheduleEventName.SecureDownloadRetrySoftwareScan.ToString()).GetAsyncResult(false);
            Scheduler.UnRegisterAsync(EScheduleEventName.RunAllSchedule.ToString()).GetAsyncResult(false);
            Scheduler.UnRegisterAsync(EScheduleEventName.DriverSchedule.ToString()).GetAsyncResult(false);
            Scheduler.UnRegisterAsync(EScheduleEventName.HardwareSchedule.ToString()).GetAsyncResult(false);
            Scheduler.UnRegisterAsync(EScheduleEventName.SoftwareSchedule.ToString()).GetAsyncResult(false);
            logger.Info($"Successfully un-registered all the schedule scan jobs in the scheduler");
        }

        /// <summary>
        /// Update the skipped/expired count for the schedule scan (skipped count should be increased if the schedule scan couldn't trigger only)
        /// </summary>
        /// <param name="scheduleEventName">Schedule event name</param>
        public void UpdateScheduleScanSkipCount(EScheduleEventName scheduleEventName)
        {
            // Counts are keyed by the event name string. The first skip stores 1 and later skips
            // add 1, so three skips of DriverSchedule leave 3 unless
            // IsScheduleScanSkipCountExceeded cleared the entry in between.
            if (!ScanDeferrals.ContainsKey(scheduleEventName.ToString()))
            {
                ScanDeferrals.Add(scheduleEventName.ToString(), 1);
            }
            else
            {
                ScanDeferrals[scheduleEventName.ToString()] += 1;
            }
            logger.Info($"Schedule scan deferred for: {scheduleEventName} | Scan deferral count: {ScanDeferrals[scheduleEventName.ToString()]}");
        }

        /// <summary>
        /// To check whether the schedule scan skip count reached to the permitted value (2)
        /// </summary>
        /// <param name="scanEventName">Schedule scan event name</param>
        /// <returns>True / False to say that the skip count exceeded</returns>
        public bool IsScheduleScanSkipCountExceeded(EScheduleEventName scanEventName)
        {
            bool isSkipCountExceed = false;
            // Only a count of 2 or more gives true, and reaching it removes the entry so the next
            // skip starts again at 1. Checking does not add to the count. For example: skip, check
            // (1, false), skip, check (2, true, entry removed).
            if (ScanDeferrals.ContainsKey(scanEventName.ToString()))
            {
                if (ScanDeferrals[scanEventName.ToString()] >= 2)
                {
                    ScanDeferrals.Remove(scanEventName.ToString());
                    isSkipCountExceed = true;
                }
            }
            logger.Info($"Is scan skip count exceeded for the {scanEventName} : {isSkipCountExceed}");
            return isSkipCountExceed;
        }

        /// <summary>
        /// Update the last run time of the schedule scan
        /// </summary>
        public void UpdateScheduleScanLastRunTime(EScheduleScanName scheduleScanName)
        {
            // All stored scan details are loaded, and the first entry whose ScanName equals the
            // enum's name is updated. When no entry matches, nothing is saved.
            DomainModel.ScheduleScan scheduleScanDetails = CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().FirstOrDefault(item => item.ScanName == scheduleScanName.ToString());
            if (scheduleScanDetails != null)
            {
                logger.Info($"Updating last trigger time of {scheduleScanName}...");
                scheduleScanDetails.LastScanRunTimeUnixFormat = DateTime.Now.ToUnixTimeStamp();
                // Only the changed entry is passed to the save call, and the save is waited on
                // synchronously.
                CentralDataStore.SaveScheduleScanDetailsAsync(new List<DomainModel.ScheduleScan> { scheduleScanDetails }).ConfigureAwait(false).GetAwaiter().GetResult();
                logger.Info($"Updated last trigger time of {scheduleScanName}");
            }
        }

        /// <summary>
        /// To check whether the schedule scan executed on the current cycle or not.
        /// </summary>
        /// <param name="scheduleScanName">Schedule scan name to check</param>
        /// <returns>True / False</returns>
        public bool IsScheduleScanExecutedInCurrentCycle(EScheduleScanName scheduleScanName)
        {
            bool isScheduleScanExecuted = false;
            DomainModel.ScheduleScan scheduleScan = CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().
                FirstOrDefault(item => item.ScanName == scheduleScanName.ToString());
            if (scheduleScan != null)
            {
                // The last run time is converted from Unix time to system time before dates are
                // compared.
                DateTime lastScanRunOnSystemTime = scheduleScan.LastScanRunTimeUnixFormat.ConvertToSystemDateTimeFromUnixTimeStamp();
                DateTime cycleFirstDay, cycleLastDay;

                if (scheduleScan.FrequencyType == EScanScheduled.WEEKLY.ToString())
                {
                    // Weekly cycles run Monday to Sunday. DayOfWeek numbers Sunday as 0, so (day +
                    // 6) % 7 counts the days back to Monday: 2 on a Wednesday (3), and 6 on a
                    // Sunday, which keeps Sunday in the week that began the previous Monday.
                    int differenceToMonday = ((int)DateTime.Now.Date.DayOfWeek + 6) % 7;
                    cycleFirstDay = DateTime.Now.Date.AddDays(-differenceToMonday);
                    // (7 - day) % 7 counts the days forward to Sunday: 4 from Wednesday and 0 on
                    // Sunday itself. So on Wednesday the 10th, the cycle runs from Monday the 8th
                    // to Sunday the 14th.
                    int differenceToSunday = (7 - (int)DateTime.Now.Date.DayOfWeek) % 7;
                    cycleLastDay = DateTime.Now.Date.AddDays(differenceToSunday);
                }
                else
                {
                    // Any FrequencyType other than WEEKLY uses the current calendar month, from
                    // day 1 to DaysInMonth.
                    cycleFirstDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    cycleLastDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month));
                }
                // Both bounds are inclusive and compared by date only. When no stored entry
                // matches the name, the result stays false.
                if (lastScanRunOnSystemTime.Date >= cycleFirstDay && lastScanRunOnSystemTime.Date <= cycleLastDay)
                {
                    isScheduleScanExecuted = true;
                }
            }
            return isScheduleScanExecuted;
        }

        /// <summary>
        /// To check whether the schedule scan notification can be pushed to the UI or not
        /// </summary>
        /// <param name="scheduleScanName">Schedule scan name to check</param>
        /// <returns>True / False</returns>
        public bool CanPushScheduleScanNotification(ENotificationName scheduleScanName)
        {
            bool canTriggerScheduleScan = true;
            // This reads the service-wide notification state, not the state of the scan's own
            // notification; scheduleScanName only decides which retry gets set up.
            UserNotificationState systemNotificationState = NotificationManager.GetNotificationStateAsync((int)ENotificationName.SupportAssistService).GetAsyncResult(false);
            switch (systemNotificationState)
            {
                // These four states block the push and pass the notification to
                // HandleDeferredScheduleScanNotifications. That method counts the deferral and
                // then registers a retry or drops the job.
                case UserNotificationState.UserBusy:
                case UserNotificationState.FirstParty:
                case UserNotificationState.ThirdParty:
                case UserNotificationState.FocusAssist:
                    canTriggerScheduleScan = false;
                    HandleDeferredScheduleScanNotifications(scheduleScanName);
                    break;

                // An invalid state also blocks the push, but it sets up no retry and counts no
                // deferral.
                case UserNotificationState.InValid:
                    logger.Error($"An error occurred while fetching the system state before pushing the {scheduleScanName} notification");
                    canTriggerScheduleScan = false;
                    break;
            }
            // Any other notification state keeps the default of true.
            return canTriggerScheduleScan;
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Get schedule scan information such as expiry hour, start time, end time, etc.
        /// </summary>
        /// <param name="scheduleScan">Details of schedule scan</param>
        /// <param name="expiryHour">Output param to hold the expiry hour out of start time and end time</param>
        /// <param name="schedulerConfiguration">Output param to hold the scheduler configuration</param>
        private void GetScheduleScanSettings(DomainModel.ScheduleScan scheduleScan, out int expiryHour, out SchedulerConfiguration schedulerConfiguration)
        {
            logger.Info("Getting the info for the scheduler");
            // Used by the software, drivers and RunAllSchedule registrations. The scan's time of
            // day is placed on today's date with seconds set to zero.
            TimeSpan timeSpan = ScheduleScanHelper.GetTimeOfTheDayValue(scheduleScan);
            schedulerConfiguration = new SchedulerConfiguration
            {
                TimeOfTheDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, timeSpan.Hours, timeSpan.Minutes, 0),
            };
            // Monthly scans use FrequencyPeriod as DayOfMonth with expiry 360. Every other type is
            // treated as weekly, with expiry 72 and FrequencyPeriod read as a DayOfWeek number, so
            // 1 means Monday.
            if (scheduleScan.FrequencyType.Equals(EScanScheduled.MONTHLY.ToString()))
            {
                schedulerConfiguration.PrimaryTriggerCondition = PrimaryTriggerCondition.MONTHLY_TRIGGER;
                expiryHour = 360;
                schedulerConfiguration.DayOfMonth = scheduleScan.FrequencyPeriod;
            }
            else
            {
                schedulerConfiguration.PrimaryTriggerCondition = PrimaryTriggerCondition.WEEKLY_TRIGGER;
                expiryHour = 72;
                schedulerConfiguration.DayOfWeek = Enum.TryParse(scheduleScan.FrequencyPeriod.ToString(), out DayOfWeek dayofWeek) ? dayofWeek : DayOfWeek.Monday;
            }
        }

        /// <summary>
        /// To handle the condition of schedule scan deferred due to notification on the UI
        /// </summary>
        /// <param name="notificationName">Notification name that raise query call for the system state</param>
        private void HandleDeferredScheduleScanNotifications(ENotificationName notificationName)
        {
            // The counter call both records this deferral and reports whether the limit was
            // passed. Once it was, the retry job for this notification is removed and no new one
            // is registered.
            if (IsNotficationSkipCountExceeded(notificationName, out bool isRetryNextDay))
            {
                logger.Warning("The schedule scan notification deferral count reached to the maximum threashold (2 days). So, aborting the schedule scan");
                DeleteScheduleScanOneTimeJob(notificationName);
            }
            else
            {
                //Delay in minutes
                int delayTimeInMin = 30;
                // Normally the retry comes 30 minutes later. On the third skip of each round, the
                // retry moves to the next day instead.
                if (isRetryNextDay)
                {
                    logger.Info("Already, the schedule scan notification has been deferred 3 times. Next day, the SupportAssist scheduler will try again to trigger the scan.");
                    // The next-day time comes from the software scan's stored EndTime, whatever
                    // the notification kind. If no software entry exists, the 30-minute delay
                    // stays.
                    var scanDetails = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult(false).FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.SoftwareScan.ToString()));
                    if (scanDetails != null)
                    {
                        DateTime tomorrowDate = DateTime.Now.AddDays(1);
                        // The target is ten minutes before EndTime tomorrow. For example, with
                        // EndTime 18:00 and the time now 15:00, the target is tomorrow at 17:50
                        // and the delay is 26 h 50 min, which is 1610 minutes.
                        TimeSpan time = scanDetails.EndTime.GetTimeStampFromString().Subtract(new TimeSpan(0, 10, 0));
                        delayTimeInMin = Convert.ToInt32(new DateTime(tomorrowDate.Year, tomorrowDate.Month, tomorrowDate.Day, time.Hours, time.Minutes, 0).Subtract(DateTime.Now).TotalMinutes);
                    }
                }
                // Background and driver notifications go through RegisterScheduleScanJob, with the
                // delay passed in FrequencyTime. Notification names not listed here register
                // nothing.
                switch (notificationName)
                {
                    case ENotificationName.BackgroundScan:
                        RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = delayTimeInMin }, EScheduleEventName.SecureDownloadRetrySoftwareScan);
                        break;

                    case ENotificationName.DriverScan:
                        RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = delayTimeInMin }, EScheduleEventName.SecureDownloadRetryDriversScan);
                        break;

                    case ENotificationName.HardwareBasedScan:
                        // Hardware notifications register a one-time retry directly, using all
                        // five conditions. The trigger helper's InitializeScanBasedOnTimeRange is
                        // then registered through PluginAgent as the handler for that event name.
                        var schedulerConfiguration = new SchedulerConfiguration { TimeIntervalInMinutes = delayTimeInMin };
                        schedulerConfiguration.PrimaryTriggerCondition = PrimaryTriggerCondition.ONE_TIME_TRIGGER;
                        schedulerConfiguration.SecondaryTriggerConditions = new List<SecondaryTriggerCondition>
                        {
                            SecondaryTriggerCondition.SYSTEM_ON_BATTERY,
                            SecondaryTriggerCondition.SIGNED_OUT,
                            SecondaryTriggerCondition.RUN_SCAN_WHILE_USER_IDLE,
                            SecondaryTriggerCondition.PEAK_WORKING_HOURS,
                            SecondaryTriggerCondition.SYSTEM_IN_SLEEP
                        };
                        Scheduler.RegisterOrUpdateAsync(schedulerConfiguration,
                           EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients.ToString(),
                           decimal.Zero,
                           IsAlreadyExistsScheduleScanJob(EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients));
                        // The trigger helper is fetched from the feature's dependency container.
                        // The null-forgiving operator only silences the compiler warning and does
                        // not check the result.
                        ITriggerScheduleScanHelper triggerScheduleScanHelper = ScheduleScanDependencyResolver.InitializeDependencies.GetService<ITriggerScheduleScanHelper>()!;
                        PluginAgent.RegisterForEvent(EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients.ToString(), triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
                        break;
                }
            }
        }

        /// <summary>
        /// To check whether the schedule notification pushed count reached to the maximum allowed capacity
        /// </summary>
        /// <param name="notificationName">Notification name</param>
        /// <param name="isRetryNextDay">Output param to determine whether the pushed count reached 2 times so, next day retry will be done</param>
        /// <returns>True / False</returns>
        private bool IsNotficationSkipCountExceeded(ENotificationName notificationName, out bool isRetryNextDay)
        {
            bool isSkipCountExceed = false;
            isRetryNextDay = false;
            int skipCount = 1;
            // Each entry holds (pushed count, skip count). The first deferral stores (1, 1) and
            // returns false, with no next-day retry.
            if (!notificationDeferrals.TryGetValue(notificationName, out KeyValuePair<int, int> notification))
            {
                notificationDeferrals.Add(notificationName, new KeyValuePair<int, int>(1, skipCount));
            }
            else
            {
                int pushedCount = notification.Key;
                skipCount = notification.Value + 1;
                // Skip counts 1 and 2 are kept as they are. Reaching 3 starts a new round: the
                // pushed count goes up, the skip count resets to 0, and isRetryNextDay is set.
                if (skipCount < 3)
                {
                    notificationDeferrals[notificationName] = new KeyValuePair<int, int>(pushedCount, skipCount);
                }
                else
                {
                    pushedCount++;
                    skipCount = 0;
                    notificationDeferrals[notificationName] = new KeyValuePair<int, int>(pushedCount, skipCount);
                    isRetryNextDay = true;
                }
                // Traced from a fresh entry: calls 1 and 2 give 30-minute retries. Call 3 moves
                // pushed to 2 and asks for a next-day retry. Calls 4 and 5 (skips 1 and 2) give
                // 30-minute retries. Call 6 moves pushed to 3, which exceeds 2, so it removes the
                // entry and returns true.
                if (pushedCount > 2)
                {
                    isSkipCountExceed = true;
                    notificationDeferrals.Remove(notificationName);
                }
            }

            // The logged skip count is the value after this call, so it shows 0 when a new round
            // starts.
            logger.Info($"Is {notificationName} skip count exceeded: {isSkipCountExceed} | Skip Count: {skipCount}");
            return isSkipCountExceed;
        }

        /// <summary>
        /// Delete the respective schedule one-time scan job in the scheduler
        /// </summary>
        /// <param name="notificationName">Notification name</param>
        private void DeleteScheduleScanOneTimeJob(ENotificationName notificationName)
        {
            // Each notification maps to the same retry event that
            // HandleDeferredScheduleScanNotifications registers for it. Other names remove
            // nothing, and each removal is waited on.
            switch (notificationName)
            {
                case ENotificationName.BackgroundScan:
                    Scheduler.UnRegisterAsync(EScheduleEventName.SecureDownloadRetrySoftwareScan.ToString()).GetAsyncResult(false);
                    break;

                case ENotificationName.DriverScan:
                    Scheduler.UnRegisterAsync(EScheduleEventName.SecureDownloadRetryDriversScan.ToString()).GetAsyncResult(false);
                    break;

                case ENotificationName.HardwareBasedScan:
                    Scheduler.UnRegisterAsync(EScheduleEventName.SecureDownloadRetryOfSupportedPlatformClients.ToString()).GetAsyncResult(false);
                    break;
            }
        }

        /// <summary>
        /// Set the schedule scan started in the app state till the scan completes
        /// </summary>
        public void SetAppState(EOperationType eOperationType)
        {
            // Writes the same busy, scheduler-context state as GetSystemState, but with SCHEDULE
            // as owner and without first checking whether the service is already busy.
            StateInfo stateInfo = new()
            {
                Context = ELaunchContext.SCHEDULER,
                CurrentOwner = EScanSource.SCHEDULE,
                IsServiceBusy = true,
                IsUIBusy = false,
                OperationType = eOperationType
            };
            // The write is waited on synchronously. Store failures reach the caller, whereas
            // GetSystemState catches them and returns false.
            CentralDataStore.SaveCurrentAppStateAsync(stateInfo).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #endregion
    }
}
