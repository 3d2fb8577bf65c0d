using System;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using ScheduleScanExample;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan.Tests
{
    /// <summary>
    /// A fresh example host for each test. The plug-in keeps its container, agent and flags in
    /// static members, so they are cleared first and the tests run one at a time.
    /// </summary>
    internal static class TestHost
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

        public static Host Create(Action<Machine> seed = null)
        {
            var resolver = typeof(ScheduleScanDependencyResolver);
            const BindingFlags statics = BindingFlags.NonPublic | BindingFlags.Static;
            ((IServiceCollection)resolver.GetProperty("ServiceRegistryCollections", statics).GetValue(null)).Clear();
            resolver.GetField("serviceProvider", statics).SetValue(null, null);
            ScheduleScanConstants.IsDriverNotificationRequired = false;
            ScheduleScanConstants.IsNonOptionalDriversAvailable = false;
            ScheduleScanConstants.IsScanAfterInstall = false;
            ScheduleScanConstants.IsDriverScanOnCatalogChange = false;
            ScheduleScanConstants.SessionId = null;
            ScheduleScanHelper.DiagnosticScanInformation = null;
            HardwareDiagsUtility.CachedEnumerationData = null;
            HandlerUtilities.GetJobDetailsInProgress().Clear();
            ClickFeedUtility.TakePending();

            var machine = new Machine { ProjectType = EProjectType.Consumer };
            machine.FeatureStates[EFeatureName.ScheduleScan] = true;
            seed?.Invoke(machine);
            return new Host(machine);
        }

        /// <summary>Starts the plug-in and fails the test unless it reports Initialized.</summary>
        public static Host Started(Action<Machine> seed = null)
        {
            var host = Create(seed);
            Assert.True(host.Start());
            return host;
        }

        public static void WaitFor(Func<bool> condition) => Assert.True(Host.WaitUntil(condition, Wait));
    }
}
