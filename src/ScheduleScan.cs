/*
 * Runs scheduled scans as a framework plugin: it wires scheduler events to scan handlers, stores
 * default schedule settings, and reacts to user and site-configuration changes by registering or
 * removing scheduler jobs. OnStartPlugin queues InitializePlugin on the thread pool, and
 * InitializePlugin resolves the helpers from the dependency resolver and then subscribes handlers,
 * so every other method depends on that step having finished. The handlers come in two sets:
 * per-type handlers attached by SubscribeScheduleScanEvents when the feature policy is on, and
 * time-range handlers attached by SubscribeScheduleScanEventWithTimeRange when settings come from
 * a site configuration. UnSubscribeForEvents detaches both sets. Plugin state and the static agent
 * are shared through one static lock.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// Schedule scan plugin class
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Plugin(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDesc)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(IScheduleScan))]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{73bc2b08-24b1-4c6b-b4fc-2fe2d110ae84}", Version = "1.0")]

    public class ScheduleScan : IScheduleScan
    {
        #region Private Member Variables

        /// <summary>
        /// Logger shared by every method in the class, tagged with this type.
        /// </summary>
        private readonly ILogger logger = LogManager.GetLogger(typeof(ScheduleScan));

        /// <summary>
        /// The name, version, id and description constants feed both the plugin attributes and
        /// GetAgentPluginInfo, so a change here changes both.
        /// </summary>
        private const string PluginName = "ScheduleScan";
        private const string PluginVersion = "1.0";
        private const string PluginId = "{0111557f-979c-461d-aad5-324393d2be06}";
        private const string PluginDesc = "ScheduleScan Plugin";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://torritix.com";
        private const string PublisherSupport = "SupportAssist Client";
        /// <summary>
        /// Static, so every instance shares this lock; it guards the agent assignment, the plugin
        /// state and the whole of InitializePlugin.
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// Backing field for PluginState; read and written only inside the lock.
        /// </summary>
        private EPluginExecutionState _pluginState;
        /// <summary>
        /// This helper and the four fields below stay null until InitializePlugin resolves them
        /// from the dependency container.
        /// </summary>
        private IScheduleScanPluginHelper _scheduleScanPluginHelper = null;
        private ITriggerScheduleScanHelper _triggerScheduleScanHelper = null;
        private IDriverScanInstallProcessor _driverScanInstallProcessor = null;
        private IMandatoryScheduleScan _mandatoryScheduleScan = null;
        private IRunAllScheduleScan _runAllScheduleScan = null;

        #endregion Private Member Variables

        #region Public Properties

        /// <summary>
        /// Static and set by the constructor; all event registration and unregistration in this
        /// class goes through this agent.
        /// </summary>
        public static IAgent ScheduleScanAgent { get; set; }

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// Only stores the agent and marks the plugin UnInitialized; the dependencies are resolved
        /// later, in InitializePlugin.
        /// </summary>
        public ScheduleScan(IAgent agent)
        {
            // Takes the shared static lock because the agent is static and a second instance would
            // overwrite it.
            lock (_syncObject)
            {
                ScheduleScanAgent = agent;
                PluginState = EPluginExecutionState.UnInitialized;
            }
        }
        #endregion Constructor

        #region IAgentPlugin implementation
        /// <summary>
        /// State moves UnInitialized to Initialized in InitializePlugin and back to UnInitialized
        /// on a failed start or on OnStopPlugin.
        /// </summary>
        public EPluginExecutionState PluginState
        {
            get
            {
                // The lock makes the read agree with writes from the background initialization
                // thread.
                lock (_syncObject)
                {
                    return _pluginState;
                }
            }
            set
            {
                lock (_syncObject)
                {
                    _pluginState = value;
                }
            }
        }
        /// <summary>
        /// Framework calls this interface method to know about the basic plugin information
        /// </summary>
        /// <returns>Returns AgentPluginInfo object</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // PluginApiVersion reuses PluginVersion, and PluginState is the current state captured
            // as text when the call runs.
            return new AgentPluginInfo()
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true,
                PluginState = this.PluginState.ToString()
            };
        }

        #endregion IAgentPlugin Interface implementation

        #region IFrameworkPlugin Interface implementation

        /// <summary>
        /// Returns before initialization finishes, so PluginState becomes Initialized only later,
        /// at the end of InitializePlugin.
        /// </summary>
        public void OnStartPlugin()
        {
            this.logger.Info("Initializing schedule scan plugin..");
            // The task is not awaited; InitializePlugin catches its own exceptions and records a
            // failed start as UnInitialized.
            Task.Run(() => InitializePlugin());
        }

        /// <summary>
        /// Detaches both handler sets and the catalog handler before marking the plugin
        /// UnInitialized.
        /// </summary>
        public void OnStopPlugin()
        {
            this.UnSubscribeForEvents();
            this.PluginState = EPluginExecutionState.UnInitialized;
            this.logger.Info($"Plugin stopped: {EServiceType.SupportAssistSchedScan}");
        }

        #endregion

        #region IServicePlugin Interface implementation

        /// <summary>
        /// Always reports SupportAssistSchedScan; the value comes back through a thread-pool task.
        /// </summary>
        public Task<EServiceType> GetServiceTypeAsync()
        {
            return Task.Run(() =>
            {
                return EServiceType.SupportAssistSchedScan;
            });
        }

        /// <summary>
        /// Only writes a log line; the message itself is not read.
        /// </summary>
        public Task NotifyAsync(BaseCommand eventMessage)
        {
            return Task.Run(() =>
            {
                this.logger.Info($"Response message from the plugin");
            });
        }

        /// <summary>
        /// Same as the BaseCommand overload: it logs and ignores the message content.
        /// </summary>
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            return Task.Run(() =>
            {
                this.logger.Info($"Response message from the plugin");
            });
        }

        /// <summary>
        /// Passes the notification straight to the trigger helper and returns an already-completed
        /// task, so the work runs before this method returns.
        /// </summary>
        public Task TriggerScheduleScanAsync(ENotificationName notificationName)
        {
            _triggerScheduleScanHelper.RunScanBasedOnNotificationAction(notificationName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles a user postponing a job: it schedules a new run, bumps that job's skip count and
        /// clears the current app state for the matching operation.
        /// </summary>
        public Task RunLaterScheduleScanAsync(ENotificationName notificationName)
        {
            try
            {
                this.logger.Info($"Run later requested by the user for the {notificationName} job");
                // Any name other than the two listed cases, including the mandatory scan
                // notification, takes the default branch.
                switch (notificationName)
                {
                    case ENotificationName.RunAllScheduleScanNotification:
                        {
                            // Registers a separate RunAllRunLaterTimeEvent job with a
                            // FrequencyTime of 30, while the skip count is kept against
                            // RunAllSchedule.
                            _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = 30 }, EScheduleEventName.RunAllRunLaterTimeEvent);
                            _scheduleScanPluginHelper.UpdateScheduleScanSkipCount(EScheduleEventName.RunAllSchedule);
                            // GetAsyncResult(false) waits for the removal to finish before the
                            // switch leaves this case.
                            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.PerformMandatoryScan, EScanSource.ScheduleScan).GetAsyncResult(false);
                            break;
                        }
                    case ENotificationName.ScheduleScanUpdatesAvailable:
                        {
                            // Updates-available postpones only the scan-for-updates operation, so
                            // it re-registers a one-time job rather than a recurring one.
                            _scheduleScanPluginHelper.ReregisterOnetimeWithScheduler(EOperationType.ScanForUpdates);

                            // Register for the scan after hardware install event
                            _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterHardwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);

                            // Update skip count
                            _scheduleScanPluginHelper.UpdateScheduleScanSkipCount(EScheduleEventName.HardwareSchedule);
                            // Clears the ScanForUpdates app state, matching the operation that was
                            // re-registered above.
                            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.ScanForUpdates, EScanSource.ScheduleScan).GetAsyncResult(false);
                            break;
                        }
                    default:
                        {
                            // Reuses the MandatorySchedule event name with a FrequencyTime of 30,
                            // so the next mandatory run is rescheduled on the same event.
                            _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = 30 }, EScheduleEventName.MandatorySchedule);
                            _scheduleScanPluginHelper.UpdateScheduleScanSkipCount(EScheduleEventName.MandatorySchedule);
                            // The mandatory branch clears ApplyMandatoryUpdates, while the RunAll
                            // branch clears PerformMandatoryScan.
                            _scheduleScanPluginHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.ApplyMandatoryUpdates, EScanSource.ScheduleScan).GetAsyncResult(false);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers always get a completed task even
                // when rescheduling failed.
                this.logger.Error($"An internal error occurred while updating the skip count value of {notificationName} job : {ex.Message}");
            }
            // The switch runs synchronously; the returned task is already complete.
            return Task.CompletedTask;
        }

        public Task InitiateDriverScanAfterRebootAsync()
        {
            // Blocks until the driver manager reports the last restore-point status.
            ERestorePoint restorePointStatus = _scheduleScanPluginHelper.DriverManager.GetLastRestoreStatusAsync().GetAsyncResult();
            this.logger.Info($"Current system restore status : {restorePointStatus}");
            // Only a RestorePointFailed status starts a scan; any other status returns without
            // doing anything.
            if (restorePointStatus.Equals(ERestorePoint.RestorePointFailed))
            {
                // Set before the scan call, so the static flag is already true while the processor
                // runs.
                ScheduleScanConstants.IsScanAfterInstall = true;
                _driverScanInstallProcessor.PerformDriverScanOnCatalogChange();
            }
            return Task.CompletedTask;
        }
        #endregion IServicePlugin Interface implementation

        #region Private Methods

        /// <summary>
        /// Raised by the UI plugin; the list holds the user's edited per-scan settings.
        /// </summary>
        private void UiPlugin_OnScheduleScanSettingsChanged(object sender, IList<DomainModel.ScheduleScan> e)
        {
            this.logger.Info("Schedule scan settings got updated by the user. So, re-registering with the updated values");
            // No site-configuration args are passed, so each Is*ScanConfigurationChanged check
            // returns true and every scan listed is re-registered.
            RegisterScheduleScanJobs(scheduleScans: e);
        }

        /// <summary>
        /// Runs on a thread-pool thread queued by OnStartPlugin; the whole body holds the static
        /// lock, so PluginState readers wait until it finishes.
        /// </summary>
        private void InitializePlugin()
        {
            try
            {
                lock (_syncObject)
                {
                    // The helper must exist and have its agent set before
                    // SaveAndRegisterScheduleScanInfo runs, because that method registers events
                    // through PluginAgent.
                    _scheduleScanPluginHelper = ScheduleScanDependencyResolver.InitializeDependencies.GetService<IScheduleScanPluginHelper>();
                    _scheduleScanPluginHelper.PluginAgent = ScheduleScanAgent;
                    _scheduleScanPluginHelper.PluginResolver = ScheduleScanDependencyResolver.InitializeDependencies.GetService<IPluginResolver>();
                    _triggerScheduleScanHelper = ScheduleScanDependencyResolver.InitializeDependencies.GetService<ITriggerScheduleScanHelper>();
                    _driverScanInstallProcessor = ScheduleScanDependencyResolver.InitializeDependencies.GetService<IDriverScanInstallProcessor>();
                    _mandatoryScheduleScan = ScheduleScanDependencyResolver.InitializeDependencies.GetService<IMandatoryScheduleScan>();
                    _runAllScheduleScan = ScheduleScanDependencyResolver.InitializeDependencies.GetService<IRunAllScheduleScan>();
                    // Subscriptions are attached only after every dependency is resolved, because
                    // the handlers use the trigger helper and the processors.
                    SaveAndRegisterScheduleScanInfo();
                    RegisterForDriverScanOnCatalogChange();
                    // SaveAndRegisterScheduleScanInfo catches its own exceptions, so the plugin
                    // reaches Initialized even when that step only logged an error.
                    this.PluginState = EPluginExecutionState.Initialized;
                    this.logger.Info($"Plugin {EServiceType.SupportAssistSchedScan} has started successfully");
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Unable to start the schedule scan plugin due to an internal error. " + ex.Message);
                // Only an exception thrown while resolving dependencies or in the catalog step
                // lands here.
                PluginState = EPluginExecutionState.UnInitialized;
            }
        }

        /// <summary>
        /// Decides at startup which handler set to use: the feature policy picks the per-type
        /// handlers, stored schedule details alone pick the time-range handlers, and with neither
        /// only the site-configuration handler is attached.
        /// </summary>
        private void SaveAndRegisterScheduleScanInfo()
        {
            try
            {
                // Both reads block the initialization thread; ConfigureAwait(false) keeps the
                // continuation off any captured context.
                bool isScheduleScanEnabled = _scheduleScanPluginHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.ScheduleScan, ELaunchContext.Extended).ConfigureAwait(false).GetAwaiter().GetResult();
                List<DomainModel.ScheduleScan> scheduleScanDetails = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                // Save the default values to the central data store if schedule scan if enabled for first time
                if (isScheduleScanEnabled && scheduleScanDetails.Count == 0)
                {
                    // Defaults are written only when the feature is on and nothing is stored yet,
                    // so existing user settings are never overwritten here.
                    _scheduleScanPluginHelper.SaveScheduleScanDefaultSettings();
                }

                // When the policy enables the feature, the stored consent and notification
                // preferences are not read in this method.
                if (isScheduleScanEnabled)
                {
                    // Register the mandatory scan job
                    CheckAndRegisterMandatoryScanJob();
                    SubscribeScheduleScanEvents();
                }
                else if (scheduleScanDetails.Count > 0)
                {
                    this.logger.Info("Fetching schedule scan preferences.");
                    // Consent is stored as text and converted to a bool; it decides whether
                    // scheduled scans may run at all.
                    _scheduleScanPluginHelper.CanPerformScheduleScan = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.DTScheduleScanConsent).GetAsyncResult().GetBoolValueFromString();
                    // Inverted: a notification preference of true means the scan must not run
                    // silently, so CanExecuteScanSilently becomes false.
                    _scheduleScanPluginHelper.CanExecuteScanSilently = !_scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.DTScheduleScanNotification).GetAsyncResult().GetBoolValueFromString();
                    this.logger.Info($"Can perform schedule scan : {_scheduleScanPluginHelper.CanPerformScheduleScan} | Can execute schedule scan silently: {_scheduleScanPluginHelper.CanExecuteScanSilently}");
                    // Initialize schedule scan events
                    SubscribeScheduleScanEventWithTimeRange();
                }
                // Attached on every path that does not throw first, so later site configurations
                // can switch the plugin between enabled and disabled.
                _scheduleScanPluginHelper.PluginAgent.RegisterForEvent(SiteConfigurationEvents.SaveSiteConfigurationEvent.ToString(), OnSiteConfigurationSaved);
            }
            catch (Exception ex)
            {
                this.logger.Error("An internal error occurred while saving and registering the schedule scan details: " + ex.Message);
            }
        }

        /// <summary>
        /// Register mandatory scan job based on preference values
        /// </summary>
        private void CheckAndRegisterMandatoryScanJob()
        {
            // The stored preference works as a one-shot flag: a true value means the mandatory job
            // still has to be registered.
            bool mandatoryScanJobNotFound = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.IsMandatoryScanJobNotFound).GetAsyncResult().GetBoolValueFromString();
            if (mandatoryScanJobNotFound)
            {
                // The interval comes from the feature policy rather than from stored user
                // settings.
                var frequencyTime = _scheduleScanPluginHelper.PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.ScheduleScanJobExecutionInterval, ELaunchContext.Extended).GetAsyncResult();
                _scheduleScanPluginHelper.RegisterScheduleScanJob(new DomainModel.ScheduleScan { FrequencyTime = frequencyTime } , EScheduleEventName.MandatorySchedule);
                // Written only after registration succeeds, so a failure above leaves the flag
                // true and a later call tries again.
                _scheduleScanPluginHelper.CentralDataStore.SavePreferenceValueAsync(EPreference.IsMandatoryScanJobNotFound, "false").GetAsyncResult();
            }
        }

        /// <summary>
        /// Attaches the per-type handlers used when the feature policy enables scheduled scans.
        /// </summary>
        private void SubscribeScheduleScanEvents()
        {
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.SoftwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeSoftwareScheduleScan);
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.DriverSchedule.ToString(), _triggerScheduleScanHelper.InitializeDriverScheduleScan);
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.HardwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeHardwareScheduleScan);
            // The UI settings-change handler is attached only here, so user edits re-register jobs
            // only on this path.
            _scheduleScanPluginHelper.UIPlugin.OnScheduleScanSettingsChanged += this.UiPlugin_OnScheduleScanSettingsChanged;

            // After-install events are subscribed only when the scheduler already has a job of
            // that name; otherwise no event would arrive.
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterSoftwareInstall))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterSoftwareInstall.ToString(), _triggerScheduleScanHelper.InitializeSoftwareScheduleScan);
            }
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterDriverInstall))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterDriverInstall.ToString(), _triggerScheduleScanHelper.InitializeDriverScheduleScan);
            }
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterHardwareInstall))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterHardwareInstall.ToString(), _triggerScheduleScanHelper.InitializeHardwareScheduleScan);
            }

            // The mandatory handler goes through TriggerMandatoryScanJob, which applies the
            // run-or-notify decision.
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.MandatorySchedule))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.MandatorySchedule.ToString(), TriggerMandatoryScanJob);
            }
        }

        /// <summary>
        /// Subscribe schedule scan events
        /// </summary>
        public void SubscribeScheduleScanEventWithTimeRange()
        {
            // Driver and hardware events go through the time-range handler rather than the
            // per-type handlers.
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.DriverSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.HardwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            // Both the recurring RunAll job and its postponed run-later job lead to the same
            // handler.
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.RunAllSchedule.ToString(), TriggerScheduleScanRunAllJob);
            ScheduleScanAgent.RegisterForEvent(EScheduleEventName.RunAllRunLaterTimeEvent.ToString(), TriggerScheduleScanRunAllJob);

            // Register for mandatory event only if it's exits
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.MandatorySchedule))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.MandatorySchedule.ToString(), TriggerMandatoryScanJob);
            }

            // The driver and hardware after-install events are likewise subscribed only when their
            // jobs exist.
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterDriverInstall))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterDriverInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            }
            if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterHardwareInstall))
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterHardwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            }

            // Software scheduling depends on three stored preferences; when none is set, the
            // software jobs are removed from the scheduler as well as unsubscribed.
            if (CanRegisterSoftwareScheduleScan())
            {
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.SoftwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
                if (_scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.ScheduleScanAfterSoftwareInstall))
                {
                    ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterSoftwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
                }
            }
            else
            {
                // Unsubscribing and unregistering both the recurring and the after-install
                // software events keeps neither one firing while the preferences are off.
                ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.SoftwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
                ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterSoftwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
                // GetAsyncResult(false) blocks until each scheduler removal completes.
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.SoftwareSchedule.ToString()).GetAsyncResult(false);
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.ScheduleScanAfterSoftwareInstall.ToString()).GetAsyncResult(false);
            }
        }

        /// <summary>
        /// Unsubscribe events under schedule scan module
        /// </summary>
        private void UnSubscribeForEvents()
        {
            // The per-type handlers come first; they are the set attached by
            // SubscribeScheduleScanEvents.
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.SoftwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeSoftwareScheduleScan);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.DriverSchedule.ToString(), _triggerScheduleScanHelper.InitializeDriverScheduleScan);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.HardwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeHardwareScheduleScan);
            // Detaches the UI handler, so setting changes have no effect until it is attached
            // again.
            _scheduleScanPluginHelper.UIPlugin.OnScheduleScanSettingsChanged -= this.UiPlugin_OnScheduleScanSettingsChanged;

            // The time-range set follows; both sets are detached because the caller cannot tell
            // which one is attached.
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.SoftwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.DriverSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.HardwareSchedule.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.MandatorySchedule.ToString(), TriggerMandatoryScanJob);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.RunAllSchedule.ToString(), TriggerScheduleScanRunAllJob);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterDriverInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterHardwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterSoftwareInstall.ToString(), _triggerScheduleScanHelper.InitializeScanBasedOnTimeRange);
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.RunAllRunLaterTimeEvent.ToString(), TriggerScheduleScanRunAllJob);
            // Detaches the catalog-change handler that RegisterForDriverScanOnCatalogChange attaches.
            ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterClientOrCatalogUpdated.ToString(), InitiateDriverScanOnCatalogChange);
        }

        /// <summary>
        /// Re-registers separate software, driver and hardware jobs, replacing a combined RunAll
        /// job if one exists.
        /// </summary>
        private void RegisterScheduleScanJobs(IList<DomainModel.ScheduleScan> scheduleScans, SiteConfigurationChangedEventArgs? args = null)
        {
            // Checked once before removal; the saved value still means a RunAll job existed and is
            // used to force every per-type registration below.
            bool isRunAllSchedulerFound = _scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.RunAllSchedule);
            if (isRunAllSchedulerFound)
            {
                this.logger.Info($"Removing the {EScheduleEventName.RunAllSchedule} from the scheduler");
                // Removing the combined job first keeps it from running alongside the separate
                // jobs registered below.
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.RunAllSchedule.ToString()).GetAsyncResult(false);
            }
            // Matches each entry on its scan name, compared case-sensitively with the enum's text;
            // a missing entry skips that scan.
            var scanInfo = scheduleScans.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.SoftwareScan.ToString()));
            if (scanInfo != null)
            {
                // Example: with no RunAll job and site args whose old and new software frequency,
                // start and end times all match, nothing is re-registered.
                if (isRunAllSchedulerFound || IsSoftwareScanConfigurationChanged(args))
                {
                    // The second argument tells the helper whether a SoftwareSchedule job already
                    // exists in the scheduler.
                    _scheduleScanPluginHelper.RegisterSoftwareScanWithScheduler(scanInfo, _scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.SoftwareSchedule));
                }
            }

            scanInfo = scheduleScans.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.DriverScan.ToString()));
            if (scanInfo != null)
            {
                // The driver entry follows the same rule: forced after a RunAll removal, otherwise
                // only when its settings changed.
                if (isRunAllSchedulerFound || IsDriverScanConfigurationChanged(args))
                {
                    _scheduleScanPluginHelper.RegisterDriverScanWithScheduler(scanInfo, _scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.DriverSchedule));
                }
            }

            scanInfo = scheduleScans.FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.HardwareScan.ToString()));
            if (scanInfo != null)
            {
                // The hardware entry follows the same rule as the other two.
                if (isRunAllSchedulerFound || IsHardwareScanConfigurationChanged(args))
                {
                    _scheduleScanPluginHelper.RegisterHardwareScanWithScheduler(scanInfo, _scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.HardwareSchedule));
                }
            }
        }

        /// <summary>
        /// Applies a saved site configuration: with consent it rebuilds jobs and handlers, without
        /// consent it removes jobs, handlers and stored details.
        /// </summary>
        private void OnSiteConfigurationSaved(object sender, EventManagerArgs e)
        {
            try
            {
                this.logger.Info("Received site config notification");
                // The event's Tag must carry the old and new configuration; any other payload is
                // logged and ignored.
                var data = e.Tag as SiteConfigurationChangedEventArgs;
                if (data == null)
                {
                    logger.Error("Received invalid site config event args");
                }
                else
                {
                    // Consent is read from the preference store, not from the event args.
                    if (_scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.DTScheduleScanConsent).GetAsyncResult().GetBoolValueFromString())
                    {
                        _scheduleScanPluginHelper.CanPerformScheduleScan = true;
                        _scheduleScanPluginHelper.CanExecuteScanSilently = !_scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.DTScheduleScanNotification).GetAsyncResult().GetBoolValueFromString();
                        // Runs before the rebuild so the mandatory job exists when
                        // SubscribeScheduleScanEventWithTimeRange checks for it.
                        CheckAndRegisterMandatoryScanJob();
                        // Detaches every handler first so the later subscribe does not add the
                        // same handler a second time.
                        UnSubscribeForEvents();
                        var scheduleScans = _scheduleScanPluginHelper.CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();
                        // The first entry is the reference for the frequency check; an empty list
                        // makes ElementAt throw, which the catch below logs.
                        var scanInfo = scheduleScans.ElementAt(0);

                        // Example: software, driver and hardware all weekly gives one combined
                        // RunAll job; one weekly and two monthly gives separate jobs.
                        if (scheduleScans.All(x => x.FrequencyType.Equals(scanInfo.FrequencyType)))
                        {
                            RegisterSingleScheduleScanJob(scanInfo, data);
                        }
                        else
                        {
                            RegisterScheduleScanJobs(scheduleScans, data);
                        }
                        // Re-attaches the time-range handlers once the jobs match the new
                        // configuration.
                        SubscribeScheduleScanEventWithTimeRange();
                    }
                    else
                    {
                        // Without consent the scheduler jobs, the handlers and the stored schedule
                        // details are all removed.
                        _scheduleScanPluginHelper.UnRegisterScheduleScanJobs();
                        UnSubscribeForEvents();
                        // Blocks until the stored details are deleted, so the next start sees no
                        // details and attaches no time-range handlers.
                        _scheduleScanPluginHelper.CentralDataStore.DeleteScheduleScanDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("An internal error occurred while processing the site config parameters : " + ex.Message);
            }
        }

        /// <summary>
        /// Register for driver scan after SupportAssist / Windows update
        /// </summary>
        private void RegisterForDriverScanOnCatalogChange()
        {
            try
            {
                this.logger.Info(">> RegisterForDriverScanOnCatalogChange");
                // Removing the handler before adding it again means a repeated call does not leave
                // two subscriptions for the same event.
                ScheduleScanAgent.UnregisterForEvent(EScheduleEventName.ScheduleScanAfterClientOrCatalogUpdated.ToString(), InitiateDriverScanOnCatalogChange);
                ScheduleScanAgent.RegisterForEvent(EScheduleEventName.ScheduleScanAfterClientOrCatalogUpdated.ToString(), InitiateDriverScanOnCatalogChange);
            }
            catch (Exception ex)
            {
                this.logger.Error("Exception occurred while registering silent driver scan : " + ex.Message);
            }
        }

        /// <summary>
        /// Trigger the mandatory schedule scan job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TriggerMandatoryScanJob(object sender, EventManagerArgs e)
        {
            try
            {
                // The mandatory scan object decides first whether a run is allowed at all; if not,
                // nothing runs and nothing is shown.
                if (!_mandatoryScheduleScan.CanExecuteScan())
                {
                    return;
                }

                // Silently execute the scan when the silent notification option is chosen by user or skip count has exceeded
                if (ShouldExecuteScanSilently(EScheduleEventName.MandatorySchedule))
                {
                    this.logger.Info("Executing the mandatory schedule scan silently...");
                    _mandatoryScheduleScan.ExecuteScan();
                }
                else
                {
                    // Show notification in the UI if it is allowed to push
                    PushScheduleScanNotification(ENotificationName.MandatoryScheduleScanNotification);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged here and not passed back to the agent.
                this.logger.Error("An internal error occurred while pushing the schedule scan notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Trigger the run all schedule scan job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TriggerScheduleScanRunAllJob(object sender, EventManagerArgs e)
        {
            // Same gate as the mandatory job, using the RunAll scan's own check.
            if (!_runAllScheduleScan.CanExecuteScan())
            {
                return;
            }

            // Silently execute the scan when the silent notification option is chosen by user or skip count has exceeded
            if (ShouldExecuteScanSilently(EScheduleEventName.RunAllSchedule))
            {
                this.logger.Info("Executing the run all schedule scan silently...");
                _runAllScheduleScan.ExecuteScan();
            }
            else
            {
                // Show notification in the UI if it is allowed to push
                PushScheduleScanNotification(ENotificationName.RunAllScheduleScanNotification);
            }
        }

        /// <summary>
        /// Example: with silent mode off and a skip count that has not yet been exceeded, this
        /// returns false and a notification is pushed instead.
        /// </summary>
        private bool ShouldExecuteScanSilently(EScheduleEventName scheduleEventName)
        {
            // The skip-count lookup runs only when silent mode is off, because the OR stops at the
            // first true.
            return _scheduleScanPluginHelper.CanExecuteScanSilently || _scheduleScanPluginHelper.IsScheduleScanSkipCountExceeded(scheduleEventName);
        }

        private void PushScheduleScanNotification(ENotificationName notificationName)
        {
            // If the helper refuses the push, nothing happens at all: the scan neither runs nor
            // notifies the user.
            if (_scheduleScanPluginHelper.CanPushScheduleScanNotification(notificationName))
            {
                this.logger.Info($"Pushing the {notificationName}...");
                // Blocks until the notification manager has processed the notification.
                _scheduleScanPluginHelper.NotificationManager.ProcessNotificationAsync(notificationName).GetAsyncResult(false);
            }
        }

        /// <summary>
        /// Invoke after the SW/Driver install is completed
        /// </summary>
        private void InitiateDriverScanOnCatalogChange(object sender, EventManagerArgs e)
        {
            // Unlike InitiateDriverScanAfterRebootAsync, this path leaves
            // ScheduleScanConstants.IsScanAfterInstall unchanged.
            _driverScanInstallProcessor.PerformDriverScanOnCatalogChange();
        }

        /// <summary>
        /// Reports true when there is no earlier configuration, when a non-empty new software
        /// frequency differs from the old one, or when the start or end time changed.
        /// </summary>
        private bool IsSoftwareScanConfigurationChanged(SiteConfigurationChangedEventArgs? args)
        {
            this.logger.Debug("Attempting to validate software scan configuration has changed.");
            // With null args or no old configuration the scan counts as changed, so the UI path
            // always re-registers.
            if (args?.OldConfiguration == null)
            {
                this.logger.Debug("No Old Configuration Present.");
                return true;
            }
            // An empty new frequency is skipped, so clearing the value does not count as a change
            // by itself.
            if (!string.IsNullOrEmpty(args.NewConfiguration?.ScanSchedules?.SwScanFrequency))
            {
                // string.Equals is ordinal and case-sensitive: old "Weekly" against new "weekly"
                // counts as a change.
                if (!string.Equals(args.OldConfiguration?.ScanSchedules?.SwScanFrequency, args.NewConfiguration?.ScanSchedules?.SwScanFrequency))
                {
                    this.logger.Debug("Software Scan Frequency has changed.");
                    return true;
                }
            }
            var isSoftwareScanPropertyChanged = IsScanConfigurationChanged(args);
            this.logger.Info($"Is Software Scan configuration changed : {isSoftwareScanPropertyChanged}");
            return isSoftwareScanPropertyChanged;
        }

        /// <summary>
        /// Same order of checks as the software version, using the driver frequency.
        /// </summary>
        private bool IsDriverScanConfigurationChanged(SiteConfigurationChangedEventArgs args)
        {
            this.logger.Debug("Attempting to validate driver scan configuration has changed.");
            if (args?.OldConfiguration == null)
            {
                this.logger.Debug("No Old Configuration Present.");
                return true;
            }
            if (!string.IsNullOrEmpty(args.NewConfiguration?.ScanSchedules?.DriverScanFrequency))
            {
                // Example: old "Monthly", new "Weekly" returns true at once, without reaching the
                // start and end time checks.
                if (!string.Equals(args?.OldConfiguration?.ScanSchedules?.DriverScanFrequency, args?.NewConfiguration?.ScanSchedules?.DriverScanFrequency))
                {
                    this.logger.Debug("Driver Scan Frequency has changed.");
                    return true;
                }
            }
            var isDriverScanPropertyChanged = IsScanConfigurationChanged(args);
            this.logger.Info($"Is Driver Scan configuration changed : {isDriverScanPropertyChanged}");
            return isDriverScanPropertyChanged;
        }

        /// <summary>
        /// Same order of checks as the software version, using the hardware frequency.
        /// </summary>
        private bool IsHardwareScanConfigurationChanged(SiteConfigurationChangedEventArgs args)
        {
            this.logger.Debug("Attempting to validate hardware scan configuration has changed.");
            if (args?.OldConfiguration == null)
            {
                this.logger.Debug("No Old Configuration Present.");
                return true;
            }
            // An empty new hardware frequency falls through to the shared time-window comparison.
            if (!string.IsNullOrEmpty(args.NewConfiguration?.ScanSchedules?.HwScanFrequency))
            {
                if (!string.Equals(args.OldConfiguration?.ScanSchedules?.HwScanFrequency, args.NewConfiguration?.ScanSchedules?.HwScanFrequency))
                {
                    this.logger.Debug("Hardware Scan Frequency has changed.");
                    return true;
                }
            }
            var isHardwarePropertyChanged = IsScanConfigurationChanged(args);
            this.logger.Info($"Is Hardware Scan configuration changed : {isHardwarePropertyChanged}");
            return isHardwarePropertyChanged;
        }

        /// <summary>
        /// Shared time-window check: only a non-empty new start or end time that differs from the
        /// old one counts as changed.
        /// </summary>
        private bool IsScanConfigurationChanged(SiteConfigurationChangedEventArgs? args)
        {
            if (args == null)
            {
                // Null args count as changed, in line with the per-scan checks above.
                return true;
            }
            // Example: old start "09:00", new start "10:00" returns true; a new start of "" is
            // ignored.
            if (!string.IsNullOrEmpty(args.NewConfiguration?.ScanSchedules?.StartTime))
            {
                if (!string.Equals(args.OldConfiguration?.ScanSchedules?.StartTime, args.NewConfiguration?.ScanSchedules?.StartTime))
                {
                    this.logger.Debug("Start Time has changed.");
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(args.NewConfiguration?.ScanSchedules?.EndTime))
            {
                if (!string.Equals(args.OldConfiguration?.ScanSchedules?.EndTime, args.NewConfiguration?.ScanSchedules?.EndTime))
                {
                    this.logger.Debug("End Time has changed.");
                    return true;
                }
            }
            // Reached only when neither time is supplied or both match their old values.
            return false;
        }
        /// <summary>
        /// Replaces the separate per-type jobs with one combined RunAll job when all scans share a
        /// frequency.
        /// </summary>
        private void RegisterSingleScheduleScanJob(DomainModel.ScheduleScan scheduleScan, SiteConfigurationChangedEventArgs args)
        {
            bool isRunAllSchedulerFound = _scheduleScanPluginHelper.IsAlreadyExistsScheduleScanJob(EScheduleEventName.RunAllSchedule);
            // The separate jobs are removed only when moving from separate jobs to a combined one;
            // an existing RunAll job is left to the update below.
            if (!isRunAllSchedulerFound)
            {
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.DriverSchedule.ToString()).GetAsyncResult(false);
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.HardwareSchedule.ToString()).GetAsyncResult(false);
                _scheduleScanPluginHelper.Scheduler.UnRegisterAsync(EScheduleEventName.SoftwareSchedule.ToString()).GetAsyncResult(false);
            }
            if (scheduleScan != null)
            {
                // With an existing RunAll job, only the driver-scan check (frequency, start or end
                // time) decides whether it is registered again.
                if (!isRunAllSchedulerFound || IsDriverScanConfigurationChanged(args))
                {
                    // Registers the combined job with the first scan's settings under the
                    // RunAllSchedule name.
                    _scheduleScanPluginHelper.RegisterScheduleScanJob(scheduleScan, EScheduleEventName.RunAllSchedule);
                }
            }
        }

        /// <summary>
        /// Verifying if schedule scan for software can be registered.
        /// </summary>
        /// <returns> True if software scan can be registered else false. </returns>
        private bool CanRegisterSoftwareScheduleScan()
        {
            // Each preference is stored as text and converted to a bool.
            bool isSoftwareScanAfterSWInstallEnabled = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.SoftwareScanAfterInstallingApp).GetAsyncResult().GetBoolValueFromString();
            bool isNewDriversScanEnabled = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.NewDriversScan).GetAsyncResult().GetBoolValueFromString();
            bool isExistingDriversScanEnabled = _scheduleScanPluginHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.ExistingDriversScan).GetAsyncResult().GetBoolValueFromString();
            // Any one of the three enabled preferences is enough; all three must be false to
            // remove the software jobs.
            bool isSoftwareScheduleScanEnabled = isSoftwareScanAfterSWInstallEnabled || isNewDriversScanEnabled || isExistingDriversScanEnabled;
            this.logger.Info($"Can run software schedule scan : {isSoftwareScheduleScanEnabled}");
            return isSoftwareScheduleScanEnabled;
        }
        #endregion Private Methods
    }
}
