/*
 * Handles driver install progress messages from the message router during a scheduled scan. Each
 * message's ResponseData is cast to a progress response, and messages with no current stage are
 * dropped. While the install is running, the InstallingSupportAssist and InstallationSuccessful
 * stages replace the stored DriverDownload app state with DriverInstall. A final response is
 * passed to the shared scan processor, which maps the status and resets state; then the driver
 * notification flag is set, the notification is raised, and another driver scan starts. If a
 * reboot is needed, the restart path runs instead and no follow-up scan starts.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall.Api
{
    [SupportedOSPlatform("windows")]
    internal class DriverInstallApi : BaseHandler
    {
        #region Private Variables

        /// <summary>
        /// Supplies the central data store, notification manager, click feed upload and the
        /// app-state setter used below.
        /// </summary>
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        /// <summary>
        /// Shared with the scan side; used for status mapping, state reset, driver notification and
        /// the follow-up scan.
        /// </summary>
        private readonly IDriverScanInstallProcessor _driverScanProcessor;

        private readonly ILogger logger = LogManager.GetLogger(typeof(DriverInstallApi));

        #endregion Private Variables

        #region Constructors

        public DriverInstallApi(IMessageRouterManager messageRouterManager, IScheduleScanPluginHelper scheduleScanPluginHelper, IDriverScanInstallProcessor driverScanProcessor)
                : base(messageRouterManager)
        {
            MessageRouter = messageRouterManager;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _driverScanProcessor = driverScanProcessor;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Any exception, including a failed cast of ResponseData, is logged and not rethrown.
        /// </summary>
        public override void Invoke(MessageResponse message)
        {
            try
            {
                DriverUpdateProgressResponse driverUpdateProgress = (DriverUpdateProgressResponse)message.ResponseData;
                // CurrentStage is null when DriverInstallInfo is missing or has no stage; such a
                // message is dropped here even if it is the final one.
                EDriverInstallationStatus? driverInstallationStatus = driverUpdateProgress.DriverInstallInfo?.CurrentStage;
                if (driverInstallationStatus == null)
                {
                    return;
                }

                // A final response is handled before any stage check, so the stage-based app-state
                // swaps below only apply to intermediate messages.
                if (driverUpdateProgress.IsFinalResponse)
                {
                    ProcessFinalResponse(message, driverUpdateProgress, driverInstallationStatus);
                    return;
                }
                else if (driverInstallationStatus.Equals(EDriverInstallationStatus.InstallingSupportAssist))
                {
                    // Waits on the removal before setting the new state, so DriverDownload is gone
                    // before DriverInstall is recorded; the InstallationSuccessful branch below
                    // does the same swap.
                    _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriverDownload, EScanSource.ScheduleScan).ConfigureAwait(false).GetAwaiter().GetResult();

                    _scheduleScanPluginHelper.SetAppState(EOperationType.DriverInstall);
                }
                else if (driverInstallationStatus.Equals(EDriverInstallationStatus.InstallationSuccessful))
                {
                    _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriverDownload, EScanSource.ScheduleScan).ConfigureAwait(false).GetAwaiter().GetResult();
                    _scheduleScanPluginHelper.SetAppState(EOperationType.DriverInstall);
                }
            }
            catch (Exception ex)
            {
                logger.Error("An exception occurred while checking and installing driver in schedule scan event response: " + ex.Message);
            }
        }

        /// <summary>
        /// Reboot branch of a completed install; ProcessFinalResponse returns right after it, so no
        /// follow-up scan starts and IsScanAfterInstall is left unchanged.
        /// </summary>
        private void HandleRestartRequired()
        {
            // Raising restart required notification
            _scheduleScanPluginHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.DriverRestartRequired);

            // Ideally we need to raise driver notification at end of all scans
            // but Restart required notification will come after all schedule scans
            // hence we are raising driver notification now
            _driverScanProcessor.ProcessDriverNotification();
            // The flag is cleared once the driver notification has been raised, so it is not raised again.
            ScheduleScanConstants.IsDriverNotificationRequired = false;

            // Upload Click feed
            _scheduleScanPluginHelper.FileUpload.UploadClickFeedAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// ResetState runs before any branch, so the progress subscription and timeouts are
        /// released whatever the outcome.
        /// </summary>
        private void ProcessFinalResponse(MessageResponse message, DriverUpdateProgressResponse driverUpdateProgress,
                                         EDriverInstallationStatus? driverInstallationStatus)
        {
            logger.Info($"final response for Automatic Driver Install is  {driverUpdateProgress.IsFinalResponse}");
            // With isInstall true, a clean result maps to InstallationCompleted, an error to Error
            // and a cancellation to Cancelled.
            EScheduleScanFeedStatus status = _driverScanProcessor.GetStatusResponse(message, true);
            _driverScanProcessor.ResetState(EOperationType.DriverInstall, status, message, EApiMessageId.Driver_Install_Event);
            if (status == EScheduleScanFeedStatus.InstallationCompleted)
            {
                List<FileProgress> installList = driverUpdateProgress.DriverInstallInfo.AllDriversProgress;
                if (installList.Count > 0)
                {
                    // One driver reporting RequiresReboot is enough to take the restart path; an
                    // empty list skips the check.
                    if (installList.Any(x => x.ResultCode == "RequiresReboot"))
                    {
                        HandleRestartRequired();
                        return;
                    }
                }
                // Example: status InstallationCompleted with stage InstallationCanceled leaves the
                // static flag as it was, so the notification below fires only if an earlier run
                // left it set.
                if (!driverInstallationStatus.Equals(EDriverInstallationStatus.InstallationCanceled) && !driverInstallationStatus.Equals(EDriverInstallationStatus.CommunicationFailedWithWorker))
                {
                    ScheduleScanConstants.IsDriverNotificationRequired = true;
                }
            }
            else
            {
                // Error and Cancelled outcomes still request the driver notification.
                ScheduleScanConstants.IsDriverNotificationRequired = true;
            }

            // Notification will be raised in below method
            _driverScanProcessor.ProcessDriverNotification();
            // Set before the scan so PerformDriverScheduleScan keeps the current SessionId instead
            // of generating a new one.
            ScheduleScanConstants.IsScanAfterInstall = true;
            _driverScanProcessor.PerformDriverScheduleScan();
        }

        #endregion Public Methods
    }
}
