using Torritix.SupportAssist.Client.DomainModel;
using DCF.Common;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics
{
    /// <summary>
    /// Runs scheduled hardware diagnostics and reports progress and final status.
    /// </summary>
    public interface IHardwareScheduleScanProcessor : IScheduleScanEvent
    {
        /// <summary>
        /// Performs hardware schedule scan.
        /// </summary>
        void PerformHardwareScheduleScan();

        /// <summary>
        /// Handle hardware schedule jobs final response
        /// </summary>
        void FlushHardwareScheduleScanData(EScheduleScanFeedStatus scanFeedStatus);

        /// <summary>
        /// Event triggered on hardware diagnostics coms.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="response"></param>
        void OnProgressChangeEvent(object sender, MessageResponse response);
    }
}
