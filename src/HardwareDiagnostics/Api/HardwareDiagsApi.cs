using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.HardwareDiags;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics.Api
{
    [SupportedOSPlatform("windows")]
    public class HardwareDiagsApi : BaseHandler
    {
        #region Private variable declaration

        /// <summary>
        /// logger variable declaration
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareDiagsApi));

        /// <summary>
        /// To access message tracker
        /// </summary>
        private readonly IMessageTracker MessageTracker;

        private readonly IDiagsHelper HardwareDiagsHelper;

        private readonly IPluginResolver PluginResolver;

        /// <summary>
        /// To access the hardware schedule scan processor
        /// </summary>
        private readonly IHardwareScheduleScanProcessor HardwareScheduleScanProcessor;

        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        #endregion

        #region Private Properties

        /// <summary>
        /// To access the Alert Management
        /// </summary>
        private IAlertManagement? AlertManagement => PluginResolver.GetInternalPlugin(_scheduleScanPluginHelper.PluginAgent, typeof(IAlertManagement)) as IAlertManagement;

        #endregion

        #region Public methods
        /// <summary>
        /// To access the Central Data store
        /// </summary>
        public ICentralDataStore? CentralDataStore =>PluginResolver.GetInternalPlugin(_scheduleScanPluginHelper.PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore;
        #endregion

        #region Constructor
        /// <summary>
        /// Do the common validations for the methods and fetch the backend methods
        /// </summary>
        /// <param name="messageTracker"></param>
        /// <param name="messageRouter"></param>
        /// <param name="hardwareDiagsHelper"></param>
        public HardwareDiagsApi(IMessageTracker messageTracker, IMessageRouterManager messageRouter, IDiagsHelper hardwareDiagsHelper,
        IPluginResolver pluginResolver, IHardwareScheduleScanProcessor hardwareScheduleScanProcessor, IScheduleScanPluginHelper scheduleScanPluginHelper)
            : base(messageRouter)
        {
            MessageTracker = messageTracker;
            HardwareDiagsHelper = hardwareDiagsHelper;
            PluginResolver = pluginResolver;
            HardwareScheduleScanProcessor = hardwareScheduleScanProcessor;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
        }
    #endregion

    #region Handler Methods

    /// <summary>
    /// This function will be called when SC application is receiving response from 
    /// SupportAssist service to sent UI request
    /// </summary>
    /// <param name="message"></param>
    public override void Invoke(MessageResponse message)
    {
        // Any response, including an enumeration response, counts as progress and restarts the
        // run-test timeout.
        MessageTracker.ResetProgress(EMessageTrackerkey.RunTestProgress);

        // Enumeration responses and responses carrying error details are fully handled there, so
        // run-test processing is skipped for them.
        if (ProcessEnumerationOnRunTest(message))
            return;

        Logger.Debug("Got response for Hardware Run Test.");

        bool startCollect = false;

        // The default is Failed, so if ProcessErrorFromResponse throws, the finally block still
        // treats the scan as finished and cleans up.
        HardwareDiagsUtility.EHwDiagProceedStatus hwDiagProceedStatus = HardwareDiagsUtility.EHwDiagProceedStatus.Failed; //Set default value, so that if any issue, deduplication can happen

        Logger.Debug($"Ignore log: - written to avoid a sonarqube issue -Default value set for hwDiagProceedStatus as: {hwDiagProceedStatus}");

        // Results are checked and saved only when progress is exactly 100 and the error check
        // reports Success. Partial progress just waits for the next response.
        try
        {
            //Check progress is 100%, if so - we should continue with cleanup and collection else again move on with waiting for responses
            startCollect = message.Progress == 100;

            //ProcessError
            (hwDiagProceedStatus, _, _) = HardwareDiagsHelper.ProcessErrorFromResponse(message, startCollect, ScheduleScanHelper.DiagnosticScanInformation);

            //start with checking faiure and saving test result
            if (hwDiagProceedStatus == HardwareDiagsUtility.EHwDiagProceedStatus.Success && startCollect)
            {
                DiagsRunningInformation? diagsRunningInformation = message.ResponseData as DiagsRunningInformation;

                //Check if any failure
                HardwareDiagsHelper.CheckforHardwareFailure(diagsRunningInformation, CentralDataStore, AlertManagement, _scheduleScanPluginHelper.NotificationManager, ScheduleScanHelper.DiagnosticScanInformation);

                //Save Result
                HardwareDiagsHelper.SaveHardwareTestResult(diagsRunningInformation, CentralDataStore, ScheduleScanHelper.DiagnosticScanInformation);
            };
        }
        catch (Exception ex)
        {
            Logger.Error("Error occurred while processing ProcessRunDiagsProgressMessage " + ex.Message);

            Logger.Debug(ex.StackTrace);

            ScheduleScanHelper.HandleErrorForHardwareScan(PluginResolver, _scheduleScanPluginHelper);

            hwDiagProceedStatus = HardwareDiagsUtility.EHwDiagProceedStatus.Failed;
        }
        finally
        {
            //If either success or failed 
            if (startCollect || hwDiagProceedStatus == HardwareDiagsUtility.EHwDiagProceedStatus.Failed)
            {
                HandlerUtilities.RemoveJobDetailsOnCompletion(message);

                var scanStatus = (hwDiagProceedStatus == HardwareDiagsUtility.EHwDiagProceedStatus.Failed) ?
           EScheduleScanFeedStatus.Error : EScheduleScanFeedStatus.Completed;

                // The scan details are saved before the shared scan information is cleared and
                // before the flush raises ScanCompleteEvent.
                UpdateScheduleScanDetailsInDatabase();
                // The static scan information is cleared before the flush, so later responses do
                // not reuse this run's context.
                ScheduleScanHelper.DiagnosticScanInformation = null;
                //Cleanup the events and also the tracker which ever subscribed
                HardwareScheduleScanProcessor.FlushHardwareScheduleScanData(scanStatus);
            }
        }
    }

        private void UpdateScheduleScanDetailsInDatabase()
        {
            // Only the HardwareScheduleSmartTest entry gets a new modified time. If no entry is
            // found, a list holding null is passed to the save.
            var scheduleScanModel = CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()
                    .Find(x => x.ScanName == EScheduleScanName.HardwareScheduleSmartTest.ToString());
            if (scheduleScanModel != null)
            {
                scheduleScanModel.ModifiedTime = DateTime.Now.ToUnixTimeStamp();
            }
            CentralDataStore.SaveScheduleScanDetailsAsync(new List<Client.DomainModel.ScheduleScan>() { scheduleScanModel }).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This function will be called when we get response for enumeration
        /// </summary>
        /// <param name="message"></param>
        /// <returns>Result</returns>
        private bool ProcessEnumerationOnRunTest(MessageResponse message)
        {
            // Error details on any response end the whole scan with Error before any result is
            // processed.
            if (message.ErrorDetails != null)
            {
                Logger.Error("Error occurred while doing enumeration with error code" + message.ErrorDetails.Code + " and description " + message.ErrorDetails.Description);
                HardwareScheduleScanProcessor.FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);
                ScheduleScanHelper.HandleErrorForHardwareScan(PluginResolver, _scheduleScanPluginHelper);
                return true;
            }
            //check whether there is a system info response in the queue
            if (message.ResponseData is SystemInformation)
            {
                Logger.Debug("Got response for Hardware Run Test - Enumeration");

                // The enumeration is cached only at 100 percent. Any partial enumeration clears
                // the cache so that stale data is not used.
                if(message.Progress == 100)
                {
                    SystemInformation? systeminformation = message.ResponseData as SystemInformation;
                    HardwareDiagsUtility.CachedEnumerationData = new EnumerationData()
                    {
                        systemInformation = systeminformation,
                        DiagCategories = HardwareDiagsHelper.GetFinalEnumerationResult(systeminformation)
                    };
                }
                else
                {
                    HardwareDiagsUtility.CachedEnumerationData = null;
                }
                
                return true;
            }
            return false;
        }
        #endregion
    }
}
