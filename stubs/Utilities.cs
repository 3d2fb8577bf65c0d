// Stand-in for the host's utilities (Torritix.SupportAssist.Client.Utilities): task and string
// extensions, session ids, the click-feed store, the progress-timeout tracker and the sub-agent
// terminator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities.Contracts;

namespace Torritix.SupportAssist.Client.Utilities.Contracts
{
    public interface IClickFeedUtility
    {
        void GenerateClickFeedData(List<ClickFeedLogs> clickFeedLogs, DeviceDetails deviceDetails, WarrantyDetails warrantyDetails, InstallDetails installDetails, bool isImmediateUpload);
    }

    public interface IMessageTracker
    {
        void Register(EMessageTrackerkey key, Action timeoutCallback, int timeout);
        void UnRegister(EMessageTrackerkey key);
        void ResetProgress(EMessageTrackerkey key);
    }

    public interface ITerminateAgents
    {
        bool IsAgentAvailableForRequestedSource(IAgent agent, EServiceType serviceType, Type type);
        void UnLoadPluginsAndTerminateSubAgents(IAgent agent, EServiceType serviceType, int count);
    }
}

namespace Torritix.SupportAssist.Client.Utilities
{
    public static class ExtensionUtility
    {
        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true) => task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        public static void GetAsyncResult(this Task task, bool continueOnCapturedContext = true) => task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        public static bool GetBoolValueFromString(this string value) => bool.TryParse(value?.Trim(), out bool result) && result;

        /// <summary>A time of day such as "14:30", "14:30:15" or "2:30 PM"; zero when it can't be read.</summary>
        public static TimeSpan GetTimeStampFromString(this string value)
        {
            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out TimeSpan time))
            {
                return time;
            }
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime dateTime) ? dateTime.TimeOfDay : TimeSpan.Zero;
        }

        public static long ToUnixTimeStamp(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();

        /// <summary>Local time of a Unix time stamp; DateTime.MinValue for 0 (never ran).</summary>
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixTimeStamp) =>
            unixTimeStamp <= 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;

        public static bool EqualsAny<T>(this T value, params T[] values) => values.Contains(value);
    }

    public static class CreateGuid
    {
        public enum SessionIdKey { Session, ScanSession }

        public static string GenerateSessionId(SessionIdKey key = SessionIdKey.Session) => Guid.NewGuid().ToString();
    }

    /// <summary>A click-feed record as it waits for upload.</summary>
    public class ClickFeedRecord
    {
        public ClickFeedLogs Log { get; set; }
        public DeviceDetails Device { get; set; }
        public WarrantyDetails Warranty { get; set; }
        public InstallDetails Install { get; set; }
    }

    /// <summary>Keeps the click-feed records until the file upload takes them.</summary>
    public class ClickFeedUtility : IClickFeedUtility
    {
        private static readonly List<ClickFeedRecord> pending = new();

        public void GenerateClickFeedData(List<ClickFeedLogs> clickFeedLogs, DeviceDetails deviceDetails, WarrantyDetails warrantyDetails, InstallDetails installDetails, bool isImmediateUpload)
        {
            lock (pending)
            {
                pending.AddRange(clickFeedLogs.Select(log => new ClickFeedRecord { Log = log, Device = deviceDetails, Warranty = warrantyDetails, Install = installDetails }));
            }
        }

        public static List<ClickFeedRecord> TakePending()
        {
            lock (pending)
            {
                var records = pending.ToList();
                pending.Clear();
                return records;
            }
        }
    }

    /// <summary>
    /// A timer per key that calls back once when the given seconds pass with no ResetProgress.
    /// </summary>
    public class MessageTracker : IMessageTracker
    {
        private readonly Dictionary<EMessageTrackerkey, (Timer Timer, Action Callback, int Timeout)> trackers = new();

        public void Register(EMessageTrackerkey key, Action timeoutCallback, int timeout)
        {
            lock (trackers)
            {
                UnRegister(key);
                var timer = new Timer(_ => Expire(key), null, TimeSpan.FromSeconds(timeout), Timeout.InfiniteTimeSpan);
                trackers[key] = (timer, timeoutCallback, timeout);
            }
        }

        public void UnRegister(EMessageTrackerkey key)
        {
            lock (trackers)
            {
                if (trackers.Remove(key, out var tracker))
                {
                    tracker.Timer.Dispose();
                }
            }
        }

        public void ResetProgress(EMessageTrackerkey key)
        {
            lock (trackers)
            {
                if (trackers.TryGetValue(key, out var tracker))
                {
                    tracker.Timer.Change(TimeSpan.FromSeconds(tracker.Timeout), Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>Ends the wait for the key now, as when its time runs out: the callback runs once.</summary>
        public void Expire(EMessageTrackerkey key)
        {
            Action callback;
            lock (trackers)
            {
                if (!trackers.TryGetValue(key, out var tracker))
                {
                    return;
                }
                callback = tracker.Callback;
                UnRegister(key);
            }
            callback();
        }
    }

    /// <summary>Tells whether a sub-agent runs and unloads the sub-agents of a service type.</summary>
    public class TerminateAgents : ITerminateAgents
    {
        public bool IsAgentAvailableForRequestedSource(IAgent agent, EServiceType serviceType, Type type) => (agent as Agent)?.IsLoaded(type, serviceType) ?? false;

        public void UnLoadPluginsAndTerminateSubAgents(IAgent agent, EServiceType serviceType, int count) => (agent as Agent)?.Unload(serviceType);
    }
}
