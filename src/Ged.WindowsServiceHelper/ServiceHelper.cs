/*
 * Starts, stops and reports on one Windows service named by serviceName. Start and stop send the
 * command and wait up to the given timeout for the target status. Any exception, including a
 * timeout, becomes false. Each method creates and disposes its own ServiceController.
 * ServiceStatus maps the current status to a French label and reports a lookup failure as "Service
 * introuvable".
 */
using System;
using System.ServiceProcess;

namespace Ged.WindowsServiceHelper
{
    public static class ServiceHelper
    {
        static string serviceName = "Service.RENDATO";

        public static bool StartService(int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Start throws when the service is already running, which returns false here.
                service.Start();
                // A timeout throws and returns false, though the service may still finish starting
                // afterwards.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                service.Dispose();
            }
        }

        public static bool StopService(int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                service.Dispose();
            }
        }

        public static string ServiceStatus()
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                // Reading Status throws for a service that does not exist, which the catch below
                // reports.
                switch (service.Status)
                {
                    case ServiceControllerStatus.Running:
                        return "Exécution";
                    case ServiceControllerStatus.Stopped:
                        return "Arrêté";
                    case ServiceControllerStatus.Paused:
                        return "En pause";
                    case ServiceControllerStatus.StopPending:
                        return "Arrêt en cours";
                    case ServiceControllerStatus.StartPending:
                        return "Démarrage";
                    // Statuses not listed, such as PausePending or ContinuePending, fall here.
                    default:
                        return "inconnu";
                }
            }
            catch (Exception)
            {
                return "Service introuvable";
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
