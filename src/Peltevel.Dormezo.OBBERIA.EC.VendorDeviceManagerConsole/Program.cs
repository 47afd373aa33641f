using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;
using System;
using System.Threading;

//******************************************************************/
//*   File Name : Program.cs                                       */
//*   Description :This file contains generic defination           */
//*          for AADHAAR Camera Vendor Device Managager Console.       */
//*          This Console application runs Vendor Device Manager       */
//*          on Client PC.This console application           */
//*          starts the device manager as Service.            */
//******************************************************************/
namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManagerConsole
{
    /// <summary>
    /// This class hosts the AADHAAR(CAMERA) Vendor "Device Manager" service.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.Title = "AADHAAR Camera Vendor Device manager";
            //Start Device MAnager as a service
            VDMManager vdmManager = new VDMManager();
            // Start runs on a thread-pool thread so Main can keep the console free to wait for
            // Enter. Pool threads are background threads, so whatever Start is still doing stops
            // when Main returns after Shutdown.
            ThreadPool.QueueUserWorkItem(new WaitCallback(vdmManager.Start), null);
            Console.WriteLine("AADHAAR Camera Vendor Device Manager started. Press [ENTER] to shutdown.");
            // Blocks until the operator presses Enter; end of input also returns here and shuts
            // down.
            Console.ReadLine();
            vdmManager.Shutdown();
        }
    }
}
