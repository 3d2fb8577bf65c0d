/*
 * Lets scan processors raise ScanCompleteEvent with ScanStatusEventArgs.
 */
using DCF.Common;
using System;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public interface IScheduleScanEvent
    {
        event EventHandler<ScanStatusEventArgs> ScanCompleteEvent;
    }
}
