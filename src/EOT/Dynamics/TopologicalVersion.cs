/*
 * Holds the build's version constants, which are excluded from code coverage. VERSION_STRING joins
 * MAJOR, MINOR, BUILD and PATCH with dots.
 */
using System.Diagnostics.CodeAnalysis;

namespace EOT.Dynamics
{
    [ExcludeFromCodeCoverage]
    internal static class TopologicalVersion
    {
        public const int MAJOR = 23;
        public const int MINOR = 10;
        public const int BUILD = 0;
        public const int PATCH = 2;
        public const string VERSION_STRING = "23.10.0.2";
        public const string SEMVER_STRING = "23.10.0-V74840-I-want-to-license-defence-Dynamics-EOT-connector-2";

        public const string BRANCH = "topic/V74840-I-want-to-license-defence-Dynamics-EOT-connector";
    }
}
