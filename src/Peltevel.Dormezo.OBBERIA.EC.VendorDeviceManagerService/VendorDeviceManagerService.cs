using System.ServiceProcess;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManagerService
{
    /// <summary>
    /// Hosts the camera Vendor Device Manager as a service, as the console program does.
    /// </summary>
    public class VendorDeviceManagerService : ServiceBase
    {
        private VDMManager _VDMManager;

        public VendorDeviceManagerService()
        {
            // The name ProjectInstaller registers the service under.
            ServiceName = "SOLLATRO Camera Vendor Device Manager";
        }

        protected override void OnStart(string[] args)
        {
            _VDMManager = new VDMManager();
            // Start waits for the device manager, so it runs on a pool thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(_VDMManager.Start), null);
        }

        protected override void OnStop()
        {
            _VDMManager.Shutdown();
        }
    }
}
