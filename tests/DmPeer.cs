/*
 * Drives the device manager from the test side over one DeviceManagerSocketAgent. The constructor
 * routes each event the agent raises into its own thread-safe queue. Send stamps a request with a
 * fresh GUID request id, serializes it to ASCII XML and sends it. Tests then block on Next or
 * Nothing for the queue they expect to fill. Because every queue is subscribed at construction, a
 * message that arrives before a test asks for it is kept rather than lost.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Xunit;

/// <summary>
/// A VDM or client application talking to the device manager through DeviceManagerSocketAgent,
/// with what arrives from the DM collected per kind.
/// </summary>
public sealed class DmPeer : IDisposable
{
    public readonly DeviceManagerSocketAgent Agent = new DeviceManagerSocketAgent(ConfigValueCollection.DMIPAddress.ToString(), ConfigValueCollection.DMSocketPort);
    public readonly BlockingCollection<DeviceManagerEventResponse> Handshakes = new BlockingCollection<DeviceManagerEventResponse>();
    public readonly BlockingCollection<DeviceManagerEventResponse> Pings = new BlockingCollection<DeviceManagerEventResponse>();
    public readonly BlockingCollection<DeviceManagerEventResponse> ArrivalReplies = new BlockingCollection<DeviceManagerEventResponse>();
    public readonly BlockingCollection<DeviceManagerEventResponse> RemovalReplies = new BlockingCollection<DeviceManagerEventResponse>();
    public readonly BlockingCollection<ClientCommandResponse> DevicesInfo = new BlockingCollection<ClientCommandResponse>();
    public readonly BlockingCollection<DeviceManagerEventRequest> Removals = new BlockingCollection<DeviceManagerEventRequest>();

    public DmPeer()
    {
        // Each kind of message goes to a separate queue, so a test waiting for a handshake never
        // takes a ping reply. The agent may raise these on its own threads, which
        // BlockingCollection allows.
        Agent.OnHandshakeEventResponse += Handshakes.Add;
        Agent.OnPingEventResponse += Pings.Add;
        Agent.OnDeviceArrivalEventResponse += ArrivalReplies.Add;
        Agent.OnDeviceRemovalEventResponse += RemovalReplies.Add;
        Agent.OnDevicesInfoCommandResponse += DevicesInfo.Add;
        Agent.OnDeviceRemovalEventRequest += Removals.Add;
    }

    public static T Next<T>(BlockingCollection<T> arrived, int seconds = 5)
    {
        T item;
        // Waits up to seconds × 1000 ms, 5000 ms by default, and fails the test rather than
        // returning a default value when nothing came.
        Assert.True(arrived.TryTake(out item, seconds * 1000), "nothing arrived from the DM in " + seconds + " s");
        return item;
    }

    public static void Nothing<T>(BlockingCollection<T> arrived, int milliseconds = 1000)
    {
        T item;
        // Passes only if the queue stays empty for the whole wait. An item that does arrive is
        // taken, and the assertion fails.
        Assert.False(arrived.TryTake(out item, milliseconds), "the DM sent something");
    }

    public string Send(object request, MessageType messageType)
    {
        string requestId = Guid.NewGuid().ToString();
        // Every request passed in must have a public settable RequestId property. The same id goes
        // into the XML body and into the socket frame's CorrelationID.
        request.GetType().GetProperty("RequestId").SetValue(request, requestId);
        Agent.SendRequest(new SocketMessage
        {
            CorrelationID = requestId,
            IsRequest = true,
            MessageType = messageType,
            Message = Encoding.ASCII.GetBytes(MessageSerializer.Serialize(request))
        });
        return requestId;
    }

    public DeviceManagerEventResponse ConnectAsVdm(string vdmName)
    {
        Send(new DeviceManagerEventRequest { Connect = new DeviceManagerEventRequestConnect { APIVersion = "1.0.0.0", VDM = new DeviceManagerEventRequestConnectVDM { VDMName = vdmName, VDMVersion = "1.0.0.0", Vendor = "tests" } } }, MessageType.Connect);
        // Takes the first queued handshake without comparing its RequestId, so the queue must be
        // empty before the call for the reply to be this one.
        return Next(Handshakes);
    }

    public DeviceManagerEventResponse ConnectAsApp(string appName)
    {
        Send(new DeviceManagerEventRequest { Connect = new DeviceManagerEventRequestConnect { APIVersion = "1.0.0.0", APP = new DeviceManagerEventRequestConnectAPP { AppName = appName } } }, MessageType.Connect);
        return Next(Handshakes);
    }

    public string Ping(string name)
    {
        // Returns the request id without waiting; the reply lands in Pings.
        return Send(new DeviceManagerEventRequest { Ping = new DeviceManagerEventRequestPing { VDMName = name } }, MessageType.Ping);
    }

    public string Arrival(string vdmName, string deviceUri)
    {
        return Send(new DeviceManagerEventRequest { Arrival = new DeviceManagerEventRequestArrival { VDMName = vdmName, DeviceURI = deviceUri, Modality = Modality.Face } }, MessageType.DeviceArrival);
    }

    public string Removal(string deviceUri)
    {
        return Send(new DeviceManagerEventRequest { Removal = new DeviceManagerEventRequestRemoval { DeviceURI = deviceUri } }, MessageType.DeviceRemoval);
    }

    public string RunningDevices()
    {
        return Send(new ClientCommandRequest(), MessageType.GetRunningDevcieRequest);
    }

    public void Dispose()
    {
        Agent.Dispose();
    }
}
