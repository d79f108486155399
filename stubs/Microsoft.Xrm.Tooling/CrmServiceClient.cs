// Stand-in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient, whose package does not restore here: a
// connection around an organization service. It signs in through the service proxy only.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    /// <summary>
    /// A CRM connection
    /// </summary>
    public class CrmServiceClient
    {
        /// <summary>
        /// Creates the connection around a signed-in organization service, or around none when the
        /// sign-in failed
        /// </summary>
        public CrmServiceClient(IOrganizationService organizationService)
        {
            OrganizationServiceProxy = organizationService;
        }

        /// <summary>
        /// Whether the connection has an organization service
        /// </summary>
        public bool IsReady
        {
            get { return OrganizationServiceProxy != null; }
        }

        /// <summary>
        /// The organization service the connection signed in with
        /// </summary>
        public IOrganizationService OrganizationServiceProxy { get; private set; }

        /// <summary>
        /// Always null: the stand-in does not sign in through the web client
        /// </summary>
        public OrganizationWebProxyClient OrganizationWebProxyClient
        {
            get { return null; }
        }
    }
}
