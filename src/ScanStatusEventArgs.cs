/*
 * Carries a finished scan's tile name and feed status to completion handlers.
 */
using System;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    public class ScanStatusEventArgs : EventArgs
    {
        public EUiTileName ScanName { get; set; }
        public EScheduleScanFeedStatus FeedStatus { get; set; }
    }
}
