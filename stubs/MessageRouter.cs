// Stand-in for the host's message router (Torritix.SupportAssist.Client.MessageRouter): keeps the
// jobs in progress by request id and hands each response to the handler of its job's message
// id. The map from message id to handler is read from applicationSettings.json
// (MessageRouter:Handlers).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.MessageRouter.Handler;

namespace Torritix.SupportAssist.Client.MessageRouter
{
    public interface IMessageRouterManager
    {
        void ProcessInternalResponse(MessageResponse response, IDictionary<string, EApiMessageId> jobDetails);
    }

    public static class HandlerUtilities
    {
        private static readonly ConcurrentDictionary<string, EApiMessageId> jobDetails = new();

        public static void AddJobDetails(string requestId, EApiMessageId messageId) => jobDetails[requestId] = messageId;

        /// <summary>Removes the jobs of the response's requests; a null response removes nothing.</summary>
        public static void RemoveJobDetailsOnCompletion(MessageResponse response, EApiMessageId messageId = EApiMessageId.None)
        {
            foreach (var request in response?.RequestDetails ?? new List<RequestDetails>())
            {
                jobDetails.TryRemove(request.RequestId, out _);
            }
        }

        public static IDictionary<string, EApiMessageId> GetJobDetailsInProgress() => jobDetails;
    }

    public static class MessageRouterContainer
    {
        public static void InitializeMessageRouter(IServiceCollection services, List<EClientSource> clientSources)
        {
            services.AddSingleton<IMessageRouterManager, MessageRouterManager>();
        }
    }

    internal class MessageRouterManager : IMessageRouterManager
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IConfigurationRoot configuration;

        public MessageRouterManager(IServiceProvider serviceProvider, IConfigurationRoot configuration)
        {
            this.serviceProvider = serviceProvider;
            this.configuration = configuration;
        }

        public void ProcessInternalResponse(MessageResponse response, IDictionary<string, EApiMessageId> jobDetails)
        {
            var requestId = response?.RequestDetails?.Select(x => x.RequestId).FirstOrDefault(jobDetails.ContainsKey);
            if (requestId == null)
            {
                return;
            }
            string handlerName = configuration[$"MessageRouter:Handlers:{jobDetails[requestId]}"];
            var handler = serviceProvider.GetServices<IBaseHandler>().OfType<BaseHandler>().FirstOrDefault(x => x.GetType().Name == handlerName);
            handler?.Invoke(response);
        }
    }
}

namespace Torritix.SupportAssist.Client.MessageRouter.Handler
{
    public interface IBaseHandler { }

    public abstract class BaseHandler : IBaseHandler
    {
        protected BaseHandler(IMessageRouterManager messageRouter)
        {
            MessageRouter = messageRouter;
        }

        protected IMessageRouterManager MessageRouter { get; set; }

        public abstract void Invoke(MessageResponse message);
    }
}
