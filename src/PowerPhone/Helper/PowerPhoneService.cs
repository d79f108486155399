using System;
using System.Reflection;
using System.ServiceModel;

namespace PowerPhone.Helper
{
    /// <summary>
    /// The local endpoint of a running PowerPhone.
    /// </summary>
    [ServiceContract]
    public interface IPowerPhoneService
    {
        /// <summary>
        /// Returns the running program's version
        /// </summary>
        [OperationContract]
        string GetVersion();
    }

    /// <summary>
    /// Hosts IPowerPhoneService at Uri, so a client that reads the URI from the config reaches this
    /// running copy.
    /// </summary>
    public class PowerPhoneService : IPowerPhoneService
    {
        private ServiceHost _host;

        /// <summary>
        /// The address the service is hosted at
        /// </summary>
        public string Uri { get; set; }

        public void OpenConnection()
        {
            _host = new ServiceHost(typeof(PowerPhoneService), new Uri(Uri));
            _host.AddServiceEndpoint(typeof(IPowerPhoneService), new BasicHttpBinding(), string.Empty);
            _host.Open();
        }

        public void CloseConnection()
        {
            _host.Close();
        }

        public string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
