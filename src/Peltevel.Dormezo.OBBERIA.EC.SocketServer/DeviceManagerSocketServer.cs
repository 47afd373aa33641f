/*
 * Turns UTF-8 XML messages from device managers and client apps into events, and sends replies
 * either by program name or to all client apps. The base class binds a port, accepts connections
 * and passes received bytes to the XmlSocketReader set in each constructor, which yields whole
 * messages. Each message reaches ProcessMessage on a thread-pool thread. A connect message
 * registers its socket in WorkerSocketCollection under the sender's name, and sending by program
 * name and SendToAllClients look sockets up in that collection.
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
    /// <summary>
    /// XML server for device managers and apps, which can listen on a list of ports; replies go to
    /// the connection a request came on, or to a named program through WorkerSocketCollection.
    /// </summary>
    public class DeviceManagerSocketServer : BaseSocketServer
    {
        public event Delegates.RunningDevicesRequestHandler OnRunningDevicesRequest;
        public event Delegates.DeviceManagerEventRequestHandler OnDeviceArrivalEventRequest;
        public event Delegates.DeviceManagerEventRequestHandler OnDeviceRemovalEventRequest;
        public event Delegates.DeviceManagerEventRequestHandler OnHandshakeEventRequest;
        public event Delegates.DeviceManagerEventRequestHandler OnPingEventRequest;

        // Need port number for constructor
        public DeviceManagerSocketServer(int portNo) : base(portNo) 
        {
            // Every constructor must set Reader before Start, because the base read callback calls
            // Reader.ParseRequest on each received chunk.
            Reader = new XmlSocketReader();
        }

        /// <summary>
        /// Given a list, Start tries the ports in order and listens on the first one that binds.
        /// When every port is in use, it waits one second and starts over, up to 300 times.
        /// </summary>
        public DeviceManagerSocketServer(System.Collections.Generic.List<int> portNumbers) : base(portNumbers) 
        {
            Reader = new XmlSocketReader();
        }

        public DeviceManagerSocketServer(IPAddress ipAddress, System.Collections.Generic.List<int> portNumbers) : base(ipAddress, portNumbers)
        {
            Reader = new XmlSocketReader();
        }

        /// <summary>
        /// If GetSocket yields null for the name, the base Send sends nothing. A request message
        /// still has its correlation ID recorded first.
        /// </summary>
        public void Send(SocketMessage message, string programName)
        {
            Send(message, WorkerSocketCollection.GetSocket(programName));
        }

        /// <summary>
        /// Sends to every connected client application (not to VDMs).
        /// </summary>
        public void SendToAllClients(SocketMessage message)
        {
            foreach (Socket clientSocket in WorkerSocketCollection.GetClientSockets())
            {
                // Null entries are skipped. Each send is synchronous, and the base Send logs any
                // failure without stopping the loop over the remaining clients.
                if (clientSocket != null)
                    Send(message, clientSocket);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception, whether from decoding or from a handler, is
        /// logged as a warning with its stack trace and ends handling of this message only.
        /// </summary>
        protected override void ProcessMessage(byte[] messageBytes, SocketState socketState)
        {
            string message = string.Empty;

            try
            {               
                message = System.Text.Encoding.UTF8.GetString(messageBytes);
                MessageType messageType = MessageUtility.GetXmlMessageType(message);

                switch (messageType)
                {
                    case MessageType.GetRunningDevcieRequest:

                        ClientCommandRequest runningDevicesRequest = MessageSerializer.Deserialize<ClientCommandRequest>(message);

                        if (OnRunningDevicesRequest != null)
                            OnRunningDevicesRequest(runningDevicesRequest, socketState);
                        break;

                    case MessageType.SendConnectRequest:

                        DeviceManagerEventRequest handshakeEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);

                        // A connect with a VDM section registers the connection under the VDM name
                        // with the flag true; otherwise it registers under the app name with
                        // false. Registration comes before the handshake event, so the handler can
                        // already reach the sender by name.
                        if (handshakeEventRequest.Connect.VDM != null)
                        {
                            //Add the worker socket to the collection
                            WorkerSocketCollection.Add(socketState.Socket, handshakeEventRequest.Connect.VDM.VDMName, true);
                        }
                        else
                        {
                            //Add the worker socket to the collection
                            WorkerSocketCollection.Add(socketState.Socket, handshakeEventRequest.Connect.APP.AppName, false);
                        }

                        if (OnHandshakeEventRequest != null)
                            OnHandshakeEventRequest(handshakeEventRequest, socketState);
                        break;

                    case MessageType.SendPingRequest:
                        DeviceManagerEventRequest pingEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);

                        if (OnPingEventRequest != null)
                            OnPingEventRequest(pingEventRequest, socketState);
                        break;

                    case MessageType.SendDeviceArrivalRequest:
                        
                        DeviceManagerEventRequest deviceArrivalEvent = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);

                        if (OnDeviceArrivalEventRequest != null)
                            OnDeviceArrivalEventRequest(deviceArrivalEvent, socketState);
                        break;

                    case MessageType.SendDeviceRemovalRequest:

                        DeviceManagerEventRequest deviceRemovalEvent = MessageSerializer.Deserialize<DeviceManagerEventRequest>(message);

                        if (OnDeviceRemovalEventRequest != null)
                            OnDeviceRemovalEventRequest(deviceRemovalEvent, socketState);
                        break;

                    // Message types with no case here are logged and dropped, and no event fires.
                    default:
                        TraceLogger.Log(string.Format("Event not raised by the DevicemanagerSocketServer.ProcessMessage() for MessageType:{0}", messageType),
                            TraceEventType.Warning, LogType.SocketProcessMessage);
                        break;
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format("Error while processing XML message Exception:{0} in DevicemanagerSocketServer.ProcessMessage()",
                    ex.StackTrace), TraceEventType.Warning, LogType.SocketProcessMessage);
            }
        }
    }
}
