namespace Peltevel.Dormezo.OBBERIA.EC.SocketAgents
{
    /// <summary>
    /// Indicates the type of exception thrown by the SocketAgent.
    /// </summary>
    public enum AgentExceptionType
    {
        /// <summary>
        /// Identifies the stage at which a socket agent operation failed.
        /// </summary>
        Connection,
        Send,
        Receive,
        Disconnection
    }
}
