// Stand-in for the host's service registry (Torritix.SupportAssist.Client.ServiceRegistry): finds
// the plug-ins that the stand-in agent serves.
using System;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object GetInternalPlugin(IAgent agent, Type type);
        object GetExternalPlugin(IAgent agent, Type type, EServiceType serviceType);
    }

    public class PluginResolver : IPluginResolver
    {
        public object GetInternalPlugin(IAgent agent, Type type) => (agent as Agent)?.GetInternalPlugin(type);

        /// <summary>Loads the sub-agent that serves the plug-in, if the agent has one.</summary>
        public object GetExternalPlugin(IAgent agent, Type type, EServiceType serviceType) => (agent as Agent)?.LoadExternalPlugin(type, serviceType);
    }
}
