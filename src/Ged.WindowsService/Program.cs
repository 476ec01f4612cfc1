using System.ServiceProcess;

namespace Ged.WindowsService
{
    /// <summary>
    /// Hands the single ServiceGed instance to the service control manager; ServiceBase.Run blocks
    /// until the service stops.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ServiceGed() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
