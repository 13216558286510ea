/*
 * Converts an M-Files object type's old semicolon-separated connection, select and update
 * statements into the structured external object type configuration. The entry method runs the
 * connection, select and update upgrades in that order on the same config. It then opens a data
 * source connection to inject column types and, if the select statement has a filter, turns its
 * conditions into per-column filters. Every statement goes through ParseSettings, which lowercases
 * keys, so every lookup uses lowercase names. The upgrades only find and change column mappings
 * that already exist in config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CyviRel.EOT.Dynamics.Configuration
{
	public static class ConfigurationUpgrader
	{
		public static void UpgradeObjectTypeToEotConfiguration(MFilesAPI.ObjTypeAdmin objectTypeAdmin, ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			// Must run first: it creates CustomConfiguration when that is null, and the select
			// upgrade dereferences it without a check; the config it fills is then passed to
			// DataSourceConnection below.
			UpgradeConnectionString(objectTypeAdmin.ConnectionString, ref config);
			// Sets EntityName, which GetEntityInfo below uses to fetch the entity metadata for the
			// filter conversion.
			UpgradeSelectStatement(objectTypeAdmin.SelectStatement, ref config);
			UpgradeInsertOrUpdateStatement(objectTypeAdmin.UpdateStatement, ref config);
			// Any exception from here on, such as a connection that can't be opened, ends the
			// method without error, and the three upgrades above stay applied to config.
			try
			{
				using (var conn = new DataSourceConnection(config, default(System.Threading.CancellationToken)))
				{
					conn.InjectColumnTypeConfiguration(ref config);
					// The select statement is parsed again here because the filter can only be
					// converted once a live connection supplies entity metadata.
					var selectArgs = ParseSettings(objectTypeAdmin.SelectStatement);

					string selectFilter = null;
					if (selectArgs.ContainsKey("filter"))
					{
						selectFilter = selectArgs["filter"];
						var entityInfo = conn.GetEntityInfo(config.CustomConfiguration.EntityName);
						UpgradeSelectFilter(selectFilter, entityInfo, ref config);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Takes one of two paths. An authtype other than ClientSecret or OAuth, compared
		/// case-sensitively, keeps the whole statement as a raw connection string. A missing or
		/// blank authtype, or either of those two values, fills the individual connection fields
		/// instead.
		/// </summary>
		public static void UpgradeConnectionString(string connectionString, ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			if (config.CustomConfiguration == null)
				config.CustomConfiguration = new ConfigurationRoot();

			var conn = config.CustomConfiguration.Connection;
			var parsedArgs = ParseSettings(connectionString);

			var authType = "";
			if (parsedArgs.ContainsKey("authtype"))
				authType = parsedArgs["authtype"];

			if (!string.IsNullOrWhiteSpace(authType) && authType != "ClientSecret" && authType != "OAuth")
			{
				if (parsedArgs.ContainsKey("m-files extension"))
					parsedArgs.Remove("m-files extension");

				// Rebuilt from the parsed pairs, so keys come back lowercased, for example
				// AuthType=Custom becomes authtype=Custom. Because the result is non-blank,
				// GetConnectionString returns it unchanged.
				var cs = string.Join(";", parsedArgs.Select(x => x.Key + "=" + x.Value));
				conn.ConnectionString = cs;
			}
			else
			{
				// With no authtype the switch matches nothing, and AuthType keeps its current
				// value, which is OAuth for a new ConnectionSettings.
				switch (authType)
				{
					case "ClientSecret": conn.AuthType = AuthenticationType.ClientSecret; break;
					case "OAuth": conn.AuthType = AuthenticationType.OAuth; break;
				}
				if (parsedArgs.ContainsKey("url"))
					conn.Url = parsedArgs["url"];

				if (parsedArgs.ContainsKey("clientid"))
					conn.ClientId = parsedArgs["clientid"];
				
				if (parsedArgs.ContainsKey("clientsecret"))
					conn.ClientSecret = parsedArgs["clientsecret"];

				if (parsedArgs.ContainsKey("redirecturi"))
					conn.RedirectUri = parsedArgs["redirecturi"];

				// int.Parse throws FormatException for a non-numeric page size; this call sits
				// outside the entry method's try block, so the exception stops the whole upgrade.
				if (parsedArgs.ContainsKey("pagesize"))
					conn.PageSize = int.Parse(parsedArgs["pagesize"]);

				if (parsedArgs.ContainsKey("username"))
					conn.UserName = parsedArgs["username"];

				if (parsedArgs.ContainsKey("password"))
					conn.Password = parsedArgs["password"];
			}
		}

		/// <summary>
		/// Reads the entity name, the columns to fetch with their per-column options, and an
		/// optional FetchXML query. A column's options reach only the mapping whose
		/// SourceColumnName matches it exactly.
		/// </summary>
		public static void UpgradeSelectStatement(string selectStatement, ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			var parsedArgs = ParseSettings(selectStatement);

			if (parsedArgs.ContainsKey("type"))
			{
				config.CustomConfiguration.EntityName = parsedArgs["type"];
			}

			string customTimeZone = null;
			// Read before the column loop, so tzconv columns get it wherever it appears in the
			// statement. Underscores become spaces, so W._Europe_Standard_Time becomes W. Europe
			// Standard Time.
			if (parsedArgs.ContainsKey("customtimezone"))
				customTimeZone = parsedArgs["customtimezone"].Replace("_", " ");

			// A value of * adds no columns to ColumnsToFetch.
			if (parsedArgs.ContainsKey("columns") && parsedArgs["columns"] != "*")
			{
				string columns = parsedArgs["columns"];
				foreach (var fullcolumnName in columns.Split(','))
				{
					// Parse out parameters; i.e. parse "name[param1-param2-param3]" into name, param1, param2, parm3
					var nameAndParams = new Regex("^(?<name>[\\w*]*)([[]\\s*(?<parameters>.*)\\s*[]])*$");
					// The column text is trimmed before matching. A name with characters other
					// than word characters or *, such as a dot, fails the match, and the column is
					// skipped entirely. For createdon[convert:booltoint-utc] the name is createdon
					// and the parameters are convert:booltoint-utc.
					var match = nameAndParams.Match(fullcolumnName.Trim());

					if (match.Success)
					{
						string columnName = match.Groups["name"].Value;

						// Added even when no mapping exists; only the option handling below is
						// skipped.
						config.CustomConfiguration.ColumnsToFetch.Add(columnName);

						var mapping = (ColumnMappingData)config.ColumnMapping.Find(x => x.SourceColumnName == columnName);
						if (mapping == null)
							continue;

						// If we have parameters, then parse them and apply to the column mapping
						string parameters = match.Groups["parameters"].Value;
						// Options are split on hyphens and lowercased. An option value therefore
						// can't contain a hyphen, and strings such as Yes/No end up as yes and no.
						// No brackets, or empty ones, give one empty entry, which matches nothing.
						var paramList = parameters.Split('-').Select(param => param.Trim().ToLowerInvariant());
						foreach (var param in paramList)
						{
							// A later option overwrites an earlier one on the same property, so
							// utc-local ends as Local; unknown options are ignored.
							if (param.StartsWith("convert:"))
							{
								// Only the text between the first and second colon is used.
								string convert = param.Split(':')[1];
								var functionAndParams = new Regex("^(?<function>[\\w*]*)([(]\\s*(?<parameters>.*)\\s*[)])*$");
								var convertMatch = functionAndParams.Match(convert);
								if (convertMatch.Success)
								{
									string function = convertMatch.Groups["function"].Value;
									switch (function)
									{
										case "booltostring":
											mapping.BooleanValueConversionFunction = BooleanValueConversionMethod.BoolToString;
											// Exactly two slash-separated values set the strings,
											// true first and false second: booltostring(yes/no)
											// gives yes and no. Any other count keeps the
											// mapping's existing strings but still switches the
											// method.
											var boolparams = convertMatch.Groups["parameters"].Value.Split('/');
											if (boolparams.Length == 2)
											{
												mapping.TrueStringValue = boolparams[0];
												mapping.FalseStringValue = boolparams[1];
											}
											break;
										case "booltoint":
											mapping.BooleanValueConversionFunction = BooleanValueConversionMethod.BoolToInt;
											break;
										case "multioptionsettostring":
											mapping.MultiOptionSetValueConversionFunction = MultiOptionSetValueConversionMethod.MultiOptionSetToString;
											break;
										case "multioptionsettostringsingle":
											mapping.MultiOptionSetValueConversionFunction = MultiOptionSetValueConversionMethod.MultiOptionSetToStringSingle;
											break;
									}
								}
							}
							else if (param == "utc") {
								mapping.DateAndTimeValueHandlingOption = DateAndTimeValueOption.UTC;
							}
							else if (param == "local") {
								mapping.DateAndTimeValueHandlingOption = DateAndTimeValueOption.Local;
							}
							else if (param == "dateonly") {
								mapping.DateAndTimeValueHandlingOption = DateAndTimeValueOption.DateOnly;
							}
							else if (param == "timeonly") {
								mapping.DateAndTimeValueHandlingOption = DateAndTimeValueOption.TimeOnly;
							}
							else if (param == "tzconv") {
								mapping.DateAndTimeValueHandlingOption = DateAndTimeValueOption.UseCustomTimeZone;
								// This is null when the statement had no customtimezone key.
								mapping.CustomTimeZone = customTimeZone;
							}
						}
					}
				}
			}

			// Taken as is, but because ParseSettings splits on semicolons, the query ends at its
			// first semicolon.
			if (parsedArgs.ContainsKey("fetchxml"))
			{
				config.CustomConfiguration.FetchXml = parsedArgs["fetchxml"];
			}
		}

		public static void UpgradeInsertOrUpdateStatement(string insertOrUpdateStatement, ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			var parsedArgs = ParseSettings(insertOrUpdateStatement);

			// Check referenced entity
			if (parsedArgs.ContainsKey("references"))
			{
				// The outer split on semicolons leaves at most one pair here. For example,
				// references=parentid=account gives the key parentid and the value account. The
				// key is lowercased, so it matches only a lowercase SourceColumnName.
				var parsedReferences = ParseSettings(parsedArgs["references"]);
				if (parsedReferences.Count > 0)
				{
					string columnName = parsedReferences.First().Key;
					string referencedEntityType = parsedReferences.First().Value;
					var mapping = (ColumnMappingData)config.ColumnMapping.Find(x => x.SourceColumnName == columnName);
					if (mapping != null)
						mapping.ReferencedEntityType = referencedEntityType;
				}
			}

			// Check columns to ignore in conflict
			if (parsedArgs.ContainsKey("ignoreconflicts"))
			{
				string ignoreConflictColumns = parsedArgs["ignoreconflicts"];
				// Column names are trimmed, so "a, b" matches the columns a and b.
				foreach (var column in ignoreConflictColumns.Split(','))
				{
					// Names with no mapping are skipped silently.
					var mapping = (ColumnMappingData)config.ColumnMapping.Find(x => x.SourceColumnName == column.Trim());
					if (mapping != null)
						mapping.IgnoreOnUpdateConflict = true;
				}
			}

			if (parsedArgs.ContainsKey("defaultstates")) {
				// Each parsed pair becomes a StateToStatus appended to DefaultStates. Existing
				// entries aren't checked, so upgrading the same config twice adds the pairs again.
				var defStates = DataSourceConnection.ParseStateStatusPairs(parsedArgs["defaultstates"]);
				foreach (var ds in defStates) {
					var newDs = new StateToStatus();
					newDs.State = ds.Key;
					newDs.Status = ds.Value;
					config.CustomConfiguration.DefaultStates.Add(newDs);
				}
			}
		}
		
		/// <summary>
		/// Parses the filter with the entity metadata and gives each mapping the first condition on
		/// its source column, matched by exact string equality. Conditions on unmapped attributes,
		/// and further conditions on the same column, are dropped.
		/// </summary>
		public static void UpgradeSelectFilter(string filterString, EntityInfo entityInfo, ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			var expr = FilterParser.ParseFilterExpression(filterString, entityInfo);

			foreach (ColumnMappingData mapping in config.ColumnMapping)
			{
				var sourceColumn = expr.Conditions.FirstOrDefault(x => x.AttributeName == mapping.SourceColumnName);
				if (sourceColumn != null)
				{
					// A new filter replaces any earlier one. An operator outside the eight cases
					// leaves Operator at the new filter's initial value.
					mapping.Filter = new AttributeValueFilter();
					switch (sourceColumn.Operator)
					{
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal : 
							mapping.Filter.Operator = AttributeValueFilterOperator.Equal;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.NotEqual:
							mapping.Filter.Operator = AttributeValueFilterOperator.Unequal;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.Null:
							mapping.Filter.Operator = AttributeValueFilterOperator.Null;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.NotNull:
							mapping.Filter.Operator = AttributeValueFilterOperator.NotNull;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.LessThan:
							mapping.Filter.Operator = AttributeValueFilterOperator.LessThan;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.LessEqual:
							mapping.Filter.Operator = AttributeValueFilterOperator.LessThanOrEqual;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterThan:
							mapping.Filter.Operator = AttributeValueFilterOperator.GreaterThan;
							break;
						case Microsoft.Xrm.Sdk.Query.ConditionOperator.GreaterEqual:
							mapping.Filter.Operator = AttributeValueFilterOperator.GreaterThanOrEqual;
							break;

					}
					// Only the first condition value is kept, as text; a null first value gives
					// null.
					if (sourceColumn.Values.Any())
						mapping.Filter.ValueToCompareTo = sourceColumn.Values.First()?.ToString();
				}
			}

		}

		#region Utility functions

		/// <summary>
		/// Splits on semicolons and keeps only pieces shaped key=value, where the key is word
		/// characters with optional spaces around them. The value is everything after the first
		/// equals sign, untrimmed. For example, Url=a;AuthType= OAuth;x gives url as a and authtype
		/// as OAuth with a leading space, and drops x. Keys that repeat after lowercasing make
		/// ToDictionary throw ArgumentException.
		/// </summary>
		private static IDictionary<string, string> ParseSettings(string settingsString)
		{
			var pairRegex = new Regex("^\\s*(?<type>\\w*)\\s*=(?<value>.*)$");
			
			var parsedDictionary =
				settingsString.Split(';')
					.Select(pair => pairRegex.Match(pair))
					.Where(m => m.Success)
					.ToDictionary(m =>
						m.Groups["type"].Value.ToLower(), // Make type comparison case-insensitive by re-projecting the name
						m => m.Groups["value"].Value);
			return parsedDictionary;
		}

		#endregion
	}
}
