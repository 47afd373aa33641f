/*
 * Hosts the device manager in a console window: starts it, blocks until Enter is pressed, then
 * shuts it down and waits one second before exiting.
 */
#region References

using System;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.DeviceManager;

#endregion

namespace Peltevel.Dormezo.OBBERIA.EC.DeviceManagerConsole {
    public class Program {
        #region Static members

        public static void Main(string[] args) {
            Console.Title = "SOLLATRO Biometrics Device manager";
            DeviceManager.DeviceManager.Start();
            Console.WriteLine("SOLLATRO Biometrics Device Manager started. Press [ENTER] to shutdown.");
            // If standard input is closed or redirected, ReadLine returns at once and shutdown
            // follows immediately.
            Console.ReadLine();
            DeviceManager.DeviceManager.Shutdown();
            Thread.Sleep(1000);
        }

        #endregion
    }
}
