/*
 * Turns XML messages from a device connection into typed callbacks. ProcessMessage decodes each
 * byte array as UTF-8 and asks MessageUtility for the message type. It deserializes command
 * responses into DeviceCommandResponse and event requests into DeviceEventRequest, logs the
 * request id and full XML at verbose level, and raises the matching private event synchronously.
 * Public event accessors lock the agent instance while changing the private delegate fields that
 * ProcessMessage reads, and the constructor installs an XmlSocketReader as the reader; types with
 * no case, and exceptions from any step or handler, are only written to the trace log.
 */
using System;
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
    /// Socket agent for the XML messages
    /// </summary>
    public sealed class XmlSocketAgent : BaseSocketAgent
    {
        #region Internal delegate variables

        /// <summary>
        /// Backing delegates for the public events; four command-response fields share
        /// DeviceCommandResponseHandler and three event-request fields share
        /// DeviceEventRequestHandler, and each stays null while it has no subscribers, which
        /// ProcessMessage checks before invoking.
        /// </summary>
        private event DeviceCommandResponseHandler OnSubscriptionResponseImpl;
        private event DeviceCommandResponseHandler OnStartCaptureResponseImpl;
        private event DeviceCommandResponseHandler OnForceCaptureResponseImpl;
        private event DeviceCommandResponseHandler OnStopCaptureResponseImpl;
        private event DeviceEventRequestHandler OnCaptureCompleteEventRequestImpl;
        private event DeviceEventRequestHandler OnDetectionEventRequestImpl;
        private event DeviceEventRequestHandler OnUserFeedbackEventRequestImpl;

        #endregion

        #region Public event declarations

        /// <summary>
        /// Occurs when [subscription response].
        /// </summary>
        public event DeviceCommandResponseHandler OnSubscriptionResponse
        {
            // Synchronized locks this agent instance for each add and remove, serializing changes
            // to all seven events; raising in ProcessMessage does not go through these accessors.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnSubscriptionResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnSubscriptionResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [start capture response].
        /// </summary>
        public event DeviceCommandResponseHandler OnStartCaptureResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnStartCaptureResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnStartCaptureResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [force capture response].
        /// </summary>
        public event DeviceCommandResponseHandler OnForceCaptureResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnForceCaptureResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnForceCaptureResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [stop capture response].
        /// </summary>
        public event DeviceCommandResponseHandler OnStopCaptureResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnStopCaptureResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnStopCaptureResponseImpl -= value; }
        }

        /// <summary>
        /// Occurs when [capture complete event request].
        /// </summary>
        public event DeviceEventRequestHandler OnCaptureCompleteEventRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnCaptureCompleteEventRequestImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnCaptureCompleteEventRequestImpl -= value; }
        }

        /// <summary>
        /// Occurs when [detection event request].
        /// </summary>
        public event DeviceEventRequestHandler OnDetectionEventRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDetectionEventRequestImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDetectionEventRequestImpl -= value; }
        }

        /// <summary>
        /// Occurs when [user feedback event request].
        /// </summary>
        public event DeviceEventRequestHandler OnUserFeedbackEventRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnUserFeedbackEventRequestImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnUserFeedbackEventRequestImpl -= value; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlSocketAgent"/> class.
        /// </summary>
        /// <param name="portNo">The port no.</param>
        /// <param name="serverName">Name of the server.</param>
        public XmlSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
            // Set only after the base constructor has returned; DeviceManagerSocketAgent uses the
            // same XmlSocketReader type, while the video agent uses BERSocketReader.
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
                // Invalid UTF-8 sequences become U+FFFD rather than throwing, so corruption shows
                // up only in the later steps; a null array throws here and is logged by the catch.
                xmlMessage = Encoding.UTF8.GetString(messageBytes);

                // Only the message type chooses the case; a type the device manager agent handles,
                // such as a handshake response, reaches default here and is logged as an error.
                MessageType messageType = MessageUtility.GetXmlMessageType(xmlMessage);

                // Braces around each case body give every case its own scope, which lets the cases
                // reuse the names deviceCommandResponse and deviceEventRequest.
                switch (messageType)
                {
                    // Subscription responses are raised as an event here, whereas the device
                    // manager agent sends the same message type to its error log.
                    case MessageType.SubscriptionResponseMessage:
                        {
                            DeviceCommandResponse deviceCommandResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(xmlMessage);
                            // {2} is Environment.NewLine followed by the XML, so with request id 7
                            // the entry reads Received SubscriptionResponseMessage message with
                            // Request Id:7 and the full message follows on the next line; the type
                            // name comes from the enum's ToString.
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceCommandResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            // Subscribers run synchronously on this thread in invocation order;
                            // one that throws stops the rest and the exception lands in the catch
                            // below, after the verbose entry has already been written.
                            if (OnSubscriptionResponseImpl != null)
                                OnSubscriptionResponseImpl(deviceCommandResponse);
                        }
                        break;

                    // Start, force and stop capture responses follow the subscription pattern
                    // exactly, each deserialized into DeviceCommandResponse and differing only in
                    // which event is raised.
                    case MessageType.StartCaptureResponseMessage:
                        {
                            DeviceCommandResponse deviceCommandResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceCommandResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnStartCaptureResponseImpl != null)
                                OnStartCaptureResponseImpl(deviceCommandResponse);
                        }
                        break;

                    case MessageType.ForceCaptureResponseMessage:
                        {
                            DeviceCommandResponse deviceCommandResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceCommandResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnForceCaptureResponseImpl != null)
                                OnForceCaptureResponseImpl(deviceCommandResponse);
                        }
                        break;

                    case MessageType.StopCaptureResponseMessage:
                        {
                            DeviceCommandResponse deviceCommandResponse = MessageSerializer.Deserialize<DeviceCommandResponse>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceCommandResponse.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnStopCaptureResponseImpl != null)
                                OnStopCaptureResponseImpl(deviceCommandResponse);
                        }
                        break;

                    // Capture-complete, detection and user-feedback messages are requests and
                    // deserialize into DeviceEventRequest; a deserialization error skips both the
                    // verbose log and the event.
                    case MessageType.CaptureCompleteEventRequestMessage:
                        {
                            DeviceEventRequest deviceEventRequest = MessageSerializer.Deserialize<DeviceEventRequest>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceEventRequest.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnCaptureCompleteEventRequestImpl != null)
                                OnCaptureCompleteEventRequestImpl(deviceEventRequest);
                        }
                        break;

                    case MessageType.DetectionEventRequestMessage:
                        {
                            DeviceEventRequest deviceEventRequest = MessageSerializer.Deserialize<DeviceEventRequest>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceEventRequest.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnDetectionEventRequestImpl != null)
                                OnDetectionEventRequestImpl(deviceEventRequest);
                        }
                        break;

                    case MessageType.UserFeedbackEventRequestMessage:
                        {
                            DeviceEventRequest deviceEventRequest = MessageSerializer.Deserialize<DeviceEventRequest>(xmlMessage);
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message with Request Id:{1}{2}", messageType.ToString(), deviceEventRequest.RequestId,
                                Environment.NewLine + xmlMessage), TraceEventType.Verbose, LogType.FileOnly);

                            if (OnUserFeedbackEventRequestImpl != null)
                                OnUserFeedbackEventRequestImpl(deviceEventRequest);
                        }
                        break;

                    // Any type without a case here, including ones another agent handles, is
                    // logged at Error level with the full XML and raises nothing.
                    default:
                        TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Received {0} message:{1}", messageType.ToString(),
                            Environment.NewLine + xmlMessage), TraceEventType.Error, LogType.FileOnly);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with message and stack trace and not rethrown, so a
                // failing message or handler does not propagate to the code that called
                // ProcessMessage, and the message is not retried here.
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "XmlSocketAgent:ProcessMessage(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace),
                    TraceEventType.Error, LogType.FileOnly);
            }
        }

        #endregion
    }
}
