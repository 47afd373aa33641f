/*
 * Connects this process to a remote Device Manager through a socket agent. It handshakes first,
 * then keeps a heartbeat going and reports device arrivals and removals. The constructor builds
 * the agent with a port list and wires the handshake and ping handlers. Start blocks until a
 * handshake succeeds, then wires the arrival and removal handlers and, if configured, creates a
 * face device whose events update the shared device dictionaries and send requests. A successful
 * handshake starts a ping loop on the thread pool; when pings stop succeeding, a reset
 * re-handshakes and replays every recorded arrival.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public class VDMManager : IDisposable
    {
        /// <summary>
        /// Default Device Manager ports, 4401 through 4410. The field is static and filled in by
        /// the constructor, which must run before GetPortNumbers reads it.
        /// </summary>
        private static int[] _PortNumbers;
        private static FaceDeviceObject _FaceDevice = null;
        /// <summary>
        /// Both dictionaries are static, so every instance shares them, and both are keyed by
        /// device URI. _DeviceArrivals keeps each arrival request so HandleConnectionReset can
        /// resend it after a reconnect.
        /// </summary>
        private static Dictionary<string, BaseDeviceObject> _Devices = new Dictionary<string, BaseDeviceObject>();
        private static Dictionary<string, DeviceManagerEventRequest> _DeviceArrivals = new Dictionary<string, DeviceManagerEventRequest>();
        private DeviceManagerSocketAgent _DMSocketAgent;
        /// <summary>
        /// Written by the handshake response handler and by SendHandshakeSignal on a send failure;
        /// HandshakeWithDeviceManager loops until it reads true.
        /// </summary>
        private bool _IsConnectedToDeviceManager;
        /// <summary>
        /// Manual-reset event the handshake loop waits on; only
        /// DMSocketAgentOnHandshakeEventResponse and the failure path of SendHandshakeSignal set
        /// it.
        /// </summary>
        private ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);
        /// <summary>
        /// Seconds between pings. It is 30 until a connect response replaces it with its HeartBeat
        /// value; for example, HeartBeat 15 gives Thread.Sleep(15000) in SendPingSignal.
        /// </summary>
        private int _PingInterval = 30;

        /// <summary>
        /// Static, so the send methods read the name set by the most recently constructed instance.
        /// </summary>
        public static string VDMName
        {
            get;
            private set;
        }


        public VDMManager()
        {
            VDMName = ConfigValueCollection.VDMName;
            _PortNumbers = new int[] { 4401, 4402, 4403, 4404, 4405, 4406, 4407, 4408, 4409, 4410 };
            // GetPortNumbers reads _PortNumbers, so the array must be assigned first; a null array
            // there would make AddRange throw.
            _DMSocketAgent = new DeviceManagerSocketAgent(ConfigValueCollection.DMIPAddress.ToString(), GetPortNumbers());
            // The handshake and ping handlers are wired here, before Start, so the first connect
            // response can release the handshake loop. The arrival and removal handlers are wired
            // later, in StartDeviceObjects.
            _DMSocketAgent.OnHandshakeEventResponse += new Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates.DeviceManagerEventResponseHandler(DMSocketAgentOnHandshakeEventResponse);
            _DMSocketAgent.OnPingEventResponse += new Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates.DeviceManagerEventResponseHandler(DMSocketAgentOnPingEventResponse);
        }

        /// <summary>
        /// The object parameter fits a thread or thread-pool callback and is not read. The call
        /// blocks until a handshake succeeds before setting up devices, so devices are only
        /// registered once connected.
        /// </summary>
        public void Start(object data)
        {
            HandshakeWithDeviceManager();
            StartDeviceObjects();
        }

        public void Shutdown()
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): Initiating VDM {0} shutdown", VDMName), TraceEventType.Information, LogType.General);

            // ToList takes a snapshot, so if a removal event fires during ShutdownDevice and its
            // handler removes the entry, the loop is not enumerating the dictionary being changed.
            foreach (var device in _Devices.Values.ToList())
            {
                device.ShutdownDevice();
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): Device {0} has been shut down", device.DeviceUri), TraceEventType.Information, LogType.General);
            }

            // Leaves three seconds for messages sent during device shutdown before the socket
            // agent disconnects.
            Thread.Sleep(3000);
            _DMSocketAgent.Disconnect();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.Shutdown(): VDM {0} has been shut down", VDMName), TraceEventType.Information, LogType.General);
        }

        /// <summary>
        /// Queued from SendPingSignal when pinging ends. It blocks its pool thread in the handshake
        /// loop, then replays every stored arrival with its original RequestId so the Device
        /// Manager relearns the devices.
        /// </summary>
        private void HandleConnectionReset(object data)
        {
            HandshakeWithDeviceManager();
            foreach (var deviceArrival in _DeviceArrivals.Values)
            {
                SendDeviceArrivalRequest(deviceArrival);
            }
        }

        private void DMSocketAgentOnHandshakeEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnHandshakeEventResponse(): Received connect response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), TraceEventType.Information, LogType.ProtocolHandshake);
            // A response without a ConnectResponse counts as a refusal, and the handshake loop
            // then sends another connect request.
            if (deviceManagerEventResponse.ConnectResponse != null)
            {
                _IsConnectedToDeviceManager = true;
                _PingInterval = deviceManagerEventResponse.ConnectResponse.HeartBeat;
                // Each successful handshake starts a fresh ping loop; after a reset, the old loop
                // has already returned before HandleConnectionReset runs.
                PingDeviceManager();
            }
            else
            {
                _IsConnectedToDeviceManager = false;
            }

            // Set in both branches so the waiting handshake loop wakes and checks
            // _IsConnectedToDeviceManager.
            _ThreadNotifyingEvent.Set();
        }

        private void DMSocketAgentOnPingEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnPingEventResponse(): Received ping response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), TraceEventType.Information, LogType.ProtocolHeartbeat);
        }

        private void DMSocketAgentOnDeviceArrivalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnDeviceArrivalEventResponse(): Received device arrival response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), TraceEventType.Information, LogType.DeviceArrival);
        }

        private void DMSocketAgentOnDeviceRemovalEventResponse(DeviceManagerEventResponse deviceManagerEventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.DMSocketAgentOnDeviceRemovalEventResponse(): Received device removal response from DM for Request ID:{0}", deviceManagerEventResponse.RequestId), TraceEventType.Information, LogType.DeviceRemoval);
        }

        private void HandshakeWithDeviceManager()
        {
            _IsConnectedToDeviceManager = false;

            do
            {
                // Reset before queuing, so a signal left from an earlier round cannot let WaitOne
                // return early. WaitOne has no timeout, and the ten-second pause follows every
                // attempt, including the successful one.
                _ThreadNotifyingEvent.Reset();
                ThreadPool.QueueUserWorkItem(SendHandshakeSignal);
                _ThreadNotifyingEvent.WaitOne();
                Thread.Sleep(TimeSpan.FromSeconds(10));
            } while (!_IsConnectedToDeviceManager);

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.HandshakeWithDeviceManager(): Connected to Device Manager"), TraceEventType.Information, LogType.ProtocolHandshake);
        }

        private void PingDeviceManager()
        {
            ThreadPool.QueueUserWorkItem(SendPingSignal);
        }

        private static List<int> GetPortNumbers()
        {
            List<int> portNumbers = new List<int>();
            int configPort = ConfigValueCollection.DMSocketPort;
            // For example, DMSocketPort 0 or less yields all ten default ports, while DMSocketPort
            // 5000 yields just [5000].
            if (configPort <= 0)
            {
                portNumbers.AddRange(_PortNumbers);
            }
            else
            {
                portNumbers.Add(configPort);
            }

            return portNumbers;
        }

        private void StartDeviceObjects()
        {
            // The arrival and removal handlers are attached only here, after the handshake. With
            // UseFace false, no device is created and no arrival is sent.
            _DMSocketAgent.OnDeviceArrivalEventResponse += new Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates.DeviceManagerEventResponseHandler(DMSocketAgentOnDeviceArrivalEventResponse);
            _DMSocketAgent.OnDeviceRemovalEventResponse += new Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates.DeviceManagerEventResponseHandler(DMSocketAgentOnDeviceRemovalEventResponse);

            if (ConfigValueCollection.UseFace)
            {
                _FaceDevice = new FaceDeviceObject();
                _FaceDevice.OnDeviceArrivalEventRequest += FaceDeviceOnDeviceArrivalEventRequest;
                _FaceDevice.OnDeviceRemovalEventRequest += FaceDeviceOnDeviceRemovalEventRequest;
                // Runs after the handlers are attached, so any arrival raised during Initialize
                // reaches them.
                _FaceDevice.Initialize();
            }
        }
        /// <summary>
        /// Keys come from _FaceDevice.DeviceUri, not from the request. Dictionary.Add throws on a
        /// key already present, so a second arrival without a removal in between throws before
        /// anything is sent.
        /// </summary>
        private void FaceDeviceOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            _Devices.Add(_FaceDevice.DeviceUri, _FaceDevice);
            _DeviceArrivals.Add(_FaceDevice.DeviceUri, deviceArrival);
            SendDeviceArrivalRequest(deviceArrival);
        }

        /// <summary>
        /// Remove on a missing key returns false without throwing, so a removal with no prior
        /// arrival still sends the removal request.
        /// </summary>
        private void FaceDeviceOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            _Devices.Remove(_FaceDevice.DeviceUri);
            _DeviceArrivals.Remove(_FaceDevice.DeviceUri);
            SendDeviceRemovalRequest(deviceRemoval);
        }

        #region send requests

        private void SendHandshakeSignal(object state)
        {
            //create the request
            DeviceManagerEventRequest deviceManagerEventRequest = new DeviceManagerEventRequest();
            // Each call makes a new GUID RequestId, which also becomes the message CorrelationID.
            deviceManagerEventRequest.RequestId = Guid.NewGuid().ToString();
            deviceManagerEventRequest.Connect = new DeviceManagerEventRequestConnect();
            deviceManagerEventRequest.Connect.APIVersion = "1.0.0.0";
            deviceManagerEventRequest.Connect.VDM = new DeviceManagerEventRequestConnectVDM();
            deviceManagerEventRequest.Connect.VDM.VDMName = VDMManager.VDMName;
            deviceManagerEventRequest.Connect.VDM.VDMVersion = "1.0.0.0";
            deviceManagerEventRequest.Connect.VDM.Vendor = "Northwind Registry Office";

            SocketMessage message = new SocketMessage
            {
                CorrelationID = deviceManagerEventRequest.RequestId,
                IsRequest = true,
                MessageType = MessageType.Connect
            };
            message.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(deviceManagerEventRequest));

            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendHandshakeSignal(): Sending connect request to DM with Request Id:{0}", message.CorrelationID), TraceEventType.Information, LogType.ProtocolHandshake);
                _DMSocketAgent.SendRequest(message);
            }
            catch (SocketAgentException exception)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendHandshakeSignal(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.ProtocolHandshake);
                // Only SocketAgentException is caught here. Marking the state disconnected and
                // setting the event wakes the handshake loop so it retries rather than waiting for
                // a response.
                _IsConnectedToDeviceManager = false;
                _ThreadNotifyingEvent.Set();
            }
        }

        /// <summary>
        /// Runs on a pool thread, sleeping _PingInterval seconds after each send. It exits to
        /// HandleConnectionReset after a SocketAgentException, or after three consecutive checks
        /// find the previous ping's id still in CorrelationIDDictionary.
        /// </summary>
        private void SendPingSignal(object state)
        {
            DeviceManagerEventRequest deviceManagerEventRequest = new DeviceManagerEventRequest();
            deviceManagerEventRequest.Ping = new DeviceManagerEventRequestPing { VDMName = VDMName };
            bool sendFlag = false;
            int counter = 0;

            while (!sendFlag)
            {
                // The first pass has a null RequestId and takes the else branch. Trace: ping A is
                // sent; the next pass finds A still listed, so counter is 1; after B it is 2;
                // after C it is 3, so the loop breaks and a reset is queued. Any pass whose
                // previous id is gone sets counter back to 0.
                if (deviceManagerEventRequest.RequestId != null && CorrelationIDDictionary.Contains(deviceManagerEventRequest.RequestId))
                {
                    counter += 1;
                    if (counter >= 3)
                    {
                        sendFlag = true;
                        break;
                    }
                }
                else
                {
                    sendFlag = false;
                    counter = 0;
                }
                // A fresh id per ping means the check above always looks at the most recent send.
                deviceManagerEventRequest.RequestId = Guid.NewGuid().ToString();
                SocketMessage message = new SocketMessage
                {
                    CorrelationID = deviceManagerEventRequest.RequestId,
                    IsRequest = true,
                    MessageType = MessageType.Ping
                };
                message.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(deviceManagerEventRequest));

                try
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendPingSignal(): Sending ping request to DM with Request Id:{0}", message.CorrelationID), TraceEventType.Information, LogType.ProtocolHeartbeat);
                    _DMSocketAgent.SendRequest(message);
                }
                catch (SocketAgentException exception)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendPingSignal(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.ProtocolHeartbeat);
                    // A send failure goes straight to a reset with no further pings; other
                    // exceptions are swallowed below and the loop keeps pinging.
                    sendFlag = true;
                    break;
                }
                catch (Exception)
                {
                }

                Thread.Sleep(_PingInterval * 1000);
            }
            // sendFlag only becomes true just before a break, so a reset is queued whenever this
            // loop ends.
            if (sendFlag)
            {
                ThreadPool.QueueUserWorkItem(HandleConnectionReset);
            }
        }

        /// <summary>
        /// The CorrelationID is the arrival's own stored RequestId, so a replay from
        /// HandleConnectionReset reuses it. Only SocketAgentException is caught and logged, and the
        /// request is not retried here.
        /// </summary>
        private void SendDeviceArrivalRequest(DeviceManagerEventRequest deviceArrival)
        {
            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceArrivalRequest(): Sending {0} device arrival event request with device URI {1} to DM with RequestId:{2}", deviceArrival.Arrival.Modality.ToString(), deviceArrival.Arrival.DeviceURI, deviceArrival.RequestId), TraceEventType.Information, LogType.DeviceArrival);
                SocketMessage message = new SocketMessage
                {
                    CorrelationID = deviceArrival.RequestId,
                    IsRequest = true,
                    MessageType = MessageType.DeviceArrival
                };
                message.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(deviceArrival));
                _DMSocketAgent.SendRequest(message);
            }
            catch (SocketAgentException exception)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceArrivalRequest(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.DeviceArrival);
            }
        }

        /// <summary>
        /// Mirrors SendDeviceArrivalRequest, but logs the URI from Removal and sends a
        /// DeviceRemoval message with the request's own RequestId.
        /// </summary>
        private void SendDeviceRemovalRequest(DeviceManagerEventRequest deviceRemoval)
        {
            try
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceRemovalRequest(): Sending device removal event request for device URI {0} to DM with RequestId:{1}", deviceRemoval.Removal.DeviceURI, deviceRemoval.RequestId), TraceEventType.Information, LogType.DeviceRemoval);
                SocketMessage message = new SocketMessage
                {
                    CorrelationID = deviceRemoval.RequestId,
                    IsRequest = true,
                    MessageType = MessageType.DeviceRemoval
                };
                message.Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(deviceRemoval));
                _DMSocketAgent.SendRequest(message);
            }
            catch (SocketAgentException exception)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMManager.SendDeviceRemovalRequest(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.DeviceRemoval);
            }
        }
        #endregion

        #region implement IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; the finalizer passes false and does nothing.
        /// Afterwards the event and agent fields are null.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                _ThreadNotifyingEvent.Close();
                _ThreadNotifyingEvent = null;

                _DMSocketAgent.Disconnect();
                _DMSocketAgent = null;
            }
        }

        ~VDMManager()
        {
            Dispose(false);
        }
        #endregion
    }
}
