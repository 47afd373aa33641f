/*
 * Builds the exception a socket agent throws when an operation against a server and port fails.
 * The constructor stores the failure kind in Type, then picks a fixed Source label and a formatted
 * Reason text for that kind. Callers read the explanation from Reason, which includes the server
 * name and port.
 */
using System.Globalization;
using System;

namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
	/// <summary>
	/// Agent exception information.
	/// </summary>
	[Serializable]
    public sealed class SocketAgentException : Exception
	{
		#region Properties
		/// <summary>
		/// Exception Reason
		/// </summary>
		public string Reason { get; private set; }

		/// <summary>
		/// Exception Type
		/// </summary>
		public AgentExceptionType Type { get; private set; }

		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="SocketAgentException"/> class.
		/// </summary>
		/// <param name="serverName">Server Name.</param>
		/// <param name="portNo">Port No.</param>
		/// <param name="exceptionType">Agent Exception Type.</param>
		public SocketAgentException(string serverName, int portNo,
			AgentExceptionType exceptionType)
		{
			//Initialize object properties
			Type = exceptionType;
			// Each named kind sets both Source and Reason. For example, Send with server "srv1"
			// and port 4500 yields "Unable to send data to the Socket Server at srv1:4500. The
			// Socket Server may not be listening."
			switch (exceptionType)
			{
				// Source is a fixed label per kind, not taken from the stack trace.
				case AgentExceptionType.Connection:
					Source = "BaseSocketAgent.ConnectCallback";
					Reason = string.Format(CultureInfo.CurrentCulture, "Unable to connect to the Socket Server at {0}:{1}. The Socket Server may not be listening.", serverName, portNo);
					break;

				case AgentExceptionType.Disconnection:
					Source = "BaseSocketAgent.DisconnectCallback";
					Reason = string.Format(CultureInfo.CurrentCulture, "Unable to disconnect from the Socket Server at {0}:{1}. The Socket Server may not be listening.", serverName, portNo);
					break;

				case AgentExceptionType.Send:
					Source = "BaseSocketAgent.SendCallback";
					Reason = string.Format(CultureInfo.CurrentCulture, "Unable to send data to the Socket Server at {0}:{1}. The Socket Server may not be listening.", serverName, portNo);
					break;

				case AgentExceptionType.Receive:
					Source = "BaseSocketAgent.ReceiveCallback";
					Reason = string.Format(CultureInfo.CurrentCulture, "Unable to receive data from the Socket Server at {0}:{1}. The Socket Server may not be listening.", serverName, portNo);
					break;

				// Reached by any value without its own case, such as an integer cast to the enum,
				// so Source and Reason are never left unset.
				default:
					Source = "Unknown";
					Reason = "Unknown";
					break;
			}
		}
		#endregion
	}
}
