namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// Kind of a socket message. Where the sender and the receiver name one message differently,
    /// both names are kept and share one value, so a switch on either side sees what arrives.
    /// </summary>
    public enum MessageType
    {
        // Device manager requests: sent by a VDM or client, switched on by the DM server, and
        // (arrival, removal) passed on to clients.
        Connect = 1,
        SendConnectRequest = Connect,
        Ping = 2,
        SendPingRequest = Ping,
        DeviceArrival = 3,
        SendDeviceArrivalRequest = DeviceArrival,
        DeviceArrivalEventRequestMessage = DeviceArrival,
        DeviceRemoval = 4,
        SendDeviceRemovalRequest = DeviceRemoval,
        DeviceRemovalEventRequestMessage = DeviceRemoval,
        CLIENT_COMMAND_REMOVAL_REQUEST = DeviceRemoval,
        DEVICE_MANAGER_EVENT = DeviceRemoval,
        GetRunningDevcieRequest = 5,

        // Device manager replies, and the device list a client gets on request or on an arrival.
        HandshakeEventResponseMessage = 6,
        DM_EVENT_RESPONSE_CONNECT = HandshakeEventResponseMessage,
        PingEventResponseMessage = 7,
        DM_EVENT_RESPONSE_PING = PingEventResponseMessage,
        DeviceArrivalEventResponseMessage = 8,
        DM_EVENT_RESPONSE_ARRIVAL = DeviceArrivalEventResponseMessage,
        DeviceRemovalEventResponseMessage = 9,
        DM_EVENT_RESPONSE_REMOVAL = DeviceRemovalEventResponseMessage,
        DevicesInfoCommandResponseMessage = 10,
        CLIENT_COMMAND_RUNNING_DEVICES_RESPONSE = DevicesInfoCommandResponseMessage,
        CLIENT_COMMAND_ARRIVAL_REQUEST = DevicesInfoCommandResponseMessage,

        // Device commands from a client, and the device's replies.
        GetSubcriptionRequest = 11,
        GetStartCaptureRequest = 12,
        GetForceCaptureRequest = 13,
        GetStopCaptureRequest = 14,
        SubscriptionResponseMessage = 15,
        Subscription = SubscriptionResponseMessage,
        StartCaptureResponseMessage = 16,
        StartCapture = StartCaptureResponseMessage,
        ForceCaptureResponseMessage = 17,
        ForceCapture = ForceCaptureResponseMessage,
        StopCaptureResponseMessage = 18,
        StopCapture = StopCaptureResponseMessage,
        UnsubscriptionResponseMessage = 19,

        // Device events to a client, and the client's reply.
        CaptureCompleteEventRequestMessage = 20,
        DetectionEventRequestMessage = 21,
        UserFeedbackEventRequestMessage = 22,
        GetCaptureCompleteResponse = 23,

        // BER video frames and samples.
        FrameResponse = 24,
        SampleResponse = 25,
        CaptureResponse = SampleResponse,

        SNKPerf = 26
    }
}
