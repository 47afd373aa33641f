using System;

namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Delegate used to display incoming log statements to GUI
    /// </summary>
    /// <param name="message"></param>
    public delegate void LogMessageHandler(string message);

    /// <summary>
    /// Enumerator that identifies the Log message type (Used to categorise)
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Members are paired as Request and Response per message kind.
        /// </summary>
        SubscribeRequest,
        SubscribeResponse,

        StartCaptureRequest,
        StartCaptureResponse,

        ForceCaptureRequest,
        ForceCaptureResponse,

        StopCaptureRequest,
        StopCaptureResponse,

        CaptureCompleteRequest,
        CaptureCompleteResponse,

        ConnectRequest,
        ConnectResponse,

        PingRequest,
        PingResponse,

        DeviceArrivalRequest,
        DeviceArrivalResponse,

        DeviceRemovalRequest,
        DeviceRemovalResponse,

        DetectionRequest,
        DetectionResponse,

        UserFeedbackRequest,
        UserFeedbackResponse,

        GetFrameRequest,
        GetFrameResponse,

        GetSampleRequest,
        GetSampleResponse,

        RunningDevicesRequest,
        RunningDevicesResponse,

        /// <summary>
        /// The members from here on are categories for socket, device manager, processing and
        /// diagnostic events rather than paired messages.
        /// </summary>
        SocketConnect,
        SocketDisconnect,
        SocketStart,
        SocketShutdown,
        SocketRead,
        SocketSend,

        SocketProcessMessage,
        WorkerSocketManagement,
        ISOProcessing,
        VDMShutdown,

        DMStart,
        DMShutdown,

        DeviceInitialization,
        Debug,
        Error,

        ImageConversion,

        /// <summary>
        /// The name is written as text in the console header and as the log entry title, so
        /// renaming a member changes what existing log readers see. Inserting members also shifts
        /// the numeric values.
        /// </summary>
        QSS,

        /// <summary>
        /// Categories used by the VDM, the device manager and the socket layers. Appended after
        /// the members above so their values stay as they were.
        /// </summary>
        General,
        ProtocolHandshake,
        ProtocolHeartbeat,
        DeviceArrival,
        DeviceRemoval,
        SubscriptionRequest,
        SubscriptionResponse,
        SampleRequest,
        SampleResponse,
        VDM,
        Activity,
        Warning,
        Handshake,
        HandshakeResponse,
        Ping,
        RunningDevice,
        RunningDeviceResponse,
        DeviceManagerService,
        DeviceManager,
        FileOnly,
        Network,
        SocketServer,
    }
}
