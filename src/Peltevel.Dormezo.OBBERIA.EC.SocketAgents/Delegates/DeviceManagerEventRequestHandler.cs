/*
 * Defines a callback type: a void method that receives one DeviceManagerEventRequest message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void DeviceManagerEventRequestHandler(DeviceManagerEventRequest deviceManagerEventRequest);
}
