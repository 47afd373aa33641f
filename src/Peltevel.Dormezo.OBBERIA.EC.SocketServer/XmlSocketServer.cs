/*
 * Turns UTF-8 XML messages received on one port into capture-command and capture-complete events.
 * The base class accepts connections and hands received bytes to the XmlSocketReader set in each
 * constructor, which yields whole messages. Each message reaches ProcessMessage on a thread-pool
 * thread, which reads its type, deserializes it into the matching class and raises the matching
 * event. Handlers receive only the message, not the connection, so a reply goes out through Send,
 * which uses the most recently accepted socket.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.Messages;

using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    public class XmlSocketServer : BaseSocketServer
    {
        public event Delegates.DeviceCommandRequestHandler OnSubscriptionRequest;
        public event Delegates.DeviceCommandRequestHandler OnStartCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnForceCaptureRequest;
        public event Delegates.DeviceCommandRequestHandler OnStopCaptureRequest;

        public event Delegates.DeviceEventResponseHandler OnCaptureCompleteResponse;

        // Need port number for constructor
        public XmlSocketServer(int portNo) : base(portNo) 
        {
            Reader = new XmlSocketReader();
        }

        public XmlSocketServer(IPAddress ipAddress, int portNo) : base(ipAddress, portNo)
        {
            Reader = new XmlSocketReader();
        }

        protected override void ProcessMessage(byte[] messageBytes, SocketState socketState)
        {
            string message = string.Empty;

            // Before decoding, every message registers _WorkerSocket, the socket from the most
            // recent accept rather than socketState.Socket, under "Client" in WorkerSockets,
            // replacing the earlier entry. This happens even when the message then fails to
            // decode.
            try
            {
                //Add the worker socket to the collection
                WorkerSockets.Add(_WorkerSocket, "Client");

                // The bytes are decoded as UTF-8 and the message type is read from the XML text. A
                // type without a case below is only logged.
                message = System.Text.Encoding.UTF8.GetString(messageBytes);

                MessageType messageType = MessageUtility.GetXmlMessageType(message);

                switch (messageType)
                {
                    // The four command events share DeviceCommandRequest and get no socket state,
                    // so a handler's reply goes through the base Send to _WorkerSocket.
                    case MessageType.GetSubcriptionRequest:

                        DeviceCommandRequest subscriptionRequest = MessageSerializer.Deserialize<DeviceCommandRequest>(message);

                        // With no subscriber, the request is still deserialized and then dropped.
                        if (OnSubscriptionRequest != null)
                            OnSubscriptionRequest(subscriptionRequest);
                        
                        break;

                    case MessageType.GetStartCaptureRequest:

                        DeviceCommandRequest startCaptureRequest = MessageSerializer.Deserialize<DeviceCommandRequest>(message);

                        if (OnStartCaptureRequest != null)
                            OnStartCaptureRequest(startCaptureRequest);
                        
                        break;

                    case MessageType.GetForceCaptureRequest:

                        DeviceCommandRequest forceCaptureRequest = MessageSerializer.Deserialize<DeviceCommandRequest>(message);

                        if (OnForceCaptureRequest != null)
                            OnForceCaptureRequest(forceCaptureRequest);
                        
                        break;
                    
                    case MessageType.GetStopCaptureRequest:

                        DeviceCommandRequest stopCaptureRequest = MessageSerializer.Deserialize<DeviceCommandRequest>(message);

                        if (OnStopCaptureRequest != null)
                            OnStopCaptureRequest(stopCaptureRequest);
                       
                        break;

                    // The one response type handled here is a capture-complete message,
                    // deserialized as DeviceEventResponse.
                    case MessageType.GetCaptureCompleteResponse:

                        DeviceEventResponse captureCompleteResponse = MessageSerializer.Deserialize<DeviceEventResponse>(message);

                        if (OnCaptureCompleteResponse != null)
                            OnCaptureCompleteResponse(captureCompleteResponse);
                        
                        break;
    
                    default:
                        TraceLogger.Log(string.Format("Event not raised by the XMLSocketServer.ProcessMessage() for MessageType:{0}", messageType),
                            TraceEventType.Warning, LogType.SocketProcessMessage);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from decoding or from a handler ends only this message. It is
                // logged as a warning with its stack trace and is not rethrown to the thread pool.
                TraceLogger.Log(string.Format("Error while processing XML message Exception:{0} in XMLSocketServer.ProcessMessage()",
                    ex.StackTrace), TraceEventType.Warning, LogType.SocketProcessMessage);
            }
        }
    }
}
