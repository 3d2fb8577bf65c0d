/*
 * Schedule scan feed statuses; DriverScanApi processes drivers only after Completed.
 */
namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public enum EScheduleScanFeedStatus
    {
        Started = 0,
        Completed = 1,
        Error = 2,
        Cancelled = 3,
        InstallationStarted = 4,
        InstallationCompleted= 5
    }
}
