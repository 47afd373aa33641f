/*
 * Defines a void callback taking one BERResponse; C# will not assign a SampleResponseHandler
 * instance to it directly.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates
{
    public delegate void VideoFrameResponseHandler(BERResponse response);
}
