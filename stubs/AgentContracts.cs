// Stand-in for the host's agent contracts (Torritix.SupportAssist.Client.AgentContracts): the
// interfaces of the plug-ins that the host loads beside this one. Their stand-in
// implementations are in HostPlugins.cs, CentralDataStore.cs and Devices.cs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DomainModel.Notification;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>The schedule scan plug-in's published interface.</summary>
    public interface IScheduleScan
    {
        EPluginExecutionState PluginState { get; }
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
        Task<EServiceType> GetServiceTypeAsync();
        Task NotifyAsync(BaseCommand eventMessage);
        Task NotifyAsync(MessageResponse eventMessage);
        Task TriggerScheduleScanAsync(ENotificationName notificationName);
        Task RunLaterScheduleScanAsync(ENotificationName notificationName);
        Task InitiateDriverScanAfterRebootAsync();
    }

    public interface ICentralDataStore
    {
        Task<EProjectType> GetSubClientTypeAsync();
        Task<List<DomainModel.ScheduleScan>> GetScheduleScanDetailsAsync();
        Task SaveScheduleScanDetailsAsync(List<DomainModel.ScheduleScan> scheduleScans);
        Task DeleteScheduleScanDetailsAsync();
        Task<bool> IsServiceBusyAsync();
        Task SaveCurrentAppStateAsync(StateInfo stateInfo);
        Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource);
        Task<string> GetPreferenceValueAsync(EPreference preference);
        Task SavePreferenceValueAsync(EPreference preference, string value);
        Task<string> GetAppSettingsValueAsync(EAppSetting appSetting);
        Task SaveAppSettingValueAsync(EAppSetting appSetting, string value);
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<WarrantyDetails> GetWarrantyAsync();
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<(EHardwareStatus, string)> GetHardWareStatusAndAlertTypeAsync();
        Task SaveHwDiagResultAsync(HardwareDiagResults hardwareDiagResults);
        Task SaveCleanFilesScanResultAsync(CleanFile cleanFile, object details);
        Task SaveTunePerformanceScanResultAsync(TunePerformance tunePerformance, object details);
        Task SaveOptimizeNetworkScanResultAsync(OptimizeNetwork optimizeNetwork, object details);
        Task SaveAntiVirusScanResultAsync(AntiVirus antiVirus, object details);
        Task<List<CleanFile>> GetCleanFilesAsync();
        Task<List<TunePerformance>> GetTunePerformanceAsync();
        Task<List<OptimizeNetwork>> GetOptimizeNetworkAsync();
        Task<List<AntiVirus>> GetAntiVirusScanDetailsAsync();
        Task SaveDriverScanAsync(DriverScan driverScan);
        Task<List<DriverScan>> GetDriverDetailsAsync();
        Task<List<DriverScanDetails>> GetDriverScanDetailsAsync();
        Task<List<DriverScanDetails>> GetLastScanDriverDetailsAsync();
        Task<List<DriverScanDetails>> GetDriverScanDetailsByScanIdAsync(int scanId);
    }

    public interface IScheduler
    {
        Task RegisterOrUpdateAsync(SchedulerConfiguration schedulerConfiguration, string eventName, decimal expiryHour, bool isUpdate);
        Task UnRegisterAsync(string eventName);
        Task<bool> IsScheduledCriteriaAvailableAsync(string eventName);
    }

    public interface IUIPlugin
    {
        event EventHandler<IList<DomainModel.ScheduleScan>> OnScheduleScanSettingsChanged;
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext, List<object> parameters = null);
        Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys featureSettingKey, ELaunchContext launchContext);
        Task<string> GetHwDiagnosticScriptsAsync(string scriptType);
    }

    public interface IDriverManager
    {
        event EventHandler<MessageResponse> DriverProgressChangedEvent;
        Task<ERestorePoint> GetLastRestoreStatusAsync();
        Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource scanSource);
        Task ScanAsync(RequestDetails requestDetails, string sessionId);
        Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers);
    }

    public interface INotificationManager
    {
        Task<NotificationBehavior> ProcessNotificationAsync(ENotificationName notificationName, string data = null);
        Task<UserNotificationState> GetNotificationStateAsync(int notificationId);
    }

    public interface IFileUpload
    {
        Task UploadCollectionsAsync(EUploadType uploadType);
        Task UploadClickFeedAsync(EUploadType uploadType = EUploadType.SupportAssistClickFeed);
    }

    public interface IHardwareDiagnostics
    {
        event EventHandler<MessageResponse> OnProgressChanged;
        Task RunTestAsync(RunTestRequest runTestRequest);
    }

    public interface ISreDiagnostics
    {
        event EventHandler<MessageResponse> ProgressEvent;
        Task RunBoostPerformanceScanAsync(SoftwareScanRequest request);
        Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request);
        Task RunSecurityScanAsync(SoftwareScanRequest request);
    }

    public interface IAlertManagement { }
}
