/*
 * Handles driver scan progress messages during a schedule scan. On the final response it resets
 * the processor state. It then either uploads the click feed, or reads the last scan's drivers
 * from the central store, drops the ones flagged as BSOD-causing, and sends the rest to
 * auto-install, catalog-change upload or driver notification. Auto-install needs a BKC-compliant
 * device and the auto-install feature and setting; it then filters drivers by policy and AC power
 * and starts a download-install guarded by a tracker timeout. Static flags on
 * ScheduleScanConstants choose the branches and are set here for later use, and most async calls
 * are blocked on with GetAwaiter().GetResult().
 */
using Torritix.SupportAssist.Client.Base;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DriverUpdate.Schedule.Update;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;


namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall.Api
{
    [SupportedOSPlatform("windows")]
    internal class DriverScanApi : BaseHandler
    {
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        private readonly IMessageTracker _messageTracker;
        private readonly IDriverScanInstallProcessor _driverscanProcessor;
        private readonly ILogger logger = LogManager.GetLogger(typeof(DriverScanApi));
        public DriverScanApi
            (
            IMessageRouterManager messageRouterManager,
            IMessageTracker messageTracker,
            IScheduleScanPluginHelper scheduleScanPluginHelper,
            IDriverScanInstallProcessor driverscanProcessor
            ) : base(messageRouterManager)
        {
            MessageRouter = messageRouterManager;
            _messageTracker = messageTracker;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _driverscanProcessor = driverscanProcessor;
        }

        /// <summary>
        /// Only a final response does any work; earlier progress responses are just logged. Any
        /// exception, including a failed cast of ResponseData, is logged and swallowed here.
        /// </summary>
        public override void Invoke(MessageResponse message)
        {
            try
            {
                var response = (DriverUpdateProgressResponse)message.ResponseData;
                logger.Info($"Driver scan progress response : {response.PercentageCompleted}");
                if (response.IsFinalResponse)
                {
                    var eStatus = _driverscanProcessor.GetStatusResponse(message);
                    logger.Info($"Final response received for the operation : {response.OperationCategory} with status {eStatus}");
                    // State is reset before any branching, so every final response resets it
                    // whatever its status.
                    _driverscanProcessor.ResetState(EOperationType.DriverOnly, eStatus, message, EApiMessageId.DriverScan);
                    // When this scan follows an install, only the click feed is uploaded and the
                    // drivers are not processed.
                    if (ScheduleScanConstants.IsScanAfterInstall)
                    {
                        _scheduleScanPluginHelper.FileUpload.UploadClickFeedAsync(EUploadType.ScheduleScan).ConfigureAwait(false).GetAwaiter().GetResult();
                        return;
                    }
                    // Error, Cancelled and the other non-completed statuses stop here, after the
                    // reset.
                    if (eStatus != EScheduleScanFeedStatus.Completed)
                    {
                        return;
                    }
                    // The drivers are read back from the central store instead of the response.
                    List<DriverScanDetails> driverScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetLastScanDriverDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    // A null or empty list, or one that becomes empty once BSOD-causing drivers
                    // are removed, falls through to the "No driver updates found" log. For
                    // example, 3 drivers all flagged IsBSodCausing leave 0.
                    if (driverScanDetails != null && driverScanDetails.Count > 0)
                    {
                        driverScanDetails.RemoveAll(x => x.IsBSodCausing);
                        if (driverScanDetails.Count > 0)
                        {
                            ScheduleScanConstants.IsDriverNotificationRequired = true;
                            // The level string is compared with the enum name, so any level other
                            // than exactly "Optional" counts as non-optional.
                            ScheduleScanConstants.IsNonOptionalDriversAvailable = driverScanDetails.Any(x => x.DriverImportanceLevel != EDriverImportanceLevel.Optional.ToString());
                            ProcessScanResponse(driverScanDetails);
                            return;
                        }
                    }
                    logger.Info("No driver updates found");
                }
            }
            catch (Exception e)
            {
                logger.Error("An error occurred while performing driver scan updates during schedule scan event response: " + e.Message);
            }
        }
        /// <summary>
        /// Installs the scanned drivers if auto install is allowed, otherwise uploads the feed data or pushes the driver notification.
        /// </summary>
        /// <param name="driverScanDetails">Driver details of the last scan.</param>
        private void ProcessScanResponse(List<DriverScanDetails> driverScanDetails)
        {
            // Sends drivers to auto-install when its prerequisites pass; otherwise to a
            // catalog-change upload or to a notification.
            if (PreRequisiteCheckForAutoInstallation())
            {
                logger.Info("Prerequisite check for Driver Auto Install succeeded, Now checking whether the drivers can be installed");
                DownloadAndInstallDrivers(driverScanDetails);
            }
            else
            {
                if (ScheduleScanConstants.IsDriverScanOnCatalogChange)
                {
                    // The check clears IsDriverScanOnCatalogChange itself, so the catalog-change
                    // path is taken once per flag set; this path never pushes a notification.
                    if (IsImmediateUploadNeededForLatestDriverRecommendations())
                    {
                        _scheduleScanPluginHelper.FileUpload.UploadClickFeedAsync(EUploadType.ScheduleScan);
                    }
                }
                else
                {
                    logger.Info("Prerequisite check for Driver Auto Install failed, Now checking whether Driver Notification can be pushed");
                    _driverscanProcessor.ProcessDriverNotification();
                }
            }
        }
        /// <summary>
        ///  Checks the prerequisites for driver auto installation.
        /// </summary>
        /// <returns></returns>
        private bool PreRequisiteCheckForAutoInstallation()
        {
            // A device that is not BKC-compliant fails the check before the auto-install setting
            // or the feature state is read.
            if (!_scheduleScanPluginHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsDeviceBKCCompliant).ConfigureAwait(false).GetAwaiter().GetResult().GetBoolValueFromString())
            {
                logger.Info("Device is not BKC complaint.");
                return false;
            };

            string autoInstallValue = _scheduleScanPluginHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DriverAutoInstallDefaultValueInKb).ConfigureAwait(false).GetAwaiter().GetResult();
            bool isDriverAutoInstallFeatureAvailable = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.DriverAutoInstall, ELaunchContext.Agent).ConfigureAwait(false).GetAwaiter().GetResult();
            logger.Info($"Is Auto Install Feature available : {isDriverAutoInstallFeatureAvailable},  enabled : {autoInstallValue}");
            // If no value is stored yet and the feature is available, "True" is saved as the
            // default and returned, which seeds the setting on first run.
            if (string.IsNullOrEmpty(autoInstallValue) && isDriverAutoInstallFeatureAvailable)
            {
                _scheduleScanPluginHelper.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.DriverAutoInstallDefaultValueInKb, isDriverAutoInstallFeatureAvailable.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                return isDriverAutoInstallFeatureAvailable;
            }
            else
            {
                // Both must hold, so an unavailable feature always gives false, and a stored value
                // that doesn't read as true disables auto-install even when the feature is
                // available.
                return autoInstallValue.GetBoolValueFromString() && isDriverAutoInstallFeatureAvailable;
            }
        }

        /// <summary>
        /// Handles the driver install if access is enabled else notification are pushed
        /// </summary>
        /// <param name="driverScanDetails"></param>
        private void DownloadAndInstallDrivers(List<DriverScanDetails> driverScanDetails)
        {
            // Only drivers allowed by policy and by power state are downloaded; the rest are left
            // for a notification.
            List<DriverScanDetails> downloadDriverScanDetails = CheckAndRetrieveDeviceUpdates(driverScanDetails);
            if (downloadDriverScanDetails.Count > 0)
            {
                // The timeout is registered before the install request is sent, so
                // DriverInstallTimeoutResponse runs if the tracker's 600 limit passes first.
                _messageTracker.Register(
                EMessageTrackerkey.DriverInstall,
                DriverInstallTimeoutResponse,
                600);

                // Request details and the progress subscription are set up before
                // DownloadInstallAsync is called with the same request.
                var requestDetails = _driverscanProcessor.GetRequestDetailsAndSubscribeToProgressEvent();
                _scheduleScanPluginHelper.SetAppState(EOperationType.DownloadAndInstall);
                ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.DriverDownload, EScheduleScanFeedStatus.InstallationStarted, _scheduleScanPluginHelper.CentralDataStore);
                // The job is recorded under the request id with DriverDownloadInstallScan, the
                // same id that the timeout reset uses.
                HandlerUtilities.AddJobDetails(requestDetails.RequestId, EApiMessageId.DriverDownloadInstallScan);
                _scheduleScanPluginHelper.DriverManager.DownloadInstallAsync(requestDetails, ScheduleScanConstants.SessionId, downloadDriverScanDetails);
            }
            else
            {
                // When no driver is eligible for install, a notification is pushed instead.
                _driverscanProcessor.ProcessDriverNotification();
            }
        }
        /// <summary>
        /// Display timeout error in UI.
        /// Reset to scan state & restore UI to scan state
        /// </summary>
        private void DriverInstallTimeoutResponse()
        {
            // On timeout, the processor handles the error first and then resets the
            // DownloadAndInstall state with Error and no message.
            logger.Error("Driver download schedule scan progress timeout occurred");
            _driverscanProcessor.HandleErrorForDNDScan();
            _driverscanProcessor.ResetState(EOperationType.DownloadAndInstall, EScheduleScanFeedStatus.Error, null, EApiMessageId.DriverDownloadInstallScan);
        }

        /// <summary>
        /// Retrieves the list of drivers that can be installed based on AC & Battery status.
        /// </summary>
        /// <param name="driverScanDetails">driversToBeInstalled</param>
        /// <returns></returns>
        private List<DriverScanDetails> CheckAndRetrieveDeviceUpdates(List<DriverScanDetails> driverScanDetails)
        {
            // The settings must contain the keys "UpdatesType" and "DriverIDs"; the dictionary
            // indexer throws on a missing key, and Invoke's catch logs that.
            Dictionary<string, string[]> autoInstallSettings = _scheduleScanPluginHelper.PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.DriverAutoInstallSetting, ELaunchContext.Agent).ConfigureAwait(false).GetAwaiter().GetResult();
            // A driver is kept when its type name is listed in UpdatesType (case-insensitive), its
            // BIOS status is not VersionMismatch, and its id is not listed in DriverIDs. For
            // example, with types {"Driver"} and excluded ids {"X1"}, a Driver-type X1 is dropped.
            List<DriverScanDetails> selectedDeviceDrivers = driverScanDetails.Where(x => autoInstallSettings["UpdatesType"].Contains(x.DriverTypeName, StringComparer.InvariantCultureIgnoreCase) && !x.BiosCodeStatus.Equals(EBiosCodeStatus.VersionMismatch)
            && !autoInstallSettings["DriverIDs"].Contains(x.DriverId, StringComparer.InvariantCultureIgnoreCase)).ToList();
            if (selectedDeviceDrivers.Count > 0)
            {
                if (selectedDeviceDrivers.Any(x => x.IsPowerAdapterRequired))
                {
                    // Only a laptop whose battery status is not 2 drops drivers that need the
                    // power adapter; other devices keep them.
                    if (CommonUtility.CheckIsDeviceIsLaptop(_scheduleScanPluginHelper.CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult())
                        && CommonUtility.getBatteryStatus().Item1 != 2) //2 signifies AC adapter is connected
                    {
                        selectedDeviceDrivers.RemoveAll(x => x.IsPowerAdapterRequired);
                    }
                }
            }
            // The notification flag is set when nothing is selected or some drivers were filtered
            // out. For example, 5 scanned and 3 selected sets it, and those 3 are still installed.
            if (selectedDeviceDrivers.Count == 0 || selectedDeviceDrivers.Count != driverScanDetails.Count)
            {
                ScheduleScanConstants.IsDriverNotificationRequired = true;
            }
            return selectedDeviceDrivers;
        }

        /// <summary>
        /// Compares the two most recent completed driver scans to decide whether changed
        /// recommendations should be uploaded right away.
        /// </summary>
        private bool IsImmediateUploadNeededForLatestDriverRecommendations()
        {
            try
            {

                // The flag is cleared before anything that can throw, so it stays cleared even
                // when the check fails.
                ScheduleScanConstants.IsDriverScanOnCatalogChange= false;
                logger.Info("Checking if immediate file upload is required");
                var driverScans = _scheduleScanPluginHelper.CentralDataStore.GetDriverDetailsAsync().GetAsyncResult();
                // A null list doesn't equal 0 here, so it reaches the Where call; the exception
                // from that call is caught below and gives false.
                if (driverScans?.Count == 0)
                {
                    logger.Info($"IsFileUploadNeeded : {false}");
                    return false;
                }
                // Completed scans are ordered by ID descending, so index 0 is the newest and index
                // 1 the one before it.
                DriverScan[] driverScanHistoryArray = driverScans.Where(x => x.Status == EDriverScanStatus.Completed).OrderByDescending(x => x.ID).Take(2).ToArray();
                // Fewer than two completed scans means there is nothing to compare with, so an
                // upload is requested.
                if (driverScanHistoryArray.Length != 2)
                {
                    logger.Info($"IsFileUploadNeeded : {true}");
                    return true;
                }
                // Different counts of available drivers count as a change without looking at the
                // details.
                if (driverScanHistoryArray[0].AvailableDriversForUpdate != driverScanHistoryArray[1].AvailableDriversForUpdate)
                {
                    logger.Info($"IsFileUploadNeeded : {true}");
                    return true;
                }

                var currentDriverRecommendations = _scheduleScanPluginHelper.CentralDataStore.GetDriverScanDetailsByScanIdAsync(driverScanHistoryArray[0].ID).GetAsyncResult();
                var previousRecommendations = _scheduleScanPluginHelper.CentralDataStore.GetDriverScanDetailsByScanIdAsync(driverScanHistoryArray[1].ID).GetAsyncResult();
                // True when any current recommendation has no previous match with the same id and
                // version. For example, previous {A v1, B v2} and current {A v1, B v3} gives true,
                // because B v3 is unmatched.
                var result = !currentDriverRecommendations.All(x => previousRecommendations.Any(y => y.DriverTorritixVersion == x.DriverTorritixVersion && y.DriverId == x.DriverId));
                logger.Info($"Is immediate file upload needed : {result}");
                return result;
            }
            catch (Exception e)
            {
                logger.Error($"Error in determining if OnDemand file upload is required after driver scan on catalog change {e}");
                // Any failure means no immediate upload.
                return false;
            }
        }
    }
}
