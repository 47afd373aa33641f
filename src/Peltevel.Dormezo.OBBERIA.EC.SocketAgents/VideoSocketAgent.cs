/*
 * Turns BER-encoded video frame messages into VideoFrameResponseHandler callbacks. The constructor
 * installs a BERSocketReader, and ProcessMessage decodes each byte array into a BERResponse,
 * passes its request id to CorrelationIDDictionary.Correlate, then hands a snapshot of the
 * subscribers to AsyncHelper.FireAndForget. Subscribers are added and removed under a lock on the
 * agent instance. Messages that fail to decode are dropped without a log entry; only exceptions
 * are logged.
 */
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
    /// Socket agent for the video frame messages
    /// </summary>
    public sealed class VideoSocketAgent : BaseSocketAgent
    {
        #region Internal delegate variables

        private event VideoFrameResponseHandler OnVideoFrameResponseImpl;

        #endregion

        #region Public event declarations

        /// <summary>
        /// Occurs when [video frame response].
        /// </summary>
        public event VideoFrameResponseHandler OnVideoFrameResponse
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnVideoFrameResponseImpl += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnVideoFrameResponseImpl -= value; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSocketAgent"/> class.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="portNo">The port no.</param>
        public VideoSocketAgent(string serverName, int portNo)
            : base(serverName, portNo)
        {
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
                // A false result ends processing with no trace entry, no correlation and no event,
                // so undecodable frames leave no record.
                if (false == berResponse.Deserialize(messageBytes))
                    return;

                // Correlation runs before subscribers are checked, so it happens for every decoded
                // frame even when no one listens.
                CorrelationIDDictionary.Correlate(berResponse.RequestId);

                if (OnVideoFrameResponseImpl != null)
                {
                    // Wrapping the field in a new delegate captures the current invocation list,
                    // so adds or removes after this line do not change who receives this frame.
                    VideoFrameResponseHandler handler = new VideoFrameResponseHandler(OnVideoFrameResponseImpl);
                    AsyncHelper.FireAndForget(handler, berResponse);
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log(string.Format(CultureInfo.CurrentCulture, "VideoSocketAgent:ProcessMessage(): Exception - {0}", ex.Message + Environment.NewLine + ex.StackTrace),
                    TraceEventType.Error, LogType.FileOnly);
            }
        }

        #endregion
    }
}
