using System;
using Messages = Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer.Delegates
{
    /// <summary>
    /// Delegate definition for the SampleRequest event.
    /// </summary>
    /// <param name="getSampleRequest">BER request encoded in byte stream</param>
    public delegate void SampleRequestHandler(Messages.BERRequest getSampleRequest);

    /// <summary>
    /// Delegate definition for the FrmeRequest event.
    /// </summary>
    /// <param name="getFrameRequest">BER request encoded in byte stream</param>
    public delegate void FrameRequestHandler(Messages.BERRequest getFrameRequest);

    /// <summary>
    /// Delegate definition for server restart event.
    /// </summary>
    public delegate void SocketServerStartedHandler();
}
