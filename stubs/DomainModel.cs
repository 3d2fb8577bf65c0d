// Stand-in for the host's domain model (Torritix.SupportAssist.Client.DomainModel): the enums and
// records that the plug-in and the host's plug-ins exchange.
using System;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.DomainModel
{
    public enum EApiMessageId { None, Undefined, UNDEFINED, BoostPerformanceRequest, NetworkOptimizationRequest, SecurityScanRequest, HwRunTest, DriverScan, Driver_Scan_Request, DriverDownloadInstallScan, Driver_Install_Event }

    public enum EAppSetting { DiagnosticLanguage, DriverAutoInstallDefaultValueInKb, DriverNotificationEnabled, EnableBIOSNotifications, IsDeviceBKCCompliant }

    public enum EClientSource { SCHEDULE_SCAN }

    public enum EDiagnosticFlowType { Default }

    public enum EHardwareStatus { Healthy, Warning, Critical }

    public enum EProjectType { Consumer, Commercial }

    public enum EScanFinalResult { Completed, Error, Cancelled }

    public enum EScanScheduled { MONTHLY, WEEKLY }

    public enum EDriverScanStatus { CheckingInventoryFailed, Completed, FAILED, NoUpdatesAvailable }

    public enum EFeatureName { BiosFwDriverNotifications, BoostPerformance, Driver, DriverAutoInstall, Hardware, HardwareScan, ManageDriver, OptimizeNetwork, ScheduleScan, Software, VirusScan }

    public enum EFeatureSettingKeys { DriverAutoInstallSetting, ScheduleScanJobExecutionInterval }

    public enum ELaunchContext { Agent, Background, DEFAULT, Extended, HomeScreen, Internal, SCHEDULED_LAUNCH, SCHEDULER, ScheduleScan }

    public enum EMessageTrackerkey { DriverDownloadAndInstallProgress, DriverInstall, JobDetails, RunTestProgress, ScheduleScanTimeOutMessageTrackerKey }

    public enum ENotificationName { BackgroundScan, DriverNotification, DriverRestartRequired, DriverScan, DriverUpdates, HardwareBasedScan, HardwareFailureDetected, MandatoryScheduleScanNotification, RunAllScheduleScanNotification, ScheduleScanForHardwareIssuesNotification, ScheduleScanUpdatesAvailable, SupportAssistService }

    public enum EOperationType { ApplyMandatoryUpdates, AutomaticDriverDownload, AutomaticHardwareScan, AutomaticSoftwareScan, ClusterUpgrade, DownloadAndInstall, DriverDownload, DriverInstall, DriverOnly, DriverScan, DriversScanNotPublished, DriversScanNotSigned, HardwareSmartTest, PerformMandatoryScan, RunAllScheduleScan, RunMandatoryScheduleScan, Scan, ScanForUpdates, SoftwareRepair }

    public enum EPreference { BuildInDriversNotifications, DTScheduleScanConsent, DTScheduleScanNotification, EnableOSScanScheduler, EnableSRHDScanScheduler, EnableSRuiScanScheduler, ExistingDriversScan, IsMandatoryScanJobNotFound, NewDriversScan, SoftwareScanAfterInstallingApp }

    public enum EScanSource { SCHEDULE, SCHEDULE_SCAN, ScheduleScan, Scheduler }

    public enum EScheduleEventName { MandatorySchedule, DriverSchedule, HardwareSchedule, RunAllRunLaterTimeEvent, RunAllSchedule, RunAllScheduleScanJob, ScheduleScanAfterClientOrCatalogUpdated, ScheduleScanAfterDriverInstall, ScheduleScanAfterHardwareInstall, ScheduleScanAfterSoftwareInstall, SecureDownloadRetryDriversScan, SecureDownloadRetryNotSigned, SecureDownloadRetryOfNotPublished, SecureDownloadRetryOfSupportedPlatformClients, SecureDownloadRetrySoftwareScan, SoftwareSchedule, TempDriverScanEvent, TempHardwareScanEvent, TempSoftwareScanEvent }

    public enum EScheduleScanName { Driver, DriverScan, DriversScan, HardwareDiags, HardwareScan, HardwareScheduleSmartTest, HardwareShopping, SoftwareDiags, SoftwareScan, WarrantyCheck }

    public enum EServiceType { DiagnosticService, External, SupportAssistSchedScan }

    public enum EUploadType { OnDemand, ScheduleScan, Scheduled, SupportAssistClickFeed, SupportAssistCollections }

    public enum PrimaryTriggerCondition { DESIRED_HOURS_OF_THE_DAY, MONTHLY_TRIGGER, ONE_TIME_TRIGGER, WEEKLY_TRIGGER }

    public enum SecondaryTriggerCondition { METERED_CONNECTION, PEAK_WORKING_HOURS, RUN_SCAN_WHILE_USER_IDLE, SIGNED_OUT, SYSTEM_IN_SLEEP, SYSTEM_ON_BATTERY }

    /// <summary>Available is the state in which a notification may be pushed.</summary>
    public enum UserNotificationState { Available, FirstParty, FocusAssist, InValid, ThirdParty, UserBusy }

    public class ScheduleScan
    {
        public string ScanName { get; set; }
        public string FrequencyType { get; set; }
        public int FrequencyPeriod { get; set; }
        public int FrequencyTime { get; set; }
        public bool IsAutoScanEnabled { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public long LastScanRunTimeUnixFormat { get; set; }
        public long ModifiedTime { get; set; }
    }

    public class MessageResponse
    {
        public List<RequestDetails> RequestDetails { get; set; }
        public int Progress { get; set; }
        public object ResponseData { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
    }

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class ErrorDetails
    {
        public int Code { get; set; }
        public string Description { get; set; }
    }

    public class StateInfo
    {
        public ELaunchContext Context { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
        public EOperationType OperationType { get; set; }
    }

    public class SchedulerConfiguration
    {
        public DateTime TimeOfTheDay { get; set; }
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition> SecondaryTriggerConditions { get; set; }
        public int DayOfMonth { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public int TimeIntervalInMinutes { get; set; }
    }

    public class ClickFeedLogs
    {
        public string page { get; set; }
        public string pageSection { get; set; }
        public string details1 { get; set; }
        public string details2 { get; set; }
        public string sessionid { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
        public string ChassisType { get; set; }
    }

    public class WarrantyDetails
    {
        public string Status { get; set; }
    }

    public class InstallDetails
    {
        public string Version { get; set; }
    }

    public class BaseCommand { }

    public class HardwareDiagResults
    {
        public string ScriptResultKey { get; set; }
        public string ScriptResult { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public long ModifiedTime { get; set; }
    }

    public class CleanFile
    {
        public int Id { get; set; }
        public string LaunchContext { get; set; }
        public string Status { get; set; }
        public long ModifiedTime { get; set; }
        public string ScanSource { get; set; }
    }

    public class TunePerformance : CleanFile { }

    public class OptimizeNetwork : CleanFile { }

    public class AntiVirus : CleanFile { }

    public class DiagnosticScanInformation
    {
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public EDiagnosticFlowType DiagnosticFlowType { get; set; }
    }

    public class RunTestRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string Language { get; set; }
        public List<SelectedDeviceInfo> SelectedDevices { get; set; }
    }

    public class SelectedDeviceInfo
    {
        public string ScriptFileName { get; set; }
        public string DeviceId { get; set; }
    }

    public class SoftwareScanRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string ScanID { get; set; }
        public bool Chatbot { get; set; }
        public string TriggerSourceSessionId { get; set; }
    }

    public class SreResponseData
    {
        public bool IsRedirectRequired { get; set; }
        public bool IsScanCancelled { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.DriverUpdate
{
    public enum EDriverInstallationStatus { Downloading, CommunicationFailedWithWorker, InstallationCanceled, InstallationSuccessful, InstallingSupportAssist }

    public enum EDriverImportanceLevel { Urgent, Recommended, Optional }

    public enum EBiosCodeStatus { None, VersionMismatch }

    public enum ERestorePoint { RestorePointCreated, RestorePointFailed }

    public enum CustomCatalogRetryCodes { DownloadNotRequired, TorritixOnlineCatalogDownloadSuccessful, DownloadFailed }

    public class DriverScan
    {
        public int ID { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public EDriverScanStatus Status { get; set; }
        public long ModifiedTime { get; set; }
        public EScanSource ScanType { get; set; }
        public int AvailableDriversForUpdate { get; set; }
    }

    public class DriverScanDetails
    {
        public DriverScan DriverScan { get; set; }
        public string DriverId { get; set; }
        public string DriverTorritixVersion { get; set; }
        public string DriverTypeName { get; set; }
        public string DriverImportanceLevel { get; set; }
        public EBiosCodeStatus BiosCodeStatus { get; set; }
        public bool IsBSodCausing { get; set; }
        public bool IsPowerAdapterRequired { get; set; }
    }

    public class DriverUpdateProgressResponse
    {
        public int PercentageCompleted { get; set; }
        public bool IsFinalResponse { get; set; }
        public string OperationCategory { get; set; }
        public bool IsCancelled { get; set; }
        public ErrorDetails ErrorInfo { get; set; }
        public List<DriverScanDetails> DriverDetails { get; set; }
        public DriverInstallInfo DriverInstallInfo { get; set; }
    }

    public class DriverInstallInfo
    {
        public EDriverInstallationStatus CurrentStage { get; set; }
        public List<FileProgress> AllDriversProgress { get; set; }
    }

    public class FileProgress
    {
        public string ResultCode { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.Notification
{
    public class NotificationBehavior
    {
        public ENotificationName NotificationName { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.HardwareDiags
{
    /// <summary>The enumerated devices of the machine.</summary>
    public class SystemInformation
    {
        public List<string> Devices { get; set; } = new();
    }

    /// <summary>A run-test result: each test's name with "Passed" or "Failed".</summary>
    public class DiagsRunningInformation
    {
        public Dictionary<string, string> TestResults { get; set; } = new();
    }

    public class EnumerationData
    {
        public SystemInformation systemInformation { get; set; }
        public List<string> DiagCategories { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args
{
    public enum SiteConfigurationEvents { SaveSiteConfigurationEvent }

    public class SiteConfigurationChangedEventArgs : EventArgs
    {
        public SiteConfiguration OldConfiguration { get; set; }
        public SiteConfiguration NewConfiguration { get; set; }
    }

    public class SiteConfiguration
    {
        public ScanSchedules ScanSchedules { get; set; }
    }

    public class ScanSchedules
    {
        public string SwScanFrequency { get; set; }
        public string DriverScanFrequency { get; set; }
        public string HwScanFrequency { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
