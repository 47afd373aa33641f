/*
 * Runs one face camera behind three socket servers and reports it to the device manager.
 * Initialize picks and opens a camera, waits until the XML, video and sample servers are started,
 * then raises an arrival carrying DeviceUri; Shutdown stops the camera and raises a removal with
 * the same URI. While a capture runs, each camera frame is encoded to JPEG and becomes the current
 * frame that GetFrame sends. ForceCapture stops the camera, keeps that frame as _Sample and
 * announces completion over the XML server, after which GetSample sends the kept frame.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using CaptureDriver;
using Peltevel.Dormezo.OBBERIA.EC.Entities;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Face camera plug-in: runs the camera while a capture is on, publishes its frames as JPEG,
    /// and keeps the last frame as the sample when the capture is forced.
    /// </summary>
    public class FaceDeviceObject : BaseDeviceObject
    {
        /// <summary>
        /// Null until Initialize finds a camera; Shutdown returns early while it is null.
        /// </summary>
        private CaptureDevice _Camera;
        /// <summary>
        /// Set by ForceCapture to the frame that was current when the camera stopped; GetSample
        /// sends it.
        /// </summary>
        private byte[] _Sample;

        public FaceDeviceObject()
        {
            XmlSocketServerPort = ConfigValueCollection.FaceXmlSocketPort;
            VideoSocketServerPort = ConfigValueCollection.FaceVideoSocketPort;
            SampleSocketServerPort = ConfigValueCollection.FaceSampleSocketPort;
        }

        /// <summary>
        /// Opens the configured camera when attached, else the first; starts the three servers and
        /// raises the arrival once they listen.
        /// </summary>
        public override void Initialize()
        {
            var cameras = DeviceInfo.DeviceMonikers;
            // With no camera attached, no server is started and no arrival is raised.
            if (cameras.Count == 0)
            {
                TraceLogger.Log(GetType().Name + ".Initialize(): No camera attached", TraceEventType.Error, LogType.DeviceInitialization);
                return;
            }
            // The configured name wins only if it is attached: with "Front Camera;Side Camera"
            // attached, a configured "Side Camera" opens Side, while an unattached "Back Camera"
            // falls back to Front.
            _Camera = new CaptureDevice(cameras.Contains(ConfigValueCollection.CameraName) ? ConfigValueCollection.CameraName : cameras[0]);
            // Hooked before any Start, so the first delivered frame already reaches
            // SetCurrentFrame.
            _Camera.NewFrame += CameraOnNewFrame;
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".Initialize(): Opened camera {0}", _Camera.Name), TraceEventType.Information, LogType.DeviceInitialization);

            ThreadPool.QueueUserWorkItem(StartXmlSocket);
            ThreadPool.QueueUserWorkItem(StartVideoSocket);
            ThreadPool.QueueUserWorkItem(StartSampleSocket);
            // The arrival must not go out before the servers listen, so this blocks until all
            // three start-up events are signalled.
            WaitHandle.WaitAll(new WaitHandle[] { XmlThreadNotifyingEvent, VideoThreadNotifyingEvent, SampleThreadNotifyingEvent });

            DeviceUri = LocalIPAddress + ":" + XmlSocketServerPort;
            RaiseOnDeviceArrivalEventRequest(new DeviceManagerEventRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                Arrival = new DeviceManagerEventRequestArrival { VDMName = VDMManager.VDMName, DeviceURI = DeviceUri, Modality = Modality.Face }
            });
        }

        public override void Shutdown()
        {
            if (_Camera == null)
                return;
            // Stopping first means no frame arrives after the removal is raised.
            _Camera.Stop();
            RaiseOnDeviceRemovalEventRequest(new DeviceManagerEventRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                Removal = new DeviceManagerEventRequestRemoval { DeviceURI = DeviceUri }
            });
        }

        public override void Subscribe(DeviceCommandRequest subscriptionRequest)
        {
        }

        public override void StartCapture(DeviceCommandRequest startCaptureRequest)
        {
            // CaptureDevice.Start ignores the call while its timer already runs, and sets the
            // period to 1000 / rate ms, so 15 fps gives 66 ms.
            _Camera.Start(ConfigValueCollection.FaceFrameRate);
        }

        /// <summary>
        /// Stops the camera, keeps its last frame as the sample and tells the client that the
        /// capture is complete.
        /// </summary>
        public override void ForceCapture(DeviceCommandRequest forceCaptureRequest)
        {
            // Stop returns only when no further frame can be delivered, so the frame read next
            // cannot be replaced afterwards.
            _Camera.Stop();
            _Sample = GetCurrentFrame();
            CaptureComplete = true;

            DeviceEventRequest captureComplete = new DeviceEventRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                CaptureComplete = new DeviceEventRequestCaptureComplete()
            };
            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, GetType().Name + ".ForceCapture(): Sending capture complete request with Request Id:{0}", captureComplete.RequestId), TraceEventType.Information, LogType.CaptureCompleteRequest);
            // Sent as a request whose correlation ID is the event's RequestId, so the client's
            // answer can be matched to it.
            XmlSocketServer.Send(new SocketMessage
            {
                IsRequest = true,
                MessageType = MessageType.CaptureCompleteEventRequestMessage,
                CorrelationID = captureComplete.RequestId,
                Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(captureComplete))
            });
        }

        public override void StopCapture(DeviceCommandRequest stopCaptureRequest)
        {
            _Camera.Stop();
        }

        public override void GetFrame(BERRequest getFrameRequest)
        {
            SendVideoFrame(getFrameRequest, ImageFormat.Jpeg.ToString(), VideoSocketServer);
        }

        public override void GetSample(BERRequest getSampleRequest)
        {
            // SendVideoFrame takes no frame argument, so the kept sample is set as the current
            // frame before sending.
            SetCurrentFrame(_Sample);
            SendVideoFrame(getSampleRequest, ImageFormat.Jpeg.ToString(), SampleSocketServer);
        }

        private void CameraOnNewFrame(Bitmap frame)
        {
            // The bitmap is disposed once the handlers return, so it is encoded here into a byte
            // array that outlives it.
            using (MemoryStream jpeg = new MemoryStream())
            {
                frame.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                SetCurrentFrame(jpeg.ToArray());
            }
        }
    }
}
