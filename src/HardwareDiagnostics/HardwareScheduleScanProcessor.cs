/*
 * Runs a scheduled hardware diagnostic scan from start to cleanup. PerformHardwareScheduleScan
 * checks that the schedule is enabled and that policy allows the scan, then resolves the
 * diagnostics plugin and hands off to RunDiagnostic. RunDiagnostic builds and sends the run-test
 * request, subscribes to progress events and arms a tracker timeout. Progress events that belong
 * to the schedule scan are forwarded to the message router. FlushHardwareScheduleScanData is the
 * shared exit path for success, error and timeout. State is shared through the static
 * ScheduleScanHelper.DiagnosticScanInformation, ScheduleScanConstants.SessionId and the cached
 * _hardwareDiagnostics field.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics
{
    /// <summary>
    /// Serves both as the scan processor and as an IScheduleScanEvent source. ScanCompleteEvent is
    /// raised only from FlushHardwareScheduleScanData.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class HardwareScheduleScanProcessor : IHardwareScheduleScanProcessor, IScheduleScanEvent
    {
        #region Private Variable declaration
        /// <summary>
        /// logger variable declaration
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(HardwareScheduleScanProcessor));

        /// <summary>
        /// To access the hardware diagnostics plugin
        /// </summary>
        private IHardwareDiagnostics? _hardwareDiagnostics;

        /// <summary>
        /// variable for message tracker
        /// </summary>
        private readonly IMessageTracker _messageTracker;

        /// <summary>
        /// variable for service resolver
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// variable for message router
        /// </summary>
        private readonly IMessageRouterManager _messageRouter;

        /// <summary>
        /// variable for hardware diagnostics helper
        /// </summary>
        private readonly IDiagsHelper _hardwareDiagsHelper;

        /// <summary>
        /// variable for schedule scan plugin helper
        /// </summary>
        private readonly IScheduleScanPluginHelper _scheduleScanPluginHelper;
        /// <summary>
        /// Used during cleanup, both to check whether the diagnostic agent is available and to
        /// unload it.
        /// </summary>
        private readonly ITerminateAgents TerminateAgents;

        /// <summary>
        /// variable for schedule scan processor
        /// </summary>
        private readonly IScheduleScanProcessor _scheduleScanProcessor;
        #endregion

        #region Public Properties
        /// <summary>
        /// To access the Policy Manager
        /// </summary>
        public IPolicyManager? PolicyManager => _pluginResolver.GetInternalPlugin(_scheduleScanPluginHelper.PluginAgent, typeof(IPolicyManager)) as IPolicyManager;
        #endregion

        #region Events
        /// <summary>
        /// Raised at the end of every flush with the Hardware tile and the status passed to the
        /// flush. The null-conditional call means having no subscriber is fine.
        /// </summary>
        public event EventHandler<ScanStatusEventArgs> ScanCompleteEvent;
        #endregion

        #region Constructor
        /// <summary>
        /// HardwareScheduleScanProcessor constructor
        /// </summary>
        /// <param name="messageTracker"></param>
        /// <param name="hardwareDiagsHelper"></param>
        /// <param name="pluginResolver"></param> 
        /// <param name="messageRouter"></param>
        /// <param name="scheduleScanPluginHelper"></param>
        public HardwareScheduleScanProcessor(IMessageTracker messageTracker, IDiagsHelper hardwareDiagsHelper, IPluginResolver pluginResolver, IMessageRouterManager messageRouter, IScheduleScanPluginHelper scheduleScanPluginHelper, ITerminateAgents terminateAgents, IScheduleScanProcessor scheduleScanProcessor)
        {
            _messageTracker = messageTracker;
            _pluginResolver = pluginResolver;
            _messageRouter = messageRouter;
            _hardwareDiagsHelper = hardwareDiagsHelper;
            _scheduleScanPluginHelper = scheduleScanPluginHelper;
            TerminateAgents = terminateAgents;
            _scheduleScanProcessor = scheduleScanProcessor;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// For initiating the schedule scan process
        /// </summary>
        public void PerformHardwareScheduleScan()
        {
            // The Started feed entry is written before any check, so a disabled or policy-blocked
            // run still records Started followed by the Error entry from the flush.
            ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.Hardware, EScheduleScanFeedStatus.Started, _scheduleScanPluginHelper.CentralDataStore);

            var isHardwareSmartTestScanEnabled = _scheduleScanProcessor
                .IsScheduleScanEnabled(EScheduleScanName.HardwareScheduleSmartTest);

            // When the schedule is disabled the method returns before the last-run time update at
            // the end.
            if (!isHardwareSmartTestScanEnabled)
            {
                _logger.Info("Hardware schedule scan is not enabled. So unable to initiate the scheduled scan process.");

                FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);

                return;
            }

            ScheduleScanConstants.SessionId = CreateGuid.GenerateSessionId();

            //Checking feature availability
            var isScanAvailable = PolicyManager.GetFeatureStateAsync(EFeatureName.HardwareScan, ELaunchContext.Internal, null).ConfigureAwait(false).GetAwaiter().GetResult();
            // PolicyManager is resolved again on each access through its property. The async
            // policy call is blocked on synchronously.
            if (!isScanAvailable)
            {
                _logger.Info("Not running Hardware scan as its not available as per policy");
                FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);
                return;
            }

            ScheduleScanConstants.SessionId = CreateGuid.GenerateSessionId();

            // Cached in the field so that RunDiagnostic can use the plugin without resolving it
            // again.
            _hardwareDiagnostics = _pluginResolver.GetExternalPlugin(_scheduleScanPluginHelper.PluginAgent, typeof(IHardwareDiagnostics), EServiceType.DiagnosticService) as IHardwareDiagnostics;

            // When no plugin is resolved, an Error feed entry is written here and the flush writes
            // a second one.
            if (_hardwareDiagnostics != null)
                RunDiagnostic();
            else
            {
                ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.Hardware, EScheduleScanFeedStatus.Error, _scheduleScanPluginHelper.CentralDataStore);
                _logger.Error($"Couldn't able to get _hardwareDiagnostics or centralDataStore Plugin");
                ScheduleScanHelper.HandleErrorForHardwareScan(_pluginResolver, _scheduleScanPluginHelper);
                FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);
            }

            // Reached both after starting the test and after a failed plugin lookup, but not after
            // either early return.
            _scheduleScanPluginHelper.UpdateScheduleScanLastRunTime(EScheduleScanName.HardwareScheduleSmartTest);
        }

        /// <summary>
        /// This function will do final cleanup after successful/Failure completion of schedule scan
        /// </summary>
        public void FlushHardwareScheduleScanData(EScheduleScanFeedStatus scanFeedStatus)
        {
            // Every exit path records its final feed status here, whether Completed or Error.
            ScheduleScanHelper.GenerateScheduleScanClickFeedData(EUiTileName.Hardware, scanFeedStatus, _scheduleScanPluginHelper.CentralDataStore);

            // Unregistering RunTestProgress stops the timeout callback from firing after the scan
            // has already finished.
            _messageTracker.UnRegister(EMessageTrackerkey.JobDetails);
            _messageTracker.UnRegister(EMessageTrackerkey.RunTestProgress);

            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.HardwareSmartTest, EScanSource.ScheduleScan);

            // The plugin is resolved again instead of reusing the cached field. Unsubscribing
            // happens only when the agent is still available.
            if (TerminateAgents.IsAgentAvailableForRequestedSource(_scheduleScanPluginHelper.PluginAgent, EServiceType.DiagnosticService, typeof(IHardwareDiagnostics)))
            {
                _hardwareDiagnostics = _pluginResolver.GetExternalPlugin(_scheduleScanPluginHelper.PluginAgent,
                        typeof(IHardwareDiagnostics), EServiceType.DiagnosticService) as IHardwareDiagnostics;
                if (_hardwareDiagnostics != null)
                {
                    _hardwareDiagnostics.OnProgressChanged -= OnProgressChangeEvent;
                }
            }

            // Unloading comes after the unsubscribe so that the handler is detached before the
            // sub-agents are terminated.
            TerminateAgents.UnLoadPluginsAndTerminateSubAgents(_scheduleScanPluginHelper.PluginAgent, EServiceType.DiagnosticService, 1);

            _logger.Info($"Hardware scan done with {scanFeedStatus}");
            ScanCompleteEvent?.Invoke(this, new ScanStatusEventArgs() { ScanName = EUiTileName.Hardware, FeedStatus = scanFeedStatus });
        }

        /// <summary>
        /// This function will be called when the hardware diagnostics plugin reports progress.
        /// </summary>
        /// <param name="response"></param>
        public void OnProgressChangeEvent(object sender, MessageResponse response)
        {
            //No response data or RequestDetails is null and RequestDetails count is 0
            if (response == null || response.RequestDetails == null || response.RequestDetails.Count == 0)
            {
                // A response without request details cannot be matched to a scan, so the whole
                // scan is ended with Error.
                _logger.Error("Diagnostic response is null or RequestId is null or empty, hence dropping the command");
                // This error object is only used for the debug log that follows. It is never sent
                // anywhere.
                ErrorDetails errorDetails = new ErrorDetails()
                {
                    Code = -1,
                    Description = "Diagnostic response is null or RequestId is null or empty, hence dropping the command"
                };
                //To cleanup all the tracs, requests and responses
                FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);
                _logger.Debug(_hardwareDiagsHelper.ToString());
                _logger.Debug(errorDetails.Description);
                return;
            }

            // Checking whether the request is from the schedule scan or not.
            var scheduleScanRequest = response.RequestDetails.FirstOrDefault(x => x.ScanSource == ScheduleScanConstants.ScanSource);
            // Responses that carry no schedule-scan source are dropped without any cleanup, and
            // the scan keeps waiting.
            if (scheduleScanRequest == null)
                return;

            // Passes the response along with the job that RunDiagnostic registered through
            // AddJobDetails. Completion, result saving and the final flush are then handled by the
            // response handler, such as HardwareDiagsApi.Invoke.
            _messageRouter.ProcessInternalResponse(response, HandlerUtilities.GetJobDetailsInProgress());
        }
        #endregion

        #region Private method
        /// <summary>
        /// For running diagnostics
        /// </summary>
        private void RunDiagnostic()
        {
            // This static object is read by HardwareDiagsApi.Invoke while it processes errors and
            // results, and that method sets it back to null once the run ends.
            ScheduleScanHelper.DiagnosticScanInformation = new DiagnosticScanInformation()
            {
                ScanSource = ScheduleScanConstants.ScanSource,
                LaunchContext = ELaunchContext.HomeScreen
            };
            ScheduleScanHelper.DiagnosticScanInformation.DiagnosticFlowType = EDiagnosticFlowType.Default;

            //Since everytimes it will be needed - so, not depending on Cache
            string? language = _scheduleScanPluginHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DiagnosticLanguage).ConfigureAwait(false).GetAwaiter().GetResult();
            // A new id for each run. The same id serves as the request id and as the job id
            // registered below.
            string requestId = Guid.NewGuid().ToString();

            // The request has exactly one selected-device entry, with an empty DeviceId and the
            // script names that policy returns for the "Scheduled" type.
            var runTestRequest = new RunTestRequest()
            {
                RequestDetails = new RequestDetails() { RequestId = requestId, ScanSource = ScheduleScanConstants.ScanSource, LaunchContext = ELaunchContext.HomeScreen },
                Language = language,
                SelectedDevices = new List<SelectedDeviceInfo>()
            };

            //Pass Hardware Scripts which is of 'Scheduled' type from SelectedDeviceInfo List
            runTestRequest.SelectedDevices.Add(new SelectedDeviceInfo() { ScriptFileName = PolicyManager.GetHwDiagnosticScriptsAsync("Scheduled").ConfigureAwait(false).GetAwaiter().GetResult(), DeviceId = string.Empty });

            //Hardware Local Request
            HandlerUtilities.AddJobDetails(runTestRequest.RequestDetails.RequestId, EApiMessageId.HwRunTest);

            // Removing the handler before adding it keeps exactly one subscription, even if an
            // earlier run left the handler attached.
            _hardwareDiagnostics.OnProgressChanged -= OnProgressChangeEvent;
            _hardwareDiagnostics.OnProgressChanged += OnProgressChangeEvent;
            // The timeout is registered before the test starts so that a run which never reports
            // progress still ends through RunTestTimeoutResponse.
            _messageTracker.Register(EMessageTrackerkey.RunTestProgress, RunTestTimeoutResponse, 1320);

            // Not awaited. Results come back only through OnProgressChanged.
            _hardwareDiagnostics.RunTestAsync(runTestRequest);
        }

        /// <summary>
        /// This function will be called when we not get response within timeout for enumeration or run test
        /// </summary>
        private void RunTestTimeoutResponse()
        {
            // Called by the message tracker when the RunTestProgress registration expires before
            // the run ends.
            _logger.Error("Hardware scan progress timeout occurred");
            ErrorDetails errorDetails = new ErrorDetails()
            {
                Code = -1,
                Description = "Hardware Diagnostics Timeout occurred"
            };
            _logger.Debug(errorDetails.Description);
            // Error handling runs first, and then the flush unregisters the trackers, unloads the
            // agent and raises ScanCompleteEvent with Error.
            ScheduleScanHelper.HandleErrorForHardwareScan(_pluginResolver, _scheduleScanPluginHelper);
            FlushHardwareScheduleScanData(EScheduleScanFeedStatus.Error);
        }
        #endregion
    }
}
