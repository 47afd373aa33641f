namespace Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Peltevel.Dormezo.OBBERIA.EC.Messages;
    using Peltevel.Dormezo.OBBERIA.EC.Utilities;

    /// <summary>
    /// XML Socket reader
    /// </summary>
    public sealed class XmlSocketReader : BaseSocketReader
    {
        /// <summary>
        /// Parse request bytes to Xml snippets
        /// </summary>
        /// <param name="bytesRead">Bytes Read</param>
        /// <param name="state">Socket state</param>
        /// <returns>Xml snippets</returns>
        public override List<byte[]> ParseRequest(int bytesRead, SocketState state)
        {
            List<byte[]> ret = new List<byte[]>();

            // The bytes of this read are decoded as UTF-8 after any incomplete bytes kept from the
            // reads before, so a message split across reads, even inside a character, is joined.
            byte[] bytes = state.TotalDataBuffer.SelectMany(chunk => chunk).Concat(state.Buffer.Take(bytesRead)).ToArray();
            state.TotalDataBuffer.Clear();
            string data = Encoding.UTF8.GetString(bytes);
            int consumed = 0;

            // Keep in memory that we are reading data till we get xml terminator
            while (data != null && data.Length > 0)
            {
                // The root tag is taken afresh for each message, so several different documents in
                // one read are each closed by their own tag.
                String rootTag = MessageUtility.GetRootNode(data);
                String xmlTerminator = "</" + rootTag + ">";
                // Check if anywhere xml terminator is existing. We do not require exact match
                int terminatorLoc = data.IndexOf(xmlTerminator, StringComparison.CurrentCultureIgnoreCase);

                // The bytes of the incomplete trailing text are kept in state for the next read; the
                // messages already found before it are returned.
                if (terminatorLoc == -1)
                {
                    // there are no data remaining, so break and wait to get more data
                    state.TotalDataBuffer.Add(bytes.Skip(consumed).ToArray());
                    return ret;
                }

                // For root tag "Req", the terminator "</Req>" found at 10 gives a message of 16
                // characters.
                int newDataPosition = terminatorLoc + xmlTerminator.Length;
                string returnStr = data.Substring(0, newDataPosition);
                byte[] message = Encoding.UTF8.GetBytes(returnStr);
                ret.Add(message);
                consumed += message.Length;

                if (data.Length > newDataPosition)
                {
                    // The remaining text goes round the loop again as the start of the next
                    // message.
                    data = data.Substring(newDataPosition);
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketReader.ParseRequest(): Extra data read - {0}", data), TraceEventType.Error, LogType.Network);
                }
                else
                {
                    data = string.Empty;
                }
            }

            return ret;
        }
    }
}
