/*
 * Reports connectivity in two steps: whether any network interface is up, and whether the service
 * heartbeat address answers a request.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace RenreZo.Controller
{
    public class InternetStatusController
    {
        private const string DALVIDEXADDRESS = "https://portal.vendor.example";

        public bool NetworkAccessible()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public async Task<bool> CheckDalvidexAccessible()
        {
            try
            {
                // Adds TLS 1.1 and 1.2 to the process-wide allowed protocols; the OR keeps any
                // flags already set.
                SwitchOnTLS12();

                using (var client = new WebClient())
                {
                    string heartbeat = Properties.Settings.Default.DalvidexHeartbeatAddress;

                    LoginController loginController = new LoginController();
                    string baseAddress = loginController.GetEnvironmentBaseAddress();

                    // The heartbeat URL is the environment base address from LoginController
                    // followed by the heartbeat setting. The stream is opened and disposed without
                    // being read, because only success matters.
                    using (await client.OpenReadTaskAsync(new Uri(baseAddress + heartbeat)))
                    {
                    }
                }
                return true;
            }
            catch
            {
                // Any exception, including a malformed URI, a failed connection or an HTTP error,
                // yields false.
                return false;
            }

        }
        private static void SwitchOnTLS12()
        {
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
    }
}
