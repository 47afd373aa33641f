/*
 * Runs the camera VDM in process against the tests' device manager and checks it from outside.
 * VdmFixture sets the attached cameras, connects a client application, starts VDMManager on the
 * thread pool and waits for the devices-info message announcing the face device. The test classes
 * share the "DM" collection, so xUnit never runs them in parallel. They use DevicePeer to send
 * device commands and frame requests. Shutdown is guarded, so a test can shut the fixture down and
 * still dispose it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.DeviceManager;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketServer;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager;
using Xunit;

/// <summary>
/// The camera VDM as its console starts it, against the tests' device manager, with the given
/// cameras attached; a client application connected before it.
/// </summary>
public class VdmFixture : IDisposable
{
    public readonly VDMManager Manager = new VDMManager();
    public readonly DmPeer Client = new DmPeer();
    public readonly ClientCommandResponseArrival Arrival;
    /// <summary>
    /// Every TraceLogger line written while the fixture lives, read by AssertLogged.
    /// </summary>
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
    private bool _IsShutDown;

    public VdmFixture(string attachedCameras)
    {
        Environment.SetEnvironmentVariable("CAPTURE_DEVICES", attachedCameras);
        TraceLogger.OnLogMessage += Log.Enqueue;
        // The client connects before the VDM starts, so the device's arrival reaches it as devices
        // info.
        Client.ConnectAsApp("VDM tests");
        ThreadPool.QueueUserWorkItem(Manager.Start);
        // The VDM waits 10 s after its handshake before it starts its devices.
        Arrival = DmPeer.Next(Client.DevicesInfo, 30).RunningDevicesInfo.Single();
    }

    public void AssertLogged(string text)
    {
        // Polls at most 20 times at 100 ms, about 2 s, because log lines are written from other
        // threads.
        for (int i = 0; i < 20 && !Log.Any(line => line.Contains(text)); i++)
            Thread.Sleep(100);
        Assert.Contains(Log, line => line.Contains(text));
    }

    public void Shutdown()
    {
        // Shuts down once only, so a test that shuts down itself can still be disposed.
        if (!_IsShutDown)
            Manager.Shutdown();
        _IsShutDown = true;
    }

    public void Dispose()
    {
        Shutdown();
        // Unsubscribing stops a later fixture's log lines from reaching this queue.
        TraceLogger.OnLogMessage -= Log.Enqueue;
        Client.Dispose();
    }
}

public sealed class FaceVdmFixture : VdmFixture
{
    public FaceVdmFixture() : base("Front Camera;Side Camera") { }
}

[Collection("DM")]
public class VendorDeviceManagerTests : IClassFixture<FaceVdmFixture>
{
    private readonly FaceVdmFixture _Vdm;

    public VendorDeviceManagerTests(FaceVdmFixture vdm)
    {
        _Vdm = vdm;
    }

    [Fact]
    public void VdmPingsAndAfterALostConnectionShakesHandsAgainAndResendsItsArrival()
    {
        VDMProcess registered = RunningVDMs.GetVDMProcessByVDMName(ConfigValueCollection.VDMName);
        DateTime lastPing = registered.LastPingTime;
        // Sleeps one and a half heartbeat periods, HeartBeat × 1500 ms, so at least one ping
        // should have updated LastPingTime.
        Thread.Sleep(ConfigValueCollection.HeartBeat * 1500);
        Assert.True(registered.LastPingTime > lastPing);

        // Closing every worker socket cuts the VDM's connection to the DM.
        WorkerSocketCollection.ShutdownAll();

        VDMProcess again = null;
        // Polls for up to 300 × 100 ms, 30 s, treating the old registration object as absent,
        // until a new VDMProcess under the same name lists a running device.
        for (int i = 0; i < 300 && (again == null || !again.RunningDevices.Any()); i++)
        {
            Thread.Sleep(100);
            again = RunningVDMs.GetVDMProcessByVDMName(ConfigValueCollection.VDMName);
            again = again == registered ? null : again;
        }
        Assert.NotNull(again);
        Assert.Equal(_Vdm.Arrival.DeviceURI, again.RunningDevices.Single().DeviceURI);
    }

    [Fact]
    public void FaceDeviceArrivesWithItsXmlAddressFromTheConfiguredCamera()
    {
        // The device URI joins the VDM address and the face XML port with a colon.
        Assert.Equal(ConfigValueCollection.VDMIPAddress + ":" + ConfigValueCollection.FaceXmlSocketPort, _Vdm.Arrival.DeviceURI);
        Assert.Equal(Modality.Face, _Vdm.Arrival.Modality);
        Assert.Equal(ConfigValueCollection.VDMName, _Vdm.Arrival.VDMName);
        Assert.NotNull(RunningVDMs.GetVDMProcessByDeviceUri(_Vdm.Arrival.DeviceURI));
        _Vdm.AssertLogged("Opened camera Side Camera");
    }

    [Fact]
    public void SubscribeSucceedsNotDetected()
    {
        using (DevicePeer device = new DevicePeer())
        {
            DeviceCommandResponse response = device.Command(MessageType.GetSubcriptionRequest);
            Assert.Equal(ReturnValueCode.Success, response.Return.Value);
            Assert.False(response.State.Detected);
        }
    }

    [Fact]
    public void StartCaptureGivesTheVideoAddressAndASecondStartIsRefused()
    {
        using (DevicePeer device = new DevicePeer())
        {
            DeviceCommandResponse started = device.Command(MessageType.GetStartCaptureRequest);
            DeviceCommandResponse again = device.Command(MessageType.GetStartCaptureRequest);
            device.Command(MessageType.GetStopCaptureRequest);

            Assert.Equal(ReturnValueCode.Success, started.Return.Value);
            Assert.Equal(ConfigValueCollection.VDMIPAddress + ":" + ConfigValueCollection.FaceVideoSocketPort, started.Video.VideoURI);
            // A second start while capturing is refused with NoCapture. The stop before these
            // checks leaves the device idle for the next test sharing the fixture.
            Assert.Equal(ReturnValueCode.Failure, again.Return.Value);
            Assert.Equal(FailureReasonCode.NoCapture, again.Return.FailureReason);
        }
    }

    [Fact]
    public void FramesAreJpegWhileCapturingAndUnansweredOnceComplete()
    {
        using (DevicePeer device = new DevicePeer())
        {
            device.Command(MessageType.GetStartCaptureRequest);
            // The pauses between frame requests give the camera time to produce a new frame, which
            // the NotEqual check relies on.
            Thread.Sleep(300);
            device.RequestFrame();
            BERResponse first = DmPeer.Next(device.Frames);
            Thread.Sleep(300);
            device.RequestFrame();
            BERResponse second = DmPeer.Next(device.Frames);

            device.Command(MessageType.GetForceCaptureRequest);
            // After force capture the capture is complete, so this request must get no frame
            // within Nothing's 1 s wait.
            device.RequestFrame();

            DevicePeer.AssertJpeg(first);
            DevicePeer.AssertJpeg(second);
            Assert.NotEqual(first.BiometricSample.Data, second.BiometricSample.Data);
            DmPeer.Nothing(device.Frames);
        }
    }

    [Fact]
    public void ForceCaptureCompletesTheCaptureAndTheSampleIsItsLastFrame()
    {
        using (DevicePeer device = new DevicePeer())
        {
            device.Command(MessageType.GetStartCaptureRequest);
            Thread.Sleep(300);

            DeviceCommandResponse forced = device.Command(MessageType.GetForceCaptureRequest);
            DeviceEventRequest complete = DmPeer.Next(device.CaptureComplete);
            // The capture-complete event is answered before the sample is fetched.
            device.AnswerCaptureComplete(complete);
            Thread.Sleep(300);
            BERResponse sample = device.GetSample();

            Assert.Equal(ReturnValueCode.Success, forced.Return.Value);
            DevicePeer.AssertJpeg(sample);
        }
    }

    [Fact]
    public void ForceAndStopWithNoCaptureRunningAreRefused()
    {
        using (DevicePeer device = new DevicePeer())
        {
            DeviceCommandResponse forced = device.Command(MessageType.GetForceCaptureRequest);
            DeviceCommandResponse stopped = device.Command(MessageType.GetStopCaptureRequest);

            Assert.Equal(ReturnValueCode.Failure, forced.Return.Value);
            Assert.Equal(FailureReasonCode.CannotForceCapture, forced.Return.FailureReason);
            Assert.Equal(ReturnValueCode.Failure, stopped.Return.Value);
            Assert.Equal(FailureReasonCode.CannotForceCapture, stopped.Return.FailureReason);
            // Both commands are refused with CannotForceCapture, and no capture-complete event
            // follows within 300 ms.
            DmPeer.Nothing(device.CaptureComplete, 300);
        }
    }

    [Fact]
    public void StopCaptureSucceedsAndEndsTheFrames()
    {
        using (DevicePeer device = new DevicePeer())
        {
            device.Command(MessageType.GetStartCaptureRequest);
            DeviceCommandResponse stopped = device.Command(MessageType.GetStopCaptureRequest);
            device.RequestFrame();

            Assert.Equal(ReturnValueCode.Success, stopped.Return.Value);
            DmPeer.Nothing(device.Frames);
        }
    }
}

[Collection("DM")]
public class VendorDeviceManagerShutdownTests
{
    [Fact]
    public void ShutdownSendsTheRemovalClosesTheServersAndUsesTheFirstCameraWhenTheConfiguredOneIsAbsent()
    {
        using (VdmFixture vdm = new VdmFixture("Front Camera;Back Camera"))
        {
            // Neither attached camera is the configured one here, so the first attached camera is
            // opened.
            vdm.AssertLogged("Opened camera Front Camera");

            vdm.Shutdown();

            Assert.Equal(vdm.Arrival.DeviceURI, DmPeer.Next(vdm.Client.Removals).Removal.DeviceURI);
            Assert.Null(RunningVDMs.GetVDMProcessByDeviceUri(vdm.Arrival.DeviceURI));
            // Each face port (XML, video and sample) must refuse connections once the servers are
            // closed.
            foreach (int port in new[] { ConfigValueCollection.FaceXmlSocketPort, ConfigValueCollection.FaceVideoSocketPort, ConfigValueCollection.FaceSampleSocketPort })
            {
                using (TcpClient probe = new TcpClient())
                {
                    Assert.Throws<SocketException>(() => probe.Connect(ConfigValueCollection.VDMIPAddress, port));
                }
            }
        }
    }
}
