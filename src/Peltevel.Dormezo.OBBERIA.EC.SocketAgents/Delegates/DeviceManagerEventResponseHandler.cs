/*
 * Defines a callback type: a void method that receives one DeviceManagerEventResponse message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void DeviceManagerEventResponseHandler(DeviceManagerEventResponse deviceManagerEventResponse);
}
