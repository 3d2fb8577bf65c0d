/*
 * Runs the software diagnostics part of a schedule scan as a sequence of items. It first builds an
 * ordered list of request ids that are both enabled and entitled. It then starts the first item
 * through the SRE diagnostics plugin and moves to the next each time the plugin's progress event
 * reports a finished item or the message tracker's timeout callback fires. The shared counter
 * indexes the current item and is read by the progress handler, the timeout callback and
 * ResetState. Completion, cancellation, plugin-reported errors and timeouts all end in ResetState,
 * which unhooks the handler, drops the timeout, clears the scheduler app state, optionally unloads
 * external plugins and raises ScanCompleteEvent.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System.Collections.Generic;
namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Handler
{
    /// <seealso cref="Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces.ISoftwareDiagsScheduleScanProcessor" />
    internal sealed class SoftwareDiagsScheduleScanProcessor : ISoftwareDiagsScheduleScanProcessor, IScheduleScanEvent
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareDiagsScheduleScanProcessor));

        #region Private Fields

        /// <summary>
        /// Rebuilt at the start of each run and indexed by counter; the order of the list is the
        /// order in which scans are launched.
        /// </summary>
        private readonly List<EApiMessageId> messageIdList = new List<EApiMessageId>();

        /// <summary>
        /// Holds the timeout registration under ScheduleScanTimeOutMessageTrackerKey for the
        /// duration of a run.
        /// </summary>
        private readonly IMessageTracker _messageTracker;

        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;

        private readonly IPluginResolver _pluginResolver;

        private readonly ITerminateAgents _terminateAgents;

        /// <summary>
        /// Injected consumer or commercial processor; it decides enablement and performs the upload
        /// after the last item.
        /// </summary>
        private readonly IScheduleScanProcessor _scheduleScanProcessor;

        /// <summary>
        /// Index of the item currently running; it is incremented after each finished or timed-out
        /// item and set back to 0 by ResetState.
        /// </summary>
        private int counter = 0;

        /// <summary>
        /// Created only after the last item completes; its Elapsed handler performs the final
        /// reset.
        /// </summary>
        private System.Timers.Timer timer = null;
        /// <summary>
        /// Gets the Sre Diagnostics plugin.
        /// </summary>
        public ISreDiagnostics SreDiagnostics
        {
            get
            {
                // Resolved through the plugin resolver on every access rather than cached, so
                // subscribing, launching scans and unsubscribing each call GetExternalPlugin.
                return _pluginResolver.GetExternalPlugin(this._scheduleScanPluginHelper.PluginAgent, typeof(ISreDiagnostics), EServiceType.External) as ISreDiagnostics;
            }
        }

        /// <summary>
        /// Schedule scan event handler
        /// </summary>
        public event System.EventHandler<ScanStatusEventArgs> ScanCompleteEvent;

        /// <summary>
        /// Gets the PolicyManager plugin.
        /// </summary>
        public IPolicyManager PolicyManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(this._scheduleScanPluginHelper.PluginAgent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareDiagsScheduleScanProcessor" /> class.
        /// </summary>
        /// <param name="messageTracker">The message tracker.</param>
        /// <param name="scheduleScanPluginHelper">The schedule scan plugin helper.</param>
        /// <param name="pluginResolver">The plugin resolver.</param>
        /// <param name="terminateAgents">The terminate agents.</param>
        /// <param name="scheduleScanProcessor">The schedule scan processor</param>
        public SoftwareDiagsScheduleScanProcessor(IMessageTracker messageTracker, IScheduleScanPluginHelper scheduleScanPluginHelper,
            IPluginResolver pluginResolver, ITerminateAgents terminateAgents, IScheduleScanProcessor scheduleScanProcessor)
        {
            _messageTracker = messageTracker;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            _pluginResolver = pluginResolver;
            _terminateAgents = terminateAgents;
            _scheduleScanProcessor = scheduleScanProcessor;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Performs the schedule scan after the threshold time for software diags.
        /// </summary>
        public void PerformSoftwareScheduleScan() 
        {          
            try
            {
                // Must run first, because it fills messageIdList, and both the empty check and all
                // later indexing depend on it.
                PopulateSreScanItemsByPreferences();

                if (messageIdList.Count == 0)
                {
                    logger.Info("Message Id List is empty, not proceeding with software schedule scan");
                    // With nothing to run, the scheduler app state is cleared and completion is
                    // reported with tile None, without subscribing to progress, registering a
                    // timeout or unloading plugins.
                    _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.Scan, EScanSource.Scheduler).GetAsyncResult(false);
                    this.ScanCompleteEvent?.Invoke(this, new ScanStatusEventArgs()
                    {
                        ScanName = EUiTileName.None,
                        FeedStatus = EScheduleScanFeedStatus.Completed
                    });
                    return;
                }

                // One session id per run is stored in the shared constant; each launched request
                // still gets its own TriggerSourceSessionId.
                ScheduleScanConstants.SessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.ScanSession);

                // Asked with the default Undefined id, so the commercial processor answers with
                // the OR of its three preferences, while the consumer one checks the stored
                // SoftwareDiags record.
                if (_scheduleScanProcessor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags))
                {
                    logger.Info("Schedule scan process initiated for the software diags");

                    // Subscribed before the first launch, so progress messages for the first item
                    // reach the handler; ResetState removes the subscription.
                    this.SreDiagnostics.ProgressEvent += SreDiagnostics_ProgressEvent;

                    // Registers ScheduleScanTimeoutResponse with the value 900 under the timeout
                    // key; that callback marks a stalled item as failed and moves past it.
                    _messageTracker.Register(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey, this.ScheduleScanTimeoutResponse,
                                   900);

                    // Only the first item is started here; later items are started from the
                    // progress handler or the timeout callback.
                    InitiateScanBasedOnMesssageId(messageIdList[0]);

                    // The last run time is recorded once the first scan is launched, not when the
                    // sequence finishes.
                    _scheduleScanPluginHelper.UpdateScheduleScanLastRunTime(EScheduleScanName.SoftwareDiags);
                }
                else
                {
                    // ResetState here still raises ScanCompleteEvent and unloads external plugins,
                    // even though no scan was launched.
                    ResetState();
                    logger.Error("The auto-scan option is not enabled for the software schedule scan. So, unable to initiate the scheduled scan process.");
                }
            }
            catch (System.Exception exception)
            {
                // Passes no message id, unlike the timeout path, which passes the current item.
                ScheduleScanHelper.HandleErrorForSoftwareScans(_pluginResolver, _scheduleScanPluginHelper);
                logger.Error("An internal error occurred while initiating the software schedule scan process: " + exception.Message);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Responsible for catching up the progress event for the sre diagnostic plugin
        /// </summary>
        private void SreDiagnostics_ProgressEvent(object sender, MessageResponse e)
        {
            logger.Info("Message received from the software diags plugin..");

            try
            {
                // If ResponseData is not SreResponseData, sreData is null and reading
                // IsRedirectRequired throws; that lands in the catch below and is handled as an
                // error for the current item.
                var sreData = e.ResponseData as SreResponseData;

                // A plugin error aborts the whole run instead of moving to the next item, unlike a
                // timeout.
                if (e.ErrorDetails != null)
                {
                    logger.Info("An error message received from the SRE plugin. So, aborting the software schedule scan process");
                    ScheduleScanHelper.GenerateScheduleScanClickFeedData(GetTileNameBasedOnMessageId(messageIdList[counter]), EScheduleScanFeedStatus.Error, _scheduleScanPluginHelper.CentralDataStore);
                    ScheduleScanHelper.HandleErrorForSoftwareScans(_pluginResolver, _scheduleScanPluginHelper);
                    ResetState();
                }
                else
                {
                    // Called for every non-error message, intermediate progress included, before
                    // checking whether the item finished.
                    _messageTracker.ResetProgress(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey);

                    // IsRedirectRequired is what marks the current item as finished; messages
                    // without it only reset the tracker progress.
                    if (sreData.IsRedirectRequired)
                    {
                        logger.Info($"Schedule scan process completed for the message id: {messageIdList[counter]}");
                        ScheduleScanHelper.GenerateScheduleScanClickFeedData(GetTileNameBasedOnMessageId(messageIdList[counter]), EScheduleScanFeedStatus.Completed, _scheduleScanPluginHelper.CentralDataStore);

                        // Blocks the event thread for two seconds before the counter moves on.
                        System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(2));
                        counter++;
                        // Checked after the counter advances, and resets without unloading
                        // external plugins; for example, a cancel reported on item 1 of 3 launches
                        // neither item 2 nor item 3.
                        if (sreData.IsScanCancelled)
                        {
                            logger.Info("Software schedule scan got canceled");
                            ResetState(false);
                        }
                        else if (counter < messageIdList.Count)
                        {
                            // Starts the next item without registering the timeout again; the
                            // registration made at start stays in place.
                            InitiateScanBasedOnMesssageId(messageIdList[counter]);
                        }
                        else
                        {
                            logger.Info("Schedule scan process completed for all the software scan items");

                            // Receives the full list whatever each item's outcome was; the
                            // consumer processor uploads only if a scheduler result completed, and
                            // the commercial one does nothing.
                            _scheduleScanProcessor.UploadCollectionAfterSoftwareScheduleScan(messageIdList);

                            // The interval is 10000 ms, so the final reset comes ten seconds after
                            // the last item, and the timeout registration stays until then.
                            timer = new System.Timers.Timer(10000);
                            timer.Start();
                            timer.Elapsed += Timer_Elapsed;
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                logger.Error("An internal error occurred while processing message from the software diags plugin: " + exception.Message);
                // Reports the item at the current counter as failed, then aborts the whole run
                // with plugin unloading.
                ScheduleScanHelper.GenerateScheduleScanClickFeedData(GetTileNameBasedOnMessageId(messageIdList[counter]), EScheduleScanFeedStatus.Error, _scheduleScanPluginHelper.CentralDataStore);
                ScheduleScanHelper.HandleErrorForSoftwareScans(_pluginResolver, _scheduleScanPluginHelper);
                ResetState();
            }
        }

        /// <summary>
        /// Timers the elapsed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped before ResetState disposes it, so the reset is not repeated on a later
            // interval.
            timer.Stop();
            this.ResetState();
        }

        /// <summary>
        /// Populates the SRE scan items by preferences.
        /// </summary>
        private void PopulateSreScanItemsByPreferences()
        {
            // Cleared first because the list is a field reused across runs on the same instance.
            messageIdList.Clear();
            // Fixed launch order: boost performance, then network optimization, then security
            // scan.
            var messageIdListOrder = new List<EApiMessageId>()
            {
                EApiMessageId.BoostPerformanceRequest,
                EApiMessageId.NetworkOptimizationRequest,
                EApiMessageId.SecurityScanRequest
            };

            messageIdListOrder.ForEach(messageId =>
                {
                    var isFeatureEntitled = false;
                    // Each id is checked against the injected processor; the consumer processor
                    // ignores the id, so all three ids get the same answer there.
                    var isScanEnabled = _scheduleScanProcessor.IsScheduleScanEnabled(EScheduleScanName.SoftwareDiags, messageId);
                    logger.Info($"for {messageId} preference value is {isScanEnabled}");

                    if (isScanEnabled)
                    {
                        switch (messageId)
                        {
                            case EApiMessageId.NetworkOptimizationRequest:
                                // The list passed holds isScanEnabled, which is always true inside
                                // this branch.
                                isFeatureEntitled = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.OptimizeNetwork, ELaunchContext.ScheduleScan, new List<object>() { isScanEnabled }).GetAsyncResult(false);
                                break;
                            case EApiMessageId.BoostPerformanceRequest:
                                isFeatureEntitled = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.BoostPerformance, ELaunchContext.ScheduleScan, new List<object>() { isScanEnabled }).GetAsyncResult(false);
                                break;
                            case EApiMessageId.SecurityScanRequest:
                                isFeatureEntitled = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.VirusScan, ELaunchContext.ScheduleScan, new List<object>() { isScanEnabled }).GetAsyncResult(false);
                                break;
                        }

                        logger.Info($"Feature entitlement for {messageId} is {isFeatureEntitled}");
                    }

                    // Stays false when the scan is disabled, so disabled ids are never added; for
                    // example, with BoostPerformanceRequest and SecurityScanRequest enabled but
                    // only the virus scan entitled, the list becomes [SecurityScanRequest].
                    if (isFeatureEntitled)
                    {
                        messageIdList.Add(messageId);
                    }
                });
        }

        /// <summary>
        /// Responsible for initiating scan based on message id
        /// </summary>
        private void InitiateScanBasedOnMesssageId(EApiMessageId messageId)
        {
            logger.Info($"Schedule scan process started for the message id: {messageId}");

            // A fresh GUID per item serves as both the job id recorded through HandlerUtilities
            // and the request id sent to the plugin.
            string uniqueJobId = System.Guid.NewGuid().ToString();

            HandlerUtilities.AddJobDetails(uniqueJobId, messageId);

            SoftwareScanRequest request = new SoftwareScanRequest()
            {
                RequestDetails = new RequestDetails()
                {
                    RequestId = uniqueJobId,
                    ScanSource = EScanSource.Scheduler,
                    LaunchContext = ELaunchContext.ScheduleScan
                },

                ScanID = messageId.ToString(),

                Chatbot = false,
                TriggerSourceSessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.ScanSession)
            };

            // Only these three ids launch a scan and emit a Started feed, and
            // PopulateSreScanItemsByPreferences adds no other ids to the list.
            switch (messageId)
            {
                case EApiMessageId.BoostPerformanceRequest:
                    ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.BoostPerformance, EScheduleScanFeedStatus.Started, _scheduleScanPluginHelper.CentralDataStore);
                    // The call's result is not awaited here; the item's end is detected only
                    // through ProgressEvent.
                    this.SreDiagnostics.RunBoostPerformanceScanAsync(request);
                    break;
                case EApiMessageId.NetworkOptimizationRequest:
                    ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.OptimizeNetwork, EScheduleScanFeedStatus.Started, _scheduleScanPluginHelper.CentralDataStore);
                    this.SreDiagnostics.RunNetworkOptimizationScanAsync(request);
                    break;
                case EApiMessageId.SecurityScanRequest:
                    ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.RemoveVirus, EScheduleScanFeedStatus.Started, _scheduleScanPluginHelper.CentralDataStore);
                    this.SreDiagnostics.RunSecurityScanAsync(request);
                    break;
            }
        }

        /// <summary>
        /// Schedule scan timeout response
        /// </summary>
        private void ScheduleScanTimeoutResponse()
        {
            try
            {
                // Runs when the tracker times out on the current item, which is then marked failed
                // and skipped rather than ending the run.
                logger.Error($"Schedule scan progress timeout error occurred : {messageIdList[counter]}");
                // Unlike the other error paths, passes the current message id.
                ScheduleScanHelper.HandleErrorForSoftwareScans(_pluginResolver, _scheduleScanPluginHelper, messageIdList[counter]);
                ScheduleScanHelper.GenerateScheduleScanClickFeedData(GetTileNameBasedOnMessageId(messageIdList[counter]), EScheduleScanFeedStatus.Error, _scheduleScanPluginHelper.CentralDataStore);
                counter++;

                if (counter < messageIdList.Count)
                {
                    InitiateScanBasedOnMesssageId(messageIdList[counter]);
                    // Registers the timeout again after moving to the next item.
                    _messageTracker.Register(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey, this.ScheduleScanTimeoutResponse,
                                   900);
                }
                else
                {
                    // After the last item times out, no upload is attempted; the run is reset
                    // straight away.
                    ResetState();
                }
            }
            catch (System.Exception exception)
            {
                // On an error the run is reset, as after the last item.
                logger.Error("Error occurred while processing the schedule scan timeout flow: " + exception.Message);
                ResetState();
            }
        }

        /// <summary>
        /// Gets the scan name based on message id
        /// </summary>
        private static EUiTileName GetTileNameBasedOnMessageId(EApiMessageId messageId)
        {
            // Any id outside the three cases maps to None; the tile is used for feed data and for
            // completion events.
            EUiTileName uiTileName = EUiTileName.None;

            switch (messageId)
            {
                case EApiMessageId.NetworkOptimizationRequest:
                    uiTileName = EUiTileName.OptimizeNetwork; break;
                case EApiMessageId.SecurityScanRequest:
                    uiTileName = EUiTileName.RemoveVirus; break;
                case EApiMessageId.BoostPerformanceRequest:
                    uiTileName = EUiTileName.BoostPerformance; break;
            }
            return uiTileName;
        }

        /// <summary>
        /// Resets the state of the software diags schedule scan processor object to the default state
        /// </summary>
        private void ResetState(bool isTerminateAgent = true)
        {
            // Set before the event below, so ScanCompleteEvent always carries the first item's
            // tile; for example, with [NetworkOptimizationRequest, SecurityScanRequest] it reports
            // OptimizeNetwork.
            counter = 0;
            // Null-conditional because the timer exists only after a run has reached its last
            // item.
            timer?.Dispose();
            this.SreDiagnostics.ProgressEvent -= SreDiagnostics_ProgressEvent;
            // Drops the timeout registration made at the start of the run or by the timeout
            // callback.
            _messageTracker.UnRegister(EMessageTrackerkey.ScheduleScanTimeOutMessageTrackerKey);
            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.Scan,
                EScanSource.Scheduler).ConfigureAwait(false).GetAwaiter().GetResult();
            // Skipped when a cancellation resets the run; otherwise external plugins are unloaded
            // through ITerminateAgents.
            if (isTerminateAgent == true)
            {
                _terminateAgents.UnLoadPluginsAndTerminateSubAgents(this._scheduleScanPluginHelper.PluginAgent,
                    EServiceType.External, 1);
            }
            this.ScanCompleteEvent?.Invoke(this, new ScanStatusEventArgs()
            {
                ScanName = GetTileNameBasedOnMessageId(messageIdList[counter]),
                FeedStatus = EScheduleScanFeedStatus.Completed
            });
        }
        #endregion
    }
}
