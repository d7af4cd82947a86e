// Missing from the first commit: under Mono, the endpoints that CommClient.RunService adds for 127.0.0.1, [::1] and
// localhost on one port share one channel dispatcher, so every request matches all three and fails
// (MultipleFilterMatchesException). This service behavior, named in PritaFen.exe.config, makes each endpoint match
// only requests to its own host name, as the binding's HostNameComparisonMode.Exact asks.
namespace ClientCommunicator
{
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    public class HostNameFilter : BehaviorExtensionElement, IServiceBehavior, IEndpointBehavior
    {
        public override Type BehaviorType
        {
            get { return typeof(HostNameFilter); }
        }

        protected override object CreateBehavior()
        {
            return this;
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // endpoint behaviors run after the service behaviors: this one comes after WebHttpBehavior's filter
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                endpoint.Behaviors.Add(this);
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.AddressFilter = new PrefixEndpointAddressMessageFilter(endpoint.Address, true);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
