using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using MessageType = Peltevel.Dormezo.OBBERIA.EC.Messages.MessageType;
using CorrelationIDDictionary = Peltevel.Dormezo.OBBERIA.EC.Messages.CorrelationIDDictionary;

using SocketMessage = Peltevel.Dormezo.OBBERIA.EC.Messages.SocketMessage;

using SocketState = Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.SocketState;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// Base for the loopback servers: binds the first free port from a list, accepts connections on
    /// a loop, reads through the derived class's Reader, and hands each complete request to
    /// ProcessMessage on the thread pool.
    /// </summary>
    public abstract class BaseSocketServer : IDisposable
    {
        // used for logging purposes
        protected const string _TraceCategoryName = "Socket";

        // Shared Event variable accross all classes derived from BaseSocketServer
        public delegate void SocketServerStartedHandler();
        public event Delegates.SocketServerStartedHandler OnSocketServerStarted;

        // Connecting to the Local Host IP Address unless the caller names the address to bind
        private IPAddress _LocalIPAddress = IPAddress.Loopback;

        // Size of the socket buffers and of each read
        private const int BufferSize = 32768;

        // Integer list collection to hold port numbers to start listening on
        private List<int> _PortNumbers;

        // Current port number on which the server is listening
        private int _PortNumber = 0;
        /// <summary>
        /// Holds only the most recently accepted connection; each accept overwrites it, so
        /// Send(message) always goes to the last client to connect.
        /// </summary>
        protected Socket _WorkerSocket;
        
        /// <summary>
        /// Reset before each BeginAccept and set by AcceptCallBack or Shutdown, so the Start loop
        /// waits for one accept at a time.
        /// </summary>
        private ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);
        
        // Socket Reader which will be differ for respective BaseSocketServers
        public BaseSocketReader Reader { get; set; }

        //Public member to maintain the listener socket object
        public Socket Listener { get; set; }

        /// <summary>
        /// Written by Shutdown and read by the accept loop and callbacks on other threads, with no
        /// lock or volatile.
        /// </summary>
        private bool shuttingDown;

        #region ctor
        /// <summary>
        /// The list is kept as given, not copied; an empty list makes Start fail because no socket
        /// is ever created.
        /// </summary>
        public BaseSocketServer(List<int> portNumbers)
        {
            _PortNumbers = portNumbers;
        }

        public BaseSocketServer(int portNo)
        {
            _PortNumbers = new List<int>();
            _PortNumbers.Add(portNo);
        }

        public BaseSocketServer(IPAddress ipAddress, List<int> portNumbers) : this(portNumbers)
        {
            _LocalIPAddress = ipAddress;
        }

        public BaseSocketServer(IPAddress ipAddress, int portNo) : this(portNo)
        {
            _LocalIPAddress = ipAddress;
        }
        #endregion

        #region public methods

        // Look for connections on new sockets, pass this off to a new function
        // so we don't get blocked
        public void Start()
        {
            // Only the port of the final bind attempt is logged below, which is the bound port
            // when Start succeeds.
            int portNumberToUse = 0;

            IPEndPoint localEndPoint = null;
            Socket localListener = null;

            // Each retry sleeps one second after a full pass over all ports, so 300 retries gives
            // about five minutes before giving up.
            int numberOfRetries = 300;  // 5 minutes of retrying...

            for (int index = 0; index < _PortNumbers.Count; index++)
            {
                portNumberToUse = _PortNumbers[index];
                // Set before the bind is tried, so after a failure this holds the last port
                // attempted, not a bound one.
                this._PortNumber = portNumberToUse;

                // Instantiate our endpoint. You need to do this every time you create a new socket
                localEndPoint = new IPEndPoint(_LocalIPAddress, portNumberToUse);

                // Create our accepting socket
                // Look for connections on the loopback address
                // from a particular port for TCP communication
                Listener = localListener = new Socket(localEndPoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Binding is the process of saying "Start looking for connections using the address I said in the localEndPoint variable..."
                // localEndPoint contains the family, which we defined, what portnumber, which we defined, and we're saying, start looking at 
                // the loopback address for conections.
                try
                {
                    // A failed attempt closes its socket and the next pass creates another, so
                    // Listener always refers to the last one created.
                    localListener.Bind(localEndPoint);
                    // This socket is all set to connect, we found the PortNo Free.
                    break;
                }
                catch (SocketException socketEx)
                {
                    localListener.Close();
                    // Only "address in use" is retried; any other bind error leaves Start at once.
                    if(socketEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        // We have reached the end and nothing is available for bind
                        if(index == (_PortNumbers.Count - 1))
                        {
                            // Retries happen only after the last port in the list fails, and then
                            // the scan starts again from the first port.
                            if (numberOfRetries > 0)
                            {
                                TraceLogger.Log("Bind already in use exception:  Waiting for another " + numberOfRetries + " seconds.", TraceEventType.Warning, LogType.SocketServer);
                                Thread.Sleep(1000);
                                numberOfRetries--;
                                // Set to -1 because the loop's index++ brings it back to 0.
                                index = -1;     // back to the beginning...
                            }
                            else
                            {
                                TraceLogger.Log("Timed out waiting for socket to free up.", TraceEventType.Error, LogType.SocketServer);
                                // The rethrow keeps the original SocketException so callers see
                                // the real bind error.
                                throw;
                            }
                        } // Continue the iteration to find another port to use...
                    }
                    else
                    {
                        // Not bind in use exception.  Just throw it...
                        throw;
                    }
                }
            }

            // Set the receive and send buffer sizes of the listening socket.
            localListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, BufferSize);
            // Accepted sockets get the same sizes again in AcceptCallBack, since
            // BufferSize is also the read length.
            localListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, BufferSize);

            // Put the socket into listening mode, so it knows it has to respond to connections.
            // Technically, the 10 means "backlog", in that if the main thread in the function is doing

            // something else, how many connections can be made until they start getting rejected.
            localListener.Listen(10);

            // Log that we're now available for connection
            TraceLogger.Log(string.Format("Socket server listening on Port:{0}", portNumberToUse), TraceEventType.Information, LogType.SocketServer);

            // Raised on the thread that called Start, before the accept loop begins; handlers that
            // block here delay accepting.
            if(OnSocketServerStarted != null)
            {
                OnSocketServerStarted();
            }

            // Start blocks the calling thread until Shutdown, so this lowers the priority of that
            // thread, not a worker.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            // Exceptions from the accept loop are swallowed, so Start returns silently if
            // BeginAccept fails, for example after Shutdown closes the listener.
            try
            {
                // hold on until receive the socket shut-down signal.
                while (!shuttingDown)
                {
                    // Checked again so a Shutdown that lands between the while test and here does
                    // not start one more accept.
                    if (!shuttingDown)
                    {
                        _ThreadNotifyingEvent.Reset();
                        localListener.BeginAccept(new AsyncCallback(AcceptCallBack), localListener);
                        _ThreadNotifyingEvent.WaitOne();
                    }
                }

            }
            catch (Exception)
            {
            }

            
        }

        // Send just calls the private method of the same name with the right socket.
        public void Send(SocketMessage message)
        {
            Send(message, _WorkerSocket);
        }

        /// <summary>
        /// The order matters: set the flag, then wake the accept loop, then close sockets; closing
        /// first would throw in a waiting BeginAccept.
        /// </summary>
        public void Shutdown()
        {
            shuttingDown = true;
            _ThreadNotifyingEvent.Set();

            // give it some time for the message logging.
            System.Threading.Thread.Sleep(100);
            try
            {

                // A listening socket is not Connected, so normally only Close runs here.
                if (Listener != null)
                {
                    if (Listener.Connected)
                    {
                        Listener.Shutdown(SocketShutdown.Both);
                        Listener.Disconnect(true);
                    }

                    Listener.Close();
                }

                if (_WorkerSocket != null)
                {
                    if (_WorkerSocket.Connected)
                    {
                        _WorkerSocket.Shutdown(SocketShutdown.Both);
                        SocketAsyncEventArgs arg = new SocketAsyncEventArgs();
                        _WorkerSocket.DisconnectAsync(arg);
                    }

                    _WorkerSocket.Close();
                }

                TraceLogger.Log(string.Format("Socket server listening on Port:{0} has shut down", _PortNumber), TraceEventType.Information, LogType.SocketShutdown);
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format("Socket server listening on Port:{0} has encountered errors while shutting down: Exception {1}, {2}", _PortNumber,
                    ex.Message, ex.StackTrace), TraceEventType.Error, LogType.SocketShutdown);
            }
            finally
            { 
                // Cleared even when closing throws, so a second Shutdown does not try to close the
                // same sockets again.
                Listener = null;
                _WorkerSocket = null;
            }
        }

        /// <summary>
        /// Shuts the server down.
        /// </summary>
        public void Dispose()
        {
            Shutdown();
        }
        #endregion

        #region private methods

        // Call back function for the accept connection... this is the workhorse.
        private void AcceptCallBack(IAsyncResult ar)
        {
            // After shutdown the pending accept completes with the closed listener; skipping
            // EndAccept here avoids handling that failure.
            if (shuttingDown == false)
            {
                try
                {
                    // Set the main socket object "state", so if we wanted to kill it, we would now have that object.
                    Socket listener = (Socket)ar.AsyncState;

                    // Get the connector socket.  This is the magic.  All the rest is to handle processing.
                    // This object is used for sending/receiving traffic for this connection.
                    Socket handler = listener.EndAccept(ar);

                    // Store this handler for later use
                    _WorkerSocket = handler;

                    // Linger on with 10 seconds: Close waits up to 10 seconds for unsent data
                    // before dropping the connection.
                    LingerOption lingerOption = new LingerOption(true, 10);
                    handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);

                    handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, BufferSize);
                    handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, BufferSize);

                    // Create the state object.  This is where buffer is read and the data is stored
                    SocketState socketState = new SocketState(BufferSize);
                    socketState.Socket = handler;

                    // It all begins here, with the callback to the read notification
                    handler.BeginReceive(socketState.Buffer, 0, BufferSize, 0,
                    new AsyncCallback(ReadCallBack), socketState);

                    // let the accept loop continue
                    _ThreadNotifyingEvent.Set();
                }
                catch (Exception ex)
                {
                    // The event is still set after a failed accept so the loop posts a new
                    // BeginAccept instead of waiting forever.
                    TraceLogger.Log(string.Format("BaseSocketServer.AcceptCallBack():Error during accept callback on Port:{0}, Exception:{1}, {2}",
                        _PortNumber, ex.Message, ex.StackTrace), TraceEventType.Error, LogType.SocketConnect);

                    _ThreadNotifyingEvent.Set();
                }
            }
        }


        // This is like the accept callback function, but we're dealing directly with the socket now that the connection is made.
        // This is the other part of the workhorse, this handles the actual reading of socket data.
        private void ReadCallBack(IAsyncResult ar)
        {
            // Get the state object, make it easier to work with
            SocketState socketState = (SocketState)ar.AsyncState;


            // Get the socket
            Socket sessionSocket = socketState.Socket;
            // A zero read means the client closed its side; no new receive is posted, and the
            // session's socket is closed.
            int numBytesRead = 0;

            try
            {
                // Read the data.  This will read only the buffer size specified.
                numBytesRead = sessionSocket.EndReceive(ar);
            }
            catch (Exception ex)
            {
                // A failed EndReceive closes this session without another receive; the listener
                // keeps accepting.
                TraceLogger.Log(string.Format("BaseSocketServer.ReadCallBack(): Error while reading message on port:{0}, Exception:{1}, {2}", _PortNumber, ex.Message, ex.StackTrace), TraceEventType.Verbose, LogType.SocketRead);
                sessionSocket.Close();
                return;
            }
            
            // Are there any bytes to read?  If there are, process them.  If not, then the client has closed the connection
            if (numBytesRead > 0)
            {
                // Parse the request received byte stream.
                // Every entire request received is returned; a partial one stays in socketState
                // and the next receive continues it.
                foreach (byte[] requestBytes in Reader.ParseRequest(numBytesRead, socketState))
                {
                    // Queue the request for processing, with the connection it came on
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessMessage), new object[] { requestBytes, socketState });
                }
                // A failure here ends reading for that socket without logging, and closes it.
                try
                {
                    // Continue listening on the socket...
                    sessionSocket.BeginReceive(socketState.Buffer, 0, BufferSize, 0, ReadCallBack, socketState);
                }
                catch
                {
                    sessionSocket.Close();
                }
            }
            else
            {
                sessionSocket.Close();
            }

        }


        // End-Of-Message callback function for the send
        // Pretty standard operation.  Completes the asynchronous send on the socket.
        protected void SendCallBack(IAsyncResult ar)
        {
            // Setting up the retrieval of the state object
            Socket workSocket = (Socket)ar.AsyncState;

            // Complete it
            try
            {
                workSocket.EndSend(ar);
            }
            catch { }
        }

        // Overloaded send function.  This definitely performs the netcode.
        // Also accepts a socket parameter for last-minute socket editing, I mean, overriding... :-)
        public void Send(SocketMessage message, Socket workerSocket)
        {
            // Requests are recorded by correlation ID before sending, even when no socket exists
            // and nothing is sent.
            if(message.IsRequest)
            {
                // Add the corelation id to the dictionary
                CorrelationIDDictionary.Add(message.CorrelationID, message.MessageType);
            }

            // A null socket, such as an unknown program name, drops the message without logging.
            if(workerSocket != null)
            {
                // Probably not much we can do if this message failed...
                try
                {
                    // Send it synchronously - that way we don't have to track the socket object; we just fire
                    // and forget...
                    workerSocket.Send(message.Message);
                }
                catch (Exception ex)
                {
                    // Failed sends of SampleResponse are not logged, so a sample client that goes
                    // away does not fill the log.
                    if (message.MessageType != MessageType.SampleResponse)
                    {
                        TraceLogger.Log(string.Format("BaseSocketServer.Send():Error while sending message on server listening on Port:{0}, Exception:{1}, {2}", _PortNumber, ex.Message, ex.StackTrace), TraceEventType.Critical, LogType.SocketSend);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Called on a thread-pool thread with one complete request as parsed by Reader, and the
        /// state of the connection it came on.
        /// </summary>
        protected abstract void ProcessMessage(byte[] messageBytes, SocketState socketState);

        // The queue doesn't catch exceptions for the function you
        // pass it, so we do so here, and log the error.
        private void ProcessMessage(object state)
        {
            // The exception is logged and not rethrown: on a thread-pool thread it would be
            // unhandled and end the process.
            try
            {
                object[] request = (object[])state;
                ProcessMessage((byte[])request[0], (SocketState)request[1]);
            }
            catch (Exception ex)
            {
                TraceLogger.Log("ProcessMessage failed with: " + ex.StackTrace, TraceEventType.Error, LogType.SocketProcessMessage);
            }
        }
    }
}
