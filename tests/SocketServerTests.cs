/*
 * Starts DeviceManagerSocketServer on loopback with a port list whose first port another listener
 * already holds. It checks that the server binds the second port, then that a session ends when
 * its client ends it.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer;
using Xunit;

public class SocketServerTests
{
    [Fact]
    public void ServerBindsTheFirstFreePortOfItsListOnTheGivenAddressAndClosesASessionItsClientEnds()
    {
        TcpListener busy = new TcpListener(IPAddress.Loopback, 4441);
        busy.Start();
        DeviceManagerSocketServer server = new DeviceManagerSocketServer(IPAddress.Loopback, new List<int> { 4441, 4442 });
        ManualResetEvent started = new ManualResetEvent(false);
        server.OnSocketServerStarted += () => started.Set();
        new Thread(server.Start) { IsBackground = true }.Start();
        try
        {
            Assert.True(started.WaitOne(5000));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 4442), server.Listener.LocalEndPoint);

            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, 4442);
                // Closing only the client's send side signals end of stream. A Receive returning 0
                // within 5 s shows the server closed its side of the session in turn.
                client.Client.Shutdown(SocketShutdown.Send);
                client.Client.ReceiveTimeout = 5000;
                Assert.Equal(0, client.Client.Receive(new byte[1]));
            }
        }
        finally
        {
            server.Dispose();
            busy.Stop();
        }
    }
}
