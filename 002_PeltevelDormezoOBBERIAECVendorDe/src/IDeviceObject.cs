namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// A capture device hosted by the VDM: started by Initialize, stopped by ShutdownDevice, and
    /// known to the device manager by its DeviceUri.
    /// </summary>
    public interface IDeviceObject
    {
        string DeviceUri { get; }
        void Initialize();
        void ShutdownDevice();
    }
}
