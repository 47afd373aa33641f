/*
 * Exercises the device manager over its socket, with DmPeer connections playing VDMs and client
 * applications. One DeviceManagerFixture starts the manager for all tests in the "DM" collection
 * and shuts it down after the last, so state persists between tests. Names and URIs get a random
 * suffix from Unique so that registrations left by one test don't clash with another. Peers
 * collect what the manager sends in queues, read with DmPeer.Next to take the next item and
 * DmPeer.Nothing to expect none, and RunningVDMs is read directly to check registrations.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.DeviceManager;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Xunit;

/// <summary>
/// The device manager as its console starts it, on the tests' DMSocketPort.
/// </summary>
public sealed class DeviceManagerFixture : IDisposable
{
    /// <summary>
    /// Start here and Shutdown in Dispose bracket the whole collection; the shutdown test stops and
    /// restarts the manager in between.
    /// </summary>
    public DeviceManagerFixture()
    {
        DeviceManager.Start();
    }

    public void Dispose()
    {
        DeviceManager.Shutdown();
    }
}

[CollectionDefinition("DM")]
public class DeviceManagerCollection : ICollectionFixture<DeviceManagerFixture> { }

[Collection("DM")]
public class DeviceManagerTests
{
    /// <summary>
    /// Appends the first 8 of the 32 hex digits of a new Guid, giving "vdm-" followed by eight hex
    /// characters.
    /// </summary>
    private static string Unique(string name)
    {
        return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    [Fact]
    public void ListensOnConfiguredPortAndAddress()
    {
        using (TcpClient client = new TcpClient())
        {
            // Connect throws if nothing listens, so returning connected is the check.
            client.Connect(ConfigValueCollection.DMIPAddress, ConfigValueCollection.DMSocketPort);
            Assert.True(client.Connected);
        }
    }

    [Fact]
    public void VdmHandshakeIsAnsweredWithHeartBeatAndRegistersTheVdm()
    {
        string vdm = Unique("vdm");
        using (DmPeer peer = new DmPeer())
        {
            // Only a VDM handshake registers the name in RunningVDMs; the response passes on the
            // configured HeartBeat.
            DeviceManagerEventResponse response = peer.ConnectAsVdm(vdm);
            Assert.Equal(ReturnValueCode.Success, response.Return.Value);
            Assert.Equal(ConfigValueCollection.HeartBeat, response.ConnectResponse.HeartBeat);
            Assert.NotNull(RunningVDMs.GetVDMProcessByVDMName(vdm));
        }
    }

    [Fact]
    public void ClientHandshakeIsAnsweredWithoutRegisteringAVdm()
    {
        string app = Unique("app");
        using (DmPeer peer = new DmPeer())
        {
            Assert.NotNull(peer.ConnectAsApp(app).ConnectResponse);
            Assert.Null(RunningVDMs.GetVDMProcessByVDMName(app));
        }
    }

    [Fact]
    public void PingsAreAnsweredAndKeepAVdmAlive()
    {
        string vdm = Unique("vdm");
        using (DmPeer peer = new DmPeer())
        {
            peer.ConnectAsVdm(vdm);
            // Three heartbeats without a ping count as one missed check; two make the VDM down.
            DateTime until = DateTime.Now.AddSeconds(ConfigValueCollection.HeartBeat * 3 * 2.5);
            while (DateTime.Now < until)
            {
                string requestId = peer.Ping(vdm);
                // Each ping is answered with its own request ID, in order.
                Assert.Equal(requestId, DmPeer.Next(peer.Pings).RequestId);
                Thread.Sleep(500);
            }
            Assert.NotNull(RunningVDMs.GetVDMProcessByVDMName(vdm));
        }
    }

    [Fact]
    public void ArrivalIsAnsweredAndSentToEveryClient()
    {
        string vdm = Unique("vdm"), uri = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client1 = new DmPeer())
        using (DmPeer client2 = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client1.ConnectAsApp(Unique("app"));
            client2.ConnectAsApp(Unique("app"));

            // Arrival returns the request ID that the reply must carry.
            string requestId = vdmPeer.Arrival(vdm, uri);

            Assert.Equal(requestId, DmPeer.Next(vdmPeer.ArrivalReplies).RequestId);
            foreach (DmPeer client in new[] { client1, client2 })
            {
                // Single fails if a client got more than this one device.
                ClientCommandResponseArrival device = DmPeer.Next(client.DevicesInfo).RunningDevicesInfo.Single();
                Assert.Equal(uri, device.DeviceURI);
                Assert.Equal(vdm, device.VDMName);
            }
            // The VDM's own connection gets no device list; only clients do.
            DmPeer.Nothing(vdmPeer.DevicesInfo);
        }
    }

    [Fact]
    public void SecondArrivalOfOneDeviceIsAnsweredButNotSentToClients()
    {
        string vdm = Unique("vdm"), uri = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client.ConnectAsApp(Unique("app"));
            vdmPeer.Arrival(vdm, uri);
            DmPeer.Next(client.DevicesInfo);

            string requestId = vdmPeer.Arrival(vdm, uri);

            // The first arrival's reply is still queued, since it was not read above.
            DmPeer.Next(vdmPeer.ArrivalReplies);
            Assert.Equal(requestId, DmPeer.Next(vdmPeer.ArrivalReplies).RequestId);
            DmPeer.Nothing(client.DevicesInfo);
        }
    }

    [Fact]
    public void ArrivalFromAVdmWithoutHandshakeIsNeitherAnsweredNorSent()
    {
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            client.ConnectAsApp(Unique("app"));
            // No handshake was made on this connection, so the manager ignores the arrival.
            vdmPeer.Arrival(Unique("vdm"), Unique("face"));
            DmPeer.Nothing(vdmPeer.ArrivalReplies);
            DmPeer.Nothing(client.DevicesInfo);
        }
    }

    [Fact]
    public void RemovalIsAnsweredAndSentToEveryClient()
    {
        string vdm = Unique("vdm"), uri = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client.ConnectAsApp(Unique("app"));
            vdmPeer.Arrival(vdm, uri);
            DmPeer.Next(client.DevicesInfo);

            string requestId = vdmPeer.Removal(uri);

            Assert.Equal(requestId, DmPeer.Next(vdmPeer.RemovalReplies).RequestId);
            Assert.Equal(uri, DmPeer.Next(client.Removals).Removal.DeviceURI);
            // The removed URI no longer maps to any VDM.
            Assert.Null(RunningVDMs.GetVDMProcessByDeviceUri(uri));
        }
    }

    [Fact]
    public void RunningDevicesHoldEveryDeviceOfEveryVdm()
    {
        string vdm1 = Unique("vdm"), vdm2 = Unique("vdm"), uri1 = Unique("face"), uri2 = Unique("face"), uri3 = Unique("face");
        using (DmPeer peer1 = new DmPeer())
        using (DmPeer peer2 = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            peer1.ConnectAsVdm(vdm1);
            peer2.ConnectAsVdm(vdm2);
            peer1.Arrival(vdm1, uri1);
            peer1.Arrival(vdm1, uri2);
            peer2.Arrival(vdm2, uri3);
            // Waits for the last arrival's reply before asking for the running devices.
            DmPeer.Next(peer2.ArrivalReplies);

            string requestId = client.RunningDevices();

            ClientCommandResponse response = DmPeer.Next(client.DevicesInfo);
            Assert.Equal(requestId, response.RequestId);
            // Contains rather than equality, since devices from other tests may still be
            // registered in the shared manager.
            var uris = response.RunningDevicesInfo.Select(d => d.DeviceURI).ToList();
            foreach (string uri in new[] { uri1, uri2, uri3 })
                Assert.Contains(uri, uris);
            Assert.Equal(vdm2, response.RunningDevicesInfo.Single(d => d.DeviceURI == uri3).VDMName);
        }
    }

    [Fact]
    public void VdmThatStopsPingingIsFoundDownAndItsDevicesRemoved()
    {
        string vdm = Unique("vdm"), uri = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client.ConnectAsApp(Unique("app"));
            vdmPeer.Arrival(vdm, uri);
            DmPeer.Next(client.DevicesInfo);

            // Two missed checks of three heartbeats each, plus the time until the next check.
            DeviceManagerEventRequest removal = DmPeer.Next(client.Removals, ConfigValueCollection.HeartBeat * 3 * 4);

            // The client is told of the device's removal once the VDM is found down.
            Assert.Equal(uri, removal.Removal.DeviceURI);
            // Allows half a second more before checking that the VDM itself is gone too.
            Thread.Sleep(500);
            Assert.Null(RunningVDMs.GetVDMProcessByVDMName(vdm));
        }
    }

    [Fact]
    public void VdmThatShakesHandsAgainAfterAMissedCheckKeepsItsDevicesWithTheClients()
    {
        string vdm = Unique("vdm"), uri = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client.ConnectAsApp(Unique("app"));
            vdmPeer.Arrival(vdm, uri);
            DmPeer.Next(client.DevicesInfo);

            // After one missed check the VDM shakes hands again and pings on, while the monitor
            // of the replaced process wakes for what would be its second missed check.
            Thread.Sleep(ConfigValueCollection.HeartBeat * 3 * 1500);
            // A second handshake under the same name replaces the VDM process; unlike a repeated
            // arrival without a new handshake, the arrival that follows is sent to the client
            // again.
            vdmPeer.ConnectAsVdm(vdm);
            vdmPeer.Arrival(vdm, uri);
            DmPeer.Next(client.DevicesInfo);
            // Pings without pause for one and a half checks, past the old monitor's wake-up.
            DateTime until = DateTime.Now.AddSeconds(ConfigValueCollection.HeartBeat * 3 * 1.5);
            while (DateTime.Now < until)
                vdmPeer.Ping(vdm);

            DmPeer.Nothing(client.Removals, 100);
            Assert.NotNull(RunningVDMs.GetVDMProcessByDeviceUri(uri));
            // Removes the device so it doesn't stay registered in the shared manager.
            vdmPeer.Removal(uri);
        }
    }

    [Fact]
    public void ShutdownSendsRemovalsForAllDevicesAndClosesTheSocket()
    {
        string vdm = Unique("vdm"), uri1 = Unique("face"), uri2 = Unique("face");
        using (DmPeer vdmPeer = new DmPeer())
        using (DmPeer client = new DmPeer())
        {
            vdmPeer.ConnectAsVdm(vdm);
            client.ConnectAsApp(Unique("app"));
            vdmPeer.Arrival(vdm, uri1);
            vdmPeer.Arrival(vdm, uri2);
            DmPeer.Next(client.DevicesInfo);
            DmPeer.Next(client.DevicesInfo);

            // Shuts down the collection's shared manager; the finally block restarts it for the
            // tests after this one.
            DeviceManager.Shutdown();
            try
            {
                // Removals may come in either order, so each URI is looked for.
                var removed = new[] { DmPeer.Next(client.Removals), DmPeer.Next(client.Removals) }.Select(r => r.Removal.DeviceURI);
                Assert.Contains(uri1, removed);
                Assert.Contains(uri2, removed);
                using (TcpClient probe = new TcpClient())
                {
                    // Connecting must now fail, since the manager's socket is closed.
                    Assert.Throws<SocketException>(() => probe.Connect(ConfigValueCollection.DMIPAddress, ConfigValueCollection.DMSocketPort));
                }
            }
            finally
            {
                DeviceManager.Start();
            }
        }
    }
}
