/*
 * Defines a void callback taking one BERResponse; VideoFrameResponseHandler has the same signature
 * but is a separate delegate type.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void SampleResponseHandler(BERResponse response);
}
