/*
 * Drives the external object type service and its data source connection through TestHost, which
 * supplies the service, an operation context, default column mappings plus any passed to Map, and
 * stored account and contact records. Tests change host.Config or host.Connection first, then call
 * a service method, open a connection, refresh or read host.Record, because the assertions only
 * hold for the settings in place when that call runs. Reads follow PrepareForDataRetrieval, then
 * GetAvailableColumns, then item calls. The service keeps a connection state across opens, which
 * ChangeConfiguration and later successful opens update and the dashboard reports.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using CyviRel.EOT.Dynamics;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.Applications;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.Extensibility.ExternalRepositories;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFiles.VAF.Configuration;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;
using static Tests.TestHost;
using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;

namespace Tests
{
    /// <summary>One short test a job of shared/jobs.md, through DataSource as the host drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Fetch query over account with a link-entity join to contact through primarycontactid.
        /// The joined fullname attribute surfaces as the aliased column contact1.fullname, which J3
        /// and the file-based fetch test in RuleTests both expect.
        /// </summary>
        internal const string FetchXml = "<fetch><entity name='account'><attribute name='accountid'/><attribute name='name'/>" +
            "<link-entity name='contact' from='contactid' to='primarycontactid'><attribute name='fullname'/></link-entity></entity></fetch>";

        [Fact]
        public void J1_LicensedStartRefusesAndCreatesNoService()
        {
            // A bare Application with no license: Start returns a message containing "not
            // licensed" instead of throwing, and Services holds exactly one entry, which is null,
            // so no service object was built.
            var application = new Application();
            Assert.Contains("not licensed", application.Start(new OperationContext()));
            Assert.Null(Assert.Single(application.Services));
        }

        [Fact]
        public void J2_ValidationFindsEmptyConnectionOAuthWithoutClientIdAndEmptyEnteredXml()
        {
            using (var host = new TestHost())
            {
                // With the host's default configuration, a null Connection yields exactly one
                // finding, a Warning named "Connection String"; ConfigurationTests shows the same
                // finding becomes an Error when disabled or without mappings.
                host.Config.CustomConfiguration.Connection = null;
                var finding = Assert.Single(host.Service.RunCustomValidation(host.Context, InstanceId, host.Config));
                Assert.Equal(ValidationFindingType.Warning, finding.Type);
                Assert.Equal("Connection String", finding.Name);

                // Disabled here, yet the empty entered XML with ProviderType FromConfiguration
                // stays a Warning, while the OAuth connection without a ClientId is an Error. The
                // findings are compared in that order, each rendered as Type plus a space plus
                // Name.
                host.Config.Enabled = false;
                host.Config.CustomConfiguration.Connection = new ConnectionSettings { AuthType = AuthenticationType.OAuth };
                host.Config.CustomConfiguration.ProviderType = FetchXmlProviderType.FromConfiguration;
                var findings = host.Service.RunCustomValidation(host.Context, InstanceId, host.Config).ToList();
                Assert.Equal(new[] { "Error OAuth authentication", "Warning No value in \"XML text value for Column Selection\"" }, findings.Select(f => f.Type + " " + f.Name));
            }
        }

        [Fact]
        public void J3_SaveTakesColumnTypesFromMetadataAlsoForLinkEntityColumns()
        {
            // Map adds mappings on top of the host's defaults, which already include accountid and
            // numberofemployees; here donotemail and the aliased link-entity column
            // contact1.fullname.
            using (var host = new TestHost(Map("donotemail", 2), Map("contact1.fullname", 4)))
            {
                host.Config.CustomConfiguration.ProviderType = FetchXmlProviderType.FromConfiguration;
                host.Config.CustomConfiguration.XmlField = FetchXml;
                var config = host.Config;
                // SaveConfiguration takes config by ref and fills DynamicsAttributeType and
                // SourceType from entity metadata. The link-entity column is resolved through the
                // join, so contact1.fullname gets String like a plain account attribute.
                host.Service.SaveConfiguration(ref config);

                var mappings = config.ColumnMappingEx.ToDictionary(m => m.SourceColumnName);
                // Expected pairs: Uniqueidentifier and String map to WChar, Boolean to Boolean,
                // Integer to Numeric.
                Assert.Equal(("Uniqueidentifier", (int)OleDbType.WChar), (mappings["accountid"].DynamicsAttributeType, mappings["accountid"].SourceType));
                Assert.Equal(("Boolean", (int)OleDbType.Boolean), (mappings["donotemail"].DynamicsAttributeType, mappings["donotemail"].SourceType));
                Assert.Equal(("Integer", (int)OleDbType.Numeric), (mappings["numberofemployees"].DynamicsAttributeType, mappings["numberofemployees"].SourceType));
                Assert.Equal(("String", (int)OleDbType.WChar), (mappings["contact1.fullname"].DynamicsAttributeType, mappings["contact1.fullname"].SourceType));
            }
        }

        [Fact]
        public void J4_DatatypesFollowStoredSettingsOrTheChosenConversion()
        {
            // Stored as Boolean with BoolToString. Given only the target and the column name,
            // GetLiveDatatypes appends three option slots to the ref array, the first holding the
            // stored BoolToString and the other two empty.
            var mapping = Map("donotemail", 2);
            mapping.DynamicsAttributeType = "Boolean";
            mapping.SourceType = (int)OleDbType.Boolean;
            mapping.BooleanValueConversionFunction = BooleanValueConversionMethod.BoolToString;
            using (var host = new TestHost(mapping))
            {
                var arguments = new JArray("target", "donotemail");
                var datatypes = host.Service.GetLiveDatatypes(host.Context, host.Config, ref arguments);
                Assert.Equal(new[] { "target", "donotemail", "BoolToString", "", "" }, arguments.Select(a => (string)a));
                // BoolToString produces text, so the allowed property datatypes are Text and
                // MultiLineText.
                Assert.Equal(new[] { (int)PropertyDatatype.Text, (int)PropertyDatatype.MultiLineText }, datatypes);

                // Options passed in the arguments win over the stored ones: BoolToInt yields
                // Integer and Floating although the mapping still says BoolToString.
                arguments = new JArray("target", "donotemail", "BoolToInt", "", "");
                datatypes = host.Service.GetLiveDatatypes(host.Context, host.Config, ref arguments);
                Assert.Equal(new[] { (int)PropertyDatatype.Integer, (int)PropertyDatatype.Floating }, datatypes);
            }
        }

        [Fact]
        public void J5_ConnectsWithClientSecretOrStoredOAuthCredentials()
        {
            using (var host = new TestHost())
            {
                // The default connection carries a client secret and opens directly; the empty
                // using block only opens and disposes.
                using (host.Open()) { }

                // On the live OAuth connection the service offers one authentication, named
                // BasicAuthentication, for a refresh, and Open fails with "isn't authenticated"
                // until host.Login stores credentials.
                host.Connection.AuthType = AuthenticationType.OAuth;
                Assert.Equal("BasicAuthentication", Assert.Single(host.Service.GetSupportedAuthentications(host.Config, InstanceId, AuthenticationReason.Refresh)).Name);
                Assert.Contains("isn't authenticated", Assert.ThrowsAny<Exception>(() => host.Open()).Message);
                host.Login("user", "pass");
                using (host.Open()) { }
            }
        }

        [Fact]
        public void J6_NewClientSecretClearsTheExpiredState()
        {
            using (var host = new TestHost())
            {
                // A client id and secret pair that the host organization rejects, with the failure
                // message carrying the AADSTS7000222 text.
                host.Config.CustomConfiguration.Connection = new ConnectionSettings { Url = host.OrganizationPath, ClientId = "old", ClientSecret = "old-secret", AuthType = AuthenticationType.ClientSecret };
                Assert.Contains("AADSTS7000222", Assert.ThrowsAny<Exception>(() => host.Open()).Message);

                // A new pair alone is not enough; ChangeConfiguration has to run so the recorded
                // failure is dropped before Open succeeds. ConnectionStateTests shows the state
                // otherwise persists, even for the same pair re-applied.
                host.Config.CustomConfiguration.Connection = new ConnectionSettings { Url = host.OrganizationPath, ClientId = "app", ClientSecret = "secret", AuthType = AuthenticationType.ClientSecret };
                host.Service.ChangeConfiguration(host.Context, InstanceId, host.Config);
                using (host.Open()) { }
            }
        }

        [Fact]
        public void J7_DashboardShowsTheRecordedStateWithItsFailure()
        {
            using (var host = new TestHost())
            {
                // A failed Open records an Error state. The instance dashboard shows it with the
                // AADSTS7000215 text, and the dashboard for an empty instance id reports the error
                // as well.
                host.Connection.ClientSecret = "wrong";
                Assert.ThrowsAny<Exception>(() => host.Open());
                var instance = host.Service.GetDashboardContent(host.Context, InstanceId);
                Assert.Contains("Status: Error", instance);
                Assert.Contains("AADSTS7000215", instance);
                Assert.Contains("Status: Error", host.Service.GetDashboardContent(host.Context, ""));

                // A later successful Open replaces the recorded Error with Enabled.
                host.Connection.ClientSecret = "secret";
                using (host.Open()) { }
                Assert.Contains("Status: Enabled", host.Service.GetDashboardContent(host.Context, InstanceId));

                // The url containing markup fails, and the dashboard embeds it HTML-encoded: the
                // angle brackets and the closing apostrophe appear as &lt;, &gt; and &#39; rather
                // than as live markup.
                host.Connection.Url = host.OrganizationPath + "<b>";
                Assert.ThrowsAny<Exception>(() => host.Open());
                Assert.Contains(host.OrganizationPath + "&lt;b&gt;&#39;.</p>", host.Service.GetDashboardContent(host.Context, InstanceId));
            }
        }

        [Fact]
        public void J8_UpgradeMovesLegacyStatementsIntoTheConfiguration()
        {
            // Mappings for columns named in the legacy statements; name and numberofemployees come
            // from the host defaults.
            using (var host = new TestHost(Map("donotemail", 2), Map("lastonholdtime", 4), Map("primarycontactid", 8), Map("new_regions", 12)))
            {
                // The legacy fetchxml part names this file. The assertion on custom.FetchXml below
                // expects the upgrade to keep the path itself, not the file's text.
                File.WriteAllText(Path.Combine(host.Folder, "query.xml"), FetchXml);
                var config = host.Config;
                // Starting from a null CustomConfiguration shows that the upgrade builds the
                // structured configuration itself.
                config.CustomConfiguration = null;
                // The legacy strings are semicolon-separated key=value parts. Bracketed column
                // parameters become options: booltostring(Yes/No) gives lower-cased texts and utc
                // the UTC date option. The filter part becomes a filter on the numberofemployees
                // mapping, references sets ReferencedEntityType, ignoreconflicts flags columns,
                // and defaultstates gives state/status pairs.
                host.Service.UpgradeFromObjectType(new ObjTypeAdmin
                {
                    ConnectionString = "AuthType=ClientSecret;Url=" + host.OrganizationPath + ";ClientId=app;ClientSecret=secret;PageSize=50",
                    SelectStatement = "type=account;columns=accountid,name,donotemail[convert:booltostring(Yes/No)],lastonholdtime[utc],new_regions[convert:multioptionsettostring];fetchxml=" + host.Folder + "/query.xml;filter=numberofemployees > 10",
                    UpdateStatement = "references=primarycontactid=contact;ignoreconflicts=name;defaultstates=0/1,1/2"
                }, ref config);

                var custom = config.CustomConfiguration;
                var mappings = config.ColumnMappingEx.ToDictionary(m => m.SourceColumnName);
                Assert.Equal((AuthenticationType.ClientSecret, "app", "secret", 50), (custom.Connection.AuthType, custom.Connection.ClientId, custom.Connection.ClientSecret, custom.Connection.PageSize));
                Assert.Equal(("account", host.Folder + "/query.xml"), (custom.EntityName, custom.FetchXml));
                // ColumnsToFetch keeps the statement's column order with the bracketed parameters
                // stripped.
                Assert.Equal(new[] { "accountid", "name", "donotemail", "lastonholdtime", "new_regions" }, custom.ColumnsToFetch);
                Assert.Equal((BooleanValueConversionMethod.BoolToString, "yes", "no"), (mappings["donotemail"].BooleanValueConversionFunction, mappings["donotemail"].TrueStringValue, mappings["donotemail"].FalseStringValue));
                Assert.Equal(DateAndTimeValueOption.UTC, mappings["lastonholdtime"].DateAndTimeValueHandlingOption);
                Assert.Equal(MultiOptionSetValueConversionMethod.MultiOptionSetToString, mappings["new_regions"].MultiOptionSetValueConversionFunction);
                // "numberofemployees > 10" splits into the GreaterThan operator and the text "10".
                Assert.Equal((AttributeValueFilterOperator.GreaterThan, "10"), (mappings["numberofemployees"].Filter.Operator, mappings["numberofemployees"].Filter.ValueToCompareTo));
                Assert.Equal("contact", mappings["primarycontactid"].ReferencedEntityType);
                Assert.True(mappings["name"].IgnoreOnUpdateConflict);
                Assert.Equal(new[] { (0, 1), (1, 2) }, custom.DefaultStates.Select(s => (s.State, s.Status)));
            }
        }

        [Fact]
        public void J9_AvailableColumnsComeFromTheColumnsToFetch()
        {
            using (var host = new TestHost())
            {
                // ColumnsToFetch limits the available columns. exchangerate is requested but
                // absent from the result, the other three come back as accountid, name,
                // new_regions whatever the requested order, and ordinals start at 1.
                host.Config.CustomConfiguration.ColumnsToFetch.AddRange(new[] { "new_regions", "name", "exchangerate", "accountid" });
                using (var connection = host.Open())
                {
                    connection.PrepareForDataRetrieval();
                    var columns = connection.GetAvailableColumns();
                    Assert.Equal(new[] { "accountid", "name", "new_regions" }, columns.Select(c => c.Name));
                    Assert.Equal(new[] { 1, 2, 3 }, columns.Select(c => c.Ordinal));
                }
            }
        }

        [Fact]
        public void J10_RefreshReturnsTheFilteredRowsChangedInTheRange()
        {
            using (var host = new TestHost())
            {
                ((ColumnMappingData)host.Config.ColumnMapping[2]).Filter = new AttributeValueFilter { Operator = AttributeValueFilterOperator.GreaterThan, ValueToCompareTo = "10" };
                // Refresh rows are indexed by ordinal, with the account name at 6 in the default
                // mapping. The GreaterThan 10 filter set above drops one of the three accounts.
                Assert.Equal(new[] { "Contoso", "Northwind" }, host.Refresh().Select(r => r[6]));
                // Passing a start timestamp further limits the filtered rows to those changed
                // after it, leaving one.
                Assert.Equal(new[] { "Northwind" }, host.Refresh(new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc)).Select(r => r[6]));
            }
        }

        [Fact]
        public void J11_OneItemIsReadByItsExternalId()
        {
            using (var host = new TestHost())
            using (var connection = host.Open())
            {
                connection.PrepareForDataRetrieval();
                connection.GetAvailableColumns();
                // GetOneItem takes the id column's ordinal (1) and the external id, and Values[1]
                // echoes that id. An id that matches no record gives null rather than an
                // exception.
                Assert.Equal(Contoso, connection.GetOneItem(1, Contoso).Values[1]);
                Assert.Null(connection.GetOneItem(1, Guid.NewGuid().ToString()));
            }
        }

        [Fact]
        public void J12_InsertCreatesTheRecordWithItsState()
        {
            // A lookup mapping needs ReferencedEntityType to build the entity reference;
            // TypeMappingTests shows the lookup conversion throws ArgumentNullException without
            // it.
            var lookup = Map("primarycontactid", 8);
            lookup.ReferencedEntityType = "contact";
            using (var host = new TestHost(lookup, Map("statecode", 10)))
            using (var connection = host.Open())
            {
                // Value builds a ColumnValue together with its Definition; values arrive as text
                // and are converted by column type, so "30" is stored as the integer 30.
                var values = new[] { Value("name", "Litware"), Value("numberofemployees", "30"), Value("primarycontactid", Ada), Value("statecode", "1") }.ToList();
                Assert.True(connection.CanInsert());
                Assert.True(connection.ValidateInsertStatement(values.Select(v => v.Definition).ToList()));
                var record = host.Record(connection.InsertItem(values, "Litware"));
                // InsertItem returns the new record's id, which host.Record reads back. Inserting
                // statecode 1 without a status still yields statuscode 2, and the lookup is stored
                // as a reference with logicalName contact and the given id.
                Assert.Equal(("Litware", 30, 1, 2), ((string)record["name"], (int)record["numberofemployees"], (int)record["statecode"], (int)record["statuscode"]));
                Assert.Equal(("contact", Ada), ((string)record["primarycontactid"]["logicalName"], (string)record["primarycontactid"]["id"]));
            }
        }

        [Fact]
        public void J13_UpdateWritesChangedValuesAndRefusesConflicts()
        {
            using (var host = new TestHost())
            using (var connection = host.Open())
            {
                var values = new[] { Value("numberofemployees", "50") }.ToList();
                Assert.True(connection.CanUpdate());
                Assert.True(connection.ValidateUpdateStatement(values.Select(v => v.Definition).ToList()));
                // UpdateItem gets the new values and the values the caller last saw; 45 matches
                // the stored count, so 50 is written.
                connection.UpdateItem(Northwind, values, new[] { Value("numberofemployees", "45") }.ToList());
                Assert.Equal(50, (int)host.Record(Northwind)["numberofemployees"]);

                // The stored count is now 50, but the caller still passes 45 as previous, so the
                // update is refused with the conflict message and the record keeps 50.
                var conflict = Assert.ThrowsAny<Exception>(() => connection.UpdateItem(Northwind, new[] { Value("numberofemployees", "60") }.ToList(), new[] { Value("numberofemployees", "45") }.ToList()));
                Assert.Equal("Update conflict. Your recent changes weren't saved because someone else modified this entry while you were editing.", conflict.Message);
                Assert.Equal(50, (int)host.Record(Northwind)["numberofemployees"]);
            }
        }

        [Fact]
        public void J14_DeleteRemovesTheRecordWhenAllowed()
        {
            using (var host = new TestHost())
            {
                // Set before opening. With AllowDelete, CanDelete is true and the primary key
                // accountid is accepted as the delete column; WriteTests covers the refusals.
                host.Config.CustomConfiguration.AllowDelete = true;
                using (var connection = host.Open())
                {
                    var id = Value("accountid", Fabrikam);
                    Assert.True(connection.CanDelete());
                    Assert.True(connection.ValidateDeleteStatement(id.Definition));
                    connection.DeleteItem(id);
                    Assert.Null(host.Record(Fabrikam));
                }
            }
        }

        [Fact]
        public void J15_TraceRenderersWriteEntitiesConflictsAndMethodCalls()
        {
            // Loads the plugin assembly's layout renderers into NLog: methodcall with its return
            // and name parameters, entity with property id, and conflict. Every Trace line goes to
            // an in-memory target, and throwExceptions makes a broken renderer fail the test
            // instead of silently writing nothing.
            LogManager.Configuration = XmlLoggingConfiguration.CreateFromXmlString(
                "<nlog throwExceptions='true'><extensions><add assemblyFile='MFiles.EOT.Dynamics.dll' /></extensions>" +
                "<targets><target name='memory' type='Memory' layout='${level}|${methodcall:parameter=return}|${methodcall:parameter=name}|${entity:property=id}${conflict}' /></targets>" +
                "<rules><logger name='*' minlevel='Trace' writeTo='memory' /></rules></nlog>");
            var memory = (MemoryTarget)LogManager.Configuration.FindTargetByName("memory");
            // Resetting LogManager.Configuration in finally keeps this logging out of other tests,
            // even when an assertion inside fails.
            try
            {
                using (var host = new TestHost())
                {
                    // A refresh logs the retrieved entities, and the update with a stale previous
                    // name raises a conflict for the conflict renderer to write.
                    host.Refresh();
                    using (var connection = host.Open())
                        Assert.ThrowsAny<Exception>(() => connection.UpdateItem(Northwind, new[] { Value("name", "N") }.ToList(), new[] { Value("name", "Old") }.ToList()));
                }
            }
            finally
            {
                LogManager.Configuration = null;
            }
            // Expected lines: an entity line carrying only the Northwind id, a method line naming
            // GetAvailableColumns, and a conflict line pairing the caller's previous 'Old' with
            // the stored 'Northwind'.
            Assert.All(memory.Logs, line => Assert.StartsWith("Trace|", line));
            Assert.Contains("Trace|||" + Northwind, memory.Logs);
            Assert.Contains("Trace||GetAvailableColumns|", memory.Logs);
            Assert.Contains(memory.Logs, line => line.Contains("property -  key:'name', value:'Old'") && line.Contains("Dynamics property - key:'name', value:'Northwind'"));
        }

        [Fact]
        public void J16_TimeZoneOptionsListTheLocalZoneFirst()
        {
            // GetOptions ignores its argument here (null). It lists TimeZoneInfo.Local first, then
            // the full GetSystemTimeZones list in its own order.
            var options = new TimeZoneAttribute().GetOptions(null).ToList();
            Assert.Equal(TimeZoneInfo.Local.Id, options[0].Value);
            Assert.Equal(TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id), options.Skip(1).Select(o => o.Value));
        }
    }
}
