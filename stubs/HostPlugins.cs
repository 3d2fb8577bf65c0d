// Stand-ins for the host's plug-ins that the schedule scan plug-in calls (IScheduler, IUIPlugin,
// IPolicyManager, INotificationManager, IFileUpload, IAlertManagement). Each answers from state
// the host seeds, and records what it is asked so the host can read it back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>
    /// Jobs by event name with their configuration. When a job comes due, the host raises the
    /// event of the job's name on the agent.
    /// </summary>
    public class Scheduler : IScheduler
    {
        private readonly ConcurrentDictionary<string, SchedulerConfiguration> jobs = new();

        /// <summary>Host side: a snapshot of the jobs by event name.</summary>
        public IReadOnlyDictionary<string, SchedulerConfiguration> Jobs => new Dictionary<string, SchedulerConfiguration>(jobs);

        public Task RegisterOrUpdateAsync(SchedulerConfiguration schedulerConfiguration, string eventName, decimal expiryHour, bool isUpdate)
        {
            jobs[eventName] = schedulerConfiguration;
            return Task.CompletedTask;
        }

        public Task UnRegisterAsync(string eventName)
        {
            jobs.TryRemove(eventName, out _);
            return Task.CompletedTask;
        }

        public Task<bool> IsScheduledCriteriaAvailableAsync(string eventName) => Task.FromResult(jobs.ContainsKey(eventName));
    }

    public class UIPlugin : IUIPlugin
    {
        public event EventHandler<IList<DomainModel.ScheduleScan>> OnScheduleScanSettingsChanged;

        /// <summary>Host side: the user saved the schedule settings.</summary>
        public void SaveSettings(IList<DomainModel.ScheduleScan> scheduleScans) => OnScheduleScanSettingsChanged?.Invoke(this, scheduleScans);
    }

    /// <summary>Feature states (missing = off), feature settings and hardware scripts, as seeded.</summary>
    public class PolicyManager : IPolicyManager
    {
        public Dictionary<EFeatureName, bool> FeatureStates { get; } = new();
        public Dictionary<EFeatureSettingKeys, object> FeatureSettings { get; } = new();
        public Dictionary<string, string> HwDiagnosticScripts { get; } = new();

        public Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext, List<object> parameters = null) =>
            Task.FromResult(FeatureStates.TryGetValue(featureName, out var enabled) && enabled);

        public Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys featureSettingKey, ELaunchContext launchContext) =>
            Task.FromResult<dynamic>(FeatureSettings.TryGetValue(featureSettingKey, out var value) ? value : null);

        public Task<string> GetHwDiagnosticScriptsAsync(string scriptType) =>
            Task.FromResult(HwDiagnosticScripts.TryGetValue(scriptType, out var script) ? script : null);
    }

    /// <summary>Records each notification pushed; the user's notification state is seeded.</summary>
    public class NotificationManager : INotificationManager
    {
        private readonly ConcurrentQueue<(ENotificationName Name, string Data)> pushed = new();

        public UserNotificationState State { get; set; }

        /// <summary>Host side: a snapshot of the notifications pushed, in order.</summary>
        public List<(ENotificationName Name, string Data)> Pushed => pushed.ToList();

        public Task<NotificationBehavior> ProcessNotificationAsync(ENotificationName notificationName, string data = null)
        {
            pushed.Enqueue((notificationName, data));
            return Task.FromResult(new NotificationBehavior { NotificationName = notificationName });
        }

        public Task<UserNotificationState> GetNotificationStateAsync(int notificationId) => Task.FromResult(State);
    }

    /// <summary>An upload request that reached the file-upload server.</summary>
    public class Upload
    {
        /// <summary>"Collections" or "ClickFeed".</summary>
        public string Kind { get; set; }
        public EUploadType Type { get; set; }
        public List<ClickFeedRecord> Records { get; set; }
    }

    /// <summary>The file-upload server: records each upload with the click-feed records it sends.</summary>
    public class FileUpload : IFileUpload
    {
        private readonly ConcurrentQueue<Upload> uploads = new();

        /// <summary>Host side: a snapshot of the uploads, in order.</summary>
        public List<Upload> Uploads => uploads.ToList();

        public Task UploadCollectionsAsync(EUploadType uploadType)
        {
            uploads.Enqueue(new Upload { Kind = "Collections", Type = uploadType, Records = new List<ClickFeedRecord>() });
            return Task.CompletedTask;
        }

        /// <summary>Sends the click-feed records pending in the click feed utility.</summary>
        public Task UploadClickFeedAsync(EUploadType uploadType = EUploadType.SupportAssistClickFeed)
        {
            uploads.Enqueue(new Upload { Kind = "ClickFeed", Type = uploadType, Records = ClickFeedUtility.TakePending() });
            return Task.CompletedTask;
        }
    }

    public class AlertManagement : IAlertManagement
    {
        private readonly ConcurrentQueue<string> alerts = new();

        /// <summary>Host side: a snapshot of the alerts raised, in order.</summary>
        public List<string> Alerts => alerts.ToList();

        /// <summary>Raises an alert (the diags helper stand-in calls it).</summary>
        public void Raise(string alert) => alerts.Enqueue(alert);
    }
}
