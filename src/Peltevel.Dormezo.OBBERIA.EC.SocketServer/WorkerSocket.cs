using System;
using System.Net.Sockets;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// This class holds information about a worker socket 
    /// created on a per client per program type basis.
    /// </summary>
    public sealed class WorkerSocket
    {
        #region Constructors and Properties

        /// <summary>
        /// Constructor for the WorkerSocket object
        /// </summary>
        /// <param name="isVDM">Indicated whether this socket belongs to a VDM instance</param>
        /// <param name="programName">The program's name</param>
        /// <param name="socket">The worker socket that will link to the program</param>
        public WorkerSocket(bool isVDM, string programName, Socket socket)
        {
            this.IsVDM = isVDM;
            // A new Guid per instance lets two sockets for the same program name, such as repeated
            // VDM starts, still be told apart.
            this.UniqueId = Guid.NewGuid();
            this.ProgramName = programName;
            // Socket stays settable because the collection sets it to null once the connection has
            // been shut down and closed.
            this.Socket = socket;
        }

        /// <summary>
        /// Gets or sets the worker socket
        /// </summary>
        public Socket Socket { get; set; }

        /// <summary>
        /// Gets the program's name
        /// </summary>
        public string ProgramName { get; private set; }

        /// <summary>
        /// Gets whether this socket is meant for a VDM or a control client program
        /// </summary>
        public bool IsVDM { get; private set; }

        /// <summary>
        /// Gets the unique ID of the worker socket
        /// </summary>
        public Guid UniqueId { get; private set; }

        #endregion
    }
}
