using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;
using System.Diagnostics;
using System.Threading;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
	/// <summary>
	/// Abstract Base class for connecting and communicating with the socket server
	/// </summary>
    public abstract class BaseSocketAgent  : IDisposable
	{
		#region Variables		
		//boolean variable determining whether the port is identified
		private bool _IsPortIdentified;
		//names of server socket
		private string _ServerName;
		//Port numbers of server socket
		private int _PortNumber;
		/// <summary>
		/// Ports are tried in list order, and the first one that accepts becomes _PortNumber.
		/// </summary>
		private List<int> _PortNumbers;
		//Remote Endpoint
		private IPEndPoint _RemoteEndpoint;
		//Socket instance
		private Socket _Socket;
		#endregion

		#region Properties

		/// <summary>
		/// Reader for reading packets
		/// </summary>
		protected BaseSocketReader Reader { get; set; }
		/// <summary>
		/// Buffer Size
		/// </summary>
		private int _BufferSize = 4096;
		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="BaseSocketAgent"/> class.
		/// </summary>
		/// <param name="serverName">Server Name.</param>
		/// <param name="portNo">Port No.</param>
		protected BaseSocketAgent(string serverName, int portNo)
		{
			// This is still a one-entry port list, so the first Connect goes through the port scan
			// like the list constructor does.
			_ServerName = serverName;
			_PortNumber = portNo;
			_PortNumbers = new List<int>();
			_PortNumbers.Add(portNo);
			// The base constructor already sees the derived type, so the type test in
			// SetBufferSize works before the derived constructor body runs.
			SetBufferSize();
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="BaseSocketAgent"/> class.
		/// </summary>
		/// <param name="serverName">Server Name.</param>
		/// <param name="portNumbers">port numbers</param>
		public BaseSocketAgent(string serverName, List<int> portNumbers)
		{
			// _PortNumber stays 0 until a port is identified, so log lines written before that
			// show port 0.
			_ServerName = serverName;
			// The caller's list is stored by reference, so later changes to it change which ports
			// are tried.
			_PortNumbers = portNumbers;
			SetBufferSize();
		}
		#endregion
			
		/// <summary>
		/// Connects this instance.
		/// </summary>
        public bool Connect()
		{
			bool isConnected = false;
			try
			{
				// The first connect scans the port list. After that, reconnects go straight to the
				// remembered port.
				if (!_IsPortIdentified)
				{
					isConnected = IdentifyPortAndConnect();
				}
				else
				{
					// The endpoint only supplies the address family; the connect below uses the
					// name and port. A non-IP server name throws FormatException, which is not
					// caught here.
					_RemoteEndpoint = GetRemoteEndpoint(_ServerName, _PortNumber);
					
					// The socket of the dropped connection is closed before it is replaced.
					if (_Socket != null)
					{
						_Socket.Close();
					}
					_Socket = new Socket(_RemoteEndpoint.AddressFamily,
						SocketType.Stream, ProtocolType.Tcp);
					_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _BufferSize);
					_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _BufferSize);
					_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 3000));
					_Socket.Connect(_ServerName, _PortNumber);
					isConnected = true;
					TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Connect(): Connected to socket server {0}:{1} with remote endpoint {2}", _ServerName, _PortNumber, _Socket.RemoteEndPoint.ToString()), TraceEventType.Information, LogType.SocketConnect);
				}
				if (isConnected)
				{
					// Starts the background receive loop only after a connection exists. A Receive
					// SocketAgentException raised there is not among the caught types and leaves
					// Connect.
					ReceiveData();
				}
			}
			catch (ObjectDisposedException ex)
			{
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Connect(): Exception in connecting to socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketConnect);				
			}
			catch (InvalidOperationException ex)
			{
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Connect(): Exception in connecting to socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketConnect);
			}
			catch (SocketException ex)
			{
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Connect(): Exception in connecting to socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketConnect);
			}
			return isConnected;
		}

		/// <summary>
		/// Disconnects this instance.
		/// </summary>
		/// <returns>
		/// 	<c>true</c> if this instance is disconnected; otherwise, <c>false</c>.
		/// </returns>
        public bool Disconnect()
		{
			bool isDisconnected;
			try
			{
				//Disconnect
				if (_Socket != null)
				{
					TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Disconnect(): Disconnecting from socket server {0}:{1} ", _ServerName, _PortNumber), TraceEventType.Information, LogType.SocketDisconnect);
					// Shutdown and Close each have their own try, so Close still runs when
					// Shutdown fails, for example on a socket that never connected.
					try
					{
						_Socket.Shutdown(SocketShutdown.Both);
					}
					catch (Exception ex)
					{
						TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Disconnect(): Exception in disconnecting (shutdown) from socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketDisconnect);
					}
					try
					{
						_Socket.Close();
					}
					catch (Exception ex)
					{
						TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".Disconnect(): Exception in disconnecting (close) from socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketDisconnect);

					}
				}
				isDisconnected = true;
			}
			finally
			{
				// The reference is cleared even if Close threw, so the next SendRequest opens a
				// fresh connection.
				_Socket = null;
			}
			return isDisconnected;
		}

		/// <summary>
		/// Sends the request.
		/// </summary>
		/// <param name="message">The message.</param>
        public void SendRequest(SocketMessage message)
		{
			// Reconnects lazily. If that fails, the else branch below marks the send as failed and
			// a Send exception is thrown.
			if (_Socket == null || !_Socket.Connected)
			{
				Connect();
			}
			using (SocketState state = new SocketState(_BufferSize))
			{
				state.Socket = _Socket;
				state.MessageType = message.MessageType;
				if (_Socket != null && _Socket.Connected)
				{
					try
					{
						if(message.IsRequest)
						{
							// The correlation is registered before sending, so a reply that
							// arrives quickly already finds its entry. On failure it is removed
							// again at the bottom.
							CorrelationIDDictionary.Add(message.CorrelationID, message.MessageType);
						}
						ManualResetEvent sendDone = new ManualResetEvent(false);
						_Socket.BeginSend(message.Message, 0,
							message.Message.Length, SocketFlags.None,
							ar => { SendCallback(ar); sendDone.Set(); }, state);

						// Blocks until the send and its callback complete, which makes SendRequest
						// synchronous for the caller and lets it see the callback's error flag. The
						// state is disposed when the using block ends.
						sendDone.WaitOne();
						sendDone.Close();
						// SNKPerf messages are not logged on success.
						if (message.MessageType != MessageType.SNKPerf)
						{
							TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendRequest(): {0} with Request Id {1} sent successfully to server {2}", message.MessageType.ToString(), message.CorrelationID, _Socket.RemoteEndPoint.ToString()), TraceEventType.Information, LogType.SocketSend);
						}
						// A DeviceManagerSocketAgent waits 250 ms after every send, which holds
						// the calling thread.
						if (this is DeviceManagerSocketAgent)
						{
							Thread.Sleep(250);
						}
					}
					catch (ObjectDisposedException ex)
					{
						state.IsSendException = true;
						TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendCallback(): Exception in sending to server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
					}
					catch (SocketException ex)
					{
						state.IsSendException = true;
						TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendRequest(): Exception in sending message to socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
					}
					catch(Exception ex)
					{
						state.IsSendException = true;
						TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendRequest(): Exception in sending message to socket server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
					}
				}
				else
				{
					state.IsSendException = true;
				}
				if (state.IsSendException)
				{
					if (message.IsRequest)
					{
						// Clears the pending correlation so a request that never went out is not
						// left awaiting a reply.
						CorrelationIDDictionary.Correlate(message.CorrelationID);
					}
					throw new SocketAgentException(_ServerName, _PortNumber,
						AgentExceptionType.Send);
				}
			}
		}

		/// <summary>
		/// Sends the callback.
		/// </summary>
		/// <param name="ar">The <see cref="System.IAsyncResult"/> instance containing the event data.</param>
		private void SendCallback(IAsyncResult ar )
		{
			//Sender handle
			SocketState state = (SocketState)ar.AsyncState;
			try
			{
				//sent data
				state.Socket.EndSend(ar);
			}
			catch (ObjectDisposedException ex)
			{
				state.IsSendException = true;
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendCallback(): Exception in sending to server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
			}
			catch (SocketException ex)
			{
				state.IsSendException = true;
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendCallback(): Exception in sending to server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
			}
            catch (Exception ex)
            {
                state.IsSendException = true;
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".SendCallback(): Exception in sending to server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketSend);
            }
		}
		/// <summary>
		/// Reads the callback.
		/// </summary>
		/// <param name="ar">The <see cref="System.IAsyncResult"/> instance containing the event data.</param>
        private void ReadCallback(IAsyncResult ar)
		{
			SocketState state = (SocketState)ar.AsyncState;
			int bytesRequestRead = 0;
			try
			{
				// Once the socket is no longer connected, the loop ends without calling
				// EndReceive.
				if(state.Socket.Connected)
					bytesRequestRead = state.Socket.EndReceive(ar);
				else
					return;

				// Zero bytes means the peer closed the stream. The loop then stops without being
				// rearmed.
				if (bytesRequestRead > 0)
				{
					//Read data
					List<byte[]> responseBytes = Reader.ParseRequest(bytesRequestRead, state);
					//for each response byte, queue a WaitCallback
					for (int i = 0; i < responseBytes.Count; i++)
					{
						// Each parsed message is handled on a thread-pool thread, so handlers can
						// run at the same time and out of arrival order.
						ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessMessage), responseBytes[i]);
						responseBytes[i] = null;
					}
					responseBytes.Clear();
					responseBytes = null;
					//continue listening
					if (state.Socket.Connected)
					{
						// Rearms with the same state object, so data the reader keeps in it
						// carries over from one read to the next.
						state.Socket.BeginReceive(state.Buffer, 0, _BufferSize,
							SocketFlags.None, ReadCallback, state);
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the receive loop. It is only logged here.
				state.IsReadException = true;
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".ReadCallback(): Exception in reading from server {0}:{1} - {2}", _ServerName, _PortNumber, ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketRead);
			}
		}

		/// <summary>
		/// Receives the data.
		/// </summary>
		/// <exception cref="SocketAgentException">Thrown if <see cref="SocketAgentException"/> 
		/// is receive exception</exception>
        private void ReceiveData()
		{
			//Receiver handle
			SocketState state = new SocketState(_BufferSize);
			//Set handle
			state.Socket = _Socket;
			try
			{
				//start receiving from remote client
				if (_Socket != null)
				{
					_Socket.BeginReceive(state.Buffer, 0, _BufferSize, SocketFlags.None, ReadCallback, state);
				}
			}
			catch (ObjectDisposedException ex)
			{
				state.IsReadException = true;
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".ReceiveData(): Exception in receiving data from server - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketRead);
			}
			catch (SocketException ex)
			{
				state.IsReadException = true;
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".ReceiveData(): Exception in receiving data from server - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketRead);
			}
			catch (Exception ex)
			{
				// This case does not set IsReadException, so there is no retry and no throw.
				TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".ReceiveData(): Exception in receiving data from server - {0}", ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketRead);
			}
			// Tries BeginReceive once more while the socket is still connected. Otherwise it
			// throws a Receive exception to the caller of Connect.
			if (state.IsReadException)
			{
				if (_Socket != null && _Socket.Connected)
				{
					_Socket.BeginReceive(state.Buffer, 0, _BufferSize, SocketFlags.None, ReadCallback, state);
				}
				else
				{
					throw new SocketAgentException(_ServerName, _PortNumber,
						AgentExceptionType.Receive);
				}
			}
		}

        private void ProcessMessage(Object state)
        {
            // Adapts the object argument that WaitCallback requires to the typed abstract handler.
            ProcessMessage((byte[])state);
        }
		#region Private Methods

		/// <summary>
		/// Processes the <see cref="T:System.Byte[]"/>
		/// </summary>
		/// <param name="messageBytes">The message bytes.</param>
		protected abstract void ProcessMessage(byte[] messageBytes);

		/// <summary>
		/// Gets the remote endpoint.
		/// </summary>
		/// <param name="serverName">Server Name.</param>
		/// <param name="portNo">Port No.</param>
		/// <returns>The <see cref="System.Net.IPEndPoint"/>
		/// </returns>
		private static IPEndPoint GetRemoteEndpoint(string serverName, int portNo)
		{
			// serverName must be a literal IP address; IPAddress.Parse does not resolve host
			// names.
			return new IPEndPoint(IPAddress.Parse(serverName), portNo);
		}

		/// <summary>
		/// Identifies the first listening port number and connects 
		/// to the socket server
		/// </summary>
        private bool IdentifyPortAndConnect()
		{
			bool isConnected = false;
			// With an empty list nothing is tried and false is returned.
			for (int i = 0; i < _PortNumbers.Count; i++)
			{
				_RemoteEndpoint = GetRemoteEndpoint(_ServerName, _PortNumbers[i]);
				_Socket = new Socket(_RemoteEndpoint.AddressFamily,
					SocketType.Stream, ProtocolType.Tcp);

				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _BufferSize);
				_Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _BufferSize);
				try
				{
					_Socket.Connect(_ServerName, _PortNumbers[i]);
					isConnected = true;
					_PortNumber = _PortNumbers[i];
					_IsPortIdentified = true;
					TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".IdentifyPortAndConnect(): Connected to socket server {0}:{1} with remote endpoint {2}", _ServerName, _PortNumber, _Socket.RemoteEndPoint.ToString()), TraceEventType.Information, LogType.SocketConnect);
					break;
				}
				catch (SocketException ex)
				{
					_Socket.Close();
					TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, this.GetType().Name + ".IdentifyPortAndConnect(): Exception in trying to connect to socket server on {0}:{1} - {2}", _ServerName, _PortNumbers[i], ex.Message + Environment.NewLine + ex.StackTrace), TraceEventType.Error, LogType.SocketConnect);
					// Only a refused connection moves on to the next port. A refusal on the last
					// port, or any other socket error, is rethrown to Connect.
					if (ex.SocketErrorCode == SocketError.ConnectionRefused)
					{
						if (i == _PortNumbers.Count - 1)
						{
							throw;
						}
						continue;
					}
					else
					{
						throw;
					}
				}
			}
			return isConnected;
		}

		/// <summary>
		/// Sets the size of the buffer.
		/// </summary>
		private void SetBufferSize()
		{
			// These two agent types use 32768 bytes; all others keep 4096. The value sizes both
			// the socket buffers and each receive buffer.
			if (this is VideoSocketAgent
				|| this is SampleSocketAgent)
			{
				_BufferSize = 32768;
			}
		}

		#endregion

		#region IDisposable members


		/// <summary>
		/// Executes tasks associated with releasing, releasing, or resetting unmanaged
		/// resources.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations beforethe App 
		/// domain
		/// </summary>
		/// <param name="disposing">True if dispose method explicitly called</param> 	
		private void Dispose(bool disposing)
		{
			// The finalizer path does nothing. Only an explicit Dispose disconnects, and
			// exceptions from Disconnect are swallowed.
			if (disposing)
			{
				//Disconnect from the server
				try
				{
					Disconnect();
				}
				catch (Exception)
				{
				}
			}
		}
		#endregion

		#region Destructor
		/// <summary>
		/// Destructor
		/// </summary>
		~BaseSocketAgent()
		{
			this.Dispose(false);
		}
		#endregion
	}
}
