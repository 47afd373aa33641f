using System;
using System.Collections.Generic;
using System.Xml;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Reads what an XML message is before it is deserialized.
    /// </summary>
    public static class MessageUtility
    {
        /// <summary>
        /// The reply to each request type that is answered.
        /// </summary>
        private static readonly Dictionary<MessageType, MessageType> _Replies = new Dictionary<MessageType, MessageType>
        {
            { MessageType.Connect, MessageType.HandshakeEventResponseMessage },
            { MessageType.Ping, MessageType.PingEventResponseMessage },
            { MessageType.DeviceArrival, MessageType.DeviceArrivalEventResponseMessage },
            { MessageType.DeviceRemoval, MessageType.DeviceRemovalEventResponseMessage },
            { MessageType.GetSubcriptionRequest, MessageType.SubscriptionResponseMessage },
            { MessageType.GetStartCaptureRequest, MessageType.StartCaptureResponseMessage },
            { MessageType.GetForceCaptureRequest, MessageType.ForceCaptureResponseMessage },
            { MessageType.GetStopCaptureRequest, MessageType.StopCaptureResponseMessage },
            { MessageType.CaptureCompleteEventRequestMessage, MessageType.GetCaptureCompleteResponse }
        };

        /// <summary>
        /// Name of the root element, past any declaration; null until the text holds
        /// the whole start tag.
        /// </summary>
        public static string GetRootNode(string xml)
        {
            int start = xml.IndexOf('<');
            while (start >= 0 && start + 1 < xml.Length && xml[start + 1] == '?')
            {
                start = xml.IndexOf('<', start + 1);
            }
            if (start < 0 || start + 1 >= xml.Length)
                return null;

            int end = xml.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '>', '/' }, start + 1);
            return end < 0 ? null : xml.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// A request's type comes from its root element and the child it carries. A reply's type
        /// comes from the request it answers, found by RequestId in CorrelationIDDictionary, where
        /// the request is then correlated.
        /// </summary>
        public static MessageType GetXmlMessageType(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            XmlElement root = document.DocumentElement;
            XmlElement requestId = root["RequestId"];

            switch (root.Name)
            {
                case "DeviceManagerEventRequest":
                    if (root["Connect"] != null) return MessageType.Connect;
                    if (root["Ping"] != null) return MessageType.Ping;
                    if (root["Arrival"] != null) return MessageType.DeviceArrival;
                    if (root["Removal"] != null) return MessageType.DeviceRemoval;
                    break;

                case "ClientCommandRequest":
                    return MessageType.GetRunningDevcieRequest;

                case "ClientCommandResponse":
                    // Answers a running devices request, or tells of an arrival unasked.
                    if (requestId != null)
                        CorrelationIDDictionary.Correlate(requestId.InnerText);
                    return MessageType.DevicesInfoCommandResponseMessage;

                case "DeviceCommandRequest":
                    if (root["Subscribe"] != null) return MessageType.GetSubcriptionRequest;
                    if (root["StartCapture"] != null) return MessageType.GetStartCaptureRequest;
                    if (root["ForceCapture"] != null) return MessageType.GetForceCaptureRequest;
                    if (root["StopCapture"] != null) return MessageType.GetStopCaptureRequest;
                    break;

                case "DeviceEventRequest":
                    if (root["CaptureComplete"] != null) return MessageType.CaptureCompleteEventRequestMessage;
                    break;

                case "DeviceManagerEventResponse":
                case "DeviceCommandResponse":
                case "DeviceEventResponse":
                    MessageType? request = requestId == null ? null : CorrelationIDDictionary.Correlate(requestId.InnerText);
                    MessageType reply;
                    if (request.HasValue && _Replies.TryGetValue(request.Value, out reply))
                        return reply;
                    throw new FormatException(string.Format("{0} answers no request sent: RequestId {1}", root.Name, requestId == null ? null : requestId.InnerText));
            }

            throw new FormatException("Unknown message " + root.Name);
        }

        /// <summary>
        /// The device as a client sees it in a devices info message.
        /// </summary>
        public static ClientCommandResponseArrival ConvertToClientCommandResponse(DeviceManagerEventRequestArrival arrival)
        {
            return new ClientCommandResponseArrival
            {
                VDMName = arrival.VDMName,
                DeviceURI = arrival.DeviceURI,
                Modality = arrival.Modality
            };
        }
    }
}
