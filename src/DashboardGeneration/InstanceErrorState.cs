/*
 * Holds one connection's state, which starts as Ok, together with its connection settings and any
 * failure exception.
 */
using CyviRel.EOT.Dynamics.Configuration;
using System;

namespace CyviRel.EOT.Dynamics.DashboardGeneration
{
    public class InstanceErrorState
    {
        public CurrentConnectionState State { get; set; } = CurrentConnectionState.Ok;
        public ConnectionSettings Configuration = null;
        public Exception Failure { get; internal set; } = null;
    }
}
