using MFiles.Extensibility.Framework.Applications;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFiles.VAF.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace CyviRel.EOT.Dynamics
{
    /// <summary>
    /// Implements the base licensed external object type application.
    /// </summary>
    public abstract class LicencedExternalObjectTypeApplication : LicensedVaultApplication<LicenseContentBase>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        protected LicencedExternalObjectTypeApplication()
        {
            // Use a configuration manager that serializes configurations to the External Object Type properties.
            this.ConfigurationManager = new ExternalObjectTypeConfigurationManager(this);
        }
    }
}
