using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// Process-wide flags shared by the schedule scan plugin; every member is static and settable,
    /// so all callers see one copy.
    /// </summary>
    public static class ScheduleScanConstants
    {
        /// <summary>
        /// Property to identify whether to show driver notification or not
        /// </summary>
        public static bool IsDriverNotificationRequired { get; set; }

        /// <summary>
        /// Property to identify whether non optional drivers are available
        /// </summary>
        public static bool IsNonOptionalDriversAvailable { get; set; }

        /// <summary>
        /// Copied into every click feed record built here, so a null value shows up in those
        /// records.
        /// </summary>
        public static string SessionId { get; set; }

        public static bool IsScanAfterInstall { get; set; }

        public static bool IsDriverScanOnCatalogChange { get; set; }

        public static EScanSource ScanSource { get; set; } = EScanSource.ScheduleScan;

    }
}
