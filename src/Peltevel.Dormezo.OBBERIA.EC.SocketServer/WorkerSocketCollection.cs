using System;
using System.Net.Sockets;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    /// <summary>
    /// This class is a collection of WorkerSocket objects. 
    /// This class is not inherited from .NET Framework's
    /// CollectionBase because we want the members of this
    /// collection to remain static and readonly.
    /// </summary>
    public sealed class WorkerSocketCollection
    {
        #region Constructors and Destructors

        /// <summary>
        /// This is a private constructor. ALL memebers of this
        /// class are to be considered static in nature. 
        /// </summary>
        private WorkerSocketCollection()
        {
            
        }

        /// <summary>
        /// This is a static constructor for the class.
        /// This constructor is called the first time the class is 
        /// accessed, given the static nature of the class.
        /// </summary>
        static WorkerSocketCollection()
        { 
            // The list is created here and the cleanup loop queued right after, so the loop never
            // sees a null list.
            _Sockets = new List<WorkerSocket>();
            // This queues an endless loop that holds a thread-pool thread for the life of the
            // process; it starts the first time the class is touched.
            ThreadPool.QueueUserWorkItem(new WaitCallback(WorkerSocketCollection.RemoveUnusedSockets));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds items to this collection
        /// </summary>
        /// <param name="workerSocket">The worker socket that will communicate with the program</param>
        /// <param name="programName">The program's name</param>
        /// <param name="isVDM">Specifies whether or not the program is of a VDM type</param>
        public static void Add(Socket workerSocket, string programName, bool isVDM)
        {
            lock (_LockObject)
            {
                // Entries are only ever appended, so list order is insertion order, and GetSocket
                // relies on that to pick the newest one.
                _Sockets.Add(new WorkerSocket(isVDM, programName, workerSocket));
            }
        }

        /// <summary>
        /// Gets the socket for a specific program. if the program is of a VDM
        /// type then there are chances that there might be multiple worker 
        /// sockets corresponding to this program name (since a VDM can be
        /// started multiple times). Therefore, this file returns the latest
        /// instance of the worker socket corresponding to the program name.
        /// </summary>
        /// <param name="programName">The program's name</param>
        /// <returns>A worker socket corresponding to the program</returns>
        public static Socket GetSocket(string programName)
        {
            WorkerSocket workerSocketToBeUsed = null;
            lock (_LockObject)
            {
                // The loop deliberately does not stop at the first match: the last match wins, so
                // with several VDM instances of one program the most recently added socket is
                // returned.
                for (int counter = 0; counter < _Sockets.Count; counter++)
                {
                    WorkerSocket currentWorkerSocket = _Sockets[counter];
                    if (currentWorkerSocket != null &&
                        currentWorkerSocket.ProgramName == programName)
                    {
                        workerSocketToBeUsed = currentWorkerSocket;
                    }
                }
            }

            // This returns null when no entry matches, and also when a matching entry's socket was
            // already cleared by shutdown or cleanup.
            return workerSocketToBeUsed != null ? workerSocketToBeUsed.Socket : null;
        }

        /// <summary>
        /// Returns a list of sockets for clients that are NOT
        /// of a VDM type. 
        /// </summary>
        public static List<Socket> GetClientSockets()
        {
            // A new list is built under the lock so callers can iterate it without holding the
            // lock; the sockets inside are still shared and may be closed later.
            List<Socket> workerSockets = new List<Socket>();
            lock (_LockObject)
            {
                for (int counter = 0; counter < _Sockets.Count; counter++)
                {
                    WorkerSocket currentWorkerSocket = _Sockets[counter];
                    if (currentWorkerSocket != null &&
                        currentWorkerSocket.IsVDM == false)
                    {
                        // The socket can be null here if ShutdownAll already ran, so callers may
                        // receive null elements.
                        workerSockets.Add(currentWorkerSocket.Socket);
                    }
                }
            }

            return workerSockets;
        }

        /// <summary>
        /// Returns whether the communication client is a utility VDM or not
        /// </summary>
        public static bool IsVDM(string programName)
        {
            lock (_LockObject)
            {
                for (int counter = 0; counter < _Sockets.Count; counter++)
                {
                    WorkerSocket currentWorkerSocket = _Sockets[counter];
                    // This is true only when at least one VDM entry has the name; a non-VDM entry
                    // with the same name does not count.
                    if (currentWorkerSocket != null &&
                        currentWorkerSocket.IsVDM &&
                        currentWorkerSocket.ProgramName == programName)
                    {
                        return true;
                    }
                }
            }

            return false;
        } 

        /// <summary>
        /// This method closes all open worker sockets on the listner server
        /// </summary>
        public static void ShutdownAll()
        {
            // Holding the lock for the whole pass stops the cleanup loop from removing entries
            // while they are being closed.
            lock (_LockObject)
            {
                for (int counter = 0; counter < _Sockets.Count; counter++)
                {
                    WorkerSocket workerSocket = _Sockets[counter];
                    try
                    {
                        if (workerSocket != null &&
                            workerSocket.Socket != null)
                        {
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:ShutdownAll(): Shutting down worker socket associated with program {0}", workerSocket.ProgramName),
                                            TraceEventType.Information,
                                            LogType.SocketServer);
                            // Shutdown and Close each have their own try, so a failed Shutdown on
                            // an already reset connection still lets Close release the handle.
                            try
                            {
                                workerSocket.Socket.Shutdown(SocketShutdown.Both);
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:ShutdownAll(): Exception in shutting down worker socket associated with program {0} - {1}", workerSocket.ProgramName, ex.Message + Environment.NewLine + ex.StackTrace),
                                                TraceEventType.Error,
                                                LogType.SocketServer);
                            }

                            try
                            {                               
                                workerSocket.Socket.Close();
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:ShutdownAll(): Exception in closing worker socket associated with program {0} - {1}", workerSocket.ProgramName, ex.Message + Environment.NewLine + ex.StackTrace),
                                                TraceEventType.Error,
                                                LogType.SocketServer);
                            }
                        }
                    }
                    finally
                    {
                        // Entries are cleared but not removed; the next cleanup pass finds the
                        // null socket and drops the entry.
                        if (workerSocket != null)
                        {
                            workerSocket.Socket = null;
                        }
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A thread pool thread runs this method to check periodically
        /// whether there are any worker sockets that are closed/not in use.
        /// </summary>
        private static void RemoveUnusedSockets(object data)
        {
            while (true)
            {
                // The lock is taken for each sweep and released before the sleep, so Add and the
                // lookups wait at most one sweep.
                lock (_LockObject)
                {
                    for (int counter = 0; counter < _Sockets.Count; counter++)
                    {
                        WorkerSocket workerSocket = _Sockets[counter];

                        // An entry qualifies when its socket is null, which is how ShutdownAll
                        // marks finished entries, or when it reports that it is no longer
                        // connected. Connected only reflects the state at the last I/O, so a
                        // silent peer is not detected until something is sent or received.
                        if (workerSocket == null ||
                            workerSocket.Socket == null ||
                            workerSocket.Socket.Connected == false)
                        {
                            TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:RemoveUnusedSockets(): Removing worker socket associated with program {0}", workerSocket.ProgramName), TraceEventType.Information, LogType.SocketServer);

                            try
                            {
                                // When Socket is already null, this throws a
                                // NullReferenceException that is caught and logged like any other
                                // failure, and the entry is still removed.
                                workerSocket.Socket.Shutdown(SocketShutdown.Both);
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:RemoveUnusedSockets(): Exception in shutting down worker socket associated with program {0} - {1}", workerSocket.ProgramName, ex.Message + Environment.NewLine + ex.StackTrace),
                                                TraceEventType.Error,
                                                LogType.SocketServer);
                            }

                            try
                            {
                                workerSocket.Socket.Close();
                            }
                            catch (Exception ex)
                            {
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "WorkerSocketCollection:RemoveUnusedSockets(): Exception in closing worker socket associated with program {0} - {1}", workerSocket.ProgramName, ex.Message + Environment.NewLine + ex.StackTrace),
                                                TraceEventType.Error,
                                                LogType.SocketServer);
                            }
                            finally
                            {
                                workerSocket.Socket = null;
                            }

                            // Removing by index inside a forward loop means the counter has to be
                            // stepped back. For example, removing index 2 moves the old index 3
                            // into slot 2, and counter-- lets it be checked next.
                            _Sockets.RemoveAt(counter);
                            counter--;
                        }
                    }
                }

                // The five-second pause between sweeps is the longest a dead connection can stay
                // in the list and be returned by GetSocket.
                Thread.Sleep(5000);
            }
        }

        #endregion

        #region Private Variables

        private static List<WorkerSocket> _Sockets;
        private static object _LockObject = new object();

        #endregion
    }
}
