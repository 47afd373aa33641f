using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.Sockets.Common
{
    /// <summary>
    /// Maintains the tcp transaction based information.
    /// </summary>
    public sealed class SocketState : IDisposable
    {
        /// <summary>
        /// Gets and sets connected socket.
        /// </summary>
        public Socket Socket
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets message type.
        /// </summary>
        public MessageType MessageType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets buffer for sending and receiving data.
        /// </summary>
        public byte[] Buffer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets list of total data buffer.
        /// </summary>
        public List<byte[]> TotalDataBuffer
        {
            get;
            set;
        }

        public bool IsReadException
        {
            get;
            set;
        }

        public bool IsSendException
        {
            get;
            set;
        }

        /// <summary>
        /// The working buffer holds exactly bufferSize bytes, and a negative size throws. The chunk
        /// list starts empty rather than null.
        /// </summary>
        public SocketState(int bufferSize)
        {
            Buffer = new byte[bufferSize];
            TotalDataBuffer = new List<byte[]>();
        }

        /// <summary>
        /// Release buffer and total data buffer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release buffer and total data buffer if disposing is true.
        /// </summary>
        /// <param name="disposing">true when release the transaction state</param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Buffer = null;
                    // Buffer is already nulled above, so a repeated Dispose that finds the list
                    // null throws here and the catch swallows it, leaving both properties null.
                    this.TotalDataBuffer.Clear();
                    this.TotalDataBuffer = null;
                }
                catch
                {
                }
            }
        }

        ~SocketState()
        {
            // Passing false releases nothing. After an explicit Dispose, SuppressFinalize keeps
            // this from running at all.
            this.Dispose(false);
        }
    }
}
