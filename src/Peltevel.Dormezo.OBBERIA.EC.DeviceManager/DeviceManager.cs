/*
 * Runs the device manager's socket server and answers the messages that VDM processes and client
 * applications send to it. Start queues StartSocket on a thread-pool thread and blocks on a
 * ManualResetEvent until the server's started event sets it. StartSocket creates the static
 * DMSocketServer and attaches one handler per message kind. Each handler replies with a success
 * response on the socket the request came in on, tagged with the request's id. Arrivals and
 * removals that change the RunningVDMs registry are also broadcast to all clients under a new
 * GUID. Shutdown stops the registered VDMs first, waits, then closes the socket server.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using System;
using System.Globalization;

namespace Peltevel.Dormezo.OBBERIA.EC.DeviceManager
{
    /// <summary>
    /// Only static members and a private constructor, so all state (server, port list, start event)
    /// is shared by the whole process and there is a single device manager per process.
    /// </summary>
    public sealed class DeviceManager
    {
        /// <summary>
        /// Returned as DMName in every connect response built by the handshake handler.
        /// </summary>
        const string DMName = "SOLLATRO Biometrics Device Manager";
        
        /// <summary>
        /// Port numbers available to host Device Manager
        /// </summary>
        static int[] _PortNumbers = new int[] { 4401, 4402, 4403, 4404, 4405, 4406, 4407, 4408, 4409, 4410 };

        /// <summary>
        /// Device Manager socket server instance
        /// </summary>
        public static DeviceManagerSocketServer DMSocketServer { get; private set; }

        /// <summary>
        /// No public constructor.
        /// </summary>
        private DeviceManager()
        {
            //do nothing
        }

        /// <summary>
        /// Blocking thread for starting socket. Once the socket is started and listening, wake up the thread
        /// </summary>
        private static ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);

        /// <summary>
        /// Start Device Manager socket
        /// </summary>
        public static void Start()
        {
            // Sleep on thread till socket is started and listening
            _ThreadNotifyingEvent.Reset();
            // The Reset above must come before this call; otherwise a Set left over from an
            // earlier Start would let WaitOne return before the new server is listening.
            ThreadPool.QueueUserWorkItem(StartSocket);

            // Wake up on started listening event
            _ThreadNotifyingEvent.WaitOne();
        }
        
        /// <summary>
        /// Shutdown Device Manager
        /// </summary>
        public static void Shutdown()
        {            
            // Assumes Start has completed: DMSocketServer is assigned only in StartSocket, so
            // before that the DMSocketServer.Shutdown call below has a null reference to work on.
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.Shutdown(): Initiating DM shutdown"), TraceEventType.Information, LogType.Activity);
            // Holds the RunningVDMs lock while it calls Shutdown on each registered process; the
            // socket server is closed only after the pause below, so it stays available during
            // those three seconds.
            RunningVDMs.ShutdownAll();

            // Sleep for 3 seconds.
            // Let shutdown command reach to all VDMs and VDMs initiate shutdown procedures
            Thread.Sleep(3000);

            // Shutdown DM WebSocket
            DMSocketServer.Shutdown();
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.Shutdown(): DM has been shutdown"), TraceEventType.Information, LogType.Activity);
        }

        /// <summary>
        /// Initialize and start the socket and listens the request from other modules
        /// </summary>
        /// <param name="state">thread state</param>
        private static void StartSocket(object state)
        {
            // The property is assigned before any handler is attached, because every handler sends
            // its replies through DMSocketServer.
            DMSocketServer = new DeviceManagerSocketServer(ConfigValueCollection.DMIPAddress, GetPortNumbers());
            // All handlers are attached before DMSocketServer.Start so the started event cannot
            // fire unobserved; if it did, the thread blocked in Start would never be released.
            DMSocketServer.OnSocketServerStarted += DMSocketServerOnSocketServerStarted;
            DMSocketServer.OnHandshakeEventRequest += DMSocketServerOnHandshakeEventRequest;
            DMSocketServer.OnPingEventRequest += DMSocketServerOnPingEventRequest;
            DMSocketServer.OnRunningDevicesRequest += DMSocketServerOnRunningDevicesRequest;
            DMSocketServer.OnDeviceArrivalEventRequest += DMSocketServerOnDeviceArrivalEventRequest;
            DMSocketServer.OnDeviceRemovalEventRequest += DMSocketServerOnDeviceRemovalEventRequest;
            DMSocketServer.Start();
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.StartSocket(): DM socket server has started"), TraceEventType.Information, LogType.Warning);            
        }

        /// <summary>
        /// Returns the port number (predefined port number if port number is zero/negative) 
        /// </summary>
        private static List<int> GetPortNumbers()
        {
            // Example: DMSocketPort 4500 gives the list [4500]; a value of 0 or -1 gives the whole
            // reserved array, in its declared order.
            List<int> portNumbers = new List<int>();
            int configPort = ConfigValueCollection.DMSocketPort;
            if (configPort <= 0)
            {
                // Add all port numbers reserved for DM
                portNumbers.AddRange(_PortNumbers);
            }
            else
            {
                // Add configured port number
                portNumbers.Add(configPort);
            }
            return portNumbers;
        }

        /// <summary>
        /// Called when DM socket server started
        /// </summary>
        private static void DMSocketServerOnSocketServerStarted()
        {
            // Releases the thread waiting in Start; being a manual-reset event, it stays signaled
            // until the next Start resets it.
            _ThreadNotifyingEvent.Set();
        }

        /// <summary>
        /// Called when a VDM or Client connected with DM through socket
        /// </summary>
        /// <param name="eventRequest">Object containing the value of handshake event request from VDMs or Clients</param>
        private static void DMSocketServerOnHandshakeEventRequest(DeviceManagerEventRequest eventRequest, Sockets.Common.SocketState socketState)
        {
            // Add all VDM Processes in the collection when it connect for first time
            if(eventRequest.Connect.VDM != null)
            {
                // VDMs and clients are told apart only by whether Connect.VDM is set, and only
                // VDMs are registered. RunningVDMs.Add destroys and replaces an existing entry
                // with the same VDMName, so a reconnecting VDM starts with a fresh process object
                // and an empty device set.
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnHandshakeEventRequest(): Received handshake request from VDM:{0} with Request Id:{1}", eventRequest.Connect.VDM.VDMName, eventRequest.RequestId), TraceEventType.Information, LogType.Handshake);
                RunningVDMs.Add(eventRequest.Connect.VDM);                
            }
            else
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnHandshakeEventRequest(): Received handshake request from Client:{0} with Request Id:{1}", eventRequest.Connect.APP.AppName, eventRequest.RequestId), TraceEventType.Information, LogType.Handshake);                
            }
            
            // Return response for connect request
            var connectResponse = new DeviceManagerEventResponse();
            // The response carries the request's id, which is also used as the CorrelationID at
            // 149 so the peer can match the reply to its request.
            connectResponse.RequestId = eventRequest.RequestId;
            connectResponse.Return = new DeviceManagerEventResponseReturn();
            connectResponse.Return.Value = ReturnValueCode.RETURN_SUCCESS;
            connectResponse.Return.FailureReason = FailureReasonCode.DEFAULT_SUCCESS;

            connectResponse.ConnectResponse = new DeviceManagerEventResponseConnectResponse();
            // The version strings are fixed; HeartBeat comes from configuration and tells the peer
            // the interval it should use.
            connectResponse.ConnectResponse.APIVersion = "1.0.0.0";
            connectResponse.ConnectResponse.DMName = DMName;
            connectResponse.ConnectResponse.DMVersion = "1.0.0.0";
            connectResponse.ConnectResponse.HeartBeat = ConfigValueCollection.HeartBeat;
            connectResponse.ConnectResponse.Vendor = "Northwind Registry Agency";
            
            // Serializing and sending are wrapped so that a failure is only logged; the handler
            // then returns normally, and the peer gets no response.
            try
            {
                // IsRequest is false because this is a reply; the body is the serialized response
                // encoded as UTF-8 bytes.
                SocketMessage socketMessage = new SocketMessage() { IsRequest = false, MessageType = MessageType.DM_EVENT_RESPONSE_CONNECT, CorrelationID = connectResponse.RequestId };
                socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(connectResponse));
                if (eventRequest.Connect.VDM != null)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnHandshakeEventRequest(): Sending handshake response to VDM:{0} for Request Id:{1}", eventRequest.Connect.VDM.VDMName, eventRequest.RequestId), TraceEventType.Information, LogType.HandshakeResponse);
                }
                else
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnHandshakeEventRequest(): Sending handshake response to Client:{0} for Request Id:{1}", eventRequest.Connect.APP.AppName, eventRequest.RequestId), TraceEventType.Information, LogType.HandshakeResponse);
                }
                // Sent only to the socket the handshake arrived on, not broadcast.
                DMSocketServer.Send(socketMessage, socketState.Socket);
            }
            catch(Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnHandshakeEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.HandshakeResponse);                
            }
        }
        
        /// <summary>
        /// Called when a VDM or Client sends a ping request to DM
        /// </summary>
        /// <param name="eventRequest">Object containing the value of ping event request from VDMs or Client</param>
        private static void DMSocketServerOnPingEventRequest(DeviceManagerEventRequest eventRequest, Sockets.Common.SocketState socketState)
        {            
            // Clients also fill Ping.VDMName. WorkerSocketCollection.IsVDM decides whether the
            // registry entry is refreshed; RunningVDMs.Ping does nothing for a name that is not
            // registered.
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnPingEventRequest(): Received ping request from {0} with Request Id:{1}", eventRequest.Ping.VDMName, eventRequest.RequestId), TraceEventType.Information, LogType.Ping);

            // Do not ping the client
            if (WorkerSocketCollection.IsVDM(eventRequest.Ping.VDMName))
            {
                RunningVDMs.Ping(eventRequest.Ping);
            }            

            // Return response for ping request
            DeviceManagerEventResponse pingResponse = new DeviceManagerEventResponse();
            // Every ping gets a success response, whether or not the sender is a VDM and whether
            // or not it is registered.
            pingResponse.RequestId = eventRequest.RequestId;
            pingResponse.Return = new DeviceManagerEventResponseReturn();
            pingResponse.Return.Value = ReturnValueCode.RETURN_SUCCESS;
            pingResponse.Return.FailureReason = FailureReasonCode.DEFAULT_SUCCESS;

            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnPingEventRequest(): Sending ping response to {0} for Request Id:{1}", eventRequest.Ping.VDMName, eventRequest.RequestId), TraceEventType.Information, LogType.PingResponse);
                SocketMessage socketMessage = new SocketMessage() { IsRequest = false, MessageType = MessageType.DM_EVENT_RESPONSE_PING, CorrelationID = pingResponse.RequestId };
                socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(pingResponse));
                DMSocketServer.Send(socketMessage, socketState.Socket);
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnPingEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.PingResponse);
            }
        }
        
        /// <summary>
        /// Called when Client request for collection of Arrival Messages for all devices in all VDM(s)
        /// </summary>
        /// <param name="runningDevicesRequest">Object containing the value of running devices request from Client</param>
        private static void DMSocketServerOnRunningDevicesRequest(ClientCommandRequest runningDevicesRequest, Sockets.Common.SocketState socketState)
        {            
            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnRunningDevicesRequest(): Received running devices request with Request Id:{0}", runningDevicesRequest.RequestId), TraceEventType.Information, LogType.RunningDevice);
                // Builds a new ClientCommandResponse under the registry lock. It concatenates each
                // VDM's RunningDeviceInfo in registry order: two VDMs with 2 and 1 devices give an
                // array of 3, and an empty registry gives an empty array.
                var response = RunningVDMs.RunningDeviceInfo;
                // Replaces the GUID generated by RunningDeviceInfo with the client's id so the
                // reply correlates with the request.
                response.RequestId = runningDevicesRequest.RequestId;
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnRunningDevicesRequest(): Sending running devices response for Request Id:{0}", response.RequestId), TraceEventType.Information, LogType.RunningDeviceResponse);
                SocketMessage socketMessage = new SocketMessage() { IsRequest = false, MessageType = MessageType.CLIENT_COMMAND_RUNNING_DEVICES_RESPONSE, CorrelationID = response.RequestId };
                socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(response));
                DMSocketServer.Send(socketMessage, socketState.Socket);
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnRunningDevicesRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.RunningDeviceResponse);
            }
        }        

        /// <summary>
        /// Called when VDM request for arrival event
        /// </summary>
        /// <param name="eventRequest">Object containing the value of device arrival event request from VDMs</param>
        private static void DMSocketServerOnDeviceArrivalEventRequest(DeviceManagerEventRequest eventRequest, Sockets.Common.SocketState socketState)
        {
            // The two try blocks below are independent: a failure while replying to the VDM is
            // logged and does not stop the forwarding to clients.
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceArrivalEventRequest(): Received {0} device arrival event request for device URI {1} with Request Id:{2}", eventRequest.Arrival.Modality.ToString(), eventRequest.Arrival.DeviceURI, eventRequest.RequestId), TraceEventType.Information, LogType.DeviceArrival);

            // Send response back to VDM
            DeviceManagerEventResponse arrivalResponse = new DeviceManagerEventResponse();
            arrivalResponse.RequestId = eventRequest.RequestId;
            arrivalResponse.Return = new DeviceManagerEventResponseReturn();
            arrivalResponse.Return.Value = ReturnValueCode.RETURN_SUCCESS;
            arrivalResponse.Return.FailureReason = FailureReasonCode.DEFAULT_SUCCESS;

            try
            {
                // A reply is sent only when Arrival.VDMName is registered. An arrival from an
                // unregistered VDM gets no response, and it is not forwarded either, because
                // AddDevice also returns false for it.
                VDMProcess vdmProcess = RunningVDMs.GetVDMProcessByVDMName(eventRequest.Arrival.VDMName);
                if (vdmProcess != null && vdmProcess.VDMName != null)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceArrivalEventRequest(): Sending {0} device arrival event response for Request Id:{1}", eventRequest.Arrival.Modality.ToString(), eventRequest.RequestId), TraceEventType.Information, LogType.DeviceArrivalResponse);
                    SocketMessage socketMessage = new SocketMessage() { IsRequest = false, MessageType = MessageType.DM_EVENT_RESPONSE_ARRIVAL, CorrelationID = arrivalResponse.RequestId };
                    socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(arrivalResponse));
                    DMSocketServer.Send(socketMessage, socketState.Socket);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceArrivalEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.DeviceArrivalResponse);
            }

            // Forward the DM enveloped arrival event to Client application
            try
            {
                // AddDevice returns false when the VDM is not registered or when VDMProcess.Add
                // returns false; clients are notified only on true.
                if (RunningVDMs.AddDevice(eventRequest.Arrival))
                {
                    ClientCommandResponse arrivalResponseToClient = new ClientCommandResponse();
                    // A fresh GUID is used because this starts a new exchange with the clients
                    // rather than answering the VDM's request.
                    arrivalResponseToClient.RequestId = Guid.NewGuid().ToString();
                    // A one-element RunningDevicesInfo array, the same ClientCommandResponse type
                    // the running-devices reply uses.
                    arrivalResponseToClient.RunningDevicesInfo = new ClientCommandResponseArrival[1];
                    arrivalResponseToClient.RunningDevicesInfo[0] = MessageUtility.ConvertToClientCommandResponse(eventRequest.Arrival);

                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceArrivalEventRequest(): Sending {0} device arrival event request to client with Request Id:{1}", eventRequest.Arrival.Modality.ToString(), arrivalResponseToClient.RequestId), TraceEventType.Information, LogType.DeviceArrival);
                    // IsRequest is true because the device manager is starting this message toward
                    // the clients.
                    SocketMessage socketMessage = new SocketMessage() { IsRequest = true, MessageType = MessageType.CLIENT_COMMAND_ARRIVAL_REQUEST, CorrelationID = arrivalResponseToClient.RequestId };
                    socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(arrivalResponseToClient));
                    // Broadcast to every connected client; the VDM that reported the device
                    // receives only the reply sent above.
                    DMSocketServer.SendToAllClients(socketMessage);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceArrivalEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.DeviceArrival);
            }
        }

        /// <summary>
        /// Called when VDM request for removal event
        /// </summary>
        /// <param name="eventRequest">Object containing the value of device removal event request from VDMs</param>
        private static void DMSocketServerOnDeviceRemovalEventRequest(DeviceManagerEventRequest eventRequest, Sockets.Common.SocketState socketState)
        {
            // Removals are matched by DeviceURI rather than VDMName, so the owning VDM is found
            // through the devices it has recorded.
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceRemovalEventRequest(): Received device removal event request for device URI {0} with Request Id:{1}", eventRequest.Removal.DeviceURI, eventRequest.RequestId), TraceEventType.Information, LogType.DeviceRemoval);

            // Send response back to VDM
            DeviceManagerEventResponse removalResponse = new DeviceManagerEventResponse();
            removalResponse.RequestId = eventRequest.RequestId;
            removalResponse.Return = new DeviceManagerEventResponseReturn();
            removalResponse.Return.Value = ReturnValueCode.RETURN_SUCCESS;
            removalResponse.Return.FailureReason = FailureReasonCode.DEFAULT_SUCCESS;

            try
            {
                // Scans each VDM's RunningDevices and returns the first VDM holding the URI, so
                // only a device that is currently recorded earns a reply. This step must run
                // before RemoveDevice below; after removal the lookup would fail and no response
                // would be sent.
                VDMProcess vdmProcess = RunningVDMs.GetVDMProcessByDeviceUri(eventRequest.Removal.DeviceURI);
                if (vdmProcess != null && vdmProcess.VDMName != null)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceRemovalEventRequest(): Sending device removal event response for Request Id:{0}", eventRequest.RequestId), TraceEventType.Information, LogType.DeviceRemovalResponse);
                    SocketMessage socketMessage = new SocketMessage() { IsRequest = false, MessageType = MessageType.DM_EVENT_RESPONSE_REMOVAL, CorrelationID = removalResponse.RequestId };
                    socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(removalResponse));
                    DMSocketServer.Send(socketMessage, socketState.Socket);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceRemovalEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.DeviceRemovalResponse);
            }

            // Forward the DM enveloped removal event request to Client Application
            try
            {
                // Repeats the URI lookup under the registry lock and then calls VDMProcess.Remove;
                // clients are notified only when it returns true.
                if (RunningVDMs.RemoveDevice(eventRequest.Removal))
                {
                    // Overwrites the incoming request's id in place. removalResponse already
                    // copied the original id at 286, so the VDM's reply is unaffected. Unlike
                    // arrival, the VDM's own request object is forwarded without conversion.
                    eventRequest.RequestId = Guid.NewGuid().ToString();
                    SocketMessage socketMessage = new SocketMessage() { IsRequest = true, MessageType = MessageType.CLIENT_COMMAND_REMOVAL_REQUEST, CorrelationID = eventRequest.RequestId };
                    socketMessage.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(eventRequest));
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceRemovalEventRequest(): Sending device removal event request to client with Request Id:{0}", eventRequest.RequestId), TraceEventType.Information, LogType.DeviceRemoval);
                    // Broadcast to every connected client under the new id.
                    DMSocketServer.SendToAllClients(socketMessage);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManager.DMSocketServerOnDeviceRemovalEventRequest(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.DeviceRemoval);
            }
        }
    }
}
