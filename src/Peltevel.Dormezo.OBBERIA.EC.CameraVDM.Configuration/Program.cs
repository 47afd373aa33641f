using System;
using System.Windows.Forms;

namespace Peltevel.Dormezo.OBBERIA.EC.CameraVDM.Configuration
{
    static class Program
    {
        /// <summary>
        /// Runs the configuration utility; it starts hidden in the tray, whose menu opens and
        /// exits it.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CameraVDMConfiguration());
        }
    }
}
