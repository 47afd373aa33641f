/*
 * Tracks one connected VDM: its identity from the connect handshake, the time of its last ping,
 * and the devices it reports as running, keyed by device URI. Construction starts a background
 * monitor on the thread pool that compares the last ping time against a delay of three heartbeats,
 * and callers keep it alive by calling Ping. Add, Remove and the device enumerators share one lock
 * over the device list. When the monitor decides the VDM is down, or when Shutdown is called, a
 * removal request for each running device is broadcast to all socket clients.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Text;

using Peltevel.Dormezo.OBBERIA.EC.Utilities;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Collections;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
#endregion

namespace Peltevel.Dormezo.OBBERIA.EC.DeviceManager
{
    /// <summary>
    /// Receives the process whose monitor judged it down; it is invoked on the monitor's
    /// thread-pool thread.
    /// </summary>
    public delegate void VDMShutdownEventHandler(VDMProcess vdmProcess);
    public class VDMProcess
    {
        /// <summary>
        /// Milliseconds between monitor checks, and also the age at which a ping counts as stale:
        /// with a heartbeat of 5 it is 5 * 3 * 1000 = 15000. It is computed once, when the type is
        /// first used.
        /// </summary>
        private static int WaitDelay = ConfigValueCollection.HeartBeat * 3 * 1000;
        #region Construction(s)
        public VDMProcess(DeviceManagerEventRequestConnectVDM handshake)
        {
            VDMName = handshake.VDMName;
            Vendor = handshake.Vendor;
            Version = handshake.VDMVersion;
            // Set before the monitor is queued, so the first check measures from the handshake
            // rather than from DateTime.MinValue.
            LastPingTime = DateTime.Now;
            RunningDevices = new List<DeviceManagerEventRequestArrival>();
            // The monitor loops until Destroy clears the flag or a shutdown is detected, holding
            // one pool thread meanwhile.
            ThreadPool.QueueUserWorkItem(this.CheckIfVDMIsDown);
        }
        #endregion End of Construction(s)

        #region Private Data Members(s)

        /// <summary>
        /// Cleared by Destroy on the caller's thread and read by the monitor loop on a pool thread;
        /// volatile so the loop sees the change.
        /// </summary>
        private volatile bool _CheckIfVDMIsDown = true;
        #endregion End of Private Data Members(s)

        #region Public Properties
        public string VDMName { get; private set; }
        public string Vendor { get; private set; }
        public string Version { get; private set; }
        public DateTime LastPingTime { get; private set; }
        /// <summary>
        /// The getter exposes the list itself; only Add, Remove, Shutdown, the monitor and
        /// RunningDeviceInfo go through _LockObject.
        /// </summary>
        public List<DeviceManagerEventRequestArrival> RunningDevices
        {
            get;
            private set;
        }
        #endregion End of Public Properties

        #region Public Methods
        public void Ping()
        {
            LastPingTime = DateTime.Now;
        }

        /// <summary>
        /// Returns false without changing the list when an entry with the same DeviceURI is already
        /// held, so a repeated arrival for one device is ignored.
        /// </summary>
        public bool Add(DeviceManagerEventRequestArrival arrivalEntity)
        {
            lock (_LockObject)
            {
                if (!RunningDevices.Exists(e => e.DeviceURI == arrivalEntity.DeviceURI))
                {
                    RunningDevices.Add(arrivalEntity);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes the first entry whose DeviceURI matches and returns false when none does;
        /// entries added through Add have distinct URIs, so there is at most one such entry.
        /// </summary>
        public bool Remove(DeviceManagerEventRequestRemoval removalEntity)
        {
            lock (_LockObject)
            {
                int index = -1;
                for (int i = 0; i < RunningDevices.Count; i++)
                {
                    DeviceManagerEventRequestArrival deviceManagerEventRequestArrival = RunningDevices[i];
                    if (deviceManagerEventRequestArrival.DeviceURI == removalEntity.DeviceURI)
                    {
                        index = i;
                        break;
                    }
                }
                if (index > -1)
                {
                    RunningDevices.RemoveAt(index);
                    return true;
                }
            }
            return false;
        }
        #endregion End of Public Methods
        /// <summary>
        /// Guards RunningDevices across the caller threads and the monitor thread.
        /// </summary>
        private object _LockObject = new object();

        #region Public Properties
        /// <summary>
        /// Converts entries lazily: the lock is taken when enumeration starts and held until it
        /// finishes or the enumerator is disposed, so Add and Remove wait for a caller that is
        /// still enumerating.
        /// </summary>
        public IEnumerable<ClientCommandResponseArrival> RunningDeviceInfo
        {
            get
            {
                lock (this._LockObject)
                {
                    foreach (DeviceManagerEventRequestArrival arrival in this.RunningDevices)
                    {
                        yield return MessageUtility.ConvertToClientCommandResponse(arrival);
                    }
                }
            }
        }
        #endregion End of Public Properties

        #region Events
        /// <summary>
        /// Raised only by the monitor, after the removal broadcasts; neither Shutdown nor Destroy
        /// raises it.
        /// </summary>
        public event VDMShutdownEventHandler OnVDMShutdown;
        #endregion End of Events

        #region Public Methods
        /// <summary>
        /// Broadcasts a removal for each running device but leaves the list, the monitor and the
        /// event untouched. A failure for one device is logged, and the loop moves on to the next.
        /// </summary>
        public void Shutdown()
        {
            lock (this._LockObject)
            {
                foreach (DeviceManagerEventRequestArrival arrival in this.RunningDevices)
                {
                    try
                    {
                        DeviceManagerEventRequest request = new DeviceManagerEventRequest();
                        request.RequestId = Guid.NewGuid().ToString();
                        request.Removal = new DeviceManagerEventRequestRemoval();
                        request.Removal.DeviceURI = arrival.DeviceURI;
                        TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMProcess.Shutdown(): Sending {0} device removal event request for device URI {1} with Request Id:{2}", arrival.Modality.ToString(), request.Removal.DeviceURI, request.RequestId), TraceEventType.Information, LogType.DeviceManagerService);
                        SocketMessage message = new SocketMessage
                        {
                            IsRequest = true,
                            MessageType = MessageType.DEVICE_MANAGER_EVENT,
                            CorrelationID = request.RequestId,
                            Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(request))
                        };
                        DeviceManager.DMSocketServer.SendToAllClients(message);
                        // Spaces the broadcasts 100 ms apart while the lock is held, so with 10
                        // devices Add and Remove wait at least a second.
                        Thread.Sleep(100);
                    }
                    catch (Exception exception)
                    {
                        TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMProcess.Shutdown(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.DeviceManagerService);
                    }
                }
            }
        }
        public void Destroy()
        {
            // The monitor loop only notices this after its current sleep ends; it then ends
            // without telling clients of any removal.
            _CheckIfVDMIsDown = false;
        }
        #endregion End of Public Methods

        #region Private Methods
        private void CheckIfVDMIsDown(object state)
        {
            bool isDown = false;
            int failedChecks = 0;
            while (_CheckIfVDMIsDown)
            {
                Thread.Sleep(WaitDelay);
                DateTime currentDateTime = DateTime.Now;
                TimeSpan timeDiff = currentDateTime.Subtract(this.LastPingTime);
                // A check fails when the last ping is at least WaitDelay old, and two failing
                // checks in a row are needed. With WaitDelay 15000 and no pings after time 0, the
                // first failing check falls between 15 and 30 s and the second between 30 and 45
                // s.
                if (timeDiff.TotalMilliseconds >= WaitDelay)
                {
                    failedChecks++;
                    if (failedChecks >= 2)
                    {
                        isDown = true;
                    }
                }
                else
                {
                    // Any ping fresher than WaitDelay at check time clears the count, so isolated
                    // late pings do not add up to a shutdown.
                    isDown = false;
                    failedChecks = 0;
                }
                // On detection, every client is told that each device was removed, then the event
                // is raised and the loop ends, so this runs at most once per instance. A process
                // destroyed during the sleep, replaced by a new handshake, tells nothing.
                if (isDown && _CheckIfVDMIsDown)
                {
                    TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMProcess.CheckIfVDMIsDown(): Current DateTime - {0}, Last Ping Time - {1}, No of Failed Checks - {2}, Wait Delay - {3}, Total time difference - {4}", currentDateTime.ToString(), this.LastPingTime.ToString(), failedChecks.ToString(), WaitDelay.ToString(), timeDiff.TotalMilliseconds.ToString()), TraceEventType.Error, LogType.DeviceManager);
                    lock (this._LockObject)
                    {
                        foreach (DeviceManagerEventRequestArrival arrival in this.RunningDevices)
                        {
                            try
                            {
                                DeviceManagerEventRequest request = new DeviceManagerEventRequest();
                                request.RequestId = Guid.NewGuid().ToString();
                                request.Removal = new DeviceManagerEventRequestRemoval();
                                request.Removal.DeviceURI = arrival.DeviceURI;
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMProcess.CheckIfVDMIsDown(): Sending {0} device removal event request for device URI {1} with Request Id:{2}", arrival.Modality.ToString(), request.Removal.DeviceURI, request.RequestId), TraceEventType.Information, LogType.DeviceManagerService);
                                SocketMessage message = new SocketMessage
                                {
                                    IsRequest = true,
                                    MessageType = MessageType.DEVICE_MANAGER_EVENT,
                                    CorrelationID = request.RequestId,
                                    Message = Encoding.UTF8.GetBytes(MessageSerializer.Serialize(request))
                                };
                                DeviceManager.DMSocketServer.SendToAllClients(message);
                                Thread.Sleep(100);
                            }
                            catch (Exception exception)
                            {
                                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VDMProcess.CheckIfVDMIsDown(): Exception - {0}", exception.Message + Environment.NewLine + exception.StackTrace), TraceEventType.Error, LogType.DeviceManagerService);
                            }
                        }
                    }
                    // Invoked after the lock is released, once every removal has been attempted.
                    if (OnVDMShutdown != null)
                    {
                        OnVDMShutdown(this);
                    }
                    // Ends the loop and frees the pool thread; this instance is not watched again.
                    break;
                }
            }
        }
        #endregion End of Private Methods
    }
}
