using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ScheduleScanExample;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>
    /// The example host on the shipped machine file, fresh for each test. The plug-in keeps its
    /// container, agent and flags in static members, so the last test's work is let settle and
    /// they are cleared first; the tests run one at a time.
    /// </summary>
    internal static class TestHost
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private static Host last;

        public static Host Create(Action<Machine> seed = null)
        {
            last?.Settle(Wait);
            var resolver = typeof(ScheduleScanDependencyResolver);
            const BindingFlags statics = BindingFlags.NonPublic | BindingFlags.Static;
            ((IServiceCollection)resolver.GetProperty("ServiceRegistryCollections", statics).GetValue(null)).Clear();
            resolver.GetField("serviceProvider", statics).SetValue(null, null);
            ScheduleScanConstants.IsDriverNotificationRequired = false;
            ScheduleScanConstants.IsNonOptionalDriversAvailable = false;
            ScheduleScanConstants.IsScanAfterInstall = false;
            ScheduleScanConstants.IsDriverScanOnCatalogChange = false;
            ScheduleScanHelper.DiagnosticScanInformation = null;
            HardwareDiagsUtility.CachedEnumerationData = null;
            HandlerUtilities.GetJobDetailsInProgress().Clear();
            ClickFeedUtility.TakePending();

            var machine = Machine.Load(Path.Combine(AppContext.BaseDirectory, "machine.json"));
            seed?.Invoke(machine);
            return last = new Host(machine);
        }

        /// <summary>Starts the plug-in and fails the test unless it reports Initialized.</summary>
        public static Host Started(Action<Machine> seed = null)
        {
            var host = Create(seed);
            Assert.True(host.Start());
            return host;
        }

        /// <summary>The consent path: the ScheduleScan feature off, the user's consent stored.</summary>
        public static void ConsentPath(Machine machine) => machine.FeatureStates[EFeatureName.ScheduleScan] = false;

        /// <summary>Only the boost item of the software scan is entitled, so it runs alone.</summary>
        public static void BoostOnly(Machine machine)
        {
            machine.FeatureStates[EFeatureName.OptimizeNetwork] = false;
            machine.FeatureStates[EFeatureName.VirusScan] = false;
        }

        public static T Get<T>() => ScheduleScanDependencyResolver.InitializeDependencies.GetService<T>();

        public static MessageTracker Tracker => (MessageTracker)Get<IMessageTracker>();

        public static void WaitFor(Func<bool> condition) => Assert.True(Host.WaitUntil(condition, Wait));

        public static string TimeOfDay(double hoursFromNow) => DateTime.Now.AddHours(hoursFromNow).ToString("HH:mm:ss");
    }
}
