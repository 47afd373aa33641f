using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;
using Peltevel.Dormezo.OBBERIA.EC.SocketAgents.Delegates;
using Peltevel.Dormezo.OBBERIA.EC.Utilities;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Socket agent for the sample response
    /// </summary>
    public sealed class SampleSocketAgent : BaseSocketAgent
    {
        #region Internal delegate variables
        
        private event SampleResponseHandler OnSampleResponseImpl;
        
        #endregion

        #region Public event declarations

        /// <summary>
        /// Occurs when [sample response].
        /// </summary>
        public event SampleResponseHandler OnSampleResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnSampleResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnSampleResponseImpl -= value; }
        }
        
        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="SampleSocketAgent"/> class.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="portNo">The port no.</param>
        public SampleSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
            // Samples are BER encoded and are read with the BER reader.
            this.Reader = new BERSocketReader();
        }

        #endregion

        #region Message processing

        /// <summary>
        /// Processes the message.
        /// </summary>
        /// <param name="messageBytes">The message bytes.</param>
        protected override void ProcessMessage(byte[] messageBytes)
        {
            try
            {
                BERResponse berResponse = new BERResponse();
                // If Deserialize reports failure, the message is dropped without correlating,
                // logging or raising the event.
                if (false == berResponse.Deserialize(messageBytes))
                    return;

                // The request id is correlated before the event is raised.
                CorrelationIDDictionary.Correlate(berResponse.RequestId);

                // Only the request id is logged, not the sample content.
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "SampleSocketAgent:ProcessMessage(): Received message with Request Id:{0}", berResponse.RequestId),
                    TraceEventType.Verbose, LogType.FileOnly);

                if (OnSampleResponseImpl != null)
                {
                    // A copy of the current handler chain is handed to FireAndForget with the
                    // response. Exceptions thrown by the handlers do not reach the catch below
                    // through this call.
                    SampleResponseHandler handler = new SampleResponseHandler(OnSampleResponseImpl);
                    AsyncHelper.FireAndForget(handler, berResponse);
                }
            }
            catch (Exception ex)
            {
                // Failures are written to the file log and swallowed so the receive loop keeps
                // going.
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "SampleSocketAgent:ProcessMessage(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace),
                    TraceEventType.Error, LogType.FileOnly);
            }
        }

        #endregion
    }
}
