/*
 * Contract for the driver schedule scan processor used by DriverScanApi: it resets operation
 * state, derives the final status, supplies request details with a progress subscription, pushes
 * driver notifications, handles DND scan errors and raises completion events.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.DriverUpdate;
using DCF.Common;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall
{
    public interface IDriverScanInstallProcessor : IScheduleScanEvent 
    {
        void PerformDriverScheduleScan();
        void ProcessDriverNotification();
        void ResetState(EOperationType eOperationType, EScheduleScanFeedStatus status, MessageResponse message, EApiMessageId apiMessageId);
        RequestDetails GetRequestDetailsAndSubscribeToProgressEvent();
        EScheduleScanFeedStatus GetStatusResponse(MessageResponse response, bool isInstall=false);
        void HandleErrorForDNDScan();
        void PerformDriverScanOnCatalogChange();
    }
}
