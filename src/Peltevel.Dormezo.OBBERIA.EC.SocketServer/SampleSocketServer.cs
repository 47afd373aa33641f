using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using BERRequest = Peltevel.Dormezo.OBBERIA.EC.Messages.BERRequest;
using BERRequestCode = Peltevel.Dormezo.OBBERIA.EC.Messages.BERRequestCode;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;
using System.Runtime.CompilerServices;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Binary server for sample images: raises OnSampleRequest for GetSampleRequest and ignores
    /// other request codes.
    /// </summary>
    public class SampleSocketServer : BaseSocketServer
    {
        // this message is specific to this socket server as it sends the sample image back to the client
        public delegate void SampleRequestHandler(BERRequest getSampleRequest);

        public event Delegates.SampleRequestHandler OnSampleRequest;

        // Need port number for constructor
        public SampleSocketServer(int portNo) : base(portNo) 
        {
            Reader = new BERSocketReader();
        }

        public SampleSocketServer(IPAddress ipAddress, int portNo) : base(ipAddress, portNo)
        {
            Reader = new BERSocketReader();
        }

        // BERSocket Server passes along the byte stream which needs deserialization to the respecitve socket server
        protected override void ProcessMessage(byte[] messageBytes, SocketState socketState)
        {
            // Each message registers the last accepted socket under "Client", replacing any
            // earlier entry with that name.
            try
            {
                //Add the worker socket to the collection
                WorkerSockets.Add(_WorkerSocket,"Client");

                BERRequest berGetSampleRequest = new BERRequest();
                // Deserialize the byte into its BER content which determines the further processing
                berGetSampleRequest.Deserialize(messageBytes); 
                // Get Sample Request Message
                if (berGetSampleRequest.RequestCode == BERRequestCode.GetSampleRequest)
                {
                    // The handler runs on the thread-pool thread; its exceptions are caught and
                    // logged below as warnings.
                    if (OnSampleRequest != null)
                        OnSampleRequest(berGetSampleRequest);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format("Error while processing Sample message Exception:{0} in SmapleSocketServer.ProcessMessage()",
                                                ex.StackTrace), TraceEventType.Warning, LogType.SocketProcessMessage);
            }
        }
    }
}
