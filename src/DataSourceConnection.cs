/*
 * Connects an external object type to Dynamics CRM: it lists the columns a source entity offers,
 * reads records as data items, and can insert, update and delete records. Each constructor builds
 * a ConnectionContext that owns a DynamicsDao. Later calls share state through that context: the
 * current entity, requested columns, the ordinal-to-column map, the parsed FetchXML query, the
 * filter and the timestamp limits. A read usually runs PrepareForDataRetrieval first to choose the
 * entity and columns, then GetAvailableColumns or GetItems, which fill the ordinal map that
 * GetItems and GetOneItem use to return values. Entity metadata is cached per connection through
 * GetEntityInfo, and write methods convert values to Dynamics properties through
 * GetAsDynamicsProperty.
 */
namespace CyviRel.EOT.Dynamics {
	//Basics
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
    using System.Reflection;
	using System.Xml.Serialization;

	//External references
	using global::NLog;
	using MFilesAPI;
	using MFiles.Extensibility;
	using MFiles.Extensibility.Authentication;
	using MFiles.Extensibility.ExternalObjectTypes;
	using MFiles.Extensibility.ExternalRepositories;
    using MFiles.Extensibility.Framework.ExternalObjectTypes;
    using CyviRel.EOT.Dynamics.Configuration;
    using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;

	//Microsoft Dynamics
	using Microsoft.Xrm.Sdk;
	using Microsoft.Xrm.Sdk.Client;
	using Microsoft.Xrm.Sdk.Discovery;
	using Microsoft.Xrm.Sdk.Messages;
	using Microsoft.Xrm.Sdk.Metadata;
	using Microsoft.Xrm.Sdk.Metadata.Query;
	using Microsoft.Xrm.Sdk.Query;
	using Microsoft.Xrm.Sdk.WebServiceClient;

    public class DataSourceConnection : ExternalObjectTypeConnectionBase
    {
        /// <summary>
        /// Typed configuration: CustomConfiguration holds the connection, entity and FetchXML
        /// settings, and ColumnMapping holds the per-column mappings that most methods search by
        /// SourceColumnName.
        /// </summary>
        protected ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> Config { get; set; }

        /// <summary>
        /// Shared state for the whole connection. It stays null in placeholder mode and after
        /// CloseConnectionImpl, and ValidateContext turns that into an InvalidOperationException.
        /// </summary>
        private ConnectionContext Context { get; set; }

        private static Logger ClassLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Metadata cache keyed by entity name, as passed to GetEntityInfo. Link-entity lookups
        /// share it, keyed by the name with its index digit removed.
        /// </summary>
        private Dictionary<string, EntityInfo> m_cachedEntities = new Dictionary<string, EntityInfo>();

        public DataSourceConnection(ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config, System.Threading.CancellationToken stopToken)
            : base(config, stopToken)
        {
            // Config is assigned before the placeholder check, so configuration-only members such
            // as CanUpdate still work when no context is created.
            Config = config;

			// In placeholder mode no context or DAO is built, so any later call that runs
			// ValidateContext throws.
			if(PlaceholderOnly) 
				return;

            Context = new ConnectionContext ();

            // This constructor passes no authentication data or store to the DAO, unlike the
            // overload below.
            Context.Dao = new DynamicsDao (
                Config
                    .CustomConfiguration
                    .Connection
                , null
                , null
            );
        }

		public DataSourceConnection(ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config, AuthenticationData authenticationData, IAuthenticationDataStore authenticationDataStore, System.Threading.CancellationToken stopToken)
            : base(config, stopToken)
        {
            Config = config;

			if(PlaceholderOnly) 
				return;

			// A missing Connection section is rejected here, before a DAO is built, with a
			// combined connection-failed and invalid-configuration message.
			if(config?.CustomConfiguration?.Connection == null)
				throw new Exception(Strings.ErrorConnectionFailed + "\n" + Strings.InfoInvalidConfiguration);

            Context = new ConnectionContext ();

            Context.Dao = new DynamicsDao (
                Config
                    .CustomConfiguration
                    .Connection
                , authenticationData
                , authenticationDataStore
            );
		}

		/// <summary>
		/// Disposes the DAO and drops the whole context, so any later call that runs
		/// ValidateContext fails with InvalidOperationException.
		/// </summary>
		public override void CloseConnectionImpl()
		{
			Helper.TraceFunctionBegin (ClassLogger);
			if (Context.Dao != null)
				Context.Dao.Dispose ();

			Context.Dao = null;
			Context = null;

			Helper.TraceFunctionEnd (ClassLogger);
		}


		/// <summary>
		/// Builds the column list shown for mapping and records each column's ordinal in Context so
		/// later reads can resolve values by ordinal. It needs Context.CurrentEntity, normally set
		/// by PrepareForDataRetrieval.
		/// </summary>
		public override List<ColumnDefinition> GetAvailableColumns()
		{
			Helper.TraceFunctionBegin (ClassLogger);

			ValidateContext();

			EntityInfo entityInfo = GetEntityInfo (Context.CurrentEntity);
			// Refreshes the current entity's metadata even when it is cached, so the attribute
			// list reflects Dynamics as it is now.
			entityInfo.Refresh (Context.Dao);

			// Get all attributes
			List <RequestedColumn> columns = new List<RequestedColumn>();
			List<RequestedColumn> columnsForAll;
			// When the requested columns call for all columns (for example the "*" entry from
			// PrepareForDataRetrieval), every attribute name of the entity is used; otherwise only
			// the requested columns are.
			if (Context.NeedToFetchAllColumns ()) {

				columnsForAll = entityInfo.GetAvailableAttributeNames ()
					       .Select (columnName => new RequestedColumn (columnName))
					       .ToList ();
			} else {
				columnsForAll = Context.RequestedColumns;
			}

			// Columns whose names do not start with "new_" come first, sorted by name, followed by
			// the "new_" columns, also sorted. For example, name, new_b, accountid and new_a are
			// ordered accountid, name, new_a, new_b.
			columns.AddRange (columnsForAll.Where (rc => !rc.Name.StartsWith ("new_"))
				 .OrderBy (rc => rc.Name));
			columns.AddRange (columnsForAll.Where (rc => rc.Name.StartsWith ("new_"))
				 .OrderBy (rc => rc.Name));


			// Check if it is possible to retrieved the data from Dynamics about each attribute
			// If 'IsValidForRead' is true, then the column can be added.
			// We need to retrieve the attribute metadata for each column to get its type
			// and other parameters
			int ordinal = 1;
			List<ColumnDefinition> availableColumns = new List<ColumnDefinition>();
			// Marks columns whose display name must keep the dotted link-entity form instead of
			// the attribute's logical name.
			Boolean isLinkEntityColumn = false;
			foreach (RequestedColumn column in columns)
			{
				isLinkEntityColumn = false;

				AttributeMetadata attribute;
				// Dotted names are treated as link-entity columns only when a FetchXML query with
				// link entities is loaded; otherwise the whole name is looked up on the main
				// entity.
				if (column.Name.Contains (".") && Context.FetchXmlQuery != null && Context.FetchXmlQuery.LinkEntities.Any ()) {
					// Names have the form entity plus index digit, a dot, then the attribute, as
					// built in PrepareForDataRetrieval. Cutting one character before the dot drops
					// the digit: "account1.name" gives entity "account" and attribute "name".
					EntityInfo linkEntityInfo = GetEntityInfo (column.Name.Substring (0, column.Name.IndexOf ('.') - 1));
					attribute = linkEntityInfo.GetAttribute (column.Name.Substring (column.Name.LastIndexOf ('.') + 1));
					isLinkEntityColumn = true;
				} else {
					attribute = entityInfo.GetAttribute (column.Name);
				}

				// Only an explicit false skips a column; a null IsValidForRead is kept. Skipped
				// columns do not consume an ordinal.
				if (attribute.IsValidForRead == false)
					continue;
				column.AttributeMetadata = attribute;

				// A missing attribute type is treated as String when the type mapping is chosen.
				AttributeTypeCode attributeType = attribute.AttributeType ?? AttributeTypeCode.String;

				// Text is the fallback column type when no type mapping exists for the attribute
				// type.
				ColumnType type = ColumnType.MFDatatypeText;

				DynamicsTypeMapping mapping = null;
				if (DynamicsTypeMappings.TryGetMapping(attributeType, out mapping))
					type = mapping.GetColumnType();

				// A configured column mapping overrides the detected type with its stored
				// SourceType.
				var columnMapping = (ColumnMappingData)Config.ColumnMapping.Find(x => x.SourceColumnName == column.Name);
				if (columnMapping != null)
				{
					type = (ColumnType)columnMapping.SourceType;
				}

				// Ordinals start at 1 and are dense over the kept columns. For example, if the
				// second of three columns is not readable, the result has ordinals 1 and 2.
				ColumnDefinition availableColumn = new ColumnDefinition
				{
					Type = type,
					Ordinal = ordinal++,
					Name = isLinkEntityColumn ? column.Name : attribute.LogicalName
				};
				// This registers the column under its ordinal in Context, which is the mapping
				// DynamicsDataItem later reads values through.
				Context.MapOrdinalToColumn (availableColumn.Ordinal, column);
				availableColumns.Add (availableColumn);
			}

			Helper.TraceFunctionEnd(ClassLogger, availableColumns);
			return availableColumns;
		}

		/// <summary>
		/// Writes each mapped column's Dynamics attribute type name and detected SourceType into
		/// the given configuration's mappings, loading the FetchXML query first so dotted
		/// link-entity names can be resolved.
		/// </summary>
		public void InjectColumnTypeConfiguration(ref ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> config)
		{
			ValidateContext ();

			// The entity comes from the passed-in configuration, but the FetchXML settings below
			// are read from this connection's Config.
			Context.CurrentEntity = config.CustomConfiguration.EntityName;

			EntityInfo entityInfo = GetEntityInfo (Context.CurrentEntity);
			entityInfo.Refresh (Context.Dao);

			string fetchXmlRetrieved = "";

			// FetchXML is loaded only when the selected provider has a value: a file path for
			// LocalFile, or inline XML for FromConfiguration.
			if ((Config.CustomConfiguration.ProviderType == FetchXmlProviderType.LocalFile
				&& !string.IsNullOrWhiteSpace (Config.CustomConfiguration.FetchXml))
				|| (Config.CustomConfiguration.ProviderType == FetchXmlProviderType.FromConfiguration && !string.IsNullOrWhiteSpace (Config.CustomConfiguration.XmlField))) {
				fetchXmlRetrieved = ReadFetchXmlFileContents ();
			}

			if (!string.IsNullOrEmpty(fetchXmlRetrieved))
			{
				QueryExpression fetchQuery = Context.Dao.ConvertFetchXml (fetchXmlRetrieved);
				// Stored in Context so the link-entity checks in the loop below, and in later
				// calls, can see the query's LinkEntities.
				Context.FetchXmlQuery = fetchQuery;
			}

			// If a column has been mapped already, and we are retrieving the values of the columns one by one, we can
			// get the max length and the precision from Dynamics and include them to the configuration
			foreach (var mapping in config.ColumnMapping)
			{
				AttributeMetadata attribute = null;

				if (mapping.SourceColumnName.Contains (".") && Context.FetchXmlQuery != null && Context.FetchXmlQuery.LinkEntities.Any ()) {
						// Same split as in GetAvailableColumns: the character before the dot,
						// which is the link index, is dropped to get the entity name. Here the
						// attribute part is taken from the first dot.
						EntityInfo linkEntityInfo = GetEntityInfo (mapping.SourceColumnName.Substring (0, mapping.SourceColumnName.IndexOf ('.') - 1));
						attribute = linkEntityInfo.GetAttribute (mapping.SourceColumnName.Substring (mapping.SourceColumnName.IndexOf ('.') + 1));
				} else {
					attribute = entityInfo.GetAttribute(mapping.SourceColumnName);
				}
				AttributeTypeCode attributeType = attribute.AttributeType ?? AttributeTypeCode.String;

				((ColumnMappingData)mapping).DynamicsAttributeType = attributeType.ToString();

				// If the type of the column mapping data is not defined already
				// we can detect a default type based on the DynamicsAttributeType
				DynamicsTypeMapping dynamicsMapping = null;
				// SourceType is overwritten whenever a mapping exists for the attribute type,
				// whatever value it held before.
				if (DynamicsTypeMappings.TryGetMapping(attributeType, out dynamicsMapping))
					mapping.SourceType = (int)dynamicsMapping.GetColumnType();
			}
		}

        /// <summary>
        /// Enumerates the current entity's records as data items. Because this is an iterator, none
        /// of the body runs, including ValidateContext, until the caller starts enumerating.
        /// </summary>
        public override IEnumerable<DataItem> GetItems()
        {
            Helper.TraceFunctionBegin (ClassLogger);
            ValidateContext ();

			// Requested columns and the ordinal map are rebuilt from the column mappings,
			// replacing what PrepareForDataRetrieval or GetAvailableColumns set.
			Context.RequestedColumns = new List<RequestedColumn> ();

			EntityInfo entityInfo = GetEntityInfo (Context.CurrentEntity);

            string filterStatement = "";

            // Filter clauses are gathered from every mapping, including those with MappingType
            // None, and joined with " AND ". For example, filters "a" and "b" give "a AND b".
            foreach (ColumnMappingData columnMapping in Config.ColumnMapping)
            {
                if (columnMapping.Filter != null && columnMapping.Filter.IsFilterConditionSet())
                {
                    if (String.IsNullOrWhiteSpace(filterStatement))
                        filterStatement = columnMapping.GetFilterStatement();
                    else
                        filterStatement += " AND " + columnMapping.GetFilterStatement();
                }

                // Unmapped columns still add their filter above but are neither fetched nor given
                // an ordinal.
                if (columnMapping.MappingType == ColumnMappingType.None)
                    continue;
				
				AttributeMetadata attribute;
				if (columnMapping.SourceColumnName.Contains (".") && Context.FetchXmlQuery != null && Context.FetchXmlQuery.LinkEntities.Any ()) {
					EntityInfo linkedEntityInfo = GetEntityInfo (columnMapping.SourceColumnName.Substring (0, columnMapping.SourceColumnName.IndexOf ('.') - 1));
					attribute = linkedEntityInfo.GetAttribute (columnMapping.SourceColumnName.Substring (columnMapping.SourceColumnName.IndexOf ('.') + 1));
				} else {
					attribute = entityInfo.GetAttribute(columnMapping.SourceColumnName);
				}
				
				Context.RequestedColumns.Add(new RequestedColumn(columnMapping, attribute));
				// Mapped columns keep the ordinal stored in their configuration, not a dense
				// renumbering.
				Context.MapOrdinalToColumn (columnMapping.Ordinal, new RequestedColumn (columnMapping, attribute));
            }


            // The parsed filter is kept in Context so GetOneItem applies the same restriction; an
            // empty statement clears any earlier filter.
            if (!string.IsNullOrEmpty(filterStatement))
                Context.Filter = FilterParser.ParseFilterExpression(filterStatement, entityInfo);
            else
                Context.Filter = null;

            /* Retrieve FetchXML content */
            QueryExpression fetchQuery = null;
            // FetchXML is re-read and converted on each enumeration and held only in a local
            // variable.
            if ((Config.CustomConfiguration.ProviderType == FetchXmlProviderType.LocalFile
				&& !string.IsNullOrWhiteSpace (Config.CustomConfiguration.FetchXml))
                || (Config.CustomConfiguration.ProviderType == FetchXmlProviderType.FromConfiguration && !string.IsNullOrWhiteSpace(Config.CustomConfiguration.XmlField))) {
                string fetchXml = ReadFetchXmlFileContents();

				if(!string.IsNullOrEmpty(fetchXml))
				{
                	fetchQuery = Context.Dao.ConvertFetchXml(fetchXml);
				}
            }

            // Create the FilterExpression that will be used together with requested columns
            // Every specific filter that we need can be added to this filterExpression
            FilterExpression filter = new FilterExpression();
            // Column filters and the timestamp conditions below are combined in one expression.
            // That expression is only sent when no FetchXML query is used.
            if (Context.Filter != null)
                filter.AddFilter(Context.Filter);
			
			// LimitStart and LimitEnd are not supported for StringMaps. 
			if (Context.CurrentEntity.ToLowerInvariant () != "stringmap" && !Config.CustomConfiguration.ForceRefreshAllItems) {
				// The limits become conditions on modifiedon: Between when both are set,
				// GreaterEqual for only a start, LessEqual for only an end. With a FetchXML query
				// they are added to its criteria instead of the filter.
				if (Context.LimitStart != null && Context.LimitEnd != null) {
					if(fetchQuery != null)
						fetchQuery.Criteria.AddCondition("modifiedon", ConditionOperator.Between, Context.LimitStart.Value, Context.LimitEnd.Value);
					else
						filter.AddCondition ("modifiedon", ConditionOperator.Between, Context.LimitStart.Value, Context.LimitEnd.Value);
				} else if (Context.LimitStart != null) {
					if(fetchQuery != null)
						fetchQuery.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterEqual, Context.LimitStart.Value);
					else
						filter.AddCondition ("modifiedon", ConditionOperator.GreaterEqual, Context.LimitStart.Value);
				} else if (Context.LimitEnd != null) {
					if(fetchQuery != null)
						fetchQuery.Criteria.AddCondition("modifiedon", ConditionOperator.LessEqual, Context.LimitEnd.Value);
					else
						filter.AddCondition ("modifiedon", ConditionOperator.LessEqual, Context.LimitEnd.Value);
				}
			}


            IEnumerable<Entity> data;
            // With a FetchXML query, only the query and the count limit are passed, so mapping
            // filters in Context.Filter are not applied on this path.
            if (fetchQuery != null)
                data = Context.Dao.RetrieveMultiple(fetchQuery, Context.LimitCount);
            else
                data = Context.Dao.RetrieveMultiple(
                    Context.CurrentEntity,
                    Context.RequestedColumns,
                    filter,
                    Context.LimitCount); // Retrieves the actual data

			// Each record becomes a DataItemSimple holding one value per ordinal in the column
			// map. DynamicsDataItem converts the raw entity attributes using that map and the
			// configuration.
			foreach (var entity in data)
			{
                DynamicsDataItem dynamicsDataItem =
                    new DynamicsDataItem(
                        entity,
                        Context.ColumnMap,
                        Config);

                // Add ID to the data item
                DataItemSimple dataItem = new DataItemSimple();
                foreach (KeyValuePair<int, RequestedColumn> idColPair in Context.ColumnMap)
                {
                    dataItem.Add(idColPair.Key, dynamicsDataItem.GetValue(idColPair.Key));
                }

                yield return dataItem;
            }
        }

        /// <summary>
        /// Stores the range as nullable limits; an unspecified bound becomes null. GetItems and
        /// IsPartialResultSet read them.
        /// </summary>
        public override void SetTimestampRangeToRetrieve(bool rangeMinSpecified, DateTime rangeMinUtc, bool rangeMaxSpecified, DateTime rangeMaxUtc)
        {
            Context.LimitStart = rangeMinSpecified ? rangeMinUtc : (DateTime?)null;
            Context.LimitEnd = rangeMaxSpecified ? rangeMaxUtc : (DateTime?) null;
        }

        /// <summary>
        /// Reports a partial result when timestamp limits are in effect or a count limit is set.
        /// For example, stringmap with a start limit and no count gives false, while any entity
        /// with LimitCount set gives true.
        /// </summary>
        public override bool IsPartialResultSet()
        {
            bool forceRefreshAllItems = Config.CustomConfiguration.ForceRefreshAllItems;
            bool limitSet = Context.LimitStart != null || Context.LimitEnd != null;
            // LimitStart and LimitEnd are not supported for StringMaps. Always full get.
            bool isStringMap = Context.CurrentEntity.ToLowerInvariant () == "stringmap";
            return (!isStringMap && limitSet && !forceRefreshAllItems)
                   || ((Context.LimitCount != null) && (Context.LimitCount.HasValue)); // Partial if LimitCount is used
        }

        public override void PrepareForDataRetrieval()
        {
			// The configured entity name is required here even on the FetchXML path, where the
			// entity actually used comes from the query.
			if (String.IsNullOrEmpty(Config.CustomConfiguration.EntityName))
                throw new ArgumentException("Dynamics entity is not defined in the configuration.");

			Helper.TraceFunctionBegin(ClassLogger, "Setting the columns to be fetched.");

			ValidateContext();

			// Requested columns are rebuilt from scratch on each call.
			Context.RequestedColumns = new List<RequestedColumn>();

            QueryExpression fetchQuery = null;
			if ((Config.CustomConfiguration.ProviderType == FetchXmlProviderType.LocalFile
				&& !string.IsNullOrWhiteSpace(Config.CustomConfiguration.FetchXml))
				|| (Config.CustomConfiguration.ProviderType == FetchXmlProviderType.FromConfiguration && !string.IsNullOrWhiteSpace(Config.CustomConfiguration.XmlField))) {
                string fetchXml = ReadFetchXmlFileContents();

				// An empty result from ReadFetchXmlFileContents leaves fetchQuery null, and
				// Context.FetchXmlQuery keeps its previous value.
				if(!string.IsNullOrEmpty(fetchXml))
				{
	                fetchQuery = Context.Dao.ConvertFetchXml(fetchXml);
	                Context.FetchXmlQuery = fetchQuery;
				}
			}

			// An empty FetchXML file counts as no FetchXML, as in GetItems.
			if (fetchQuery != null) {
                // On the FetchXML path the query's own entity replaces the configured entity name.
                Context.CurrentEntity = fetchQuery.EntityName;

				Context.RequestedColumns = fetchQuery.ColumnSet.Columns
						.Select(columnName => new RequestedColumn(columnName)).ToList();
				
				// Link-entity columns are named with a 1-based index per link entity. For example,
				// the second link entity "contact" with column "fullname" gives
				// "contact2.fullname", which the dotted-name parsing elsewhere splits back.
				int i = 1;
				foreach (LinkEntity linkEntity in fetchQuery.LinkEntities) {
					foreach (string columnName in linkEntity.Columns.Columns) {
						Context.RequestedColumns.Add (new RequestedColumn (linkEntity.LinkToEntityName + i + "." + columnName));
					}
					i++;
				}
            }
            else
            {
                Context.CurrentEntity = Config.CustomConfiguration.EntityName;

                // Retrieve all attributes if no data is mapped.
                // If columns were mapped before, then we fetch only
                // the columns from Dynamics that we need in order to
                // optimize the performance of the data retrieval.
				if (Config.CustomConfiguration.ColumnsToFetch.Count > 0) {
					foreach (var col in Config.CustomConfiguration.ColumnsToFetch)
						Context.RequestedColumns.Add(new RequestedColumn(col));
				} else {
					// Retrieve all attributes from Dynamics
					string logicalName = "*";
					Context.RequestedColumns.Add (new RequestedColumn(logicalName));
				}
            }

			Helper.TraceFunctionEnd (ClassLogger);
        }
        
        public override bool CanGetOneItem()
        {
            return true;
        }

        /// <summary>
        /// Fetches one record by external ID. It needs the ordinal map from a previous GetItems or
        /// GetAvailableColumns call to find the ID column and its metadata. It returns null when no
        /// record is found.
        /// </summary>
        public override DataItem GetOneItem(int columnOrdinalExtID, string externalID)
        {
			Helper.TraceFunctionBegin (ClassLogger, columnOrdinalExtID, externalID);

			ValidateContext();

			var externalIdColumn = Context.GetColumnByOrdinal (columnOrdinalExtID);
			var attribute = externalIdColumn.AttributeMetadata;

            object convertedId = externalID;

            DynamicsTypeMapping mapping = null;
            // The external ID string is converted to the ID attribute's own type through its
            // mapping, from string to CRM value and back to the mapped value. Any conversion error
            // is swallowed and the raw string is used.
            if (DynamicsTypeMappings.TryGetMapping(attribute.AttributeType.Value, out mapping))
            {
                try
                {
                    object crmValue = mapping.GetCrmValue(externalIdColumn, null, externalID);
                    convertedId = mapping.GetValue(externalIdColumn, crmValue);
                }
                catch(Exception)
                {
                    // Indexing is only supported for certain types.
                    // Some custom attribute types do not allow indexing, so just use ther original
                    // string based value in that case.
                }
            }

            // The lookup reuses the requested columns and any filter stored by GetItems.
            Entity entity = Context.Dao.Retrieve(Context.CurrentEntity, attribute.LogicalName, convertedId, Context.RequestedColumns, Context.Filter);
            DataItemSimple returnedItem = null;
			if (entity != null)
			{
				DynamicsDataItem dynamicsDataItem =
                    new DynamicsDataItem(
                        entity,
                        Context.ColumnMap,
                        Config);

                // Add ID to the data item
                returnedItem = new DataItemSimple();
                // Only the external ID column is filled in the returned item.
                returnedItem.Add(columnOrdinalExtID, dynamicsDataItem.GetValue(columnOrdinalExtID));
			}


			Helper.TraceFunctionEnd(ClassLogger, returnedItem);
			return returnedItem;
        }

        public override void CompletedDataRetrieval()
        {
        }

        public override void Interrupt()
        {
            base.Interrupt();
        }

        public override bool CanUpdate()
        {
            // Updating is enabled as soon as any one column mapping allows update.
            return Config.ColumnMapping.Any(x => x.Update == true);
        }

        /// <summary>
        /// Checks the given columns that are set for update.
        /// Exception is thrown if any of the columns should not be updated
        /// in Dynamics CRM.
        /// </summary>
        /// <param name="updatedColumns">Columns to validate.</param>
        public override bool ValidateUpdateStatement(List<ColumnDefinition> updatedColumns)
        {
            // Checks every updated column against the main entity's metadata. Dotted link-entity
            // columns with Update set are rejected outright.
            ValidateContext();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;
			var entityInfo = GetEntityInfo(Context.CurrentEntity);

            foreach (var column in updatedColumns)
            {
                var columnMapping = (ColumnMappingData)Config.ColumnMapping.Find(x => x.SourceColumnName == column.Name);
                // If the configuration contains the specific column, check that the column can be updated in Dynamics
                if (columnMapping.Update)
                {
                    // Link Entities are not supported
                    if (column.Name.Contains("."))
                        throw new ArgumentException(string.Format("Integration does not support update to link entity values. Switch Update to \"False\" in column '{0}'.", column.Name));

                    AttributeMetadata attributeMetadata = entityInfo.GetAttribute(column.Name);

                    // Check if the column can be updated. If not, throw an exception.
                    if (attributeMetadata.IsValidForUpdate == false && DynamicsDao.IsEntityStateColumn(column.Name) == false)
                        throw new ArgumentException(string.Format("Dynamics CRM does not support updating the column '{0}'.", column.Name));
                }
            }

            return true;
        }

        /// <summary>
        /// Updates the item into Dynamics CRM.
        /// </summary>
        public override void UpdateItem(string extid, List<ColumnValue> values, List<ColumnValue> previousValues)
        {
            // Builds the previous and new property values for the configured entity and hands them
            // to the DAO. A DAO update conflict is turned into a generic exception with the
            // update-conflict message.
            ValidateContext();

			List<ColumnValue> safePreviousValues = new List<ColumnValue> ();
			// Previous values of link-entity (dotted) columns are excluded, since those columns
			// cannot be written.
			foreach (ColumnValue value in previousValues) {
				if (!value.Definition.Name.Contains (".")) {
					safePreviousValues.Add (value);
				}
			}

			IDictionary<string,string> references = new Dictionary<string,string>();
			List<string> ignoredColumns = new List<string> ();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;

            // Defaults		
            foreach (var state in Config.CustomConfiguration.DefaultStates)
            {
                // Default state-to-status pairs from configuration are copied into the DAO's
                // dictionary, replacing entries with the same state key.
                Context.Dao.DefaultStatesDictionary[state.State] = state.Status;
            }

            // Optimize performance by only retrieving the attributes of the mapped columns
			var requestedColumns = new List<RequestedColumn>();
            var mappings = Config.ColumnMapping.Where(x => x.MappingType != ColumnMappingType.None);
            foreach (ColumnMappingData mapping in mappings)
            {
				// Lookup columns record their referenced entity type for conversion.
				// Dictionary.Add throws if two mappings share a SourceColumnName.
				if (!string.IsNullOrWhiteSpace(mapping.ReferencedEntityType))
					references.Add(mapping.SourceColumnName, mapping.ReferencedEntityType);

				// Columns marked IgnoreOnUpdateConflict are left out of the previous values, so
				// they take no part in conflict checks against Dynamics.
				if (mapping.IgnoreOnUpdateConflict)
					ignoredColumns.Add(mapping.SourceColumnName);

				// The returned zone is not kept, but the call throws if a column set to use a
				// custom time zone names an unknown zone, which stops the update before any write.
				var customTimeZone = GetCustomTimeZoneID(mapping.SourceColumnName);

				requestedColumns.Add(new RequestedColumn(mapping, null));
            }

            // Only mapped columns are requested, and GetColumnByNameOrDefault resolves values
            // against this list.
            Context.RequestedColumns = requestedColumns;


			try {
				var entityInfo = GetEntityInfo(Context.CurrentEntity);

				// Both sequences are lazy, so each value is converted by GetAsDynamicsProperty
				// when the DAO enumerates it, inside this try block.
				var previous = safePreviousValues
					.Where(value => !ignoredColumns.Contains(value.Definition.Name))
					.Select( previousValue => GetAsDynamicsProperty(Context.GetColumnByNameOrDefault(previousValue.Definition.Name), entityInfo, previousValue, references));
				var refreshed = values
					.Select( value => GetAsDynamicsProperty(Context.GetColumnByNameOrDefault(value.Definition.Name), entityInfo, value, references));

				Context.Dao.UpdateEntity(entityInfo, extid, previous, refreshed, Context);
			} catch (DynamicsUpdateConflictException) {
				// Only DynamicsUpdateConflictException is translated; any other exception passes
				// through unchanged.
				throw new Exception (string.Format(Strings.ErrorUpdateConflict, "modified"));
			}

			Helper.TraceFunctionEnd(ClassLogger);
        }

        public override bool CanInsert()
        {
            // Inserting is enabled as soon as any one column mapping allows insert.
            return Config.ColumnMapping.Any(x => x.Insert == true);
        }

        public override bool CanReturnIdOnInsert()
        {
            return true;
        }

        /// <summary>
        ///  Checks the given columns that are set for insert.
        ///  Exception is thrown if any of the columns should not be inserted
        ///  to Dynamics CRM.
        /// </summary>
        /// <param name="insertedColumns">Columns to validate.</param>
        public override bool ValidateInsertStatement(List<ColumnDefinition> insertedColumns)
        {
			// Same checks as ValidateUpdateStatement, but against IsValidForCreate and the
			// mappings' Insert flag.
			ValidateContext ();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;
            EntityInfo entityInfo = GetEntityInfo(Context.CurrentEntity);

            foreach (var column in insertedColumns)
            {
                var columnMapping = (ColumnMappingData)Config.ColumnMapping.Find(x => x.SourceColumnName == column.Name);
                // If the configuration contains the specific column, check that the column can be inserted in Dynamics
                if (columnMapping.Insert)
                {
                    // Link Entities are not supported
                    if (column.Name.Contains("."))
                        throw new ArgumentException(string.Format("Integration does not support insert to link entity values. Switch Insert to \"False\" in column '{0}'.", column.Name));

                    AttributeMetadata attributeMetadata = entityInfo.GetAttribute(column.Name);

                    // Check if the column can be inserted. If not, throw an exception.
                    if (attributeMetadata.IsValidForCreate == false && DynamicsDao.IsEntityStateColumn(column.Name) == false)
                        throw new ArgumentException(string.Format("Dynamics CRM does not support inserting values to the column '{0}'.", column.Name));
                }
            }

            return true;
        }

        /// <summary>
        /// Inserts the item into Dynamics CRM.
        /// </summary>
        public override string InsertItem(List<ColumnValue> values, string title)
        {
			// Builds property values for a new record of the configured entity and returns the new
			// record's GUID as a string.
			ValidateContext();

			IDictionary<string,string> references = new Dictionary<string,string>();
			List<string> ignoredColumns = new List<string> ();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;

            // Defaults		
            foreach (var state in Config.CustomConfiguration.DefaultStates)
            {
                Context.Dao.DefaultStatesDictionary[state.State] = state.Status;
            }

            // Optimize performance by only retrieving the attributes of the mapped columns
			var requestedColumns = new List<RequestedColumn>();
            var mappings = Config.ColumnMapping.Where(x => x.MappingType != ColumnMappingType.None);
            foreach (ColumnMappingData mapping in mappings)
            {
				if (!string.IsNullOrWhiteSpace(mapping.ReferencedEntityType))
					references.Add(mapping.SourceColumnName, mapping.ReferencedEntityType);

				if (mapping.IgnoreOnUpdateConflict)
					ignoredColumns.Add(mapping.SourceColumnName);

				var customTimeZone = GetCustomTimeZoneID(mapping.SourceColumnName);

				requestedColumns.Add(new RequestedColumn(mapping, null));
            }

            Context.RequestedColumns = requestedColumns;

			// Collects the names of columns whose property is left out of the insert when their
			// value is null. The DAO receives this set with the values.
			HashSet<string> dropPropertyWhenNull = new HashSet<string> ();
			if(Context.RequestedColumns != null)
			{
				foreach(var column in Context.RequestedColumns)
				{
					if(column.DropPropertyFromInsertIfNull)
						dropPropertyWhenNull.Add(column.Name);
				}
			}

			var entityInfo = GetEntityInfo(Context.CurrentEntity);

			// Conversion is deferred until InsertEntity enumerates the sequence.
			var refreshed = values
					.Select( value => GetAsDynamicsProperty(Context.GetColumnByNameOrDefault(value.Definition.Name), entityInfo, value, references));

			Guid createdId = Context.Dao.InsertEntity (Context.CurrentEntity, refreshed, dropPropertyWhenNull);

            Helper.TraceFunctionEnd(ClassLogger, createdId);

            // Return created Entity ID
			return createdId.ToString();
        }

        public override bool CanDelete()
        {
            return Config.CustomConfiguration.AllowDelete == true;
        }

        /// <summary>
        /// Checks if the given column can be used for Delete.
        /// If AllowDelete is set to true, then the column has to be the 
        /// primary key of the current entity.
        /// </summary>
        public override bool ValidateDeleteStatement(ColumnDefinition extidColumn)
        {
            // With deletion disabled, there is nothing to check and the statement is accepted.
            if (Config.CustomConfiguration.AllowDelete == false)
                return true;

			ValidateContext();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;

			var entityInfo = GetEntityInfo(Context.CurrentEntity);

			// Deletion requires the external ID column to be the entity's primary key attribute,
			// because DeleteItem passes the external ID to Dynamics as the record GUID.
			if (extidColumn.Name != entityInfo.PrimaryKey)
            {
                string error = String.Format("Deleting records of the entity '{1}' is not supported with the current settings.\n\n" +
                                             "To enable deletion, map the Dynamics CRM primary key attribute '{0}' to the Object ID field in M-Files.\n\n" +
                                             "Primary key attribute in Dynamics CRM is '{2}'. Object ID attribute in M-Files is '{3}'",
                                             entityInfo.PrimaryKey,
                                             Context.CurrentEntity,
                                             entityInfo.PrimaryKey,
                                             extidColumn.Name);
                throw new ArgumentException(error);
            }

            Helper.TraceFunctionEnd(ClassLogger, true);
            return true;
        }

        /// <summary>
        /// Deletes an item with the given ID.
        /// </summary>
        public override void DeleteItem(ColumnValue extid)
        {
            ValidateContext();

            Context.CurrentEntity = Config.CustomConfiguration.EntityName;

            // The external ID value must be GUID text; the Guid constructor throws FormatException
            // otherwise.
            Context.Dao.DeleteEntity(Context.CurrentEntity, new Guid(extid.Value.ToString()));

            Helper.TraceFunctionEnd(ClassLogger);
        }


        /// <summary>
        /// Guard used by every method that touches Context; it fails in placeholder mode and after
        /// the connection is closed.
        /// </summary>
        private void ValidateContext()
        {
            if(Context == null)
                throw new InvalidOperationException();
        }

        private static string GetDisplayName(AttributeMetadata attribute)
        {
            return attribute.LogicalName;
        }

        /// <summary>
        /// Helper function for converting M-Files property value to Dynamics CRM property value.
        /// </summary>
        /// <param name="references">Lookup attribute data types. Lookup attributes are referenced with a data type name in M-Files. 
        /// These attibutes require a GUID in Dynamics, so a conversion has to be done. </param>
        private KeyValuePair<string, object> GetAsDynamicsProperty(RequestedColumn column, EntityInfo entityInfo, ColumnValue value, IDictionary<string,string> references)
        {
            // The attribute is looked up on the main entity by the M-Files column name. An
            // explicit conversion set on the requested column takes precedence over the
            // attribute's type mapping.
            AttributeMetadata attribute = entityInfo.GetAttribute(value.Definition.Name);

			DynamicsTypeMapping mapping;

			if(!string.IsNullOrEmpty(column.ExplicitConversion))
			{
				mapping = DynamicsTypeExplicitMappings.GetMapping(column.ExplicitConversion);
			}
			else
			{
				// An attribute type with no registered mapping cannot be written, and the error
				// names the attribute's display name.
				if (!DynamicsTypeMappings.TryGetMapping (attribute.AttributeType.Value, out mapping))
					throw new NotSupportedException (string.Format ("Unexpected Dynamics CRM attribute type. ({0})", attribute.DisplayName));
			}
			
            string referencedEntity;
            // referencedEntity stays null for columns that have no lookup reference configured.
            references.TryGetValue(value.Definition.Name, out referencedEntity);
            return mapping.GetCrmProperty(column, referencedEntity, attribute.LogicalName, value.Value);
        }

        /// <summary>
        /// For LocalFile, the FetchXml setting is a file path whose text is read from disk. For
        /// FromConfiguration, XmlField is the XML itself. Any other provider gives an empty string,
        /// which callers treat as no FetchXML.
        /// </summary>
        private string ReadFetchXmlFileContents()
        {
            string fetchXml = string.Empty;
            if(Config.CustomConfiguration.ProviderType == FetchXmlProviderType.LocalFile)
            {
                fetchXml = System.IO.File.ReadAllText(Config.CustomConfiguration.FetchXml);
            }
            else if(Config.CustomConfiguration.ProviderType == FetchXmlProviderType.FromConfiguration)
            {
                fetchXml = Config.CustomConfiguration.XmlField;
            }

            return fetchXml;
        }

		/// <summary>
		/// Returns cached metadata for an entity and refreshes it from the DAO only on first use.
		/// Callers that need current metadata call Refresh themselves.
		/// </summary>
		internal EntityInfo GetEntityInfo(string entityName)
		{
			EntityInfo entityInfo = null;
			if (!m_cachedEntities.ContainsKey(entityName))
			{
				entityInfo = new EntityInfo(entityName);
				entityInfo.Refresh(Context.Dao);
				m_cachedEntities[entityName] = entityInfo;
			}
			else
			{
				entityInfo = m_cachedEntities[entityName];
			}

			return entityInfo;
		}

        #region helpers
        //-------------------------------------------------------------------------------------------
        // Helpers
        //-------------------------------------------------------------------------------------------
        public static System.Net.NetworkCredential GetNetworkCredentials(string username, string password, string domain)
        {
            System.Net.NetworkCredential credentials = null;
            var secPass = Helper.StringToSecure(password);
            if(string.IsNullOrEmpty(domain))
                credentials = new System.Net.NetworkCredential(username, secPass);
            else
                credentials = new System.Net.NetworkCredential(username, secPass, domain);

            return credentials;
        }

        private static void ThrowMissingParameterException(string parameter)
        {
            throw new ArgumentException(string.Format("Missing parameter: '{0}'", parameter));
        }

        /// <summary>
        /// Parses a ';'-separated "key=value" list into a dictionary with lowercase keys. The value
        /// is everything after the first '=', including its leading spaces. For example,
        /// "Timeout=30; Domain = corp" gives timeout "30" and domain " corp". Parts without '=' are
        /// skipped, and a repeated key makes ToDictionary throw.
        /// </summary>
        private static IDictionary<string, string> ParseSettings(string settingsString)
        {
            // Group: 'type'
            // Group: 'value'
            Regex pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");

            // Separate all 'ID=VALUE' pairs
            // Try to match each pair with the regex
            // Filter successfull matches that valid
            // Transform into a dictionary dictionary with ID as key and VALUE as value
            IDictionary<string, string> results = settingsString.Split(';')
                                                                .Select(pair => pairRegex.Match(pair))
                                                                .Where(m => m.Success)
                                                                .ToDictionary(
                                                                    m => m.Groups["type"].Value.ToLower(),
                                                                    m => m.Groups["value"].Value
                                                                );

            return results;
        }
        
        /// <summary>
        /// Same parsing as ParseSettings, but pairs are separated by commas.
        /// </summary>
        private static IDictionary<string, string> ParseKeyValues(string keyvaluesString)
        {
            // Group: 'type'
            // Group: 'value'
            Regex pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");

            // Separate all 'ID=VALUE' pairs
            // Try to match each pair with the regex
            // Filter successfull matches that valid
            // Transform into a dictionary dictionary with ID as key and VALUE as value
            IDictionary<string, string> parsedKeyvalues = keyvaluesString.Split(',')
                                                                .Select(pair => pairRegex.Match(pair))
                                                                .Where(m => m.Success)
                                                                .ToDictionary(
                                                                    m => m.Groups["type"].Value.ToLower(),
                                                                    m => m.Groups["value"].Value
                                                                );
            return parsedKeyvalues;
        }

        /// <summary>
        /// Returns the customtimezone setting with underscores turned into spaces, or null when it
        /// is absent. For example, "W._Europe_Standard_Time" becomes "W. Europe Standard Time".
        /// FindSystemTimeZoneById throws if no such zone exists.
        /// </summary>
        private static string GetCustomTimeZoneID(IDictionary<string, string> settings)
        {
			String customTimeZone = null;
            if (settings.ContainsKey("customtimezone"))
            {
                customTimeZone = settings["customtimezone"].Replace("_", " ");
                // Check if value is valid timezone
                // This will throw an exception if value is invalid
                TimeZoneInfo zoneinfo = TimeZoneInfo.FindSystemTimeZoneById(customTimeZone);
            }
            
            return customTimeZone;
        }

		/// <summary>
		/// Returns the column's CustomTimeZone, or null if the column is not mapped. Underscores
		/// are replaced and the zone is validated only when the column uses the custom-time-zone
		/// option; otherwise the raw value is returned unchanged.
		/// </summary>
		private string GetCustomTimeZoneID(string columnName)
        {
			ColumnMappingData columnMapping = (ColumnMappingData)Config.ColumnMapping.Where (x => x.SourceColumnName == columnName).FirstOrDefault ();
			string customTimeZone = columnMapping?.CustomTimeZone;

            if (!String.IsNullOrEmpty(customTimeZone)) {
				if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.UseCustomTimeZone) {
					customTimeZone = customTimeZone.Replace ("_", " ");
					// Check if value is valid timezone
					// This will throw an exception if value is invalid
					TimeZoneInfo zoneinfo = TimeZoneInfo.FindSystemTimeZoneById (customTimeZone);
				}
			}
            
            return customTimeZone;
        }

        /// <summary>
        /// Parses "state/status" pairs separated by commas into a map. For example, "0/1, 1/2"
        /// gives 0→1 and 1→2.
        /// </summary>
        internal static Dictionary<int, int> ParseStateStatusPairs(string defaultStates)
        {
            Dictionary<int, int> dictionary = new Dictionary<int, int>();

            List<string> pairs = defaultStates.Split(',')
                                               .Select(x => x.Trim())
                                               .ToList();

            int splitter;
            string state;
            string status;

            foreach (string pair in pairs)
            {
                splitter = pair.IndexOf('/');

                // A pair needs a '/' after at least one character. "3", "/2" and an empty input
                // all reach the exception below, non-numeric parts make Int32.Parse throw, and a
                // repeated state makes Add throw.
                if (splitter > 0)
                {
                    state = pair.Substring(0, splitter).Trim();
                    status = pair.Substring(splitter + 1).Trim();

                    dictionary.Add(Int32.Parse(state), Int32.Parse(status));
                }
                else
                {
                    throw new ArgumentException(String.Format("Invalid state and status pair in defaultstate-parameter: {0}", pair));
                }
            }

            return dictionary;
        }
        #endregion helpers

    }
}
