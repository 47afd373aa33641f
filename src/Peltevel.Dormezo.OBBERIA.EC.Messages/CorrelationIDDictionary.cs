using System.Collections.Generic;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Requests sent and not yet answered in this process, by request id, with the type they were
    /// sent as. A reply has the shape of several requests, so that type tells what it answers.
    /// </summary>
    public static class CorrelationIDDictionary
    {
        private static readonly Dictionary<string, MessageType> _Requests = new Dictionary<string, MessageType>();

        /// <summary>
        /// Records a request before it is sent. A request sent to several peers under one id is
        /// recorded once.
        /// </summary>
        public static void Add(string correlationID, MessageType messageType)
        {
            lock (_Requests)
            {
                _Requests[correlationID] = messageType;
            }
        }

        /// <summary>
        /// Removes the request once its reply has come or its send failed, and gives the type it
        /// was sent as; null when no such request is waiting.
        /// </summary>
        public static MessageType? Correlate(string correlationID)
        {
            lock (_Requests)
            {
                MessageType messageType;
                if (!_Requests.TryGetValue(correlationID, out messageType))
                    return null;
                _Requests.Remove(correlationID);
                return messageType;
            }
        }

        /// <summary>
        /// True while the request still waits for its reply.
        /// </summary>
        public static bool Contains(string correlationID)
        {
            lock (_Requests)
            {
                return _Requests.ContainsKey(correlationID);
            }
        }
    }
}
