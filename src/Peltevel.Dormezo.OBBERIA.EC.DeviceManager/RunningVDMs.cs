using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.DeviceManager
{
    /// <summary>
    /// Static registry of connected VDM processes, keyed by VDMName. Every access to the list is
    /// synchronized, since the DM's message threads and the processes' monitors use it at once.
    /// </summary>
    public sealed class RunningVDMs
    {
        /// <summary>
        /// No Public constructor
        /// </summary>
        private RunningVDMs()
        {
            //do nothing
        }

        /// <summary>
        /// List of Running VDMProcess
        /// </summary>
        private static List<VDMProcess> _RunningVDMs = new List<VDMProcess>();

        /// <summary>
        /// Adds VDM Process in the list.
        /// If VDM Process is already exist then destroy the process and add in the list
        /// </summary>
        /// <param name="handshake">Handshake message from VDM Process</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Add(DeviceManagerEventRequestConnectVDM handshake)
        {
            // VDMName is the key; at most one entry per name is kept because a repeat handshake
            // replaces the old entry.
            var vdmProcess = _RunningVDMs.Where(e => e.VDMName == handshake.VDMName).FirstOrDefault();
            if (vdmProcess != null)
            {
                //Dispose and remove the process
                try
                {
                    // Unsubscribe before Destroy so the shutdown raised by the old process cannot
                    // remove the replacement or run the handler twice.
                    vdmProcess.OnVDMShutdown -= VDMProcessOnVDMShutdown;
                }
                catch
                {
                    //If the process is completed or crashed, unsubcribing the event will throw exception.
                }
                _RunningVDMs.Remove(vdmProcess);
                vdmProcess.Destroy();
                vdmProcess = null;
            }
            // A fresh process object is always created, so devices registered under the old entry
            // for this name are dropped.
            vdmProcess = new VDMProcess(handshake);
            vdmProcess.OnVDMShutdown += VDMProcessOnVDMShutdown;
            _RunningVDMs.Add(vdmProcess);            
        }

        /// <summary>
        /// Ping request
        /// </summary>        
        /// <param name="pingRequest">Ping request from VDM</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Ping(DeviceManagerEventRequestPing pingRequest)
        {
            // Pings for names that never completed a handshake are ignored.
            var vdmProcess = _RunningVDMs.Where(e => e.VDMName == pingRequest.VDMName).FirstOrDefault();
            if (vdmProcess != null)
            {
                vdmProcess.Ping();
            }
        }

        /// <summary>
        /// Adds the device information in the particular VDM List
        /// </summary>
        /// <param name="arrivalEntity">Device information</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool AddDevice(DeviceManagerEventRequestArrival arrivalEntity)
        {
            var vdmProcess = _RunningVDMs.Where(e => e.VDMName == arrivalEntity.VDMName).FirstOrDefault();
            // False when the VDM is unknown or when VDMProcess.Add rejects the device; callers use
            // false to skip notifying clients.
            return vdmProcess != null && vdmProcess.Add(arrivalEntity);
        }

        /// <summary>
        /// Remove the device from VDM
        /// </summary>
        /// <param name="removalEntity">Device information</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool RemoveDevice(DeviceManagerEventRequestRemoval removalEntity)
        {
            // Removal messages are matched by device URI, not by VDM name, so the first VDM
            // holding that URI wins.
            var vdmProcess = GetVDMProcessByDeviceUri(removalEntity.DeviceURI);
            return vdmProcess != null && vdmProcess.Remove(removalEntity);
        }

        /// <summary>
        /// Get the VDMProcess by VDM Name
        /// </summary>
        /// <param name="vdmName">VDM Name</param>
        /// <returns>VDM Process</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static VDMProcess GetVDMProcessByVDMName(string vdmName)
        {
            return _RunningVDMs.Where(v => v.VDMName == vdmName).FirstOrDefault();
        }

        /// <summary>
        /// Get the VDMProcess by DeviceURI
        /// </summary>
        /// <param name="deviceUri">Device URI</param>
        /// <returns>VDM Process</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static VDMProcess GetVDMProcessByDeviceUri(string deviceUri)
        {
            // Linear scan over every device of every VDM; returns null when no VDM holds the URI.
            foreach(var vdmProcess in _RunningVDMs)
            {
                foreach(var device in vdmProcess.RunningDevices)
                {
                    if(device.DeviceURI == deviceUri)
                    {
                        return vdmProcess;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collection of all devices from all VDM Process
        /// </summary>
        public static ClientCommandResponse RunningDeviceInfo
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Builds a new snapshot on each read; with no running VDMs the array is empty, not
                // null.
                List<ClientCommandResponseArrival> responseData = new List<ClientCommandResponseArrival>();
                foreach (var vdmProcess in _RunningVDMs)
                {
                    responseData.AddRange(vdmProcess.RunningDeviceInfo);
                }
                // The generated RequestId is a placeholder; the request handler overwrites it with
                // the client's id.
                return new ClientCommandResponse() { RequestId = System.Guid.NewGuid().ToString(), RunningDevicesInfo = responseData.ToArray() };
            }
        }

        /// <summary>
        /// Shutdown all VDM process
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void ShutdownAll()
        {
            // Removing entries while this loop runs throws, so a VDM whose shutdown event fires
            // synchronously inside Shutdown would break the iteration.
            foreach(var vdmProcess in _RunningVDMs)
            {                
                vdmProcess.Shutdown();
            }
        }

        /// <summary>
        /// Event handler for VDM shutdown
        /// </summary>
        /// <param name="vdmProcess">VDM process which is completed or terminated</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void VDMProcessOnVDMShutdown(VDMProcess vdmProcess)
        {
            // Raised when a VDM process ends; unsubscribing first stops the same instance from
            // being removed twice.
            try
            {
                vdmProcess.OnVDMShutdown -= VDMProcessOnVDMShutdown;
            }
            catch
            {
                //If the process is completed or crashed, unsubcribing the event will throw exception.
            }
            _RunningVDMs.Remove(vdmProcess);
            // Clears only the local parameter; the caller's reference is unaffected.
            vdmProcess = null;
        }
    }
}
