using MFiles.VAF.Configuration;

namespace CyviRel.EOT.Dynamics.DashboardGeneration
{
    /// <summary>
    /// The current connection state.
    /// </summary>
    public enum CurrentConnectionState
    {
        /// <summary>
        /// The connection appears to be OK.
        /// </summary>
        Ok,

        /// <summary>
        /// The connection has expired.
        /// </summary>
        Expired,

        /// <summary>
        /// Encountered a communication or other error.
        /// </summary>
        Error,
    }
}
