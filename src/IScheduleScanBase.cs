using DCF.Common;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    /// <summary>
    /// The common contract for schedule scans. Callers check CanExecuteScan before calling
    /// ExecuteScan.
    /// </summary>
    public interface IScheduleScanBase
    {
        /// <summary>
        /// Executes the scan.
        /// </summary>
        void ExecuteScan();
        /// <summary>
        /// Gets whether scan can be executed or not.
        /// </summary>
        /// <returns></returns>
        bool CanExecuteScan();
    }
}
