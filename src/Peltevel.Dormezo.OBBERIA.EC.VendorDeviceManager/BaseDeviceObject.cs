/*
 * Serves as the abstract base for a device plugin. It hosts three socket servers (XML control,
 * video frames, samples), turns their request events into calls to the abstract device operations,
 * and sends serialized responses back. The Start...Socket methods create each server on the
 * configured VDM address and wire its handlers, and each server's started event sets a
 * ManualResetEvent that other code can wait on. Capture state lives in three volatile flags, read
 * and written by the XML handlers and by derived code. The current frame bytes are shared with
 * derived classes through SetCurrentFrame and GetCurrentFrame, and SendVideoFrame reads them.
 * ShutdownDevice calls the device's own Shutdown, pauses, then disposes the video, sample and XML
 * servers in that order.
 */
using System;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Entities;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer.Delegates;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public abstract class BaseDeviceObject : IDeviceObject, IDisposable
    {
        #region Private variables

        /// <summary>
        /// Stays null until something sets it, and SendVideoFrame answers Failure while it is null.
        /// Stop, capture complete and sample handling reset it to an empty array, which is not
        /// null, so a later frame request gets Success with zero-length data. It is volatile so
        /// socket threads and derived code see the latest reference.
        /// </summary>
        private volatile byte[] _CurrentFrame; //Updated in base and self plugins also
        /// <summary>
        /// Set to false when a start capture is accepted and to true only after that start response
        /// has been sent. The force and stop wait loops end early once it is true.
        /// </summary>
        private volatile bool _StartCaptureResponseSent = false;
        /// <summary>
        /// Starts true from the constructor, meaning no capture is running. Start capture sets it
        /// to false. While it is false, SendVideoFrame answers frame requests.
        /// </summary>
        private volatile bool _CaptureComplete = false;
        /// <summary>
        /// Guards against a second start: start capture is refused while it is true, and force and
        /// stop are refused while it is false.
        /// </summary>
        private volatile bool _CaptureStarted = false;

        #endregion


        #region Abstract methods

        /// <summary>
        /// The XML handlers call these. Any exception from Subscribe, StartCapture, ForceCapture or
        /// StopCapture becomes a Failure/NotSuccessful response. GetFrame and GetSample are called
        /// with no try/catch here, so the derived class must send their responses itself, for
        /// example through SendVideoFrame.
        /// </summary>
        public abstract void Initialize();
        public abstract void Shutdown();
        public abstract void Subscribe(DeviceCommandRequest subscriptionRequest);        
        public abstract void StartCapture(DeviceCommandRequest startCaptureRequest);
        public abstract void ForceCapture(DeviceCommandRequest forceCaptureRequest);
        public abstract void StopCapture(DeviceCommandRequest stopCaptureRequest);
        public abstract void GetFrame(BERRequest getFrameRequest);
        public abstract void GetSample(BERRequest getSampleRequest);

        #endregion


        #region Protected properties

        /// <summary>
        /// Defaults to the configured VDM address. Start capture uses it as the host part of the
        /// VideoURI it returns.
        /// </summary>
        protected IPAddress LocalIPAddress { get; set; }

        public string DeviceUri { get; set; }

        protected bool CaptureStarted
        {
            get { return _CaptureStarted; }
            set { _CaptureStarted = value; }
        }

        protected bool CaptureComplete
        {
            get { return _CaptureComplete; }
            set { _CaptureComplete = value; }
        }

        /// <summary>
        /// Created unsignaled in the constructor. The matching server's started handler sets each
        /// one, and Dispose closes it and sets it to null.
        /// </summary>
        protected ManualResetEvent XmlThreadNotifyingEvent { get; set; }
        protected ManualResetEvent VideoThreadNotifyingEvent { get; set; }
        protected ManualResetEvent SampleThreadNotifyingEvent { get; set; }

        /// <summary>
        /// All three start at 0 in the constructor. Each Start...Socket method passes whatever
        /// value is set at that moment to its server, and start capture puts the video port into
        /// the VideoURI.
        /// </summary>
        protected int XmlSocketServerPort { get; set; }
        protected int VideoSocketServerPort { get; set; }
        protected int SampleSocketServerPort { get; set; }

        protected XmlSocketServer XmlSocketServer { get; set; }
        protected VideoSocketServer VideoSocketServer { get; set; }
        protected SampleSocketServer SampleSocketServer { get; set; }

        #endregion

        #region Events exposed to the Device Controller component

        /// <summary>
        /// Raised only through RaiseOnDeviceArrivalEventRequest and
        /// RaiseOnDeviceRemovalEventRequest; nothing happens while no handler is attached.
        /// </summary>
        public event DeviceArrivalEventRequestHandler OnDeviceArrivalEventRequest;
        public event DeviceRemovalEventRequestHandler OnDeviceRemovalEventRequest;

        #endregion

        /// <summary>
        /// Leaves all servers null. The Start...Socket methods create them later, so the handlers
        /// that call XmlSocketServer.Send only run once that server exists.
        /// </summary>
        public BaseDeviceObject()
        {
            LocalIPAddress = ConfigValueCollection.VDMIPAddress;
            CaptureComplete = true;
            CaptureStarted = false;
            XmlSocketServerPort = 0;
            VideoSocketServerPort = 0;
            SampleSocketServerPort = 0;
            //INITIALIZE THREAD EVENTS
            XmlThreadNotifyingEvent = new ManualResetEvent(false);
            VideoThreadNotifyingEvent = new ManualResetEvent(false);
            SampleThreadNotifyingEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// The device is stopped before its servers are disposed. The 200 ms sleep separates the
        /// device Shutdown from the server teardown. Each Shutdown...Socket does nothing if its
        /// server is already null.
        /// </summary>
        public void ShutdownDevice()
        {
            Shutdown();
            Thread.Sleep(200);
            ShutdownVideoSocket();
            ShutdownSampleSocket();
            ShutdownXmlSocket();
        }

        #region Xml Socket Control Related Methods

        #region Socket Events

        /// <summary>
        /// Calls Subscribe and answers on the XML socket with the same RequestId as the
        /// CorrelationID.
        /// </summary>
        private void XmlSocketServerOnSubscriptionRequest(DeviceCommandRequest subscriptionRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnSubscriptionRequest(): Received subscription request with Request Id:{0}", subscriptionRequest.RequestId), TraceEventType.Information, LogType.SubscriptionRequest);

            var subscriptionResponse = new DeviceCommandResponse
            {
                RequestId = subscriptionRequest.RequestId,
                Return = new DeviceCommandResponseReturn()
            };

            try
            {
                Subscribe(subscriptionRequest);
                subscriptionResponse.Return.Value = ReturnValueCode.Success;
                subscriptionResponse.Return.FailureReason = FailureReasonCode.None;
                // State with Detected false is set only on success; a failure response carries no
                // State.
                subscriptionResponse.State = new DeviceCommandResponseState { Detected = false };
            }
            catch 
            {
                subscriptionResponse.Return.Value = ReturnValueCode.Failure;
                subscriptionResponse.Return.FailureReason = FailureReasonCode.NotSuccessful;                
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnSubscriptionRequest(): Sending subscription response for Request Id:{0}", subscriptionRequest.RequestId), TraceEventType.Information, LogType.SubscriptionResponse);

            SocketMessage responseMessage = new SocketMessage
                                                {
                                                    IsRequest = false,
                                                    MessageType = MessageType.Subscription,
                                                    CorrelationID = subscriptionResponse.RequestId,
                                                    Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(subscriptionResponse))
                                                };

            XmlSocketServer.Send(responseMessage);
        }

        /// <summary>
        /// Answers a start capture request and sends the VideoURI the client should use for frames.
        /// </summary>
        private void XmlSocketServerOnStartCaptureRequest(DeviceCommandRequest startCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnStartCaptureRequest(): Received start capture request with Request Id:{0}", startCaptureRequest.RequestId), TraceEventType.Information, LogType.StartCaptureRequest);

            var startCaptureResponse = new DeviceCommandResponse
            {
                RequestId = startCaptureRequest.RequestId,
                Return = new DeviceCommandResponseReturn()
            };

            // A second start while one is running is refused with NoCapture and leaves all three
            // flags unchanged.
            if (CaptureStarted)
            {
                startCaptureResponse.Return.Value = ReturnValueCode.Failure;
                startCaptureResponse.Return.FailureReason = FailureReasonCode.NoCapture;
            }
            else
            {
                // Flags are set before StartCapture runs, so derived code already sees a running
                // capture. They mark the start response as not yet sent, which makes force and
                // stop wait for it.
                CaptureStarted = true;
                CaptureComplete = false;
                _StartCaptureResponseSent = false;

                // Any exception from StartCapture becomes Failure/NotSuccessful, with no VideoURI
                // in the response, and the flags go back to no capture running.
                try
                {
                    StartCapture(startCaptureRequest);

                    // The VideoURI is the IP address text, a colon and the video port, e.g. port
                    // 5001 gives "<address>:5001".
                    startCaptureResponse.Video = new DeviceCommandResponseVideo { VideoURI = LocalIPAddress + ":" + VideoSocketServerPort.ToString() };
                    startCaptureResponse.Return.Value = ReturnValueCode.Success;
                    startCaptureResponse.Return.FailureReason = FailureReasonCode.None;
                }
                catch
                {                    
                    // A failed StartCapture puts the flags back to the no-capture state, so
                    // another start can be attempted.
                    CaptureStarted = false;
                    CaptureComplete = true;
                    startCaptureResponse.Return.Value = ReturnValueCode.Failure;
                    startCaptureResponse.Return.FailureReason = FailureReasonCode.NotSuccessful;                    
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnStartCaptureRequest(): Sending start capture response for Request Id:{0}", startCaptureRequest.RequestId), TraceEventType.Information, LogType.StartCaptureResponse);

            SocketMessage responseMessage = new SocketMessage
                                                {
                                                    IsRequest = false,
                                                    MessageType = MessageType.StartCapture,
                                                    CorrelationID = startCaptureResponse.RequestId,
                                                    Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(startCaptureResponse))
                                                };

            XmlSocketServer.Send(responseMessage);
            // Set only after Send returns, so a force or stop arriving meanwhile waits in its loop
            // until the start response has gone out or the wait runs out.
            _StartCaptureResponseSent = true;
        }

        /// <summary>
        /// Ends a running capture through ForceCapture. It is refused with CannotForceCapture when
        /// no capture has started.
        /// </summary>
        private void XmlSocketServerOnForceCaptureRequest(DeviceCommandRequest forceCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnForceCaptureRequest(): Received force capture request with Request Id:{0}", forceCaptureRequest.RequestId), TraceEventType.Information, LogType.ForceCaptureRequest);

            DeviceCommandResponse forceCaptureResponse = new DeviceCommandResponse();
            forceCaptureResponse.RequestId = forceCaptureRequest.RequestId;
            forceCaptureResponse.Return = new DeviceCommandResponseReturn();

            if (!CaptureStarted)
            {
                forceCaptureResponse.Return.Value = ReturnValueCode.Failure;
                forceCaptureResponse.Return.FailureReason = FailureReasonCode.CannotForceCapture;
            }
            else
            {
                try
                {
                    // Waits while the capture is not complete and the start response is unsent.
                    // The counter takes the values 0, 20, …, 200, so at most 11 sleeps of 20 ms
                    // (about 220 ms) happen before the loop gives up and goes on anyway.
                    for (int counter = 0; !CaptureComplete && !_StartCaptureResponseSent && (counter <= 200); counter = counter + 20)
                    {
                        Thread.Sleep(20);
                    }

                    //force stop capture
                    CaptureStarted = false;
                    // CaptureStarted is already false, so a new start is accepted even if
                    // ForceCapture throws. CaptureComplete is not changed here, unlike in stop.
                    ForceCapture(forceCaptureRequest);

                    forceCaptureResponse.Return.Value = ReturnValueCode.Success;
                    forceCaptureResponse.Return.FailureReason = FailureReasonCode.None;
                }
                catch
                {                    
                    forceCaptureResponse.Return.Value = ReturnValueCode.Failure;
                    forceCaptureResponse.Return.FailureReason = FailureReasonCode.NotSuccessful;
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnForceCaptureRequest(): Sending force capture response for Request Id:{0}", forceCaptureRequest.RequestId), TraceEventType.Information, LogType.ForceCaptureResponse);

            SocketMessage responseMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.ForceCapture,
                CorrelationID = forceCaptureResponse.RequestId,
                Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(forceCaptureResponse))
            };

            XmlSocketServer.Send(responseMessage);
        }

        /// <summary>
        /// Same wait and flag handling as force capture, but calls StopCapture and then marks the
        /// capture complete.
        /// </summary>
        private void XmlSocketServerOnStopCaptureRequest(DeviceCommandRequest stopCaptureRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnStopCaptureRequest(): Received stop capture request with Request Id:{0}", stopCaptureRequest.RequestId), TraceEventType.Information, LogType.StopCaptureRequest);

            DeviceCommandResponse stopCaptureResponse = new DeviceCommandResponse();
            stopCaptureResponse.RequestId = stopCaptureRequest.RequestId;
            stopCaptureResponse.Return = new DeviceCommandResponseReturn();

            if (!CaptureStarted)
            {
                stopCaptureResponse.Return.Value = ReturnValueCode.Failure;
                // A stop with no running capture reuses the CannotForceCapture code.
                stopCaptureResponse.Return.FailureReason = FailureReasonCode.CannotForceCapture;
            }
            else
            {
                try
                {
                    for (int counter = 0; !CaptureComplete && !_StartCaptureResponseSent && (counter <= 200); counter = counter + 20)
                    {
                        Thread.Sleep(20);
                    }

                    //Stop capture
                    CaptureStarted = false;
                    StopCapture(stopCaptureRequest);
                    // Reached only if StopCapture returns. On an exception CaptureStarted stays
                    // false, but CaptureComplete keeps its earlier value, so frame requests may
                    // still be answered.
                    CaptureComplete = true;

                    stopCaptureResponse.Return.Value = ReturnValueCode.Success;
                    stopCaptureResponse.Return.FailureReason = FailureReasonCode.None;
                }
                catch
                {                    
                    stopCaptureResponse.Return.Value = ReturnValueCode.Failure;
                    stopCaptureResponse.Return.FailureReason = FailureReasonCode.NotSuccessful;
                }
            }

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnStopCaptureRequest(): Sending stop capture response for Request Id:{0}", stopCaptureRequest.RequestId), TraceEventType.Information, LogType.StopCaptureResponse);

            SocketMessage responseMessage = new SocketMessage
            {
                IsRequest = false,
                MessageType = MessageType.StopCapture,
                CorrelationID = stopCaptureResponse.RequestId,
                Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(stopCaptureResponse))
            };

            XmlSocketServer.Send(responseMessage);
            // The frame is cleared after the stop response is sent, whatever the outcome,
            // including a refused stop.
            SetCurrentFrame(new byte[0]);
        }

        /// <summary>
        /// A capture complete message from the client only clears the frame; it changes none of the
        /// capture flags.
        /// </summary>
        private void XmlSocketServerOnCaptureCompleteResponse(DeviceEventResponse eventResponse)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".XmlSocketServerOnCaptureCompleteResponse(): Received capture complete response with Request Id:{0}", eventResponse.RequestId), TraceEventType.Information, LogType.CaptureCompleteResponse);
            SetCurrentFrame(new byte[0]);
        } 

        #endregion


        #region Video Socket Events

        /// <summary>
        /// Passes the request straight to the derived GetFrame with no logging and no exception
        /// handling.
        /// </summary>
        private void VideoSocketServerOnFrameRequest(BERRequest getFrameRequest)
        {
            GetFrame(getFrameRequest);
        }

        private void SampleSocketServerOnSampleRequest(BERRequest getSampleRequest)
        {
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".SampleSocketServerOnSampleRequest(): Received Get Sample request with Request Id:{0}", getSampleRequest.RequestId), TraceEventType.Information, LogType.SampleRequest);

            GetSample(getSampleRequest);
            // The frame is cleared only after GetSample returns, so the derived code can still
            // read it while answering.
            SetCurrentFrame(new byte[0]);
        }

        #endregion

        #endregion


        #region Raise Events
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void RaiseOnDeviceArrivalEventRequest(DeviceManagerEventRequest deviceArrival)
        {
            if (OnDeviceArrivalEventRequest != null)
            {
                OnDeviceArrivalEventRequest(deviceArrival);
            }
        }

        protected void RaiseOnDeviceRemovalEventRequest(DeviceManagerEventRequest deviceRemoval)
        {
            if (OnDeviceRemovalEventRequest != null)
            {
                OnDeviceRemovalEventRequest(deviceRemoval);
            }
        } 
        #endregion

        #region Other Protected Methods

        /// <summary>
        /// Stores the reference as given. Callers share the array with readers on other threads, so
        /// it is swapped whole rather than filled in place.
        /// </summary>
        protected void SetCurrentFrame(byte[] currentFrame)
        {
            _CurrentFrame = currentFrame;
        }

        protected byte[] GetCurrentFrame()
        {
            return _CurrentFrame;
        }

        /// <summary>
        /// Answers a sample request at any time, but a frame request only while CaptureComplete is
        /// false. Any other request code, or a frame request after completion, gets no reply at
        /// all. The response goes to whichever server is passed in.
        /// </summary>
        protected void SendVideoFrame(BERRequest request, string formatType, BaseSocketServer socketServer)
        {
            if ((request.RequestCode == BERRequestCode.RequestSample) ||
                (request.RequestCode == BERRequestCode.RequestFrame && !CaptureComplete))
            {
                #region Send Biometric Response

                BERResponse frameResponse = new BERResponse();
                frameResponse.RequestId = request.RequestId;
                frameResponse.MessageType = BERMessageType.Response;
                frameResponse.BiometricSample = new BERBiometricSample();
                frameResponse.BiometricSample.Data = GetCurrentFrame();
                frameResponse.BiometricSample.Format = formatType;
                frameResponse.Return = new BERReturn();


                // Only null counts as failure; an empty array from a cleared frame is reported as
                // Success.
                if (frameResponse.BiometricSample.Data == null)
                {
                    frameResponse.Return.ReturnValue = ReturnValueCode.Failure;
                    frameResponse.Return.FailureReason = FailureReasonCode.CannotForceCapture;                    
                }
                else
                {
                    frameResponse.Return.ReturnValue = ReturnValueCode.Success;
                    frameResponse.Return.FailureReason = FailureReasonCode.None;
                }

                SocketMessage responseMessage = new SocketMessage
                                                    {
                                                        IsRequest = false,
                                                        CorrelationID = frameResponse.RequestId
                                                    };

                // The request code picks the reply type: frame requests get FrameResponse, and
                // sample requests get CaptureResponse plus a log entry.
                if (request.RequestCode == BERRequestCode.RequestFrame)
                {
                    responseMessage.MessageType = MessageType.FrameResponse;
                }
                else
                {
                    responseMessage.MessageType = MessageType.CaptureResponse;
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".SendVideoFrame(): Sending Get Sample response for Request Id:{0}", request.RequestId), TraceEventType.Information, LogType.SampleResponse);
                }

                // Uses BERResponse's own serializer rather than the XML MessageSerializer used by
                // the control handlers.
                responseMessage.Message = frameResponse.Serialize();
                socketServer.Send(responseMessage); 
                
                #endregion
            } 
        }

        #endregion

        #region Socket Server threads
        /// <summary>
        /// The object parameter is unused; it only gives the method a single-object thread callback
        /// shape, such as WaitCallback. The server binds to the configured VDM address, not to
        /// LocalIPAddress.
        /// </summary>
        protected void StartXmlSocket(Object state)
        {
            XmlSocketServer = new XmlSocketServer(ConfigValueCollection.VDMIPAddress, XmlSocketServerPort);

            //subscribe events
            XmlSocketServer.OnSocketServerStarted += new SocketServerStartedHandler(XmlSocketServerOnSocketServerStarted);
            XmlSocketServer.OnSubscriptionRequest += new DeviceCommandRequestHandler(XmlSocketServerOnSubscriptionRequest);
            XmlSocketServer.OnStartCaptureRequest += new DeviceCommandRequestHandler(XmlSocketServerOnStartCaptureRequest);
            XmlSocketServer.OnForceCaptureRequest += new DeviceCommandRequestHandler(XmlSocketServerOnForceCaptureRequest);
            XmlSocketServer.OnStopCaptureRequest += new DeviceCommandRequestHandler(XmlSocketServerOnStopCaptureRequest);
            XmlSocketServer.OnCaptureCompleteResponse += new DeviceEventResponseHandler(XmlSocketServerOnCaptureCompleteResponse);

            // Once the server reports it has started, XmlThreadNotifyingEvent is set, so a waiter
            // on that event knows the server is up.
            XmlSocketServer.Start();

            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".StartXmlSocket(): Started XML socket server on port {0}", XmlSocketServerPort), TraceEventType.Information, LogType.VDM);
        }

        /// <summary>
        /// Same pattern as StartXmlSocket for the video server. Only frame requests are wired, and
        /// they go to the derived GetFrame.
        /// </summary>
        protected void StartVideoSocket(Object state)
        {
            VideoSocketServer = new VideoSocketServer(ConfigValueCollection.VDMIPAddress, VideoSocketServerPort);
            VideoSocketServer.OnSocketServerStarted += new SocketServerStartedHandler(VideoSocketServerOnSocketServerStarted);            
            VideoSocketServer.OnFrameRequest += new FrameRequestHandler(VideoSocketServerOnFrameRequest);
            VideoSocketServer.Start();
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".StartVideoSocket(): Started video socket server on port {0}", VideoSocketServerPort), TraceEventType.Information, LogType.VDM);
        }

        /// <summary>
        /// Same pattern for the sample server. Sample requests go to GetSample, and the frame is
        /// cleared afterwards.
        /// </summary>
        protected void StartSampleSocket(Object state)
        {
            SampleSocketServer = new SampleSocketServer(ConfigValueCollection.VDMIPAddress, SampleSocketServerPort);
            SampleSocketServer.OnSocketServerStarted += new SocketServerStartedHandler(SampleSocketServerOnSocketServerStarted);
            SampleSocketServer.OnSampleRequest += new SampleRequestHandler(SampleSocketServerOnSampleRequest);
            SampleSocketServer.Start();
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".StartSampleSocket(): Started sample socket server on port {0}", SampleSocketServerPort), TraceEventType.Information, LogType.VDM);
        }

        /// <summary>
        /// Each started handler only signals its ManualResetEvent. It stays set, because nothing
        /// here resets it.
        /// </summary>
        private void XmlSocketServerOnSocketServerStarted()
        {
            XmlThreadNotifyingEvent.Set();
        }

        private void VideoSocketServerOnSocketServerStarted()
        {
            VideoThreadNotifyingEvent.Set();
        }

        private void SampleSocketServerOnSocketServerStarted()
        {
            SampleThreadNotifyingEvent.Set();
        }

        /// <summary>
        /// Removing a handler with a new delegate works because delegates compare equal by target
        /// and method. Any exception while unsubscribing is ignored, so Dispose still runs. Setting
        /// the property to null makes later calls do nothing.
        /// </summary>
        protected void ShutdownXmlSocket()
        {
            if (XmlSocketServer != null)
            {
                try
                {
                    //unsubscribe events
                    XmlSocketServer.OnSocketServerStarted -= new SocketServerStartedHandler(XmlSocketServerOnSocketServerStarted);
                    XmlSocketServer.OnSubscriptionRequest -= new DeviceCommandRequestHandler(XmlSocketServerOnSubscriptionRequest);
                    XmlSocketServer.OnStartCaptureRequest -= new DeviceCommandRequestHandler(XmlSocketServerOnStartCaptureRequest);
                    XmlSocketServer.OnForceCaptureRequest -= new DeviceCommandRequestHandler(XmlSocketServerOnForceCaptureRequest);
                    XmlSocketServer.OnStopCaptureRequest -= new DeviceCommandRequestHandler(XmlSocketServerOnStopCaptureRequest);
                    XmlSocketServer.OnCaptureCompleteResponse -= new DeviceEventResponseHandler(XmlSocketServerOnCaptureCompleteResponse);
                }
                catch { }

                //stop server
                XmlSocketServer.Dispose();
                XmlSocketServer = null;

                TraceLogger.Log(GetType().Name + ".ShutdownXmlSocket(): Xml socket server has been shutdown", TraceEventType.Information, LogType.Error);
            }
        }

        /// <summary>
        /// Same teardown as the XML server for the video server's two handlers.
        /// </summary>
        protected void ShutdownVideoSocket()
        {
            if (VideoSocketServer != null)
            {
                try
                {
                    VideoSocketServer.OnSocketServerStarted -= new SocketServerStartedHandler(VideoSocketServerOnSocketServerStarted); 
                    VideoSocketServer.OnFrameRequest -= new FrameRequestHandler(VideoSocketServerOnFrameRequest);
                }
                catch { }

                //stop server
                VideoSocketServer.Dispose();
                VideoSocketServer = null;

                TraceLogger.Log(GetType().Name + ".ShutdownVideoSocket(): Video socket server has been shutdown", TraceEventType.Information, LogType.Error);
            }
        }

        /// <summary>
        /// Same teardown for the sample server's two handlers.
        /// </summary>
        protected void ShutdownSampleSocket()
        {
            if (SampleSocketServer != null)
            {
                try
                {
                    SampleSocketServer.OnSocketServerStarted -= new SocketServerStartedHandler(SampleSocketServerOnSocketServerStarted); 
                    SampleSocketServer.OnSampleRequest -= new SampleRequestHandler(SampleSocketServerOnSampleRequest);
                }
                catch { }

                //stop server
                SampleSocketServer.Dispose();
                SampleSocketServer = null;

                TraceLogger.Log(GetType().Name + ".ShutdownSampleSocket(): Sample socket server has been shutdown", TraceEventType.Information, LogType.Error);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern; suppresses finalization because Dispose(true) has already
        /// released the events.
        /// </summary>
        public void Dispose()
        {           
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only closes the three notifying events. Socket servers are not touched here, so
        /// ShutdownDevice must be called separately to release them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //Free other state (managed objects).
                if (VideoThreadNotifyingEvent != null)
                {
                    VideoThreadNotifyingEvent.Close();
                    VideoThreadNotifyingEvent = null;
                }

                if (SampleThreadNotifyingEvent != null)
                {
                    SampleThreadNotifyingEvent.Close();
                    SampleThreadNotifyingEvent = null;
                }

                if (XmlThreadNotifyingEvent != null)
                {
                    XmlThreadNotifyingEvent.Close();
                    XmlThreadNotifyingEvent = null;
                }
            }
        }

        /// <summary>
        /// Passes false so the finalizer does not touch the event objects, which may already have
        /// been finalized.
        /// </summary>
        ~BaseDeviceObject()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
        #endregion
    }
} 
