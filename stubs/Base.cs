// Stand-in for the host's common utilities (Torritix.SupportAssist.Client.Base): the device kind
// and the power source, from the seeded device details and power state.
using System;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Base
{
    public static class CommonUtility
    {
        /// <summary>Host side: 2 while the AC adapter is connected, 1 on battery.</summary>
        public static int BatteryStatus { get; set; } = 2;

        /// <summary>Host side: the battery's charge in percent.</summary>
        public static int BatteryCharge { get; set; } = 100;

        public static bool CheckIsDeviceIsLaptop(DeviceDetails deviceDetails) =>
            string.Equals(deviceDetails?.ChassisType, "Laptop", StringComparison.OrdinalIgnoreCase) || string.Equals(deviceDetails?.ChassisType, "Notebook", StringComparison.OrdinalIgnoreCase);

        public static (int, int) getBatteryStatus() => (BatteryStatus, BatteryCharge);
    }
}
