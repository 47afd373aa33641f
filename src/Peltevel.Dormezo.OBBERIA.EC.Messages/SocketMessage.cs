namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// One message as it goes over a socket: its encoded bytes, and what the sender knows of it.
    /// </summary>
    public class SocketMessage
    {
        /// <summary>
        /// Request id of the message; a reply carries the id of its request.
        /// </summary>
        public string CorrelationID { get; set; }

        /// <summary>
        /// True for a request, which is recorded in CorrelationIDDictionary until its reply comes.
        /// </summary>
        public bool IsRequest { get; set; }

        public MessageType MessageType { get; set; }

        /// <summary>
        /// Encoded message: UTF-8 XML or a BER record.
        /// </summary>
        public byte[] Message { get; set; }
    }
}
