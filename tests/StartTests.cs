using System.Linq;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartSavesTheDefaultSchedulesAndRegistersTheirJobs()
        {
            var host = TestHost.Started();

            Assert.Equal(new[] { "DriversScan", "HardwareShopping", "SoftwareScan" }, host.Store.ScheduleScans.Select(x => x.ScanName).OrderBy(x => x));
            TestHost.WaitFor(() => host.Scheduler.Jobs.Keys.OrderBy(x => x).SequenceEqual(new[] { "DriverSchedule", "HardwareSchedule", "SoftwareSchedule" }));
        }
    }
}
