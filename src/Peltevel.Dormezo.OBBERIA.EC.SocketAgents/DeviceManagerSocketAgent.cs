/*
 * Turns XML messages from the device manager connection into typed callbacks. ProcessMessage
 * decodes each received byte array as UTF-8 text and asks MessageUtility for its message type. It
 * then deserializes the text with MessageSerializer into a command response, event request or
 * event response object, writes a verbose trace entry and raises the matching private event on the
 * calling thread. Subscribers attach through public event accessors that lock the agent instance
 * while changing the private delegate fields, and ProcessMessage reads those same fields when
 * raising. Both constructors pass connection details to the base agent and install an
 * XmlSocketReader as the reader, and other message types and any exception along the way only go
 * to the trace log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Socket agent for the device manager messages
    /// </summary>
    public sealed class DeviceManagerSocketAgent : BaseSocketAgent
    {
        #region Internal delegate variables

        /// <summary>
        /// Private backing delegates behind the public events below; ProcessMessage reads these
        /// fields directly, checks each for null and invokes it, so a field is null until its first
        /// subscriber is added and again after the last one is removed.
        /// </summary>
        private event DevicesInfoCommandResponseHandler OnDevicesInfoCommandResponseImpl;
        private event DeviceManagerEventResponseHandler OnHandshakeEventResponseImpl;
        /// <summary>
        /// Four fields share DeviceManagerEventResponseHandler and two share
        /// DeviceManagerEventRequestHandler; which one fires depends only on the message type found
        /// in the XML, not on the delegate type.
        /// </summary>
        private event DeviceManagerEventResponseHandler OnPingEventResponseImpl;
        private event DeviceManagerEventRequestHandler OnDeviceArrivalEventRequestImpl;
        private event DeviceManagerEventResponseHandler OnDeviceArrivalEventResponseImpl;
        private event DeviceManagerEventRequestHandler OnDeviceRemovalEventRequestImpl;
        private event DeviceManagerEventResponseHandler OnDeviceRemovalEventResponseImpl;

        #endregion

        #region Public event declarations

        /// <summary>
        /// Occurs when [handshake event response].
        /// </summary>
        public event DeviceManagerEventResponseHandler OnHandshakeEventResponse
        {
            // Synchronized on an instance accessor locks the agent object itself for the call, so
            // concurrent adds and removes on any of these events are serialized against each other
            // and against other code that locks this instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnHandshakeEventResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnHandshakeEventResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [devices info command response].
        /// </summary>
        public event DevicesInfoCommandResponseHandler OnDevicesInfoCommandResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDevicesInfoCommandResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDevicesInfoCommandResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [ping event response].
        /// </summary>
        public event DeviceManagerEventResponseHandler OnPingEventResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnPingEventResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnPingEventResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [device arrival event request].
        /// </summary>
        public event DeviceManagerEventRequestHandler OnDeviceArrivalEventRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDeviceArrivalEventRequestImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDeviceArrivalEventRequestImpl -= value; }
        }

        /// <summary>
        /// Occurs when [device arrival event response].
        /// </summary>
        public event DeviceManagerEventResponseHandler OnDeviceArrivalEventResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDeviceArrivalEventResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDeviceArrivalEventResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [device removal event request].
        /// </summary>
        public event DeviceManagerEventRequestHandler OnDeviceRemovalEventRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDeviceRemovalEventRequestImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDeviceRemovalEventRequestImpl -= value; }
        }

        /// <summary>
        /// Occurs when [device removal event response].
        /// </summary>
        public event DeviceManagerEventResponseHandler OnDeviceRemovalEventResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDeviceRemovalEventResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDeviceRemovalEventResponseImpl -= value; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceManagerSocketAgent"/> class.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="portNo">The port no.</param>
        public DeviceManagerSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
            // The reader is assigned only after the base constructor has returned, so any work
            // done inside the base constructor cannot use this reader.
            this.Reader = new XmlSocketReader();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceManagerSocketAgent"/> class.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="portNumbers">The port numbers.</param>
        public DeviceManagerSocketAgent(string serverName, List<int> portNumbers)
            : base(serverName, portNumbers)
        {
            // Same reader as the single-port constructor; the port list goes to the base agent
            // unchanged and this class does nothing else with port numbers.
            this.Reader = new XmlSocketReader();
        }

        #endregion

        #region Message processing

        /// <summary>
        /// Processes the message.
        /// </summary>
        /// <param name="messageBytes">The message bytes.</param>
        protected override void ProcessMessage(byte[] messageBytes)
        {
            string xmlMessage = string.Empty;

            try
            {
                // UTF8.GetString replaces invalid byte sequences with U+FFFD instead of throwing,
                // so malformed bytes show up only as a later type or deserialization failure; a
                // null array throws ArgumentNullException, which the catch below logs.
                xmlMessage = Encoding.UTF8.GetString(messageBytes);

                // The type is read from the XML text before any deserialization, so the case it
                // selects decides which class the whole message is deserialized into.
                MessageType messageType = MessageUtility.GetXmlMessageType(xmlMessage);

                // Each case body is wrapped in its own braces so the same local names can be
                // declared in several cases without clashing in the switch's shared scope.
                switch (messageType)
                {
                    case MessageType.DevicesInfoCommandResponseMessage:
                        {
                            // Devices-info responses are the only kind here deserialized into
                            // ClientCommandResponse; if MessageSerializer throws, neither the
                            // verbose log nor the event happens and the catch below records the
                            // exception.
                            ClientCommandResponse devicesInfoCommandResponse = MessageSerializer.Deserialize<ClientCommandResponse>(xmlMessage);
                            // The {2} argument is Environment.NewLine plus the message text, so
                            // with request id 42 the entry ends in Request Id:42 and the full XML
                            // follows on the next line.
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), devicesInfoCommandResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            // Handlers run synchronously on the thread that called ProcessMessage;
                            // if one subscriber throws, later subscribers in the same invocation
                            // list are not called and the exception ends up in the catch below.
                            if (OnDevicesInfoCommandResponseImpl != null)
                                OnDevicesInfoCommandResponseImpl(devicesInfoCommandResponse);
                        }
                        break;

                    // Handshake, ping, device-arrival response and device-removal response
                    // messages all deserialize into DeviceManagerEventResponse; only the event
                    // raised differs.
                    case MessageType.HandshakeEventResponseMessage:
                        {
                            DeviceManagerEventResponse deviceManagerEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnHandshakeEventResponseImpl != null)
                                OnHandshakeEventResponseImpl(deviceManagerEventResponse);
                        }
                        break;

                    case MessageType.PingEventResponseMessage:
                        {
                            DeviceManagerEventResponse deviceManagerEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnPingEventResponseImpl != null)
                                OnPingEventResponseImpl(deviceManagerEventResponse);
                        }
                        break;

                    // Arrival and removal come as requests as well as responses; the request forms
                    // deserialize into DeviceManagerEventRequest and go to their own request
                    // events.
                    case MessageType.DeviceArrivalEventRequestMessage:
                        {
                            DeviceManagerEventRequest deviceManagerEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventRequest.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnDeviceArrivalEventRequestImpl != null)
                                OnDeviceArrivalEventRequestImpl(deviceManagerEventRequest);
                        }
                        break;

                    case MessageType.DeviceArrivalEventResponseMessage:
                        {
                            DeviceManagerEventResponse deviceManagerEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnDeviceArrivalEventResponseImpl != null)
                                OnDeviceArrivalEventResponseImpl(deviceManagerEventResponse);
                        }
                        break;

                    case MessageType.DeviceRemovalEventRequestMessage:
                        {
                            DeviceManagerEventRequest deviceManagerEventRequest = MessageSerializer.Deserialize<DeviceManagerEventRequest>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventRequest.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnDeviceRemovalEventRequestImpl != null)
                                OnDeviceRemovalEventRequestImpl(deviceManagerEventRequest);
                        }
                        break;

                    case MessageType.DeviceRemovalEventResponseMessage:
                        {
                            DeviceManagerEventResponse deviceManagerEventResponse = MessageSerializer.Deserialize<DeviceManagerEventResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceManagerEventResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnDeviceRemovalEventResponseImpl != null)
                                OnDeviceRemovalEventResponseImpl(deviceManagerEventResponse);
                        }
                        break;

                    // Subscription and unsubscription responses are listed only to fall through
                    // into default, so they are handled exactly like unknown types: logged at
                    // Error level with the full XML and never raised as events.
                    case MessageType.SubscriptionResponseMessage:
                    case MessageType.UnsubscriptionResponseMessage:
                    default:
                        TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Received {0} message:{1}", messageType.ToString(),
                            Environment.NewLine + xmlMessage), TraceEventType.Error, LogType.FileOnly);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures in decoding, type detection, deserialization or a subscriber's handler
                // all end here; the exception is logged with its stack trace and not rethrown, so
                // it does not reach the caller and the message is not processed further.
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "DeviceManagerSocketAgent:ProcessMessage(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace),
                    TraceEventType.Error, LogType.FileOnly);
            }
        }

        #endregion
    }
}
