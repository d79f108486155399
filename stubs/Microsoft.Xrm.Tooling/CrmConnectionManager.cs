// Stand-in for Microsoft.Xrm.Tooling.CrmConnectControl.CrmConnectionManager, whose package is not served
// here: signs in to a CRM organization through the Microsoft.Xrm.Sdk service proxy.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.ServiceModel.Description;

namespace Microsoft.Xrm.Tooling.CrmConnectControl
{
    /// <summary>
    /// Signs in to a CRM organization and keeps the connection
    /// </summary>
    public class CrmConnectionManager
    {
        public CrmConnectionManager()
        {
            ConnectedOrgPublishedEndpoints = new EndpointCollection();
        }

        /// <summary>
        /// The connection; not ready when the sign-in failed
        /// </summary>
        public CrmServiceClient CrmSvc { get; private set; }

        /// <summary>
        /// The signed-in organization's endpoints; WebApplication is the organization URL
        /// </summary>
        public EndpointCollection ConnectedOrgPublishedEndpoints { get; private set; }

        /// <summary>
        /// Signs in to the organization at the URL with the user name and password
        /// </summary>
        public void ConnectToServer(string organizationUrl, string userName, string password)
        {
            IOrganizationService service = null;
            try
            {
                ClientCredentials credentials = new ClientCredentials();
                credentials.UserName.UserName = userName;
                credentials.UserName.Password = password;
                OrganizationServiceProxy proxy = new OrganizationServiceProxy(
                    new Uri(organizationUrl.TrimEnd('/') + "/XRMServices/2011/Organization.svc"), null, credentials, null);
                proxy.Authenticate();
                service = proxy;
                ConnectedOrgPublishedEndpoints[EndpointType.WebApplication] = organizationUrl;
            }
            catch (Exception)
            {
                // A failed sign-in leaves the connection without a service, so it is not ready.
            }
            CrmSvc = new CrmServiceClient(service);
        }
    }
}
