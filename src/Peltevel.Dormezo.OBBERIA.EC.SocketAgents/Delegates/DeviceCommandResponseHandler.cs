/*
 * Defines a callback type: a void method that receives one DeviceCommandResponse message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void DeviceCommandResponseHandler(DeviceCommandResponse deviceCommandResponse);
}
