using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer.Delegates
{
    /// <summary>
    /// Handler signatures for the XML servers' events; each receives the deserialized message on a
    /// thread-pool thread.
    /// </summary>
    public delegate void RunningDevicesRequestHandler(ClientCommandRequest runningDevicesRequest);

    public delegate void DeviceManagerEventRequestHandler(DeviceManagerEventRequest eventRequest);

    public delegate void DeviceCommandRequestHandler(DeviceCommandRequest commandRequest);

    public delegate void DeviceEventResponseHandler(DeviceEventResponse eventResponse);
}
