using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Raised by a device when it arrives; VDMManager passes the request on to the device manager.
    /// </summary>
    public delegate void DeviceArrivalEventRequestHandler(DeviceManagerEventRequest deviceArrival);

    /// <summary>
    /// Raised by a device when it goes; VDMManager passes the request on to the device manager.
    /// </summary>
    public delegate void DeviceRemovalEventRequestHandler(DeviceManagerEventRequest deviceRemoval);
}
