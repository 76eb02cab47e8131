/*
 * Checks that CheckDalvidexAccessible reports false when nothing listens at the BrowserLogin
 * address, then true once an HttpListener answers requests under "/heartbeat/" there. SettingsTest
 * reloads the default settings, so the address set here does not carry into other tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RenreZo.Controller;
using RenreZo.Properties;
using Xunit;

namespace RenreZo.Tests
{
    public class InternetStatusControllerTests : SettingsTest
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. Stopping the listener leaves the
        /// port closed, so a request to it fails.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task HeartbeatIsReachedOnlyWhenItAnswers()
        {
            string address = "http://127.0.0.1:" + FreePort();
            Settings.Default.BrowserLogin = address;
            Assert.False(await new InternetStatusController().CheckDalvidexAccessible());

            using (var heartbeat = new HttpListener())
            {
                heartbeat.Prefixes.Add(address + "/heartbeat/");
                heartbeat.Start();
                // Answers exactly one request by closing the response, so only one heartbeat check
                // can succeed. Awaiting it afterwards surfaces any failure in that request.
                Task answer = heartbeat.GetContextAsync().ContinueWith(request => request.Result.Response.Close());

                Assert.True(await new InternetStatusController().CheckDalvidexAccessible());
                await answer;
            }
        }
    }
}
