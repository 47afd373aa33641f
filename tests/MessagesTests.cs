/*
 * Checks the message layer without sockets. It covers how MessageUtility.GetXmlMessageType picks a
 * MessageType from an XML string and how CorrelationIDDictionary lets a reply be typed by the
 * request it answers. It also covers how MessageSerializer round-trips XML, how GetRootNode reads
 * a possibly partial start tag, and how BER request and response records serialize and refuse
 * broken input. Requests carry their kind in their root and child element. Replies share one root
 * per family and are typed only through the id registered for their request.
 */
using System;
using System.Linq;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Xunit;

public class MessagesTests
{
    private static string Xml(object message)
    {
        return MessageSerializer.Serialize(message);
    }

    [Fact]
    public void RequestsAreTypedByRootAndChild()
    {
        // Each request's root and its single child element choose the type on their own; no
        // correlation entry is needed.
        Assert.Equal(MessageType.SendConnectRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceManagerEventRequest { RequestId = "1", Connect = new DeviceManagerEventRequestConnect() })));
        Assert.Equal(MessageType.SendPingRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceManagerEventRequest { RequestId = "1", Ping = new DeviceManagerEventRequestPing() })));
        Assert.Equal(MessageType.SendDeviceArrivalRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceManagerEventRequest { RequestId = "1", Arrival = new DeviceManagerEventRequestArrival() })));
        Assert.Equal(MessageType.DeviceRemovalEventRequestMessage, MessageUtility.GetXmlMessageType(Xml(new DeviceManagerEventRequest { RequestId = "1", Removal = new DeviceManagerEventRequestRemoval() })));
        Assert.Equal(MessageType.GetRunningDevcieRequest, MessageUtility.GetXmlMessageType(Xml(new ClientCommandRequest { RequestId = "1" })));
        // A devices-info response whose id was never registered is typed as a pushed
        // DevicesInfoCommandResponseMessage, unlike the correlated case in the next test.
        Assert.Equal(MessageType.DevicesInfoCommandResponseMessage, MessageUtility.GetXmlMessageType(Xml(new ClientCommandResponse { RequestId = "unasked" })));
        Assert.Equal(MessageType.GetSubcriptionRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceCommandRequest { RequestId = "1", Subscribe = new DeviceCommandRequestCommand() })));
        Assert.Equal(MessageType.GetStartCaptureRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceCommandRequest { RequestId = "1", StartCapture = new DeviceCommandRequestCommand() })));
        Assert.Equal(MessageType.GetForceCaptureRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceCommandRequest { RequestId = "1", ForceCapture = new DeviceCommandRequestCommand() })));
        Assert.Equal(MessageType.GetStopCaptureRequest, MessageUtility.GetXmlMessageType(Xml(new DeviceCommandRequest { RequestId = "1", StopCapture = new DeviceCommandRequestCommand() })));
        Assert.Equal(MessageType.CaptureCompleteEventRequestMessage, MessageUtility.GetXmlMessageType(Xml(new DeviceEventRequest { RequestId = "1", CaptureComplete = new DeviceEventRequestCaptureComplete() })));
    }

    [Theory]
    [InlineData(MessageType.Connect, "DeviceManagerEventResponse", MessageType.HandshakeEventResponseMessage)]
    [InlineData(MessageType.Ping, "DeviceManagerEventResponse", MessageType.PingEventResponseMessage)]
    [InlineData(MessageType.DeviceArrival, "DeviceManagerEventResponse", MessageType.DeviceArrivalEventResponseMessage)]
    [InlineData(MessageType.DeviceRemoval, "DeviceManagerEventResponse", MessageType.DeviceRemovalEventResponseMessage)]
    [InlineData(MessageType.GetSubcriptionRequest, "DeviceCommandResponse", MessageType.SubscriptionResponseMessage)]
    [InlineData(MessageType.GetStartCaptureRequest, "DeviceCommandResponse", MessageType.StartCaptureResponseMessage)]
    [InlineData(MessageType.GetForceCaptureRequest, "DeviceCommandResponse", MessageType.ForceCaptureResponseMessage)]
    [InlineData(MessageType.GetStopCaptureRequest, "DeviceCommandResponse", MessageType.StopCaptureResponseMessage)]
    [InlineData(MessageType.CaptureCompleteEventRequestMessage, "DeviceEventResponse", MessageType.GetCaptureCompleteResponse)]
    public void RepliesAreTypedByTheRequestTheyAnswerWhichIsThenCorrelated(MessageType request, string reply, MessageType expected)
    {
        string requestId = Guid.NewGuid().ToString();
        // Registering the id first is what lets a bare reply root holding only a RequestId be
        // typed; nothing else in the reply names its request.
        CorrelationIDDictionary.Add(requestId, request);
        string xml = "<" + reply + "><RequestId>" + requestId + "</RequestId></" + reply + ">";

        Assert.Equal(expected, MessageUtility.GetXmlMessageType(xml));
        // Typing consumes the entry, so the same reply cannot be typed twice: the second call
        // finds no entry and throws FormatException.
        Assert.False(CorrelationIDDictionary.Contains(requestId));
        Assert.Throws<FormatException>(() => MessageUtility.GetXmlMessageType(xml));
    }

    [Fact]
    public void AskedDevicesInfoIsCorrelatedAndUnknownMessagesAreRefused()
    {
        CorrelationIDDictionary.Add("devices", MessageType.GetRunningDevcieRequest);
        // With the id registered as a running-devices request, the same ClientCommandResponse
        // shape types as CLIENT_COMMAND_RUNNING_DEVICES_RESPONSE instead.
        Assert.Equal(MessageType.CLIENT_COMMAND_RUNNING_DEVICES_RESPONSE, MessageUtility.GetXmlMessageType(Xml(new ClientCommandResponse { RequestId = "devices" })));
        Assert.False(CorrelationIDDictionary.Contains("devices"));

        // A device command request with no command child and a root no rule knows both throw
        // FormatException rather than yielding a default type.
        Assert.Throws<FormatException>(() => MessageUtility.GetXmlMessageType(Xml(new DeviceCommandRequest { RequestId = "1" })));
        Assert.Throws<FormatException>(() => MessageUtility.GetXmlMessageType("<Other><RequestId>1</RequestId></Other>"));
    }

    [Fact]
    public void CorrelationIdsCanRepeatAndAreRemovedOnce()
    {
        CorrelationIDDictionary.Add("broadcast", MessageType.CLIENT_COMMAND_ARRIVAL_REQUEST);
        // Adding an id already present is allowed and does not stack. One Correlate returns the
        // type and leaves nothing, and a second Correlate gives null.
        CorrelationIDDictionary.Add("broadcast", MessageType.CLIENT_COMMAND_ARRIVAL_REQUEST);
        Assert.True(CorrelationIDDictionary.Contains("broadcast"));
        Assert.Equal(MessageType.CLIENT_COMMAND_ARRIVAL_REQUEST, CorrelationIDDictionary.Correlate("broadcast"));
        Assert.False(CorrelationIDDictionary.Contains("broadcast"));
        Assert.Null(CorrelationIDDictionary.Correlate("broadcast"));
    }

    [Fact]
    public void XmlRoundTripsWithEitherEnumNameAndNoSelfClosedRoot()
    {
        var response = new DeviceManagerEventResponse
        {
            RequestId = "r",
            Return = new DeviceManagerEventResponseReturn { Value = ReturnValueCode.RETURN_SUCCESS, FailureReason = FailureReasonCode.DEFAULT_SUCCESS },
            ConnectResponse = new DeviceManagerEventResponseConnectResponse { HeartBeat = 7 }
        };
        string xml = Xml(response);
        Assert.Equal("DeviceManagerEventResponse", MessageUtility.GetRootNode(xml));
        // Serialization must close the root with an explicit end tag.
        Assert.EndsWith("</DeviceManagerEventResponse>", xml);

        var back = MessageSerializer.Deserialize<DeviceManagerEventResponse>(xml);
        // RETURN_SUCCESS and DEFAULT_SUCCESS, once written out, read back equal to Success and
        // None, so either enum name can be used when building a message.
        Assert.Equal(ReturnValueCode.Success, back.Return.Value);
        Assert.Equal(FailureReasonCode.None, back.Return.FailureReason);
        Assert.Equal(7, back.ConnectResponse.HeartBeat);

        var failure = MessageSerializer.Deserialize<DeviceCommandResponse>(Xml(new DeviceCommandResponse { RequestId = "f", Return = new DeviceCommandResponseReturn { Value = ReturnValueCode.Failure, FailureReason = FailureReasonCode.CannotForceCapture } }));
        Assert.Equal(ReturnValueCode.Failure, failure.Return.Value);
        Assert.Equal(FailureReasonCode.CannotForceCapture, failure.Return.FailureReason);
    }

    [Fact]
    public void RootNodeSkipsDeclarationAndWaitsForAWholeStartTag()
    {
        // The XML declaration and the root's attributes are skipped, and the name comes back once
        // the start tag is whole. A start tag cut off mid-name and an empty string both give null,
        // meaning more input is needed.
        Assert.Equal("ClientCommandRequest", MessageUtility.GetRootNode("<?xml version=\"1.0\"?>\r\n<ClientCommandRequest xmlns:xsi=\"x\"><RequestId>"));
        Assert.Null(MessageUtility.GetRootNode("<?xml version=\"1.0\"?><ClientComm"));
        Assert.Null(MessageUtility.GetRootNode(""));
    }

    [Fact]
    public void BerRequestAndResponseRoundTrip()
    {
        var request = new BERRequest();
        // A request written with RequestFrame reads back as GetVideoFrame, the two names comparing
        // equal.
        Assert.True(request.Deserialize(new BERRequest { RequestId = "frame-1", RequestCode = BERRequestCode.RequestFrame }.Serialize()));
        Assert.Equal("frame-1", request.RequestId);
        Assert.Equal(BERRequestCode.GetVideoFrame, request.RequestCode);

        // 70000 bytes whose values cycle through 0 to 255, so a shift or loss anywhere in the
        // payload changes the compared array.
        byte[] image = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
        byte[] record = new BERResponse
        {
            RequestId = "sample-1",
            MessageType = BERMessageType.Response,
            BiometricSample = new BERBiometricSample { Data = image, Format = "Jpeg" },
            Return = new BERReturn { ReturnValue = ReturnValueCode.Success, FailureReason = FailureReasonCode.None }
        }.Serialize();
        // 0x30 is the BER constructed SEQUENCE tag, and 0x83 a long-form length with three length
        // octets. The record needs three because its content exceeds 65535 bytes, the most two
        // octets can count.
        Assert.Equal(0x30, record[0]);
        Assert.Equal(0x83, record[1]);

        var response = new BERResponse();
        Assert.True(response.Deserialize(record));
        Assert.Equal("sample-1", response.RequestId);
        Assert.Equal(BERMessageType.Response, response.MessageType);
        Assert.Equal(image, response.BiometricSample.Data);
        Assert.Equal("Jpeg", response.BiometricSample.Format);
        Assert.Equal(ReturnValueCode.Success, response.Return.ReturnValue);
    }

    [Fact]
    public void BerResponseKeepsAMissingFrameMissingAndRefusesBrokenRecords()
    {
        var response = new BERResponse();
        Assert.True(response.Deserialize(new BERResponse
        {
            RequestId = "none",
            BiometricSample = new BERBiometricSample { Format = "Jpeg" },
            Return = new BERReturn { ReturnValue = ReturnValueCode.Failure, FailureReason = FailureReasonCode.CannotForceCapture }
        }.Serialize()));
        // A sample sent with no Data comes back with Data null, not an empty array, so a missing
        // frame stays distinguishable from an empty one.
        Assert.Null(response.BiometricSample.Data);
        Assert.Equal(FailureReasonCode.CannotForceCapture, response.Return.FailureReason);

        byte[] record = new BERResponse { RequestId = "cut", BiometricSample = new BERBiometricSample { Data = new byte[300] } }.Serialize();
        // Dropping the last byte of a record with a 300-byte sample leaves its declared length
        // unmet, and Deserialize reports this by returning false rather than throwing.
        Assert.False(new BERResponse().Deserialize(record.Take(record.Length - 1).ToArray()));
        // A complete three-byte element whose first octet is not the 0x30 a serialized response
        // starts with is refused. So is a request made of a lone tag octet with no length.
        Assert.False(new BERResponse().Deserialize(new byte[] { 0x04, 0x01, 0x00 }));
        Assert.False(new BERRequest().Deserialize(new byte[] { 0x30 }));
    }
}
