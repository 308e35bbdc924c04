// Stand-in for the SDK's DiscoveryServiceProxy and OrganizationServiceProxy, whose constructors
// can't run under Mono. Each opens a channel of the SDK's own service contract over
// BasicHttpBinding (Transport security for an https uri) and sends the user name and password as
// an HTTP Basic Authorization header with every call. The home realm uri and the device
// credentials are taken and not used: this stand-in has no federation sign-in.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk.Client
{
    public abstract class BasicAuthenticationChannel<TService>
    {
        readonly TService channel;

        readonly string authorization;

        protected BasicAuthenticationChannel(Uri uri, ClientCredentials clientCredentials)
        {
            BasicHttpBinding binding = new BasicHttpBinding(uri.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            this.channel = new ChannelFactory<TService>(binding, new EndpointAddress(uri)).CreateChannel();
            this.authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                clientCredentials.UserName.UserName + ":" + clientCredentials.UserName.Password));
        }

        protected TResult Call<TResult>(Func<TService, TResult> call)
        {
            using (new OperationContextScope((IContextChannel)this.channel))
            {
                HttpRequestMessageProperty request = new HttpRequestMessageProperty();
                request.Headers["Authorization"] = this.authorization;
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = request;
                return call(this.channel);
            }
        }
    }

    public class DiscoveryServiceProxy : BasicAuthenticationChannel<IDiscoveryService>
    {
        public DiscoveryServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
            : base(uri, clientCredentials)
        {
        }

        public DiscoveryResponse Execute(DiscoveryRequest request)
        {
            return this.Call(service => service.Execute(request));
        }
    }

    public class OrganizationServiceProxy : BasicAuthenticationChannel<IOrganizationService>
    {
        public OrganizationServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
            : base(uri, clientCredentials)
        {
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return this.Call(service => service.RetrieveMultiple(query));
        }
    }
}
