/*
 * Acts as a client of the face device: three socket agents connect to the VDM address on the
 * configured face XML, video and sample ports, and each event they raise is added to a blocking
 * queue. Command and GetSample send a request and then wait on their queue with DmPeer.Next.
 * RequestFrame only sends, and the frame is read from Frames.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Xunit;

/// <summary>
/// A client application talking to the face device through the XML, video and sample agents.
/// </summary>
public sealed class DevicePeer : IDisposable
{
    /// <summary>
    /// Static, so it is set before the instance field initializers that use it.
    /// </summary>
    private static readonly string Address = ConfigValueCollection.VDMIPAddress.ToString();
    public readonly XmlSocketAgent Control = new XmlSocketAgent(Address, ConfigValueCollection.FaceXmlSocketPort);
    public readonly VideoSocketAgent Video = new VideoSocketAgent(Address, ConfigValueCollection.FaceVideoSocketPort);
    public readonly SampleSocketAgent Sample = new SampleSocketAgent(Address, ConfigValueCollection.FaceSampleSocketPort);
    public readonly BlockingCollection<DeviceCommandResponse> Responses = new BlockingCollection<DeviceCommandResponse>();
    public readonly BlockingCollection<DeviceEventRequest> CaptureComplete = new BlockingCollection<DeviceEventRequest>();
    public readonly BlockingCollection<BERResponse> Frames = new BlockingCollection<BERResponse>();
    public readonly BlockingCollection<BERResponse> Samples = new BlockingCollection<BERResponse>();

    public DevicePeer()
    {
        // The four command responses share one queue, so Command takes the next response whatever
        // its kind and checks its ID.
        Control.OnSubscriptionResponse += Responses.Add;
        Control.OnStartCaptureResponse += Responses.Add;
        Control.OnForceCaptureResponse += Responses.Add;
        Control.OnStopCaptureResponse += Responses.Add;
        Control.OnCaptureCompleteEventRequest += CaptureComplete.Add;
        Video.OnVideoFrameResponse += Frames.Add;
        Sample.OnSampleResponse += Samples.Add;
    }

    private static SocketMessage Request(string requestId, MessageType messageType, byte[] message)
    {
        return new SocketMessage { CorrelationID = requestId, IsRequest = true, MessageType = messageType, Message = message };
    }

    /// <summary>
    /// Sends one command and gives its response.
    /// </summary>
    public DeviceCommandResponse Command(MessageType messageType)
    {
        // Only the member matching messageType carries the command; any other message type sends a
        // request with none of them set.
        var request = new DeviceCommandRequest { RequestId = Guid.NewGuid().ToString() };
        var command = new DeviceCommandRequestCommand();
        if (messageType == MessageType.GetSubcriptionRequest) request.Subscribe = command;
        if (messageType == MessageType.GetStartCaptureRequest) request.StartCapture = command;
        if (messageType == MessageType.GetForceCaptureRequest) request.ForceCapture = command;
        if (messageType == MessageType.GetStopCaptureRequest) request.StopCapture = command;
        // The body is the serialized request as ASCII bytes, correlated by its RequestId.
        Control.SendRequest(Request(request.RequestId, messageType, Encoding.ASCII.GetBytes(MessageSerializer.Serialize(request))));
        DeviceCommandResponse response = DmPeer.Next(Responses);
        // A response to another request fails the test instead of being skipped.
        Assert.Equal(request.RequestId, response.RequestId);
        return response;
    }

    public void AnswerCaptureComplete(DeviceEventRequest captureComplete)
    {
        // Reuses the event's RequestId so the device can match the answer; IsRequest is left
        // unset, unlike in Request.
        var response = new DeviceEventResponse { RequestId = captureComplete.RequestId, Return = new DeviceEventResponseReturn() };
        Control.SendRequest(new SocketMessage { CorrelationID = response.RequestId, MessageType = MessageType.GetCaptureCompleteResponse, Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(response)) });
    }

    public void RequestFrame()
    {
        var request = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = BERRequestCode.RequestFrame };
        // Does not wait; a test reads the answer from Frames.
        Video.SendRequest(Request(request.RequestId, MessageType.FrameResponse, request.Serialize()));
    }

    public BERResponse GetSample()
    {
        var request = new BERRequest { RequestId = Guid.NewGuid().ToString(), RequestCode = BERRequestCode.RequestSample };
        Sample.SendRequest(Request(request.RequestId, MessageType.SampleResponse, request.Serialize()));
        return DmPeer.Next(Samples);
    }

    /// <summary>
    /// Checks for a successful reply with a JPEG body: more than 100 bytes, starting with the FF D8
    /// start-of-image marker.
    /// </summary>
    public static void AssertJpeg(BERResponse response)
    {
        Assert.Equal(ReturnValueCode.Success, response.Return.ReturnValue);
        Assert.Equal("Jpeg", response.BiometricSample.Format);
        Assert.True(response.BiometricSample.Data.Length > 100);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { response.BiometricSample.Data[0], response.BiometricSample.Data[1] });
    }

    public void Dispose()
    {
        Control.Dispose();
        Video.Dispose();
        Sample.Dispose();
    }
}
