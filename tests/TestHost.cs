/*
 * Sets up an M-Files external object type host for tests around a DataSource that reads a
 * Dynamics-style organization file in a temporary folder. The constructor writes the organization
 * JSON and builds the configuration for object type 101. It then registers that object type in the
 * context's vault and stores the configuration under instance "101" before creating the
 * DataSource. The helpers open connections, store user credentials, run a refresh, and re-read
 * account records from the file. Dispose removes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyviRel.EOT.Dynamics;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.Applications;
using MFiles.Extensibility.Authentication;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;
using Config = MFiles.Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<CyviRel.EOT.Dynamics.ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>;

namespace Tests
{
    /// <summary>
    /// Does the host's part as the example does: an organization file in a temporary folder, an
    /// Application and the DataSource created as Application.CreateServices creates it.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// These are the primary ids of the account and contact records in OrganizationJson. Ada is
        /// the contact that Contoso's primarycontactid points to.
        /// </summary>
        public const string Contoso = "a0000000-0000-4000-8000-000000000001";
        public const string Fabrikam = "a0000000-0000-4000-8000-000000000002";
        public const string Northwind = "a0000000-0000-4000-8000-000000000003";
        public const string Ada = "c0000000-0000-4000-8000-000000000001";
        public const string InstanceId = "101";

        /// <summary>
        /// Names are unquoted and strings use single quotes, a relaxed syntax that JObject.Parse in
        /// Record accepts. The account entity marks exchangerate as not valid for read and
        /// modifiedon as not valid for update. Fabrikam has no revenue and no primarycontactid, so
        /// it covers records with missing fields.
        /// </summary>
        private const string OrganizationJson = @"{
  applications: [ { appId: 'app', secret: 'secret' }, { appId: 'old', secret: 'old-secret', expired: true } ],
  users: [ { username: 'user', password: 'pass' } ],
  entities: [ {
    logicalName: 'account', primaryIdAttribute: 'accountid',
    attributes: { accountid: 'Uniqueidentifier', name: 'String', numberofemployees: 'Integer', revenue: 'Money', donotemail: 'Boolean',
      industrycode: 'Picklist', statecode: 'State', statuscode: 'Status', primarycontactid: 'Lookup', lastonholdtime: 'DateTime',
      modifiedon: 'DateTime', exchangerate: 'Decimal', new_regions: 'Virtual' },
    notValidForRead: [ 'exchangerate' ], notValidForUpdate: [ 'modifiedon' ],
    records: [
      { accountid: 'a0000000-0000-4000-8000-000000000001', name: 'Contoso', numberofemployees: 120, revenue: 1500.5, donotemail: true, industrycode: 3,
        statecode: 0, statuscode: 1, primarycontactid: { logicalName: 'contact', id: 'c0000000-0000-4000-8000-000000000001' },
        lastonholdtime: '2024-03-01T09:30:00Z', modifiedon: '2024-01-10T08:00:00Z', new_regions: [ 1, 3 ] },
      { accountid: 'a0000000-0000-4000-8000-000000000002', name: 'Fabrikam', numberofemployees: 8, donotemail: false, statecode: 1, statuscode: 2,
        modifiedon: '2024-02-20T08:00:00Z' },
      { accountid: 'a0000000-0000-4000-8000-000000000003', name: 'Northwind', numberofemployees: 45, statecode: 0, statuscode: 1,
        primarycontactid: { logicalName: 'contact', id: 'c0000000-0000-4000-8000-000000000002' }, modifiedon: '2024-03-15T08:00:00Z' } ] }, {
    logicalName: 'contact', primaryIdAttribute: 'contactid',
    attributes: { contactid: 'Uniqueidentifier', fullname: 'String', modifiedon: 'DateTime' },
    records: [ { contactid: 'c0000000-0000-4000-8000-000000000001', fullname: 'Ada Lovelace' },
      { contactid: 'c0000000-0000-4000-8000-000000000002', fullname: 'Alan Turing' } ] } ] }";

        /// <summary>
        /// A new GUID in "N" form gives each host its own folder, so hosts that run at the same
        /// time do not share a file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "eot-" + Guid.NewGuid().ToString("N"));
        public readonly string OrganizationPath;
        public readonly Application Application = new Application();
        public readonly OperationContext Context = new OperationContext();
        public readonly DataSource Service;
        public Config Config;

        /// <summary>Mappings: accountid is the object ID; name and numberofemployees can be written.</summary>
        public TestHost(params ColumnMappingData[] extraMappings)
        {
            // The folder must exist before WriteAllText can create the file in it.
            Directory.CreateDirectory(Folder);
            OrganizationPath = Path.Combine(Folder, "organization.json");
            File.WriteAllText(OrganizationPath, OrganizationJson);
            // The Url is the local file path. ClientId and ClientSecret match the application
            // 'app', not the expired 'old'. Extra mappings go after the three fixed ones, and
            // ToList casts them to the base mapping type that ColumnMapping holds.
            Config = new Config
            {
                Enabled = true,
                Declaration = { ObjectTypeId = 101 },
                CustomConfiguration = new ConfigurationRoot
                {
                    EntityName = "account",
                    Connection = new ConnectionSettings { Url = OrganizationPath, ClientId = "app", ClientSecret = "secret", AuthType = AuthenticationType.ClientSecret }
                },
                ColumnMapping = new[] { Map("accountid", 1, ColumnMappingType.ObjectID), Map("name", 6), Map("numberofemployees", 7) }
                    .Concat(extraMappings).ToList<MFiles.Extensibility.Framework.ExternalObjectTypes.ColumnMappingData>()
            };
            // The ID matches Declaration.ObjectTypeId, so object type 101 is known to the vault
            // before DataSource is built.
            Context.TransactionVault.ObjectTypeOperations.ObjectTypes[101] = new ObjType { ID = 101 };
            // The configuration is stored before the DataSource is constructed.
            Application.ConfigurationManager.SetConfiguration(InstanceId, Config);
            Service = new DataSource(Context, Application);
        }

        /// <summary>
        /// Every mapping made here allows both insert and update. The mapping type defaults to
        /// Property.
        /// </summary>
        public static ColumnMappingData Map(string name, int ordinal, ColumnMappingType type = ColumnMappingType.Property) =>
            new ColumnMappingData { SourceColumnName = name, Ordinal = ordinal, MappingType = type, Insert = true, Update = true };

        public ConnectionSettings Connection => Config.CustomConfiguration.Connection;

        /// <summary>
        /// With no argument, null authentication data is passed through to OpenConnection.
        /// </summary>
        public IExternalObjectTypeConnection Open(AuthenticationData data = null) => Service.OpenConnection(Config, CancellationToken.None, data);

        public void Login(string user, string password)
        {
            var data = new AuthenticationData();
            data.Data["username"] = user;
            data.Data["password"] = password;
            // The credentials are keyed by object type id 101, not by the string InstanceId.
            Service.AuthenticationDataStore.SetAuthenticationData(101, data);
        }

        /// <summary>Refreshes as the host does: the rows' values by ordinal.</summary>
        public List<IReadOnlyDictionary<int, object>> Refresh(DateTime? from = null, DateTime? to = null)
        {
            using (var connection = Open())
            {
                connection.PrepareForDataRetrieval();
                connection.GetAvailableColumns();
                // Each HasValue flag tells the connection whether to use its bound, and
                // default(DateTime) only fills the unused slot. For example, Refresh(from: t)
                // passes true, t, false, default.
                connection.SetTimestampRangeToRetrieve(from.HasValue, from ?? default(DateTime), to.HasValue, to ?? default(DateTime));
                // ToList runs the lazy Select inside the using block, so all rows are read before
                // the connection is disposed.
                return connection.GetItems().Select(i => i.Values).ToList();
            }
        }

        /// <summary>
        /// Only the column name is set on the definition, which identifies the column in this
        /// value.
        /// </summary>
        public static ColumnValue Value(string name, object value) => new ColumnValue { Definition = new ColumnDefinition { Name = name }, Value = value };

        /// <summary>An account record as the organization file now holds it, or null.</summary>
        public JObject Record(string id) =>
            JObject.Parse(File.ReadAllText(OrganizationPath)).SelectTokens("entities[0].records[*]").Cast<JObject>().FirstOrDefault(r => (string)r["accountid"] == id);

        /// <summary>
        /// The recursive delete also removes the organization file, including any changes written
        /// to it during the test.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }
}
