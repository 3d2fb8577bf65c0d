/*
 * Runs background driver scans for scheduled runs and for catalog-change triggers. Each path
 * checks that it may proceed, processes the custom catalog, and subscribes to DriverManager
 * progress. It then records job details, registers a progress timeout and calls ScanAsync. Each
 * progress message resets the timeout and is forwarded to the message router, whose handlers call
 * back into ResetState, ProcessDriverNotification and PerformDriverScheduleScan. State shared
 * across these calls lives in static ScheduleScanConstants fields: SessionId, IsScanAfterInstall,
 * IsDriverScanOnCatalogChange and the notification flags.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall
{
    /// <summary>
    /// Drives a background driver scan and cleans up after it. Every exit path past the enablement
    /// check ends in ResetState, which unsubscribes from progress, unregisters the timeouts and
    /// raises ScanCompleteEvent.
    /// </summary>
    public class DriverScanInstallProcessor : IDriverScanInstallProcessor, IScheduleScanEvent
    {
        #region Private Variables

        private readonly ILogger logger = LogManager.GetLogger(typeof(DriverScanInstallProcessor));
        /// <summary>
        /// Watches for stalled progress; every key registered in this class is unregistered in
        /// ResetState.
        /// </summary>
        private readonly IMessageTracker _messageTracker;
        /// <summary>
        /// Receives each progress message for dispatch to its handlers.
        /// </summary>
        private readonly IMessageRouterManager _messageRouterManager;
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        /// <summary>
        /// Used only to ask whether the Driver schedule scan is enabled.
        /// </summary>
        private readonly IScheduleScanProcessor _scheduleScanProcessor;

        #endregion Private Variables

        #region Events

        /// <summary>
        /// Raised once per ResetState call, always with FeedStatus Completed whatever status was
        /// passed in.
        /// </summary>
        public event EventHandler<ScanStatusEventArgs> ScanCompleteEvent;

        #endregion Events

        #region Constructor

        public DriverScanInstallProcessor(IMessageTracker messageTracker, IMessageRouterManager messageRouterManager,
                                   IScheduleScanPluginHelper scheduleScanPluginHelper, IScheduleScanProcessor scheduleScanProcessor)
        {
            _messageRouterManager = messageRouterManager;
            _messageTracker = messageTracker;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _scheduleScanProcessor = scheduleScanProcessor;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Subscription and timeout registration happen before the catalog step, so a catalog
        /// failure or an exception still leaves ResetState something to undo.
        /// </summary>
        public void PerformDriverScheduleScan()
        {
            logger.Info("Schedule scan process initiated for the Driver Scan");
            try
            {
                if (!_scheduleScanProcessor.IsScheduleScanEnabled(EScheduleScanName.Driver))
                {
                    logger.Info("Driver schedule scan is not enabled. So unable to initiate the scheduled scan process.");
                    ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
                    return;
                }

                // Writes a Started click feed entry for the tile; ResetState later writes the
                // final status for the same tile.
                ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.DriverDownload, EScheduleScanFeedStatus.Started, _scheduleScanPluginHelper.CentralDataStore);

                RequestDetails requestDetails = GetRequestDetailsAndSubscribeToProgressEvent();
                HandlerUtilities.AddJobDetails(requestDetails.RequestId, EApiMessageId.Driver_Scan_Request);

                // A scan that follows an install keeps that run's session; IsScanAfterInstall is
                // not cleared anywhere in this class.
                if (!ScheduleScanConstants.IsScanAfterInstall)
                {
                    ScheduleScanConstants.SessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.Session);
                }

                // Register to message tracker - Driver download progress timeout check
                _messageTracker.Register(EMessageTrackerkey.DriverDownloadAndInstallProgress, ScheduleScanTimeoutResponse, 300);

                _scheduleScanPluginHelper.UpdateScheduleScanLastRunTime(EScheduleScanName.Driver);

                // Only a successful online download or DownloadNotRequired lets the scan go on;
                // any other code stops it. The catalog call is waited on synchronously.
                bool isCatalogDownloaded = _scheduleScanPluginHelper.DriverManager.ProcessCustomCatalogAsync(requestDetails.ScanSource).GetAsyncResult()
                    .EqualsAny(CustomCatalogRetryCodes.TorritixOnlineCatalogDownloadSuccessful, CustomCatalogRetryCodes.DownloadNotRequired);

                if (!isCatalogDownloaded)
                {
                    logger.Error("Unable to download custom catalog. Hence Driver scan will not be executed in Schedule scan");
                    HandleErrorForDNDScan();
                    ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
                    return;
                }

                // The call's return value is not used; progress reaches this class only through
                // the subscribed DriverProgressChangedEvent handler.
                _scheduleScanPluginHelper.DriverManager.ScanAsync(requestDetails, ScheduleScanConstants.SessionId);
            }
            catch (Exception ex)
            {
                // Records a failed inventory scan before resetting, as the catalog failure branch
                // does.
                HandleErrorForDNDScan();
                ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
                logger.Error("An internal error occurred while initiating the driver schedule scan process: " + ex.Message);
            }
        }

        /// <summary>
        /// Skipped during a run-all trigger. Otherwise it needs both static flags set, plus the
        /// EnableBIOSNotifications setting and the BiosFwDriverNotifications feature state. Neither
        /// flag is cleared here.
        /// </summary>
        public void ProcessDriverNotification()
        {
            logger.Info("Invoked ProcessDriverNotification.");

            if (_scheduleScanPluginHelper.IsRunAllScheduleScanTriggered)
            {
                logger.Info("IsRunAllScheduleScanTriggered : TRUE | Skipping Driver Notification.");
                return;
            }

            ICentralDataStore centralDataStore = _scheduleScanPluginHelper.CentralDataStore;
            IPolicyManager policyManager = _scheduleScanPluginHelper.PolicyManager;
            if (ScheduleScanConstants.IsDriverNotificationRequired && ScheduleScanConstants.IsNonOptionalDriversAvailable)
            {
                // The && short-circuits, so the policy feature lookup runs only when the app
                // setting reads true.
                bool isDriverNotificationCanBeInitiated =
                        centralDataStore.GetAppSettingsValueAsync(EAppSetting.EnableBIOSNotifications).GetAsyncResult().GetBoolValueFromString()
                        && policyManager.GetFeatureStateAsync(EFeatureName.BiosFwDriverNotifications, ELaunchContext.Background).GetAsyncResult();
                logger.Info($"Driver Notification can be initiated by ProcessDriverNotification : {isDriverNotificationCanBeInitiated}");

                if (isDriverNotificationCanBeInitiated)
                {
                    _scheduleScanPluginHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.DriverNotification);
                }
            }
        }

        /// <summary>
        /// Called from every failure path, from the timeout callback and from final install
        /// responses. message is null on the scan error paths and is passed as is to
        /// RemoveJobDetailsOnCompletion.
        /// </summary>
        public void ResetState(EOperationType eOperationType, EScheduleScanFeedStatus status, MessageResponse message, EApiMessageId apiMessageId)
        {
            logger.Info("Driver scan resetting the state");
            _scheduleScanPluginHelper.DriverManager.DriverProgressChangedEvent -= DriverManager_DriverProgressChangedEvent;

            // Unregister to message tracker - Driver download and install timeout checks
            _messageTracker.UnRegister(EMessageTrackerkey.DriverDownloadAndInstallProgress);
            // Both timeout keys are removed whichever one the caller registered.
            _messageTracker.UnRegister(EMessageTrackerkey.DriverInstall);
            ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.DriverDownload, status, _scheduleScanPluginHelper.CentralDataStore);

            HandlerUtilities.RemoveJobDetailsOnCompletion(message, apiMessageId);
            // The real outcome has already gone into the click feed above; listeners always
            // receive Completed.
            ScanCompleteEvent?.Invoke(this, new ScanStatusEventArgs { ScanName = EUiTileName.DriverDownload, FeedStatus = EScheduleScanFeedStatus.Completed });

            // Removing the app state is the last step and is waited on before returning.
            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(eOperationType, EScanSource.ScheduleScan).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public RequestDetails GetRequestDetailsAndSubscribeToProgressEvent()
        {
            // Removing before adding keeps at most one subscription of this handler when scans
            // repeat, for example the scan started after an install.
            _scheduleScanPluginHelper.DriverManager.DriverProgressChangedEvent -= DriverManager_DriverProgressChangedEvent;
            _scheduleScanPluginHelper.DriverManager.DriverProgressChangedEvent += DriverManager_DriverProgressChangedEvent;

            // Each call makes a new RequestId, which callers pass to AddJobDetails as the job key.
            return new RequestDetails
            {
                RequestId = Guid.NewGuid().ToString(),
                ScanSource = EScanSource.ScheduleScan,
                LaunchContext = ELaunchContext.Background,
            };
        }

        /// <summary>
        /// Checks run in order and later ones override earlier ones. For example, isInstall true
        /// with ErrorInfo set and IsCancelled true gives Cancelled, and isInstall false with no
        /// error and no cancel gives Completed.
        /// </summary>
        public EScheduleScanFeedStatus GetStatusResponse(MessageResponse response, bool isInstall = false)
        {
            DriverUpdateProgressResponse driverUpdateProgressResponse = (DriverUpdateProgressResponse)response.ResponseData;
            EScheduleScanFeedStatus status = EScheduleScanFeedStatus.Completed;
            if (isInstall)
            {
                status = EScheduleScanFeedStatus.InstallationCompleted;
            };
            if (driverUpdateProgressResponse.ErrorInfo != null || response.ErrorDetails != null)
            {
                status = EScheduleScanFeedStatus.Error;
            }
            if (driverUpdateProgressResponse.IsCancelled)
            {
                status = EScheduleScanFeedStatus.Cancelled;
            }
            return status;
        }

        /// <summary>
        /// Saves a background scan record with status CheckingInventoryFailed, stamped with the
        /// current local time as Unix time.
        /// </summary>
        public void HandleErrorForDNDScan()
        {
            DriverScan driverScan = new()
            {
                LaunchContext = ELaunchContext.Background,
                Status = EDriverScanStatus.CheckingInventoryFailed,
                ModifiedTime = DateTime.Now.ToUnixTimeStamp(),
                ScanType = EScanSource.ScheduleScan
            };

            _scheduleScanPluginHelper.CentralDataStore.SaveDriverScanAsync(driverScan);
        }

        /// <summary>
        /// Unlike PerformDriverScheduleScan, it checks system state rather than the enable setting
        /// and processes the catalog before subscribing. It always creates a new SessionId and
        /// neither updates the last run time nor writes a Started feed.
        /// </summary>
        public void PerformDriverScanOnCatalogChange()
        {
            logger.Info("Driver scan initiated on catalog changed event");
            try
            {
                if (!_scheduleScanPluginHelper.GetSystemState(EOperationType.DriverScan, EScanSource.ScheduleScan))
                {
                    logger.Info("Cannot proceed with silent driver scan as system state is busy");
                    return;
                }

                bool isCatalogDownloaded = _scheduleScanPluginHelper.DriverManager.ProcessCustomCatalogAsync(EScanSource.ScheduleScan).GetAsyncResult()
                    .EqualsAny(CustomCatalogRetryCodes.TorritixOnlineCatalogDownloadSuccessful, CustomCatalogRetryCodes.DownloadNotRequired);

                if (!isCatalogDownloaded)
                {
                    logger.Error("Unable to download custom catalog. Hence driver scan on catalog change will not be executed");
                    // Nothing is subscribed or registered yet at this point, but ResetState still
                    // writes the Error feed and raises ScanCompleteEvent.
                    ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
                    return;
                }

                // Set before the scan starts and not cleared anywhere in this class.
                ScheduleScanConstants.IsDriverScanOnCatalogChange = true;
                RequestDetails requestDetails = GetRequestDetailsAndSubscribeToProgressEvent();
                HandlerUtilities.AddJobDetails(requestDetails.RequestId, EApiMessageId.Driver_Scan_Request);
                ScheduleScanConstants.SessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.Session);
                _messageTracker.Register(EMessageTrackerkey.DriverDownloadAndInstallProgress, ScheduleScanTimeoutResponse, 300);
                _scheduleScanPluginHelper.DriverManager.ScanAsync(requestDetails, ScheduleScanConstants.SessionId);
            }
            catch (Exception ex)
            {
                logger.Error("An internal error occurred while executing silent driver scan : " + ex.Message);
                ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// A non-null message restarts the timeout window and is routed with the job details
        /// currently in progress; a null message does neither.
        /// </summary>
        private void DriverManager_DriverProgressChangedEvent(object sender, MessageResponse response)
        {
            if (response == null)
            {
                logger.Error("Driver progress response is null");
                return;
            }
            _messageTracker.ResetProgress(EMessageTrackerkey.DriverDownloadAndInstallProgress);
            _messageRouterManager.ProcessInternalResponse(response, HandlerUtilities.GetJobDetailsInProgress());
        }

        /// <summary>
        /// Called by the message tracker when no progress arrives within the registered window; it
        /// does the same cleanup as the scheduled scan's exception path.
        /// </summary>
        private void ScheduleScanTimeoutResponse()
        {
            logger.Error("Driver schedule scan progress timeout occurred");
            HandleErrorForDNDScan();
            ResetState(EOperationType.DriverScan, EScheduleScanFeedStatus.Error, null, EApiMessageId.Driver_Scan_Request);
        }

        #endregion Private Methods
    }
}
