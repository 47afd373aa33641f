/*
 * Keeps one socket per program name in a static dictionary shared by every server in the process,
 * and locks it on each access.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketServer
{
    public class WorkerSockets
    {
        private static IDictionary<string, Socket> _Sockets = new Dictionary<string, Socket>();

        public static void Add(Socket workerSocket, string programName)
        {
            lock (_Sockets)
            {
                // Adding a name that is already present replaces its socket, so the latest
                // registration wins.
                if (_Sockets.Keys.Contains(programName))
                {
                    _Sockets.Remove(programName);
                }

                _Sockets.Add(programName, workerSocket);
            }
        }

        public static Socket GetSocket(string programName)
        {
            lock (_Sockets)
            {
                if (_Sockets.Keys.Contains(programName))
                {
                    return _Sockets[programName];
                }
                else
                {
                    // A name that was never added yields null.
                    return null;
                }
            }
        }
    }
}
