/*
 * Scan contract that also checks whether every scan in the given enabled list ran at least once.
 */
using Torritix.SupportAssist.Client.DomainModel;
using DCF.Common;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    internal interface IMandatoryScheduleScan:IScheduleScanBase
    {
        bool AreAllScanExecutedAtleastOnce(IList<Torritix.SupportAssist.Client.DomainModel.ScheduleScan> enabledScans);
    }
}
