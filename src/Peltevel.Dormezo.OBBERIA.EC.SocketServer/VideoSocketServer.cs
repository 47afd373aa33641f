using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;


using BERRequest = Peltevel.Dormezo.OBBERIA.EC.Messages.BERRequest;
using BERRequestCode = Peltevel.Dormezo.OBBERIA.EC.Messages.BERRequestCode;
using System.Runtime.CompilerServices;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Binary server for video frames: raises OnFrameRequest for GetVideoFrame and ignores other
    /// request codes.
    /// </summary>
    public class VideoSocketServer : BaseSocketServer
    {
        // this message is specific to this socket server as it sends the video frame back to the client
        public delegate void FrameRequestHandler(BERRequest getFrameRequest);

        public event Delegates.FrameRequestHandler OnFrameRequest;

        // Need port number for constructor
        public VideoSocketServer(int portNo) : base(portNo) 
        {
            Reader = new BERSocketReader();
        }

        public VideoSocketServer(IPAddress ipAddress, int portNo) : base(ipAddress, portNo)
        {
            Reader = new BERSocketReader();
        }

        // BERSocket Server passes along the byte stream which needs deserialization to the respecitve socket server
        protected override void ProcessMessage(byte[] messageBytes, SocketState socketState)
        {
            // Registers under "Client", the same key the sample and XML servers use, so whichever
            // server handled the latest message owns the name.
            try
            {
                //Add the worker socket to the collection
                WorkerSockets.Add(_WorkerSocket, "Client");

                BERRequest berGetFrameRequest = new BERRequest();

                // Deserialize the byte into its BER content which determines the further processing
                berGetFrameRequest.Deserialize(messageBytes); 
                // Get Video Frame Request Message
                if (berGetFrameRequest.RequestCode == BERRequestCode.GetVideoFrame)
                {
                    // The handler runs on the thread-pool thread; its exceptions are caught and
                    // logged below as warnings.
                    if (OnFrameRequest != null)
                        OnFrameRequest(berGetFrameRequest);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format("Error while processing Sample message Exception:{0} in VideoSocketServer.ProcessMessage()",
                                                ex.StackTrace), TraceEventType.Warning, LogType.SocketProcessMessage);
            }
        }
    }
}
