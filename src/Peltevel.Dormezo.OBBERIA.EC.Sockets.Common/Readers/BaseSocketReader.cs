namespace Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers
{
    using System.Collections.Generic;

    /// <summary>
    /// Base socket reader
    /// </summary>
    public abstract class BaseSocketReader
    {
        /// <summary>
        /// Process the request bytes and break them into message bytes
        /// </summary>
        /// <param name="bytesRead">bytes read</param>
        /// <param name="state">Socket state</param>
        /// <returns>message bytes</returns>
        public abstract List<byte[]> ParseRequest(int bytesRead, SocketState state);
    }
}
