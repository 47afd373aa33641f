using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer.Delegates
{
    /// <summary>
    /// Handler signatures for the XML servers' events; each receives the deserialized message on a
    /// thread-pool thread. The device manager's handlers also get the state of the connection the
    /// message came on, to reply on it.
    /// </summary>
    public delegate void RunningDevicesRequestHandler(ClientCommandRequest runningDevicesRequest, SocketState socketState);

    public delegate void DeviceManagerEventRequestHandler(DeviceManagerEventRequest eventRequest, SocketState socketState);

    public delegate void DeviceCommandRequestHandler(DeviceCommandRequest commandRequest);

    public delegate void DeviceEventResponseHandler(DeviceEventResponse eventResponse);
}
