/*
 * Contract for schedule scan queries: whether a scan is enabled, optionally for one API message;
 * filtering a scan list down to enabled scans; and uploading collections for the given message ids
 * after a software schedule scan.
 */
using Torritix.SupportAssist.Client.DomainModel;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor
{
    public interface IScheduleScanProcessor
    {
        void UploadCollectionAfterSoftwareScheduleScan(List<EApiMessageId> messageIdList);
        /// <summary>
        /// apiMessageId defaults to Undefined when no specific message applies.
        /// </summary>
        bool IsScheduleScanEnabled(EScheduleScanName scheduleScanName, EApiMessageId apiMessageId = EApiMessageId.Undefined);
        IList<Torritix.SupportAssist.Client.DomainModel.ScheduleScan> GetEnabledScheduleScanList(IList<Torritix.SupportAssist.Client.DomainModel.ScheduleScan> scheduleScans);
    }
}
