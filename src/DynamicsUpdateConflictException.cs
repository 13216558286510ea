/*
 * A serializable exception type with no message or data of its own.
 */
using System;

namespace CyviRel.EOT.Dynamics
{
    [Serializable]
    public class DynamicsUpdateConflictException : Exception
    {
        public DynamicsUpdateConflictException()
        {
        }
    }
}
