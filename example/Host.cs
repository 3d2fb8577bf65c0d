using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.Base;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using ScheduleScan = Torritix.SupportAssist.Client.Plugin.ScheduleScan.ScheduleScan;

namespace ScheduleScanExample
{
    /// <summary>
    /// Plays the host: the stand-in agent with the plug-ins it serves, seeded from a machine,
    /// and the schedule scan plug-in loaded on it.
    /// </summary>
    public class Host
    {
        public Agent Agent { get; } = new();
        public CentralDataStore Store { get; } = new();
        public Scheduler Scheduler { get; } = new();
        public UIPlugin UI { get; } = new();
        public PolicyManager Policy { get; } = new();
        public NotificationManager Notifications { get; } = new();
        public FileUpload FileUpload { get; } = new();
        public AlertManagement Alerts { get; } = new();
        /// <summary>
        /// Assigned in the constructor because it needs Store, and a property initializer cannot
        /// refer to another instance member.
        /// </summary>
        public DriverManager Drivers { get; }
        public HardwareDiagnostics Hardware { get; } = new();
        public SreDiagnostics Software { get; }
        public Machine Machine { get; }
        /// <summary>
        /// Null until Start runs; the trigger, run-later, reboot and stop commands dereference it.
        /// </summary>
        public ScheduleScan Plugin { get; private set; }

        public Host(Machine machine)
        {
            Machine = machine;
            Drivers = new DriverManager(Store);
            Software = new SreDiagnostics(Store);

            // All seeding happens before any registration and before Start, so the plug-in's first
            // reads already see the machine's values.
            Store.ProjectType = machine.ProjectType;
            Copy(machine.Preferences, Store.Preferences);
            Copy(machine.AppSettings, Store.AppSettings);
            Store.SaveScheduleScanDetailsAsync(machine.ScheduleScans);
            Store.Device = machine.Device;
            Store.Warranty = machine.Warranty;
            Store.Install = machine.Install;
            Store.HardwareStatus = machine.HardwareStatus;
            // A null AppState stores null, and IsServiceBusyAsync then answers false.
            Store.SaveCurrentAppStateAsync(machine.AppState);
            Copy(machine.FeatureStates, Policy.FeatureStates);
            Policy.FeatureSettings[EFeatureSettingKeys.DriverAutoInstallSetting] = machine.DriverAutoInstallSetting;
            Policy.FeatureSettings[EFeatureSettingKeys.ScheduleScanJobExecutionInterval] = machine.ScheduleScanJobExecutionInterval;
            Copy(machine.HwDiagnosticScripts, Policy.HwDiagnosticScripts);
            Notifications.State = machine.NotificationState;
            Drivers.RestoreStatus = machine.RestoreStatus;
            Drivers.CatalogOutcome = machine.CatalogOutcome;
            Drivers.AvailableDrivers.AddRange(machine.Drivers);
            Copy(machine.InstallResults, Drivers.InstallResults);
            Hardware.Devices.AddRange(machine.HardwareDevices);
            Copy(machine.HardwareTests, Hardware.TestResults);
            Copy(machine.SoftwareOutcomes, Software.Outcomes);
            // A static property, so it is shared by every Host in the process and the last one
            // constructed wins.
            CommonUtility.BatteryStatus = machine.BatteryStatus;

            Agent.AddInternalPlugin(typeof(ICentralDataStore), Store);
            Agent.AddInternalPlugin(typeof(IScheduler), Scheduler);
            Agent.AddInternalPlugin(typeof(IUIPlugin), UI);
            Agent.AddInternalPlugin(typeof(IPolicyManager), Policy);
            Agent.AddInternalPlugin(typeof(INotificationManager), Notifications);
            Agent.AddInternalPlugin(typeof(IFileUpload), FileUpload);
            Agent.AddInternalPlugin(typeof(IAlertManagement), Alerts);
            Agent.AddInternalPlugin(typeof(IDriverManager), Drivers);
            Agent.AddExternalPlugin(typeof(IHardwareDiagnostics), EServiceType.DiagnosticService, Hardware);
            Agent.AddExternalPlugin(typeof(ISreDiagnostics), EServiceType.External, Software);
        }

        /// <summary>Loads the plug-in and starts it; true once it reports Initialized.</summary>
        public bool Start()
        {
            // Each call builds a fresh plug-in on the same Agent and replaces Plugin.
            Plugin = new ScheduleScan(Agent);
            Plugin.OnStartPlugin();
            // Polls every 50 ms for up to ten seconds; false means the state never reached
            // Initialized, and Program then exits with 1.
            return WaitUntil(() => Plugin.PluginState == EPluginExecutionState.Initialized, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Runs one command: an agent event by name, "site-config", "ui-settings",
        /// "trigger:NOTIFICATION", "run-later:NOTIFICATION", "reboot", "stop" or "idle" (the host's
        /// own operation, seeded as the machine's app state, ends).
        /// </summary>
        public void Run(string command)
        {
            // Splits at the first colon only, so "trigger:A:B" gives the name "A:B". A bare
            // "trigger" has no second part, and indexing parts[1] throws IndexOutOfRangeException.
            string[] parts = command.Split(':', 2);
            switch (parts[0])
            {
                case "site-config":
                    Agent.RaiseEvent("SaveSiteConfigurationEvent", Machine.SiteConfiguration);
                    break;
                case "ui-settings":
                    UI.SaveSettings(Machine.UiSettings);
                    break;
                case "trigger":
                    // Enum.Parse is case-sensitive and throws ArgumentException for an unknown
                    // name. Wait blocks until the call finishes, so Settle starts afterwards; a
                    // failure surfaces as an AggregateException.
                    Plugin.TriggerScheduleScanAsync(Enum.Parse<ENotificationName>(parts[1])).Wait();
                    break;
                case "run-later":
                    Plugin.RunLaterScheduleScanAsync(Enum.Parse<ENotificationName>(parts[1])).Wait();
                    break;
                case "reboot":
                    Plugin.InitiateDriverScanAfterRebootAsync().Wait();
                    break;
                case "stop":
                    Plugin.OnStopPlugin();
                    break;
                case "idle":
                    var state = Machine.AppState ?? new StateInfo();
                    Store.RemoveCurrentAppStateAsync(state.OperationType, state.CurrentOwner);
                    break;
                default:
                    // Raises the whole command, colon included, not just parts[0].
                    Agent.RaiseEvent(command);
                    break;
            }
        }

        /// <summary>
        /// Waits (at most the given time) until no device plug-in is in use and the state has not
        /// changed for a second.
        /// </summary>
        public void Settle(TimeSpan limit)
        {
            var watch = Stopwatch.StartNew();
            var last = Describe();
            var quietSince = watch.Elapsed;
            while (watch.Elapsed < limit)
            {
                Thread.Sleep(100);
                var now = Describe();
                // SequenceEqual is order-sensitive; Describe sorts its dictionary-based sections
                // by key so that ordering alone is not taken as a change.
                if (!now.SequenceEqual(last) || Drivers.IsBusy || Hardware.IsBusy || Software.IsBusy)
                {
                    last = now;
                    quietSince = watch.Elapsed;
                }
                else if (watch.Elapsed - quietSince >= TimeSpan.FromSeconds(1))
                {
                    return;
                }
            }
        }

        /// <summary>The host's state as lines: jobs, handlers, notifications, uploads, results, app state.</summary>
        public List<string> Describe()
        {
            var lines = new List<string>();
            lines.AddRange(Scheduler.Jobs.OrderBy(x => x.Key).Select(x => $"scheduler job {x.Key}: {Describe(x.Value)}"));
            lines.AddRange(Agent.Subscriptions().OrderBy(x => x.Key).Select(x => $"handler of {x.Key} x{x.Value}"));
            lines.AddRange(Store.ScheduleScans.Select(x => $"schedule record {x.ScanName}: {x.FrequencyType} period {x.FrequencyPeriod} time {x.FrequencyTime} auto {x.IsAutoScanEnabled} window {x.StartTime}-{x.EndTime} last run {x.LastScanRunTimeUnixFormat}"));
            // TrimEnd drops the trailing space left when Data is null or empty: "notification #1 X
            // " becomes "notification #1 X".
            lines.AddRange(Notifications.Pushed.Select((x, i) => $"notification #{i + 1} {x.Name} {x.Data}".TrimEnd()));
            // Each upload yields a header line, put first by Prepend, followed by one indented
            // line per click-feed record; both counters are 1-based.
            lines.AddRange(FileUpload.Uploads.SelectMany((x, i) => x.Records.Select((r, j) => $"    upload #{i + 1} click feed #{j + 1} {r.Log.page}/{r.Log.pageSection}/{r.Log.details1}").Prepend($"upload #{i + 1} {x.Kind} {x.Type} with {x.Records.Count} click-feed records")));
            lines.AddRange(Store.DriverScans.Select(x => $"driver scan #{x.ID} {x.Status} {x.AvailableDriversForUpdate} updates ({x.ScanType}, {x.LaunchContext})"));
            lines.AddRange(Drivers.Installs.Select((x, i) => $"driver install #{i + 1}: {string.Join(", ", x.Select(d => d.DriverId))}"));
            lines.AddRange(Store.HardwareResults.Select((x, i) => $"hardware result #{i + 1} {x.ScriptResultKey}: {x.ScriptResult}"));
            lines.AddRange(Alerts.Alerts.Select((x, i) => $"alert #{i + 1} {x}"));
            lines.AddRange(Store.CleanFiles.Select(x => $"clean files #{x.Id} {x.Status}"));
            lines.AddRange(Store.TunePerformances.Select(x => $"tune performance #{x.Id} {x.Status}"));
            lines.AddRange(Store.OptimizeNetworks.Select(x => $"optimize network #{x.Id} {x.Status}"));
            lines.AddRange(Store.AntiViruses.Select(x => $"antivirus #{x.Id} {x.Status}"));
            // The type pattern skips null, so no app-state line appears while none is held.
            if (Store.AppState is StateInfo appState)
            {
                lines.Add($"app state {appState.OperationType} held by {appState.CurrentOwner}, service busy {appState.IsServiceBusy}");
            }
            lines.AddRange(Store.Preferences.OrderBy(x => x.Key).Select(x => $"preference {x.Key} = {x.Value}"));
            lines.AddRange(Store.AppSettings.OrderBy(x => x.Key).Select(x => $"app setting {x.Key} = {x.Value}"));
            return lines;
        }

        /// <summary>
        /// Tests the condition before any sleep, so an already-true condition returns at once. The
        /// loop can overrun the limit by one 50 ms sleep plus one evaluation, and returns false
        /// only once the limit has passed with the condition still false.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan limit)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > limit)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        private static string Describe(SchedulerConfiguration job)
        {
            // Only the weekly and monthly triggers show day and time; every other condition prints
            // its name and interval. Example: "weekly on Monday at 09:30 []".
            string when = job.PrimaryTriggerCondition switch
            {
                PrimaryTriggerCondition.WEEKLY_TRIGGER => $"weekly on {job.DayOfWeek} at {job.TimeOfTheDay:HH:mm}",
                PrimaryTriggerCondition.MONTHLY_TRIGGER => $"monthly on day {job.DayOfMonth} at {job.TimeOfTheDay:HH:mm}",
                _ => $"{job.PrimaryTriggerCondition} in {job.TimeIntervalInMinutes} min",
            };
            // A null list of secondary conditions prints as empty brackets.
            return $"{when} [{string.Join(", ", job.SecondaryTriggerConditions ?? new List<SecondaryTriggerCondition>())}]";
        }

        /// <summary>
        /// Merges rather than replaces: keys in both take the source value, keys only in the
        /// destination stay, and a null source copies nothing.
        /// </summary>
        private static void Copy<TKey, TValue>(IDictionary<TKey, TValue> from, IDictionary<TKey, TValue> to)
        {
            foreach (var item in from ?? new Dictionary<TKey, TValue>())
            {
                to[item.Key] = item.Value;
            }
        }
    }
}
