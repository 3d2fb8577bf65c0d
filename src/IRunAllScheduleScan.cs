/*
 * Scan contract adding a check that all scans ran this cycle.
 */
using Torritix.SupportAssist.Client.DomainModel;
using DCF.Common;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public interface IRunAllScheduleScan:IScheduleScanBase
    {
        bool IsAllScanExecutedInCurrentCycle();
    }
}
