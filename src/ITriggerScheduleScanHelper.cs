using DCF.Common;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.Client.Framework.Common;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public interface ITriggerScheduleScanHelper
    {
        /// <summary>
        /// Initializes schedule driver scan.
        /// </summary>
        void InitializeDriverScheduleScan(object sender, EventManagerArgs e);
        /// <summary>
        /// Initializes schedule hardware scan.
        /// </summary>
        void InitializeHardwareScheduleScan(object sender, EventManagerArgs e);
        /// <summary>
        /// Initialized schedule software scan.
        /// </summary>
        void InitializeSoftwareScheduleScan(object sender, EventManagerArgs e);
        /// <summary>
        /// Initializes schedule scan based on time range.
        /// </summary>
        void InitializeScanBasedOnTimeRange(object sender, EventManagerArgs e);
        /// <summary>
        /// Runs the appropriate scan based  on notification action
        /// </summary>
        /// <param name="notificationName"></param>
        void RunScanBasedOnNotificationAction(ENotificationName notificationName);
    }
}
