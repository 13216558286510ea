// Stand-in for the document-management server's external-object-type SDK: configurations and
// their column mappings, the configuration manager, the service and connection bases, data items,
// authentication and the dashboard generator. Only what the connector calls is here, in the
// plainest working form; the real server is not rebuilt.
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using MFiles.Extensibility.Applications;
using MFiles.Extensibility.Authentication;
using MFiles.Extensibility.DataSources;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.Extensibility.ExternalRepositories;
using MFiles.Extensibility.Framework.Applications;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace MFiles.Extensibility.Authentication
{
    /// <summary>Credentials given for one object type, e.g. "username" and "password".</summary>
    public class AuthenticationData
    {
        public Dictionary<string, string> Data { get; } = new Dictionary<string, string>();
    }

    public class AuthenticationInfo
    {
        public AuthenticationInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class BasicAuthenticationInfo : AuthenticationInfo
    {
        public BasicAuthenticationInfo(string name) : base(name)
        {
        }
    }

    public class AuthenticationInfoCollection : List<AuthenticationInfo>
    {
    }
}

namespace MFiles.Extensibility.ExternalRepositories
{
    public enum AuthenticationReason { Configuration, Refresh }

    /// <summary>Where the host keeps the authentication data of each object type.</summary>
    public interface IAuthenticationDataStore
    {
        bool TryGetAuthenticationData(long objectTypeId, out AuthenticationData authenticationData);
        void SetAuthenticationData(long objectTypeId, AuthenticationData authenticationData);
    }

    public class AuthenticationDataStore : IAuthenticationDataStore
    {
        private readonly Dictionary<long, AuthenticationData> data = new Dictionary<long, AuthenticationData>();

        public bool TryGetAuthenticationData(long objectTypeId, out AuthenticationData authenticationData) =>
            data.TryGetValue(objectTypeId, out authenticationData);

        public void SetAuthenticationData(long objectTypeId, AuthenticationData authenticationData) =>
            data[objectTypeId] = authenticationData;
    }
}

namespace MFiles.Extensibility.ExternalObjectTypes
{
    public enum UserLevel { VaultUser, VaultAdmin, SystemAdmin }

    /// <summary>Column types, valued as the OLE DB type numbers that the mappings store.</summary>
    public enum ColumnType
    {
        MFDatatypeText = (int)OleDbType.VarWChar,
        WString = (int)OleDbType.WChar,
        Boolean = (int)OleDbType.Boolean,
        Double = (int)OleDbType.Double,
        Decimal = (int)OleDbType.Decimal,
        Numeric = (int)OleDbType.Numeric,
        Date = (int)OleDbType.Date,
    }

    public class ColumnDefinition
    {
        public string Name { get; set; }
        public int Ordinal { get; set; }
        public ColumnType Type { get; set; }
    }

    public class ColumnValue
    {
        public ColumnDefinition Definition { get; set; }
        public object Value { get; set; }
    }

    public abstract class DataItem
    {
        /// <summary>The values by column ordinal.</summary>
        public abstract IReadOnlyDictionary<int, object> Values { get; }
    }

    /// <summary>One column of a column mapping as the server reads it.</summary>
    public interface ColumnMapping
    {
        string SourceColumnName { get; }
        int SourceType { get; }
        MFIdentifier TargetProperty { get; }
        ColumnMappingType MappingType { get; }
        int Ordinal { get; }
        bool Insert { get; }
        bool Update { get; }
    }

    public enum ColumnMappingType { None, ObjectID, Property }

    public interface IExternalObjectTypeService : IService
    {
    }

    /// <summary>An open connection to the external source.</summary>
    public interface IExternalObjectTypeConnection : IDisposable
    {
        void PrepareForDataRetrieval();
        List<ColumnDefinition> GetAvailableColumns();
        void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc);
        IEnumerable<DataItem> GetItems();
        bool IsPartialResultSet();
        void CompletedDataRetrieval();
        bool CanGetOneItem();
        DataItem GetOneItem(int columnOrdinalExtID, string externalID);
        bool CanInsert();
        bool CanReturnIdOnInsert();
        bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns);
        string InsertItem(List<ColumnValue> values, string title);
        bool CanUpdate();
        bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns);
        void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues);
        bool CanDelete();
        bool ValidateDeleteStatement(ColumnDefinition extidColumn);
        void DeleteItem(ColumnValue extid);
        void Interrupt();
    }
}

namespace MFiles.Extensibility.Framework.ExternalObjectTypes
{
    [DataContract]
    public class ObjectTypeDeclaration
    {
        [DataMember(Name = "objectTypeId", EmitDefaultValue = false)]
        public long? ObjectTypeId { get; set; }
    }

    [DataContract]
    public class ExternalObjectTypeConfiguration
    {
        [DataMember(Name = "declaration")]
        public ObjectTypeDeclaration Declaration { get; set; } = new ObjectTypeDeclaration();

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "placeholderOnly", EmitDefaultValue = false)]
        public bool PlaceholderOnly { get; set; }

        public List<ColumnMappingData> ColumnMapping { get; set; } = new List<ColumnMappingData>();
    }

    /// <summary>A configuration with the application's own settings and mapping type.</summary>
    [DataContract]
    public class ExternalObjectTypeConfiguration<TCustom, TMapping> : ExternalObjectTypeConfiguration
        where TMapping : ColumnMappingData
    {
        [DataMember(Name = "customConfiguration")]
        public TCustom CustomConfiguration { get; set; }

        /// <summary>The mappings as the application's type; they are the ones in ColumnMapping.</summary>
        [DataMember(Name = "columnMapping")]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<TMapping> ColumnMappingEx
        {
            get => ColumnMapping?.Cast<TMapping>().ToList();
            set => ColumnMapping = value?.Cast<ColumnMappingData>().ToList();
        }
    }

    /// <summary>One column mapping of a configuration.</summary>
    [DataContract]
    public class ColumnMappingData : ColumnMapping
    {
        /// <summary>The property datatypes that each OLE DB source type may be mapped to.</summary>
        private static readonly Dictionary<OleDbType, PropertyDatatype[]> Datatypes = new Dictionary<OleDbType, PropertyDatatype[]>
        {
            { OleDbType.Boolean, new[] { PropertyDatatype.Boolean } },
            { OleDbType.Numeric, new[] { PropertyDatatype.Integer, PropertyDatatype.Floating } },
            { OleDbType.Integer, new[] { PropertyDatatype.Integer, PropertyDatatype.Floating } },
            { OleDbType.Double, new[] { PropertyDatatype.Floating } },
            { OleDbType.Decimal, new[] { PropertyDatatype.Floating } },
            { OleDbType.Date, new[] { PropertyDatatype.Date, PropertyDatatype.Timestamp } },
            { OleDbType.DBTime, new[] { PropertyDatatype.Time } },
            { OleDbType.WChar, new[] { PropertyDatatype.Text, PropertyDatatype.MultiLineText } },
            { OleDbType.VarWChar, new[] { PropertyDatatype.Text, PropertyDatatype.MultiLineText } },
        };

        public ColumnMappingData()
        {
        }

        public ColumnMappingData(bool realObjectType)
        {
        }

        public ColumnMappingData(ColumnMapping columnMapping)
        {
            CopyFrom(columnMapping);
        }

        [DataMember(Name = "sourceColumnName", Order = 1)]
        public string SourceColumnName { get; set; }

        [DataMember(Name = "sourceType", Order = 2)]
        public virtual int SourceType { get; set; }

        [DataMember(Name = "objectTypeMappingType", Order = 3)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ColumnMappingType MappingType { get; set; }

        [DataMember(Name = "targetProperty", EmitDefaultValue = false, Order = 4)]
        public virtual MFIdentifier TargetProperty { get; set; }

        [DataMember(Name = "ordinal")]
        public int Ordinal { get; set; }

        [DataMember(Name = "insert")]
        public bool Insert { get; set; }

        [DataMember(Name = "update")]
        public bool Update { get; set; }

        /// <summary>The property datatypes the source type can be mapped to; text for others.</summary>
        public IEnumerable<int> TargetPropertyDatatypes =>
            (Datatypes.TryGetValue((OleDbType)SourceType, out var types) ? types : new[] { PropertyDatatype.Text }).Select(t => (int)t);

        public void CopyFrom(ColumnMapping columnMapping)
        {
            SourceColumnName = columnMapping.SourceColumnName;
            SourceType = columnMapping.SourceType;
            MappingType = columnMapping.MappingType;
            TargetProperty = columnMapping.TargetProperty;
            Ordinal = columnMapping.Ordinal;
            Insert = columnMapping.Insert;
            Update = columnMapping.Update;
        }
    }

    /// <summary>The datatypes of the vault's properties.</summary>
    public enum PropertyDatatype { Text = 1, MultiLineText, Integer, Floating, Date, Time, Timestamp, Boolean }

    /// <summary>Keeps the configuration of each instance by its instance ID.</summary>
    public class ExternalObjectTypeConfigurationManager
    {
        private readonly Dictionary<string, ExternalObjectTypeConfiguration> configurations = new Dictionary<string, ExternalObjectTypeConfiguration>();

        /// <summary>
        /// The vault application argument is ignored in this stub, and configurations live only in
        /// the in-memory dictionary until the process ends, whereas the real manager reads and
        /// saves instance configurations in the vault.
        /// </summary>
        public ExternalObjectTypeConfigurationManager(VaultApplication vaultApplication)
        {
        }

        public IEnumerable<string> GetAvailableConfigurations(IOperationContext context, IExternalObjectTypeService service) =>
            configurations.Keys.ToList();

        public ExternalObjectTypeConfiguration GetConfiguration(string instanceId) =>
            configurations.TryGetValue(instanceId, out var configuration) ? configuration : null;

        public void SetConfiguration(string instanceId, ExternalObjectTypeConfiguration configuration) =>
            configurations[instanceId] = configuration;
    }

    /// <summary>The base of a connection that the service opens for one configuration.</summary>
    public abstract class ExternalObjectTypeConnectionBase : IExternalObjectTypeConnection
    {
        protected ExternalObjectTypeConnectionBase(ExternalObjectTypeConfiguration config, CancellationToken stopToken)
        {
            PlaceholderOnly = config?.PlaceholderOnly ?? false;
        }

        public bool PlaceholderOnly { get; }

        public abstract void CloseConnectionImpl();
        public abstract void PrepareForDataRetrieval();
        public abstract List<ColumnDefinition> GetAvailableColumns();
        public abstract void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc);
        public abstract IEnumerable<DataItem> GetItems();
        public abstract bool IsPartialResultSet();
        public abstract void CompletedDataRetrieval();
        public abstract bool CanGetOneItem();
        public abstract DataItem GetOneItem(int columnOrdinalExtID, string externalID);
        public abstract bool CanInsert();
        public abstract bool CanReturnIdOnInsert();
        public abstract bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns);
        public abstract string InsertItem(List<ColumnValue> values, string title);
        public abstract bool CanUpdate();
        public abstract bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns);
        public abstract void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues);
        public abstract bool CanDelete();
        public abstract bool ValidateDeleteStatement(ColumnDefinition extidColumn);
        public abstract void DeleteItem(ColumnValue extid);

        public virtual void Interrupt()
        {
        }

        public void Dispose()
        {
            CloseConnectionImpl();
        }
    }

    /// <summary>A data item that holds its values by column ordinal.</summary>
    public class DataItemSimple : DataItem
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public override IReadOnlyDictionary<int, object> Values => values;

        public void Add(int ordinal, object value) => values[ordinal] = value;
    }

    /// <summary>The base of an external object type service whose connections may need authentication.</summary>
    public abstract class ExternalObjectTypeServiceWithAuthentication<TConfig> : IExternalObjectTypeService
        where TConfig : ExternalObjectTypeConfiguration
    {
        protected ExternalObjectTypeServiceWithAuthentication(IOperationContext operationContext, VaultApplication vaultApplication)
        {
            VaultApplication = vaultApplication;
            ConfigurationManager = vaultApplication.ConfigurationManager;
        }

        public VaultApplication VaultApplication { get; }
        public ExternalObjectTypeConfigurationManager ConfigurationManager { get; }

        /// <summary>The host's store of authentication data, by object type ID.</summary>
        public IAuthenticationDataStore AuthenticationDataStore { get; } = new AuthenticationDataStore();

        public abstract string Name { get; }
        public abstract Guid Guid { get; }
        public virtual UserLevel SetupUserLevel => UserLevel.VaultAdmin;

        public virtual ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities() =>
            ConfigurationDomain.Capabilities.Configuration | ConfigurationDomain.Capabilities.Dashboard;

        public virtual IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig config) =>
            Enumerable.Empty<ValidationFinding>();

        public abstract IExternalObjectTypeConnection OpenConnection(TConfig config, CancellationToken stopToken, AuthenticationData authenticationData = null);

        public virtual AuthenticationInfoCollection GetSupportedAuthentications(TConfig config, string instanceId, AuthenticationReason reason) =>
            new AuthenticationInfoCollection();

        public abstract string GetDashboardContent(IOperationContext operationContext, string instanceId);

        public ConfiguredInstanceData<TConfig> GetConfiguredInstanceData(IOperationContext operationContext, string instanceId)
        {
            var config = (TConfig)ConfigurationManager.GetConfiguration(instanceId);
            var status = new DomainStatusSummary { Status = config != null && config.Enabled ? DomainStatus.Enabled : DomainStatus.Disabled };
            return new ConfiguredInstanceData<TConfig>(instanceId, config, status);
        }

        protected virtual void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            ConfigurationManager.SetConfiguration(instanceId, configuration);
        }

        protected virtual void UpgradeConfigFromObjectType(ObjTypeAdmin objTypeAdmin, ref TConfig config)
        {
        }

        /// <summary>Returns true when the mappings were changed; the base leaves them as they are.</summary>
        protected virtual bool UpdateColumnMapping(ref TConfig config) => false;

        protected virtual IEnumerable<int> GetPropertyDatatypes(IOperationContext operationContext, TConfig config, ref JArray arguments) => null;

        protected bool TryGetAuthenticationData(long objectTypeId, out AuthenticationData authenticationData) =>
            AuthenticationDataStore.TryGetAuthenticationData(objectTypeId, out authenticationData);

        protected bool TryGetAuthenticationDataStore(long objectTypeId, ref IAuthenticationDataStore authenticationDataStore)
        {
            authenticationDataStore = AuthenticationDataStore;
            return true;
        }

        // The entry points through which the server reaches the members above.

        /// <summary>The server saves a configuration.</summary>
        public bool SaveConfiguration(ref TConfig config) => UpdateColumnMapping(ref config);

        /// <summary>An administrator replaced the configuration of an instance.</summary>
        public void ChangeConfiguration(IOperationContext operationContext, string instanceId, TConfig configuration) =>
            OnConfigurationChange(operationContext, instanceId, configuration);

        /// <summary>The server upgrades a legacy object type to this service.</summary>
        public void UpgradeFromObjectType(ObjTypeAdmin objTypeAdmin, ref TConfig config) =>
            UpgradeConfigFromObjectType(objTypeAdmin, ref config);

        /// <summary>The editor asks for the live datatypes of a mapping.</summary>
        public IEnumerable<int> GetLiveDatatypes(IOperationContext operationContext, TConfig config, ref JArray arguments) =>
            GetPropertyDatatypes(operationContext, config, ref arguments);
    }

    /// <summary>Builds the status dashboards of the instances of a service.</summary>
    public class ExternalObjectTypeDashboardGenerator<TConfig>
    {
        public ExternalObjectTypeDashboardGenerator(IExternalObjectTypeService service)
        {
            Service = service;
        }

        public IExternalObjectTypeService Service { get; }

        public StatusDashboard CreateInstanceDashboard(ConfiguredInstanceData<TConfig> instanceData)
        {
            var dashboard = new StatusDashboard();
            dashboard.Contents.Add(CreateStatusPanel(instanceData));
            return dashboard;
        }

        public StatusDashboard CreateSummaryDashboard(IEnumerable<ConfiguredInstanceData<TConfig>> instanceData)
        {
            var dashboard = new StatusDashboard();
            dashboard.Contents.Add(new DashboardCustomContent("<h2>" + WebUtility.HtmlEncode(Service.Name) + "</h2>"));
            foreach (var instance in instanceData)
                dashboard.Contents.Add(CreateStatusPanel(instance));
            return dashboard;
        }

        private static DashboardPanel CreateStatusPanel(ConfiguredInstanceData<TConfig> instanceData) => new DashboardPanel
        {
            Title = instanceData.InstanceId,
            InnerContent = new DashboardCustomContent("<p>Status: " + instanceData.StatusSummary?.Status + "</p>")
        };
    }
}
