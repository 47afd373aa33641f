using System.Collections.Generic;
using CaptureDriver;

namespace Peltevel.Dormezo.OBBERIA.EC
{
    /// <summary>
    /// The cameras attached to this machine.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Names of the attached cameras, read anew on every call into a new list.
        /// </summary>
        public static List<string> DeviceMonikers
        {
            get { return CaptureDevice.AttachedNames(); }
        }
    }
}
