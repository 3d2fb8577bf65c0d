/*
 * Builds and caches the dependency-injection container for the schedule-scan plugin, reading its
 * settings from applicationSettings.json. InitializeDependencies registers the configuration,
 * helpers, scan processors and API handlers as singletons. It then asks the central data store,
 * loaded through a directly created plugin resolver, for the sub-client type, and uses it to
 * choose between the consumer and commercial schedule-scan processors. The message router then
 * adds its own registrations, the provider is built and kept, and later reads return that same
 * instance. When the data store cannot be loaded, the property returns null and leaves nothing
 * registered.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.DriverScanInstall.Api;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.HardwareDiagnostics.Api;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.Processor;
using Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Interfaces;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using SoftwareDiagsScheduleScan = Torritix.SupportAssist.Client.Plugin.ScheduleScan.SoftwareDiagnostics.Handler;

namespace Torritix.SupportAssist.Client.Plugin.ScheduleScan
{
    [SupportedOSPlatform("windows")]
    public static class ScheduleScanDependencyResolver
    {
        /// <summary>
        /// Logger object
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ScheduleScanDependencyResolver));
        /// <summary>
        /// Guards the build in InitializeDependencies so that concurrent first reads register
        /// services and build the provider only once.
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// Dependency collection for service registry
        /// </summary>
        private static ServiceCollection ServiceRegistryCollections { get; } = new ServiceCollection();

        /// <summary>
        /// Service provider
        /// </summary>
        private static IServiceProvider serviceProvider = null;

        /// <summary>
        /// Configuration root
        /// </summary>
        private static IConfigurationRoot _applicationConfiguration = null;

        /// <summary>
        /// Plugin Resolver
        /// </summary>
        private static IPluginResolver _pluginResolver = null;


        /// <summary>
        /// Loaded on first read and reused afterwards. The JSON file is added without the optional
        /// flag, so Build throws if applicationSettings.json cannot be found.
        /// </summary>
        public static IConfigurationRoot ApplicationConfiguration
        {
            get
            {
                if (_applicationConfiguration == null)
                {
                    _applicationConfiguration = new ConfigurationBuilder()
                        .AddJsonFile("applicationSettings.json")
                        .Build();
                }

                return _applicationConfiguration;
            }
        }
        /// <summary>
        /// Each read takes the lock and returns the cached provider if there is one; otherwise it
        /// registers everything, resolves the project type and builds. A null result means the
        /// central data store plugin was unavailable, and the next read starts over.
        /// </summary>
        public static IServiceProvider InitializeDependencies
        {
            get
            {
                lock (_syncObject)
                {
                    if (serviceProvider != null)
                    {
                        return serviceProvider;
                    }
                    // Registrations go into a static collection; if a call returns null below, it
                    // clears them first, so the next call adds every service once.
                    ServiceRegistryCollections.AddSingleton<IConfigurationRoot>(ApplicationConfiguration);
                    // This resolver instance is kept only to load the central data store below.
                    // The IPluginResolver registered next is a separate instance, which the
                    // container creates the first time it is resolved.
                    if (_pluginResolver == null)
                    {
                        _pluginResolver = new PluginResolver();
                    }

                    ServiceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();
                    ServiceRegistryCollections.AddSingleton<IMessageTracker, MessageTracker>();
                    ServiceRegistryCollections.AddSingleton<IClickFeedUtility, ClickFeedUtility>();
                    ServiceRegistryCollections.AddSingleton<IScheduleScanPluginHelper, ScheduleScanPluginHelper>();
                    ServiceRegistryCollections.AddSingleton<ITriggerScheduleScanHelper, TriggerScheduleScanHelper>();
                    ServiceRegistryCollections.AddSingleton<IDiagnosticDataTransformer, DiagnosticDataTransformer>();
                    ServiceRegistryCollections.AddSingleton<IDiagsHelper, DiagsHelper.DiagsHelper>();
                    ServiceRegistryCollections.AddSingleton<IHardwareScheduleScanProcessor, HardwareScheduleScanProcessor>();
                    ServiceRegistryCollections.AddSingleton<ISoftwareDiagsScheduleScanProcessor, SoftwareDiagsScheduleScan.SoftwareDiagsScheduleScanProcessor>();
                    ServiceRegistryCollections.AddSingleton<IDriverScanInstallProcessor, DriverScanInstallProcessor>();
                    ServiceRegistryCollections.AddSingleton<IClickFeedUtility, ClickFeedUtility>();
                    // Three IBaseHandler implementations are registered. Resolving
                    // IEnumerable<IBaseHandler> yields all of them in registration order, while a
                    // single GetService<IBaseHandler> returns the last one, DriverInstallApi.
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, HardwareDiagsApi>();
                    ServiceRegistryCollections.AddSingleton<ITerminateAgents, TerminateAgents>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DriverScanApi>();
                    ServiceRegistryCollections.AddSingleton<IBaseHandler, DriverInstallApi>();
                    ServiceRegistryCollections.AddSingleton<IMandatoryScheduleScan, MandatoryScheduleScan>();
                    ServiceRegistryCollections.AddSingleton<IRunAllScheduleScan, RunAllScheduleScan>();
                    ICentralDataStore centralDataStore = _pluginResolver.GetInternalPlugin(ScheduleScan.ScheduleScanAgent, typeof(ICentralDataStore)) as ICentralDataStore;
                    // Without the data store the project type cannot be known, so no provider is
                    // built.
                    if (centralDataStore == null)
                    {
                        logger.Error("Central Data Store plugin could not be loaded.");
                        ServiceRegistryCollections.Clear();
                        return null;
                    }
                    // The sub-client type decides the processor: EProjectType.Consumer selects
                    // ScheduleScanConsumerProcessor, and every other value falls through to
                    // ScheduleScanCommercialProcessor.
                    EProjectType projectType = centralDataStore.GetSubClientTypeAsync().GetAsyncResult(false);
                    if (projectType == EProjectType.Consumer)
                    {
                        logger.Debug("ScheduleScanConsumerProcessor is resolved for IScheduleScanProcessor");
                        ServiceRegistryCollections.AddSingleton<IScheduleScanProcessor, ScheduleScanConsumerProcessor>();
                    }
                    else
                    {
                        logger.Debug("ScheduleScanCommercialProcessor is resolved for IScheduleScanProcessor");
                        ServiceRegistryCollections.AddSingleton<IScheduleScanProcessor, ScheduleScanCommercialProcessor>();
                    }

                    // The router adds its registrations before the provider is built; anything
                    // added after the build would not be resolvable.
                    MessageRouterContainer.InitializeMessageRouter(ServiceRegistryCollections, new List<EClientSource>() { EClientSource.SCHEDULE_SCAN });
                    serviceProvider = ServiceRegistryCollections.BuildServiceProvider();
                    return serviceProvider;
                }
            }
        }
    }
}
