/*
 * Checks the building blocks behind the job tests one at a time: filter text parsed into Dynamics
 * conditions, type mappings converting between column values and Dynamics SDK values,
 * configuration helpers for filter statements, SourceType, validation and legacy upgrade, the
 * recorded connection state, and data reads and writes. Tests that need entity metadata or records
 * go through TestHost, opening a connection and casting it to DataSourceConnection where
 * GetEntityInfo is needed. The pure tests build ColumnMappingData, RequestedColumn or a bare
 * Config directly, with Config aliasing the generic configuration type.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using CyviRel.EOT.Dynamics;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.VAF.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;
using static Tests.TestHost;
using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;
using AuthenticationType = CyviRel.EOT.Dynamics.Configuration.AuthenticationType;
using Config = MFiles.Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<CyviRel.EOT.Dynamics.ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>;

namespace Tests
{
    /// <summary>
    /// Parses filter text against account metadata from an opened connection, so attribute names
    /// are checked and literal values are typed by the attribute.
    /// </summary>
    public class FilterParserTests
    {
        [Theory]
        [InlineData("numberofemployees = 10", ConditionOperator.Equal)]
        [InlineData("numberofemployees == 10", ConditionOperator.Equal)]
        [InlineData("numberofemployees <> 10", ConditionOperator.NotEqual)]
        [InlineData("numberofemployees < 10", ConditionOperator.LessThan)]
        [InlineData("numberofemployees <= 10", ConditionOperator.LessEqual)]
        [InlineData("numberofemployees > 10", ConditionOperator.GreaterThan)]
        [InlineData("numberofemployees >= 10", ConditionOperator.GreaterEqual)]
        [InlineData("numberofemployees is null", ConditionOperator.Null)]
        [InlineData("numberofemployees is not null", ConditionOperator.NotNull)]
        public void OperatorsBecomeConditions(string filter, ConditionOperator expected)
        {
            using (var host = new TestHost())
            using (var connection = (DataSourceConnection)host.Open())
            {
                // Each operator spelling, including == as a synonym for =, gives one condition.
                // The literal 10 is typed as an int from numberofemployees metadata, and the null
                // tests carry no values.
                var condition = Assert.Single(FilterParser.ParseFilterExpression(filter, connection.GetEntityInfo("account")).Conditions);
                Assert.Equal(("numberofemployees", expected), (condition.AttributeName, condition.Operator));
                Assert.Equal(filter.EndsWith("null") ? new object[0] : new object[] { 10 }, condition.Values);
            }
        }

        [Fact]
        public void QuotedStringsAndAndChainsAreReadAndUnknownAttributesRefused()
        {
            using (var host = new TestHost())
            using (var connection = (DataSourceConnection)host.Open())
            {
                var entity = connection.GetEntityInfo("account");
                // Double-quoted strings allow backslash-escaped quotes, so the parsed text is Con
                // "toso" with the inner quotes kept. Conditions joined by and come back in order,
                // and 5 is typed as an int.
                var conditions = FilterParser.ParseFilterExpression("name = \"Con \\\"toso\\\"\" and numberofemployees > 5", entity).Conditions;
                Assert.Equal(new object[] { "Con \"toso\"", 5 }, conditions.Select(c => c.Values.Single()));
                // An attribute the entity doesn't have is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => FilterParser.ParseFilterExpression("nosuchcolumn = 1", entity));
            }
        }
    }

    /// <summary>
    /// Covers both directions of DynamicsTypeMapping: GetValue turns a Dynamics value into what the
    /// column shows, and GetCrmValue turns column text back into a Dynamics value.
    /// </summary>
    public class TypeMappingTests
    {
        /// <summary>
        /// The configure action sets conversion options on the mapping before the RequestedColumn
        /// is built from it; the source name is a fixed placeholder.
        /// </summary>
        private static RequestedColumn Column(Action<ColumnMappingData> configure)
        {
            var mapping = new ColumnMappingData { SourceColumnName = "x" };
            configure(mapping);
            return new RequestedColumn(mapping);
        }

        /// <summary>
        /// Picks the explicit mapping chosen by the column's ExplicitConversion, which follows from
        /// the options set on the mapping.
        /// </summary>
        private static DynamicsTypeMapping Explicit(RequestedColumn column) => DynamicsTypeExplicitMappings.GetMapping(column.ExplicitConversion);

        [Fact]
        public void BoolToIntMapsOnlyZeroAndOne()
        {
            var column = Column(m => m.BooleanValueConversionFunction = BooleanValueConversionMethod.BoolToInt);
            // BoolToInt: true and false give 1 and 0, and only "1" and "0" read back; "2" throws
            // InvalidCastException instead of meaning true.
            Assert.Equal((1, 0), (Explicit(column).GetValue(column, (bool?)true), Explicit(column).GetValue(column, (bool?)false)));
            Assert.Equal((true, false), (Explicit(column).GetCrmValue(column, null, "1"), Explicit(column).GetCrmValue(column, null, "0")));
            Assert.Throws<InvalidCastException>(() => Explicit(column).GetCrmValue(column, null, "2"));
        }

        [Fact]
        public void BoolToStringUsesTheConfiguredTexts()
        {
            // BoolToString reads back only the configured texts; "true" is neither "yes" nor "no",
            // so it throws.
            var column = Column(m => { m.BooleanValueConversionFunction = BooleanValueConversionMethod.BoolToString; m.TrueStringValue = "yes"; m.FalseStringValue = "no"; });
            Assert.Equal(("yes", "no"), (Explicit(column).GetValue(column, (bool?)true), Explicit(column).GetValue(column, (bool?)false)));
            Assert.Equal((true, false), (Explicit(column).GetCrmValue(column, null, "yes"), Explicit(column).GetCrmValue(column, null, "no")));
            Assert.Throws<InvalidCastException>(() => Explicit(column).GetCrmValue(column, null, "true"));
        }

        [Theory]
        [InlineData(MultiOptionSetValueConversionMethod.MultiOptionSetToString, "1; 3", new[] { 1, 3 })]
        [InlineData(MultiOptionSetValueConversionMethod.MultiOptionSetToStringSingle, "1", new[] { 1 })]
        public void MultiOptionSetsConvertToTextAndBack(MultiOptionSetValueConversionMethod method, string text, int[] options)
        {
            // Options 1 and 3 render as "1; 3" with the plain conversion and as "1" with Single,
            // which keeps only the first. Reading "1; 3" back gives both options or only 1
            // respectively, and either way a null value is dropped from inserts.
            var column = Column(m => m.MultiOptionSetValueConversionFunction = method);
            var crmValue = new OptionSetValueCollection(new[] { new OptionSetValue(1), new OptionSetValue(3) });
            Assert.Equal(text, Explicit(column).GetValue(column, crmValue));
            Assert.Equal(options, ((OptionSetValueCollection)Explicit(column).GetCrmValue(column, null, "1; 3")).Select(o => o.Value));
            Assert.True(column.DropPropertyFromInsertIfNull);
        }

        [Theory]
        [InlineData(DateAndTimeValueOption.TimeOnly, "2024-05-05T10:00:00", true)]
        [InlineData(DateAndTimeValueOption.TimeOnly, "2024-01-01T11:00:00", false)]
        [InlineData(DateAndTimeValueOption.DateOnly, "2024-01-01T23:00:00", true)]
        [InlineData(DateAndTimeValueOption.UTC, "2024-01-01T10:00:01", false)]
        public void DateOptionsLimitTheComparedPart(DateAndTimeValueOption option, string crm, bool equal)
        {
            // The column value is 10:00. TimeOnly compares only the time of day, so 10:00 on
            // another date is equal; DateOnly compares the date, so 23:00 the same day is equal;
            // UTC compares the full value, so one second off is unequal.
            var column = Column(m => m.DateAndTimeValueHandlingOption = option);
            var mfValue = new KeyValuePair<string, object>("x", new DateTime(2024, 1, 1, 10, 0, 0));
            Assert.Equal(equal, DynamicsTypeMappings.CompareCrmValues(mfValue, new KeyValuePair<string, object>("x", DateTime.Parse(crm)), column));
        }

        [Fact]
        public void DatesConvertToLocalTimeOrACustomZoneAndBack()
        {
            // Midnight UTC becomes ToLocalTime under Local. Asia/Tokyo is UTC+9, so the same
            // instant reads 09:00, and GetCrmValue turns 09:00 back into the midnight UTC instant.
            var mapping = DynamicsTypeMappings.GetMapping(Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime);
            var utc = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var local = Column(m => m.DateAndTimeValueHandlingOption = DateAndTimeValueOption.Local);
            Assert.Equal(utc.ToLocalTime(), mapping.GetValue(local, utc));
            var tokyo = Column(m => { m.DateAndTimeValueHandlingOption = DateAndTimeValueOption.UseCustomTimeZone; m.CustomTimeZone = "Asia/Tokyo"; });
            Assert.Equal(new DateTime(2024, 1, 1, 9, 0, 0), mapping.GetValue(tokyo, utc));
            Assert.Equal(utc, mapping.GetCrmValue(tokyo, null, new DateTime(2024, 1, 1, 9, 0, 0)));
        }

        [Fact]
        public void MoneyIsTextAndLookupsNeedTheReferencedEntityType()
        {
            // RequestedColumn.Null is a column without options. Money shows as text, so 12.5m
            // round-trips through "12.5".
            var none = RequestedColumn.Null;
            var money = DynamicsTypeMappings.GetMapping(Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money);
            Assert.Equal("12.5", money.GetValue(none, new Money(12.5m)));
            Assert.Equal(12.5m, ((Money)money.GetCrmValue(none, null, "12.5")).Value);

            // Lookups take the referenced entity type as the second GetCrmValue argument and parse
            // the id text into a Guid. A null type throws ArgumentNullException, which is why
            // lookup mappings set ReferencedEntityType.
            var lookup = DynamicsTypeMappings.GetMapping(Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup);
            var reference = (EntityReference)lookup.GetCrmValue(none, "contact", Ada);
            Assert.Equal(("contact", new Guid(Ada)), (reference.LogicalName, reference.Id));
            Assert.Throws<ArgumentNullException>(() => lookup.GetCrmValue(none, null, Ada));
        }
    }

    public class ConfigurationTests
    {
        /// <summary>
        /// GetFilterStatement renders a mapping's filter as parser text. String attributes get the
        /// value in double quotes unless it is already quoted, other types stay bare, and NotNull
        /// needs no value. An Equal filter with a null value, or no filter at all, gives empty
        /// text.
        /// </summary>
        [Theory]
        [InlineData(AttributeValueFilterOperator.Equal, "abc", "String", "name = \"abc\"")]
        [InlineData(AttributeValueFilterOperator.Unequal, "\"abc\"", "String", "name <> \"abc\"")]
        [InlineData(AttributeValueFilterOperator.GreaterThanOrEqual, "5", "Integer", "name >= 5")]
        [InlineData(AttributeValueFilterOperator.NotNull, null, "String", "name is not null")]
        [InlineData(AttributeValueFilterOperator.Equal, null, "String", "")]
        public void FilterStatementsQuoteOnlyStringAttributes(AttributeValueFilterOperator op, string value, string type, string expected)
        {
            var mapping = new ColumnMappingData { SourceColumnName = "name", DynamicsAttributeType = type, Filter = new AttributeValueFilter { Operator = op, ValueToCompareTo = value } };
            Assert.Equal(expected, mapping.GetFilterStatement());
            Assert.Equal("", new ColumnMappingData { SourceColumnName = "name" }.GetFilterStatement());
        }

        [Theory]
        [InlineData("Boolean", "BoolToInt", OleDbType.Numeric)]
        [InlineData("Boolean", "BoolToString", OleDbType.WChar)]
        [InlineData("Boolean", "NoConversion", OleDbType.Boolean)]
        [InlineData("Virtual", "MultiOptionSetToStringSingle", OleDbType.WChar)]
        [InlineData("DateTime", "TimeOnly", OleDbType.DBTime)]
        [InlineData("DateTime", "DateOnly", OleDbType.Boolean)]
        public void SourceTypeFollowsTheConversion(string attributeType, string option, OleDbType expected)
        {
            // SourceType is preset to Boolean, so each row checks that setting a conversion option
            // recomputes it from DynamicsAttributeType and the option. Boolean gives Numeric with
            // BoolToInt, WChar with BoolToString and Boolean with NoConversion, Virtual
            // multi-option to text gives WChar, and TimeOnly gives DBTime.
            var mapping = new ColumnMappingData { DynamicsAttributeType = attributeType, SourceType = (int)OleDbType.Boolean };
            // The option text is tried against each option enum and applied wherever it parses, so
            // one row shape drives every kind of option.
            if (Enum.TryParse(option, out BooleanValueConversionMethod boolean)) mapping.BooleanValueConversionFunction = boolean;
            if (Enum.TryParse(option, out MultiOptionSetValueConversionMethod multi)) mapping.MultiOptionSetValueConversionFunction = multi;
            if (Enum.TryParse(option, out DateAndTimeValueOption date)) mapping.DateAndTimeValueHandlingOption = date;
            Assert.Equal((int)expected, mapping.SourceType);
        }

        [Theory]
        [InlineData(true, 1, ValidationFindingType.Warning)]
        [InlineData(false, 1, ValidationFindingType.Error)]
        [InlineData(true, 0, ValidationFindingType.Error)]
        public void FindingsAreWarningsOnlyWhenEnabledWithMappings(bool enabled, int mappings, ValidationFindingType expected)
        {
            // A missing connection is only a Warning when the configuration is enabled and has at
            // least one mapping; disabled or mappingless gives an Error. Validation runs here with
            // a null context.
            var config = new Config { Enabled = enabled, CustomConfiguration = new ConfigurationRoot { Connection = null } };
            config.ColumnMapping.AddRange(Enumerable.Repeat(new ColumnMappingData(), mappings));
            Assert.Equal(expected, Assert.Single(ConfigurationValidator.ValidateConfiguration(null, config)).Type);
        }

        [Fact]
        public void UpgradeKeepsAnUnknownAuthTypeAsARawConnectionString()
        {
            var config = new Config();
            // With the Office365 auth type, the upgrader keeps the whole string rather than
            // structured settings, with keys lower-cased and values untouched, in both
            // Connection.ConnectionString and the root ConnectionString.
            ConfigurationUpgrader.UpgradeConnectionString("AuthType=Office365;Url=https://org;Username=u", ref config);
            Assert.Equal("authtype=Office365;url=https://org;username=u", config.CustomConfiguration.Connection.ConnectionString);
            Assert.Equal("authtype=Office365;url=https://org;username=u", config.CustomConfiguration.ConnectionString);
        }

        [Theory]
        [InlineData("local", DateAndTimeValueOption.Local, null)]
        [InlineData("dateonly", DateAndTimeValueOption.DateOnly, null)]
        [InlineData("timeonly", DateAndTimeValueOption.TimeOnly, null)]
        [InlineData("tzconv", DateAndTimeValueOption.UseCustomTimeZone, "W. Europe Standard Time")]
        public void UpgradeReadsColumnParameters(string parameter, DateAndTimeValueOption option, string zone)
        {
            var mapping = new ColumnMappingData { SourceColumnName = "lastonholdtime" };
            var config = new Config { CustomConfiguration = new ConfigurationRoot() };
            config.ColumnMapping.Add(mapping);
            // Bracketed column parameters map to date options. tzconv takes the statement-level
            // customtimezone, whose underscores turn back into spaces: W._Europe_Standard_Time
            // becomes W. Europe Standard Time.
            ConfigurationUpgrader.UpgradeSelectStatement("type=account;customtimezone=W._Europe_Standard_Time;columns=lastonholdtime[" + parameter + "]", ref config);
            Assert.Equal((option, zone), (mapping.DateAndTimeValueHandlingOption, mapping.CustomTimeZone));
        }

        [Fact]
        public void UpgradeRefusesAMalformedDefaultStatePair()
        {
            var config = new Config { CustomConfiguration = new ConfigurationRoot() };
            // Each defaultstates pair needs both numbers; an empty state before the slash throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ConfigurationUpgrader.UpgradeInsertOrUpdateStatement("defaultstates=0/1,/2", ref config));
        }
    }

    public class ConnectionStateTests
    {
        /// <summary>
        /// Replaces the connection settings with a client-secret pair aimed at the host
        /// organization.
        /// </summary>
        private static void UseSecret(TestHost host, string appId, string secret) =>
            host.Config.CustomConfiguration.Connection = new ConnectionSettings { Url = host.OrganizationPath, ClientId = appId, ClientSecret = secret, AuthType = AuthenticationType.ClientSecret };

        [Fact]
        public void ExpiredFailsFastUntilTheConfigurationChanges()
        {
            using (var host = new TestHost())
            {
                // Once the old pair has failed, the next Open still reports "expired" after the
                // organization file is deleted, so the message comes from the recorded state,
                // which the dashboard shows as Warning.
                UseSecret(host, "old", "old-secret");
                Assert.ThrowsAny<Exception>(() => host.Open());
                File.Delete(host.OrganizationPath);
                Assert.Contains("expired", Assert.ThrowsAny<Exception>(() => host.Open()).Message);
                Assert.Contains("Status: Warning", host.Service.GetDashboardContent(host.Context, InstanceId));

                // Re-applying identical settings through ChangeConfiguration keeps the expired
                // state. Changed settings reset it, after which the failure becomes the OAuth
                // "isn't authenticated" one instead.
                UseSecret(host, "old", "old-secret");
                host.Service.ChangeConfiguration(host.Context, InstanceId, host.Config);
                Assert.Contains("expired", Assert.ThrowsAny<Exception>(() => host.Open()).Message);

                host.Config.CustomConfiguration.Connection = new ConnectionSettings { AuthType = AuthenticationType.OAuth };
                host.Service.ChangeConfiguration(host.Context, InstanceId, host.Config);
                Assert.Contains("isn't authenticated", Assert.ThrowsAny<Exception>(() => host.Open()).Message);
            }
        }

        [Fact]
        public void AnErrorIsNotClearedByAConfigurationChange()
        {
            using (var host = new TestHost())
            {
                // Unlike the expired state, an Error survives ChangeConfiguration with a different
                // secret, with no open in between; the dashboard still reports Error.
                UseSecret(host, "app", "wrong");
                Assert.ThrowsAny<Exception>(() => host.Open());
                UseSecret(host, "app", "other");
                host.Service.ChangeConfiguration(host.Context, InstanceId, host.Config);
                Assert.Contains("Status: Error", host.Service.GetDashboardContent(host.Context, InstanceId));
            }
        }
    }

    public class DataTests
    {
        [Theory]
        [InlineData("donotemail", 2, "BoolToInt", "1")]
        [InlineData("donotemail", 2, "BoolToString", "yes")]
        [InlineData("new_regions", 12, "MultiOptionSetToString", "1; 3")]
        [InlineData("new_regions", 12, "MultiOptionSetToStringSingle", "1")]
        [InlineData("lastonholdtime", 4, "UseCustomTimeZone", "2024-03-01T18:30:00")]
        [InlineData("revenue", 9, "", "1500.5")]
        [InlineData("primarycontactid", 8, "", Ada)]
        public void RefreshConvertsValues(string column, int ordinal, string option, string expected)
        {
            // Each row reads the first refreshed row at the mapped ordinal and formats it
            // invariantly, with DateTime values as sortable "s" text. For example, Single keeps
            // only option 1, revenue shows as money text and the lookup shows its id.
            var mapping = Map(column, ordinal);
            // TrueStringValue and CustomTimeZone are set on every row but only matter to the
            // BoolToString and UseCustomTimeZone rows. An empty option parses into no enum and
            // leaves the default conversion.
            mapping.TrueStringValue = "yes";
            mapping.CustomTimeZone = "Asia/Tokyo";
            if (Enum.TryParse(option, out BooleanValueConversionMethod boolean)) mapping.BooleanValueConversionFunction = boolean;
            if (Enum.TryParse(option, out MultiOptionSetValueConversionMethod multi)) mapping.MultiOptionSetValueConversionFunction = multi;
            if (Enum.TryParse(option, out DateAndTimeValueOption date)) mapping.DateAndTimeValueHandlingOption = date;
            using (var host = new TestHost(mapping))
            {
                var value = host.Refresh().First()[ordinal];
                Assert.Equal(expected, value is DateTime d ? d.ToString("s") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void GuidsCarryBracesWhenConfigured()
        {
            using (var host = new TestHost())
            {
                // With useBracesWithGUID, the id at ordinal 1 comes back upper-cased inside
                // braces.
                host.Config.CustomConfiguration.useBracesWithGUID = true;
                Assert.Equal("{" + Contoso.ToUpper() + "}", host.Refresh().First()[1]);
            }
        }

        [Fact]
        public void RangeIsSkippedOnForcedFullRefreshAndPagesAreAllRead()
        {
            using (var host = new TestHost())
            {
                // With a page size of 1, the three accounts span several pages and all are
                // returned. ForceRefreshAllItems also overrides the start timestamp, which would
                // otherwise narrow the set.
                host.Connection.PageSize = 1;
                host.Config.CustomConfiguration.ForceRefreshAllItems = true;
                Assert.Equal(3, host.Refresh(from: new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc)).Count);
                using (var connection = host.Open())
                {
                    connection.PrepareForDataRetrieval();
                    // Under a forced full refresh, setting a timestamp range still leaves the
                    // result set complete rather than partial.
                    connection.SetTimestampRangeToRetrieve(true, DateTime.UtcNow, false, default(DateTime));
                    Assert.False(connection.IsPartialResultSet());
                }
                // The DAO is built straight from the connection settings with its other arguments
                // null; with the final argument 2, RetrieveMultiple yields the first two account
                // names in order.
                var dao = new DynamicsDao(host.Connection, null, null);
                Assert.Equal(new[] { "Contoso", "Fabrikam" }, dao.RetrieveMultiple("account", new List<RequestedColumn> { new RequestedColumn("name") }, new FilterExpression(), 2).Select(e => e["name"]));
            }
        }

        [Fact]
        public void FetchXmlFromAFileGivesLinkEntityColumnsAndValues()
        {
            using (var host = new TestHost(Map("contact1.fullname", 2)))
            {
                // FetchXml holds a file path. The link-entity column contact1.fullname is listed
                // beside the entity's attributes, and Refresh fills ordinal 2 with the joined
                // contact names.
                host.Config.CustomConfiguration.FetchXml = Path.Combine(host.Folder, "query.xml");
                File.WriteAllText(host.Config.CustomConfiguration.FetchXml, JobTests.FetchXml);
                using (var connection = host.Open())
                {
                    connection.PrepareForDataRetrieval();
                    Assert.Equal(new[] { "accountid", "contact1.fullname", "name" }, connection.GetAvailableColumns().Select(c => c.Name));
                }
                Assert.Equal(new[] { "Ada Lovelace", "Alan Turing" }, host.Refresh().Select(r => r[2]));
            }
        }

        [Fact]
        public void AnEmptyFetchXmlFileReadsTheConfiguredEntity()
        {
            using (var host = new TestHost())
            {
                // An empty fetch file falls back to the configured entity, so all three account
                // names come back.
                host.Config.CustomConfiguration.FetchXml = Path.Combine(host.Folder, "query.xml");
                File.WriteAllText(host.Config.CustomConfiguration.FetchXml, "");
                Assert.Equal(new[] { "Contoso", "Fabrikam", "Northwind" }, host.Refresh().Select(r => r[6]));
            }
        }

        [Fact]
        public void AllAttributesAreListedWithCustomOnesLastAndUnreadableOnesSkipped()
        {
            using (var host = new TestHost())
            using (var connection = host.Open())
            {
                // Without ColumnsToFetch, the account attributes are listed: 12 of them, with the
                // custom new_regions last and exchangerate left out.
                connection.PrepareForDataRetrieval();
                var columns = connection.GetAvailableColumns();
                Assert.Equal(12, columns.Count);
                Assert.Equal("new_regions", columns.Last().Name);
                Assert.DoesNotContain(columns, c => c.Name == "exchangerate");
            }
        }

        [Fact]
        public void AFilteredOutItemIsNotRead()
        {
            using (var host = new TestHost())
            using (var connection = host.Open())
            {
                ((ColumnMappingData)host.Config.ColumnMapping[2]).Filter = new AttributeValueFilter { Operator = AttributeValueFilterOperator.GreaterThan, ValueToCompareTo = "10" };
                // The filter on the mapping at index 2 is set after Open but before
                // PrepareForDataRetrieval and still takes effect. GetOneItem applies it too, so an
                // account the filter excludes reads as null.
                connection.PrepareForDataRetrieval();
                connection.GetAvailableColumns();
                connection.GetItems().ToList();
                Assert.Null(connection.GetOneItem(1, Fabrikam));
            }
        }
    }

    public class WriteTests
    {
        [Fact]
        public void InsertAndUpdateTwiceOnOneConnectionUseTheConfiguredStatus()
        {
            using (var host = new TestHost(Map("statecode", 10)))
            {
                // Maps state 1 to status 5. The first insert and both updates on this one
                // connection each end with statuscode 5, so the mapping applies on every write,
                // not just the first.
                host.Config.CustomConfiguration.DefaultStates.Add(new StateToStatus { State = 1, Status = 5 });
                using (var connection = host.Open())
                {
                    var first = connection.InsertItem(new List<ColumnValue> { Value("name", "A"), Value("statecode", "1") }, null);
                    connection.InsertItem(new List<ColumnValue> { Value("name", "B") }, null);
                    connection.UpdateItem(Contoso, new List<ColumnValue> { Value("statecode", "1") }, new List<ColumnValue>());
                    connection.UpdateItem(Northwind, new List<ColumnValue> { Value("statecode", "1") }, new List<ColumnValue>());
                    Assert.Equal(new[] { 5, 5, 5 }, new[] { first, Contoso, Northwind }.Select(id => (int)host.Record(id)["statuscode"]));
                }
            }
        }

        [Fact]
        public void InsertDropsANullMultiOptionValue()
        {
            // Under the multi-option conversion a null value is dropped from the insert, so the
            // record is created with its name and a null new_regions.
            var regions = Map("new_regions", 12);
            regions.MultiOptionSetValueConversionFunction = MultiOptionSetValueConversionMethod.MultiOptionSetToString;
            using (var host = new TestHost(regions))
            using (var connection = host.Open())
            {
                var record = host.Record(connection.InsertItem(new List<ColumnValue> { Value("name", "A"), Value("new_regions", null) }, null));
                Assert.Null(record["new_regions"]);
                Assert.Equal("A", (string)record["name"]);
            }
        }

        [Fact]
        public void UpdateIgnoresConflictsOfIgnoredColumnsAndWritesNothingUnchanged()
        {
            using (var host = new TestHost())
            {
                ((ColumnMappingData)host.Config.ColumnMapping[1]).IgnoreOnUpdateConflict = true;
                using (var connection = host.Open())
                {
                    // Writing 45 over an unchanged 45 sends nothing: modifiedon keeps its stored
                    // time. The stale previous name is then not refused, because the mapping at
                    // index 1 ignores update conflicts.
                    connection.UpdateItem(Northwind, new List<ColumnValue> { Value("numberofemployees", "45") }, new List<ColumnValue> { Value("numberofemployees", "45") });
                    Assert.Equal(new DateTime(2024, 3, 15, 8, 0, 0, DateTimeKind.Utc), ((DateTime)host.Record(Northwind)["modifiedon"]).ToUniversalTime());
                    connection.UpdateItem(Northwind, new List<ColumnValue> { Value("name", "N") }, new List<ColumnValue> { Value("name", "Old") });
                    Assert.Equal("N", (string)host.Record(Northwind)["name"]);
                }
            }
        }

        [Fact]
        public void TheDaoUpdatesWithoutPreviousProperties()
        {
            using (var host = new TestHost())
            {
                // Builds the DAO alone and loads account metadata through it with
                // EntityInfo.Refresh, which UpdateEntity needs. With null previous properties, the
                // update still writes the new name.
                var dao = new DynamicsDao(host.Connection, null, null);
                var account = new EntityInfo("account");
                account.Refresh(dao);
                dao.UpdateEntity(account, Northwind, null, new[] { new KeyValuePair<string, object>("name", "N") }, new ConnectionContext { Dao = dao });
                Assert.Equal("N", (string)host.Record(Northwind)["name"]);
            }
        }

        [Fact]
        public void DeleteIsRefusedWithoutAllowDeleteOrThePrimaryKey()
        {
            using (var host = new TestHost())
            using (var connection = host.Open())
            {
                // CanDelete is false until AllowDelete is set. Even then, ValidateDeleteStatement
                // refuses any column but the primary key, throwing ArgumentException for name.
                Assert.False(connection.CanDelete());
                host.Config.CustomConfiguration.AllowDelete = true;
                Assert.Throws<ArgumentException>(() => connection.ValidateDeleteStatement(new ColumnDefinition { Name = "name" }));
            }
        }
    }
}
