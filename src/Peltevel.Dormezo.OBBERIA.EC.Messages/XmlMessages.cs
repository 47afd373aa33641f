namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    // XML messages. A request names what it asks for by the child element it carries; a reply has
    // the same shape for several requests and is told apart by its RequestId.

    /// <summary>
    /// Result of a request. Success and Failure are the device's names, RETURN_SUCCESS the DM's.
    /// </summary>
    public enum ReturnValueCode
    {
        Success,
        RETURN_SUCCESS = Success,
        Failure
    }

    public enum FailureReasonCode
    {
        None,
        DEFAULT_SUCCESS = None,
        NotSuccessful,
        NoCapture,
        CannotForceCapture
    }

    public enum Modality
    {
        Face
    }

    #region Device manager requests (VDM or client to DM; arrival and removal also DM to client)

    public class DeviceManagerEventRequest
    {
        public string RequestId { get; set; }
        public DeviceManagerEventRequestConnect Connect { get; set; }
        public DeviceManagerEventRequestPing Ping { get; set; }
        public DeviceManagerEventRequestArrival Arrival { get; set; }
        public DeviceManagerEventRequestRemoval Removal { get; set; }
    }

    /// <summary>
    /// Handshake: a VDM sends VDM, a client application sends APP.
    /// </summary>
    public class DeviceManagerEventRequestConnect
    {
        public string APIVersion { get; set; }
        public DeviceManagerEventRequestConnectVDM VDM { get; set; }
        public DeviceManagerEventRequestConnectAPP APP { get; set; }
    }

    public class DeviceManagerEventRequestConnectVDM
    {
        public string VDMName { get; set; }
        public string VDMVersion { get; set; }
        public string Vendor { get; set; }
    }

    public class DeviceManagerEventRequestConnectAPP
    {
        public string AppName { get; set; }
    }

    public class DeviceManagerEventRequestPing
    {
        public string VDMName { get; set; }
    }

    public class DeviceManagerEventRequestArrival
    {
        public string VDMName { get; set; }
        public string DeviceURI { get; set; }
        public Modality Modality { get; set; }
    }

    public class DeviceManagerEventRequestRemoval
    {
        public string DeviceURI { get; set; }
    }

    #endregion

    #region Device manager replies

    public class DeviceManagerEventResponse
    {
        public string RequestId { get; set; }
        public DeviceManagerEventResponseReturn Return { get; set; }
        public DeviceManagerEventResponseConnectResponse ConnectResponse { get; set; }
    }

    public class DeviceManagerEventResponseReturn
    {
        public ReturnValueCode Value { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    public class DeviceManagerEventResponseConnectResponse
    {
        public string APIVersion { get; set; }
        public string DMName { get; set; }
        public string DMVersion { get; set; }
        /// <summary>
        /// Seconds between two pings.
        /// </summary>
        public int HeartBeat { get; set; }
        public string Vendor { get; set; }
    }

    /// <summary>
    /// A client's request for the devices of all running VDMs.
    /// </summary>
    public class ClientCommandRequest
    {
        public string RequestId { get; set; }
    }

    /// <summary>
    /// Devices info: the running devices on request, or one device as it arrives.
    /// </summary>
    public class ClientCommandResponse
    {
        public string RequestId { get; set; }
        public ClientCommandResponseArrival[] RunningDevicesInfo { get; set; }
    }

    public class ClientCommandResponseArrival
    {
        public string VDMName { get; set; }
        public string DeviceURI { get; set; }
        public Modality Modality { get; set; }
    }

    #endregion

    #region Device commands (client to device) and their replies

    /// <summary>
    /// Carries one of Subscribe, StartCapture, ForceCapture or StopCapture.
    /// </summary>
    public class DeviceCommandRequest
    {
        public string RequestId { get; set; }
        public DeviceCommandRequestCommand Subscribe { get; set; }
        public DeviceCommandRequestCommand StartCapture { get; set; }
        public DeviceCommandRequestCommand ForceCapture { get; set; }
        public DeviceCommandRequestCommand StopCapture { get; set; }
    }

    public class DeviceCommandRequestCommand
    {
    }

    public class DeviceCommandResponse
    {
        public string RequestId { get; set; }
        public DeviceCommandResponseReturn Return { get; set; }
        public DeviceCommandResponseState State { get; set; }
        public DeviceCommandResponseVideo Video { get; set; }
    }

    public class DeviceCommandResponseReturn
    {
        public ReturnValueCode Value { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    public class DeviceCommandResponseState
    {
        public bool Detected { get; set; }
    }

    public class DeviceCommandResponseVideo
    {
        /// <summary>
        /// Address and port of the video server, as "address:port".
        /// </summary>
        public string VideoURI { get; set; }
    }

    #endregion

    #region Device events (device to client) and their replies

    /// <summary>
    /// Carries the event that happened: CaptureComplete.
    /// </summary>
    public class DeviceEventRequest
    {
        public string RequestId { get; set; }
        public DeviceEventRequestCaptureComplete CaptureComplete { get; set; }
    }

    public class DeviceEventRequestCaptureComplete
    {
    }

    public class DeviceEventResponse
    {
        public string RequestId { get; set; }
        public DeviceEventResponseReturn Return { get; set; }
    }

    public class DeviceEventResponseReturn
    {
        public ReturnValueCode Value { get; set; }
        public FailureReasonCode FailureReason { get; set; }
    }

    #endregion
}
