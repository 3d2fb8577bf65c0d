// Stand-in for the host agent framework (Torritix.Client.Framework): the event arguments, the
// plug-in attributes and the agent that loads the plug-in. The agent keeps event handlers by
// name and the plug-ins it serves; the host raises an event by name with RaiseEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.Client.Framework.Common
{
    public class EventManagerArgs : EventArgs
    {
        public string EventName { get; set; }
        public object Tag { get; set; }
    }

    public enum EPluginExecutionState { UnInitialized, Initialized }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
        public string PluginState { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);
    }

    /// <summary>
    /// The stand-in agent. Internal plug-ins are kept by type; external ones (run in sub-agents)
    /// by type and service type, and are loaded when resolved and unloaded when terminated.
    /// </summary>
    public class Agent : IAgent
    {
        private readonly Dictionary<string, List<EventHandler<EventManagerArgs>>> handlers = new();
        private readonly Dictionary<Type, object> internalPlugins = new();
        private readonly Dictionary<(Type, EServiceType), object> externalPlugins = new();
        private readonly HashSet<(Type, EServiceType)> loaded = new();

        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventName, out var list))
                {
                    handlers[eventName] = list = new List<EventHandler<EventManagerArgs>>();
                }
                list.Add(handler);
            }
        }

        public void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(eventName, out var list))
                {
                    list.Remove(handler);
                }
            }
        }

        /// <summary>Host side: raises an event by name, as the scheduler does when a job is due.</summary>
        public void RaiseEvent(string eventName, object tag = null)
        {
            EventHandler<EventManagerArgs>[] current;
            lock (handlers)
            {
                current = handlers.TryGetValue(eventName, out var list) ? list.ToArray() : Array.Empty<EventHandler<EventManagerArgs>>();
            }
            foreach (var handler in current)
            {
                handler(this, new EventManagerArgs { EventName = eventName, Tag = tag });
            }
        }

        /// <summary>Host side: the number of handlers of each event that has any.</summary>
        public Dictionary<string, int> Subscriptions()
        {
            lock (handlers)
            {
                return handlers.Where(x => x.Value.Count > 0).ToDictionary(x => x.Key, x => x.Value.Count);
            }
        }

        public void AddInternalPlugin(Type type, object plugin) => internalPlugins[type] = plugin;

        public void AddExternalPlugin(Type type, EServiceType serviceType, object plugin) => externalPlugins[(type, serviceType)] = plugin;

        internal object GetInternalPlugin(Type type) => internalPlugins.TryGetValue(type, out var plugin) ? plugin : null;

        internal object LoadExternalPlugin(Type type, EServiceType serviceType)
        {
            lock (loaded)
            {
                if (!externalPlugins.TryGetValue((type, serviceType), out var plugin))
                {
                    return null;
                }
                loaded.Add((type, serviceType));
                return plugin;
            }
        }

        internal bool IsLoaded(Type type, EServiceType serviceType)
        {
            lock (loaded)
            {
                return loaded.Contains((type, serviceType));
            }
        }

        /// <summary>Unloads the sub-agents of a service type; returns how many were running.</summary>
        internal int Unload(EServiceType serviceType)
        {
            lock (loaded)
            {
                return loaded.RemoveWhere(x => x.Item2 == serviceType);
            }
        }
    }
}

namespace DCF.Common
{
    /// <summary>Placeholder: the plug-in imports this namespace and uses nothing from it.</summary>
    internal static class Placeholder { }
}

namespace Torritix.SupportAssist.Client.DriverUpdate.Schedule.Update
{
    /// <summary>Placeholder: the plug-in imports this namespace and uses nothing from it.</summary>
    internal static class Placeholder { }
}
