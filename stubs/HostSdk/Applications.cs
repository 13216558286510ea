// Stand-in for the document-management server's vault-application SDK: the start, the licence
// check, the operation context and the vault's object types. Only what the connector calls is
// here; the real server is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MFiles.Extensibility.DataSources;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain;
using MFilesAPI;

namespace MFilesAPI
{
    /// <summary>An object type of the vault.</summary>
    public class ObjType
    {
        public long ID { get; set; }
        public string NameSingular { get; set; }
    }

    /// <summary>The legacy settings of an object type connected to an external database.</summary>
    public class ObjTypeAdmin
    {
        public string ConnectionString { get; set; }
        public string SelectStatement { get; set; }
        public string UpdateStatement { get; set; }
    }

    public class VaultObjectTypeOperations
    {
        /// <summary>The object types the host registers, by ID.</summary>
        public Dictionary<long, ObjType> ObjectTypes { get; } = new Dictionary<long, ObjType>();

        public ObjType GetObjectType(long objectTypeId)
        {
            if (!ObjectTypes.TryGetValue(objectTypeId, out ObjType objType))
                throw new ArgumentException("Object type " + objectTypeId + " not found.");
            return objType;
        }
    }

    public class Vault
    {
        public VaultObjectTypeOperations ObjectTypeOperations { get; } = new VaultObjectTypeOperations();
    }
}

namespace MFiles.Extensibility.DataSources
{
    /// <summary>A service that a vault application exposes to the server.</summary>
    public interface IService
    {
        string Name { get; }
    }
}

namespace MFiles.Extensibility.Applications
{
    public interface IOperationContext
    {
        Vault TransactionVault { get; }
    }

    public class OperationContext : IOperationContext
    {
        public Vault TransactionVault { get; set; } = new Vault();
    }
}

namespace MFiles.Extensibility.Framework.Applications
{
    using MFiles.Extensibility.Applications;

    /// <summary>A vault application that the server starts.</summary>
    public abstract class VaultApplication
    {
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public ExternalObjectTypeConfigurationManager ConfigurationManager { get; set; }

        public CancellationToken StopToken => stop.Token;

        public virtual IEnumerable<IService> Services => Enumerable.Empty<IService>();

        protected abstract void CreateServices(IOperationContext operationContext);

        /// <summary>Called by the server when the vault starts the application; returns its status.</summary>
        public virtual string Start(IOperationContext operationContext)
        {
            CreateServices(operationContext);
            return "Started.";
        }
    }

    /// <summary>A vault application that starts only with a valid licence.</summary>
    public abstract class LicensedVaultApplication<TLicenseContent> : VaultApplication
        where TLicenseContent : LicenseContentBase
    {
        /// <summary>
        /// The stand-in holds no licence and can read none, so the check always refuses and the
        /// services are never created.
        /// </summary>
        public override string Start(IOperationContext operationContext)
        {
            return "The application is not licensed: no valid " + typeof(TLicenseContent).Name + " was found.";
        }
    }

    /// <summary>One configured instance with its status.</summary>
    public class ConfiguredInstanceData<TConfig>
    {
        public ConfiguredInstanceData(string instanceId, TConfig configuration, DomainStatusSummary statusSummary)
        {
            InstanceId = instanceId;
            Configuration = configuration;
            StatusSummary = statusSummary;
        }

        public string InstanceId { get; }
        public TConfig Configuration { get; }
        public DomainStatusSummary StatusSummary { get; }
    }
}
