using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.ServiceRegistry;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// Shared services and state for the schedule scan plugin. One instance is used by the scan
    /// processors and the API handlers.
    /// </summary>
    public interface IScheduleScanPluginHelper
    {
        /// <summary>
        /// Gets or sets the agent instance.
        /// </summary>
        IAgent PluginAgent { get; set; }
        /// <summary>
        /// Gets the central data store instance.
        /// </summary>
        ICentralDataStore CentralDataStore { get; }
        /// <summary>
        /// Gets the scheduler instance.
        /// </summary>
        IScheduler Scheduler { get; }
        /// <summary>
        /// Gets or sets the plugin resolver instance of schedulePlugin.
        /// </summary>
        IPluginResolver PluginResolver { get; set; }
        /// <summary>
        /// Gets the UI plugin instance.
        /// </summary>
        IUIPlugin UIPlugin { get; }

        /// <summary>
        /// Gives feature states and feature settings for the driver auto install checks.
        /// </summary>
        IPolicyManager PolicyManager { get;  }
        /// <summary>
        /// Starts driver download and install. DriverScanApi calls DownloadInstallAsync on it
        /// without awaiting.
        /// </summary>
        IDriverManager DriverManager { get; }
        INotificationManager NotificationManager { get; }

        /// <summary>
        /// Uploads click feed data after a scan or when driver recommendations change.
        /// </summary>
        IFileUpload FileUpload { get; }

        /// <summary>
        /// Represents whether can perform schedule scan based on last run time and enable/disable flag.
        /// </summary>
        bool CanPerformScheduleScan { get; set; }
        /// <summary>
        /// Gets or Sets whether the scan has to be executed silently.
        /// </summary>
        bool CanExecuteScanSilently { get; set; }
        /// <summary>
        /// Gets or Sets whether RunAllSchedule is triggered.
        /// </summary>
        bool IsRunAllScheduleScanTriggered { get; set; }
        /// <summary>
        /// Stores the deferral count of all the scans
        /// </summary>
        Dictionary<string, int> ScanDeferrals { get; }
        /// <summary>
        /// Saves the schedule scan default settings into the database based on role.
        /// </summary>
        void SaveScheduleScanDefaultSettings();
        /// <summary>
        /// Registers the software scan with updated settings with scheduler based on enabled flag.
        /// </summary>
        /// <param name="softwareScheduleScan">Instance of software schedule scan.</param>
        void RegisterSoftwareScanWithScheduler(Torritix.SupportAssist.Client.DomainModel.ScheduleScan softwareScheduleScan, bool isSettingsUpdated);
        /// <summary>
        /// Registers the hardware scan with updated settings with scheduler based on enabled flag.
        /// </summary>
        /// <param name="hardwareScheduleScan">Instance of hardware schedule scan.</param>
        void RegisterHardwareScanWithScheduler(Torritix.SupportAssist.Client.DomainModel.ScheduleScan hardwareScheduleScan, bool isSettingsUpdated);
        /// <summary>
        /// Registers the driver scan with updates settings with scheduler based on enabled flag.
        /// </summary>
        /// <param name="driverScheduleScan">Instance of driver schedule scan.</param>
        void RegisterDriverScanWithScheduler(Torritix.SupportAssist.Client.DomainModel.ScheduleScan driverScheduleScan, bool isSettingsUpdated);
        /// <summary>
        /// To get the state of the scheduler operation
        /// </summary>
        /// <param name="eOperationType"></param>
        /// <returns></returns>
        bool GetSystemState(EOperationType eOperationType, EScanSource scanSource);
        /// <summary>
        /// Reregister the event for one time scan
        /// </summary>
        /// <param name="eOperationType"></param>
        void ReregisterOnetimeWithScheduler(EOperationType eOperationType);
        /// <summary>
        /// Registers schedule scan jobs with the scheduler based on the event name.
        /// </summary>
        /// <param name="scheduleScan"></param>
        /// <param name="scheduleEventName"></param>
        void RegisterScheduleScanJob(Torritix.SupportAssist.Client.DomainModel.ScheduleScan scheduleScan, EScheduleEventName scheduleEventName);
        /// <summary>
        /// Register's the one time scan job which needs to trigger automatically.
        /// </summary>
        /// <param name="scheduleScanInfo"></param>
        void RegisterOneTimeScanJobWithTimeRange(Torritix.SupportAssist.Client.DomainModel.ScheduleScan scheduleScanInfo);
        /// <summary>
        /// Updates the scheduleScan skip count based on the event name.
        /// </summary>
        /// <param name="scheduleEventName"></param>
        void UpdateScheduleScanSkipCount(EScheduleEventName scheduleEventName);
        /// <summary>
        /// Checks if schedule scan skip count is exceeded.
        /// </summary>
        /// <returns>True if skip count is exceeded else false.</returns>
        bool IsScheduleScanSkipCountExceeded(EScheduleEventName scanEventName);
        /// <summary>
        /// Checks if schedule scan job already exists.
        /// </summary>
        /// <returns>True if schedule scan job already exists else created new.</returns>
        bool IsAlreadyExistsScheduleScanJob(EScheduleEventName eventName);
        /// <summary>
        /// Unregisters the schedule scan jobs.
        /// </summary>
        void UnRegisterScheduleScanJobs();
        /// <summary>
        /// Updates the last run time of the given schedule scan.
        /// </summary>
        void UpdateScheduleScanLastRunTime(EScheduleScanName scheduleScanName);
        /// <summary>
        /// Checks whether the given scan was executed in current cycle
        /// </summary>
        /// <param name="scheduleScanName"></param>
        /// <returns></returns>
        bool IsScheduleScanExecutedInCurrentCycle(EScheduleScanName scheduleScanName);

        /// <summary>
        /// Returns whethter can display Notification for schedule scan.
        /// </summary>
        /// <returns></returns>
        bool CanPushScheduleScanNotification(ENotificationName scheduleScanName);

        /// <summary>
        /// Sets the operation state.
        /// </summary>
        /// <param name="eOperationType"></param>
        void SetAppState(EOperationType eOperationType);
    }
}
