namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// A capture device hosted by the VDM.
    /// </summary>
    public interface IDeviceObject
    {
    }
}
