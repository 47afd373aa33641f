/*
 * Runs one face capture through the whole stack as a client. The device manager is asked for its
 * running devices, and a control socket on the first device subscribes and starts capture. Five
 * video frames are read, capture is forced, the capture-complete event is answered, and the sample
 * is fetched and written to disk. Each socket agent raises its replies as events into blocking
 * queues, and Main waits on them with Take. Replies therefore have to be taken in the order their
 * requests were sent. Exit code 1 means no device was running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.Examples
{
    /// <summary>
    /// A client application: asks the device manager for the running devices, then captures a face
    /// on the first one and writes the sample to a JPEG file (the first argument, or sample.jpg).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string samplePath = args.Length > 0 ? args[0] : "sample.jpg";
            var handshakes = new BlockingCollection<DeviceManagerEventResponse>();
            var devicesInfo = new BlockingCollection<ClientCommandResponse>();
            var commandResponses = new BlockingCollection<DeviceCommandResponse>();
            var captureComplete = new BlockingCollection<DeviceEventRequest>();
            var frames = new BlockingCollection<BERResponse>();

            // A configured DM port above zero gives a one-port list. Otherwise the list holds the
            // ten ports 4401 to 4410.
            List<int> dmPorts = ConfigValueCollection.DMSocketPort > 0 ? new List<int> { ConfigValueCollection.DMSocketPort } : Enumerable.Range(4401, 10).ToList();
            using (var deviceManager = new DeviceManagerSocketAgent(ConfigValueCollection.DMIPAddress.ToString(), dmPorts))
            {
                // The handlers only queue each reply, so Main can block on it with Take until it
                // arrives or 10 s pass.
                deviceManager.OnHandshakeEventResponse += handshakes.Add;
                deviceManager.OnDevicesInfoCommandResponse += devicesInfo.Add;
                Send(deviceManager, new DeviceManagerEventRequest { Connect = new DeviceManagerEventRequestConnect { APIVersion = "1.0.0.0", APP = new DeviceManagerEventRequestConnectAPP { AppName = "Capture example" } } }, MessageType.Connect);
                Console.WriteLine("DM: {0}", Take(handshakes).ConnectResponse.DMName);
                Send(deviceManager, new ClientCommandRequest(), MessageType.GetRunningDevcieRequest);
                // A reply without a device list counts as an empty one, which ends the run with
                // exit code 1.
                ClientCommandResponseArrival[] devices = Take(devicesInfo).RunningDevicesInfo ?? new ClientCommandResponseArrival[0];
                Console.WriteLine("Running devices: {0}", string.Join(", ", devices.Select(d => d.Modality + " " + d.DeviceURI)));
                if (devices.Length == 0)
                    return 1;

                // DeviceURI is "address:port". The address part is used again below for the sample
                // socket.
                string[] device = devices[0].DeviceURI.Split(':');
                using (var control = new XmlSocketAgent(device[0], int.Parse(device[1])))
                {
                    // The three command replies share one queue. Each command waits for its reply
                    // before the next is sent, so each Take gets the reply to the command just
                    // sent.
                    control.OnSubscriptionResponse += commandResponses.Add;
                    control.OnStartCaptureResponse += commandResponses.Add;
                    control.OnForceCaptureResponse += commandResponses.Add;
                    control.OnCaptureCompleteEventRequest += captureComplete.Add;

                    Send(control, new DeviceCommandRequest { Subscribe = new DeviceCommandRequestCommand() }, MessageType.GetSubcriptionRequest);
                    Console.WriteLine("Subscribe: {0}", Take(commandResponses).Return.Value);
                    Send(control, new DeviceCommandRequest { StartCapture = new DeviceCommandRequestCommand() }, MessageType.GetStartCaptureRequest);
                    DeviceCommandResponse started = Take(commandResponses);
                    Console.WriteLine("Start capture: {0}, video at {1}", started.Return.Value, started.Video.VideoURI);

                    // VideoURI has the same "address:port" form as DeviceURI.
                    string[] video = started.Video.VideoURI.Split(':');
                    using (var videoAgent = new VideoSocketAgent(video[0], int.Parse(video[1])))
                    {
                        videoAgent.OnVideoFrameResponse += frames.Add;
                        // Each of the five rounds sends one frame request and takes one frame. The
                        // frames queue is then drained again before the sample request below
                        // reuses it.
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(200);
                            // Send sees a BERRequest and puts its BER record on the wire instead
                            // of XML.
                            Send(videoAgent, new BERRequest { RequestCode = BERRequestCode.RequestFrame }, MessageType.FrameResponse);
                            BERResponse frame = Take(frames);
                            Console.WriteLine("Frame: {0} bytes, {1}", frame.BiometricSample.Data.Length, frame.BiometricSample.Format);
                        }
                    }

                    Send(control, new DeviceCommandRequest { ForceCapture = new DeviceCommandRequestCommand() }, MessageType.GetForceCaptureRequest);
                    // The event and the command reply arrive in separate queues, so taking the
                    // event first cannot consume the reply.
                    DeviceEventRequest complete = Take(captureComplete);
                    Console.WriteLine("Capture complete: {0}", complete.RequestId);
                    Console.WriteLine("Force capture: {0}", Take(commandResponses).Return.Value);
                    // The event is answered under the device's own request id. IsRequest stays
                    // false, and a fresh DeviceEventResponseReturn leaves Value at Success and
                    // FailureReason at None.
                    control.SendRequest(new SocketMessage
                    {
                        CorrelationID = complete.RequestId,
                        MessageType = MessageType.GetCaptureCompleteResponse,
                        Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(new DeviceEventResponse { RequestId = complete.RequestId, Return = new DeviceEventResponseReturn() }))
                    });
                }

                using (var sampleAgent = new SampleSocketAgent(device[0], ConfigValueCollection.FaceSampleSocketPort))
                {
                    // The sample reply goes into the frames queue, which the loop above left
                    // empty, so the next Take expects the sample.
                    sampleAgent.OnSampleResponse += frames.Add;
                    Send(sampleAgent, new BERRequest { RequestCode = BERRequestCode.RequestSample }, MessageType.SampleResponse);
                    BERResponse sample = Take(frames);
                    File.WriteAllBytes(samplePath, sample.BiometricSample.Data);
                    Console.WriteLine("Sample: {0}, {1} bytes written to {2}", sample.Return.ReturnValue, sample.BiometricSample.Data.Length, samplePath);
                }
            }
            // Reached only after all the agents' using blocks have disposed them.
            return 0;
        }

        /// <summary>
        /// Sends a request under a new request id.
        /// </summary>
        private static void Send(BaseSocketAgent agent, object request, MessageType messageType)
        {
            // Each call gets a fresh GUID, which the reply must carry back for correlation.
            string requestId = Guid.NewGuid().ToString();
            // The request object must have a public settable RequestId property. Otherwise
            // GetProperty returns null and this line throws.
            request.GetType().GetProperty("RequestId").SetValue(request, requestId);
            // BER requests serialize themselves as a record. Every other request becomes UTF-8
            // XML.
            var berRequest = request as BERRequest;
            agent.SendRequest(new SocketMessage
            {
                CorrelationID = requestId,
                IsRequest = true,
                MessageType = messageType,
                Message = berRequest != null ? berRequest.Serialize() : Encoding.UTF8.GetBytes(MessageSerializer.Serialize(request))
            });
        }

        /// <summary>
        /// Blocks up to 10000 ms for the next queued item and throws TimeoutException when nothing
        /// arrives in that time.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> arrived)
        {
            T item;
            if (!arrived.TryTake(out item, 10000))
                throw new TimeoutException("No answer in 10 s");
            return item;
        }
    }
}
