/*
 * Sets a fixed User-Agent header on every request sent by a WCF client endpoint. The endpoint
 * behavior registers a message inspector, which adds or reuses the request's HTTP property before
 * the request is sent.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CyviRel.EOT.Dynamics
{
    internal class UserAgentEndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint
            , System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Only the client side is hooked; the other behavior members do nothing.
            clientRuntime.MessageInspectors
                .Add(new UserAgentMessageInspector());
        }

        public void ApplyDispatchBehavior(
            ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        { }

        public void Validate(ServiceEndpoint endpoint)
        { }
    }

    internal class UserAgentMessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// The same header value is sent on every request.
        /// </summary>
        private const string USER_AGENT = "M-Files Dynamics CRM Data Connector";

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        { }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            HttpRequestMessageProperty httpRequestMessage = null;
            object httpRequestMessageObject;

            // Reusing an existing HTTP property keeps any headers already set on it; a new one is
            // added only when none is present.
            if (request.Properties.TryGetValue(
                HttpRequestMessageProperty.Name, out httpRequestMessageObject))
            {
                httpRequestMessage = httpRequestMessageObject as HttpRequestMessageProperty;
            }

            if (httpRequestMessage == null)
            {
                httpRequestMessage = new HttpRequestMessageProperty();
                request.Properties.Add(
                    HttpRequestMessageProperty.Name,
                    httpRequestMessage);
            }

            // Overwrites any User-Agent already present.
            httpRequestMessage.Headers["User-Agent"] = USER_AGENT;

            // No correlation state is needed because AfterReceiveReply does nothing.
            return null;
        }
    }
}
