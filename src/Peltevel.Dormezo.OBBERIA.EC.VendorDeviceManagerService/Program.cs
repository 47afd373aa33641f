using System.ServiceProcess;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManagerService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new VendorDeviceManagerService()
            };
            // Run hands control to the service control manager and blocks until the listed
            // services stop.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
