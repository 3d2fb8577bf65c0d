/*
 * UI tiles; DriverScanApi tags install-start feed data with DriverDownload.
 */
namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public enum EUiTileName
    {
        BoostPerformance,
        OptimizeNetwork,
        RemoveVirus,
        Hardware,
        DriverDownload,
        None
    }
}
