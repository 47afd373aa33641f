/*
 * Defines a callback type: a void method that receives a ClientCommandResponse, not a
 * device-specific response type.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void DevicesInfoCommandResponseHandler(ClientCommandResponse response);
}
