/*
 * Registers a Windows service that runs as LocalSystem and starts automatically. It starts the
 * service right after install and stops it before uninstall by running net.exe hidden and waiting
 * for it to exit. The constructor builds the process and service installers and adds them to
 * Installers, so the base Install and Uninstall act on them. The start and stop helpers read the
 * display name from that same service installer.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManagerService
{
    /// <summary>
    /// RunInstaller(true) marks this class for discovery by installer tools such as InstallUtil.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller _process;
        private ServiceInstaller _service;
        private IContainer components;

        /// <summary>
        /// The base install must run first so the service exists before net start asks for it by
        /// name.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // install the installer
            base.Install(stateSaver);

            // start the service after installation
            StartService();
        }

        /// <summary>
        /// Stopping first means the service is not removed while it is still running.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            // stop the service before uninstallation
            StopService();

            // uninstall the installer
            base.Uninstall(savedState);
        }

        private void StartService()
        {
            Process sp = new Process();

            if (sp != null)
            {
                sp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                sp.StartInfo.FileName = "net.exe";
                // The name is quoted because it contains spaces, which net.exe would otherwise
                // split into separate arguments.
                sp.StartInfo.Arguments = "start \"" + _service.DisplayName + "\"";

                if (sp.Start())
                {
                    sp.WaitForExit();
                }
                sp.Dispose();
            }
        }

        private void StopService()
        {
            Process sp = new Process();

            if (sp != null)
            {
                sp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                sp.StartInfo.FileName = "net.exe";
                sp.StartInfo.Arguments = "stop \"" + _service.DisplayName + "\"";

                if (sp.Start())
                {
                    sp.WaitForExit();
                }
                sp.Dispose();
            }
        }

        public ProjectInstaller()
        {
            InitializeComponent();

            _process = new ServiceProcessInstaller();
            _process.Account = ServiceAccount.LocalSystem;

            _service = new ServiceInstaller();
            // ServiceName and DisplayName share one value, so net start and stop find this service
            // by that name.
            _service.ServiceName = _service.DisplayName = "SOLLATRO Camera Vendor Device Manager";
            _service.Description = "Provides biometric (face) capture functionality for any USB-enabled and Windows-compatible camera.";
            _service.StartType = ServiceStartMode.Automatic;

            Installers.Add(_process);
            Installers.Add(_service);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
