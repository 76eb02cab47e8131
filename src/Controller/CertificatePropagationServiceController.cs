/*
 * Wraps the Windows service named in the CertPropServName setting so callers can check whether it
 * is running and can stop it. The constructor looks the service up once and throws if it is not
 * there, so later calls all work on that one ServiceController. Stopping is asynchronous and waits
 * up to ten seconds for the service to report Stopped.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace RenreZo.Controller
{
    public class CertificatePropagationServiceController
    {
        private ServiceController service;
        private readonly string SERVICENAME = Properties.Settings.Default.CertPropServName;

        public CertificatePropagationServiceController()
        {
            service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SERVICENAME);

            if(service == null)
            {
                //Can't find service, maybe a non windows OS

                throw new PlatformNotSupportedException("The Windows Certificate Propagation Service (named " + SERVICENAME + ") could not be found on your system");
            }
        }

        /// <summary>
        /// Any status other than Stopped counts as running or pending, including StartPending,
        /// StopPending and Paused.
        /// </summary>
        public bool ServiceRunningOrPending()
        {
            if(service.Status == ServiceControllerStatus.Stopped)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> StopService()
        {
            // When CanStop is false the method throws instead of returning false, so callers must
            // handle both outcomes.
            if(service.CanStop)
            {
                try
                {
                    service.Stop();
                    // WaitForStatus blocks, so it runs on a thread-pool task; if ten seconds pass
                    // without Stopped, the method returns false instead of throwing.
                    await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10)));
                    return true;
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
            else
            {
                //Can't stop service, maybe a non windows OS

                throw new PlatformNotSupportedException("Windows Certificate Propagation Service cannot be stopped");
            }
        }
    }
}
