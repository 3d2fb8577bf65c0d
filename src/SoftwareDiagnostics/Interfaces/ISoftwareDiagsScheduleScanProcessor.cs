/*
 * Software diagnostics schedule scan processor contract, raising ScanCompleteEvent through
 * IScheduleScanEvent.
 */
using DCF.Common;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces
{
    public interface ISoftwareDiagsScheduleScanProcessor: IScheduleScanEvent
    {
        void PerformSoftwareScheduleScan();
    }
}
