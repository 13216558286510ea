using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using CyviRel.DynamicsCRM.MFCrmServiceDiscovery;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.Authentication;
using MFiles.Extensibility.ExternalRepositories;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace CyviRel.EOT.Dynamics
{
	/// <summary>
	/// Data Access in the Dynamics 365 CRM.
	/// </summary>
	class DynamicsDao
		: IDisposable
	{
		/// <summary>
		/// Statuscode value for active state.
		/// </summary>
		private const int STATUSCODE_ACTIVE = 1;

		/// <summary>
		/// Statuscode value for inactive state.
		/// </summary>
		private const int STATUSCODE_INACTIVE = 2;

		/// <summary>
		/// Option to deploy organisation
		/// </summary>
		public enum DeploymentType
		{
			/// <summary>
			/// On-premises hosting required an organisation to deploy with Active Directory setup with AD FS (also known as claims). 
			/// </summary>
			OnPremise = 0,
			/// <summary>
			/// Internet-facing deploymet 
			/// </summary>
			InternetFacingDeployment,
			/// <summary>
			/// Use a Microsoft education or Office 365 business account
			/// </summary>
			Online
		}

		/// <summary>
		/// Client connection.
		/// </summary>
		private IOrganizationService m_service = null;

		/// <summary>
		/// Flag if connection has been established.
		/// </summary>
		public bool Connected
		{
			get { return m_service != null; }
		}

		/// <summary>
		/// Number of rows to retrieve per fetch
		/// </summary>
		public int RetrievePageSize { get; set; }

		/// <summary>
		/// Default states for given states.
		/// Set to null to use default mappings for the states supported by the M-Files.
		/// </summary>
		public Dictionary<int, int> DefaultStatesDictionary { get; set; }

		/// <summary>
		/// Data Structure designed specifically to wrap username and password.
		/// </summary>
		public IAuthenticationDataStore AuthenticationDataStore { get; set; }

		/// <summary>
		/// Authentication data containing user to impersonate.
		/// </summary>
		public AuthenticationData AuthenticationData { get; set; }
		/// <summary>
		/// Static reference to the current class logger.
		/// </summary>
		static Logger ClassLogger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="connectionSettings">Settings for connecting to Microsoft CRM service.</param>
		/// <param name="authenticationData">Authentication Data.</param>
		/// <param name="authenticationDataStore">Data store for authentication.</param>
		public DynamicsDao(ConnectionSettings connectionSettings, AuthenticationData authenticationData, IAuthenticationDataStore authenticationDataStore)
		{
			AuthenticationData = authenticationData;
			AuthenticationDataStore = authenticationDataStore;
			// Basic validation for the input.
			if (connectionSettings == null
				|| String.IsNullOrWhiteSpace(connectionSettings.ClientId)
				)
			{
				throw new System.Exception(Strings.ErrorConnectionFailed + "\n" + Strings.InfoInvalidConfiguration);
			}

			if (string.IsNullOrWhiteSpace(connectionSettings.Url))
			{
				throw new System.Exception(Strings.ErrorConnectionFailed + "\n" + Strings.InfoInvalidConfiguration);
			}

			RetrievePageSize = connectionSettings.PageSize;

			DefaultStatesDictionary = new Dictionary<int, int>();


			if (connectionSettings.AuthType == Configuration.AuthenticationType.OAuth)
			{
				// OAuth takes user credentials from the authentication data and writes them into
				// the settings, so GetConnectionString sees them; other types need a client secret
				// instead.
				if (!AuthenticationData.Data.TryGetValue("username", out string username) ||
					!AuthenticationData.Data.TryGetValue("password", out string password))
				{
					throw new Exception("Connection to Dynamics 365 service failed:\r\nMissing connection authentication data.");
				}
				if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
				{
					throw new Exception("The authentication couldn't be completed. The credentials can't be empty or contain only whitespaces.");
				}
				connectionSettings.UserName = username;
				connectionSettings.Password = password;
			}
			else
			{
				if (string.IsNullOrWhiteSpace(connectionSettings.ClientSecret))
				{
					throw new Exception("The authentication couldn't be completed. The client secret can't be empty or contain only whitespaces.");
				}
			}
			// Connect to CRM service.
			CreateClientConnection(connectionSettings);
		}

		/// <summary>
		///  Destructor.
		/// </summary>
		~DynamicsDao()
		{
			Dispose(false);
		}

		/// <summary>
		/// Create cient service connection with Microsoft.Xrm.Tooling.Connector
		/// </summary>
		/// <param name="settings">Settings for Microsoft Dynamics 365.</param>
		private void CreateClientConnection(ConnectionSettings settings)
		{
			// This sets the process-wide protocol for every ServicePoint, not just this
			// connection; TLS 1.2 is used when the settings specify none.
			ServicePointManager.SecurityProtocol = (
				settings.Security ?? ConnectionSettings.DEFAULT_SECURITY_PROTOCOL
			);

			// Process-wide callback: accepts a certificate only when there are no policy errors,
			// and replaces any callback set elsewhere in the process.
			ServicePointManager.ServerCertificateValidationCallback = (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
			{
				return sslPolicyErrors == SslPolicyErrors.None;
			};

			Microsoft.Xrm.Tooling.Connector.CrmServiceClient svcClient =
			new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(settings.GetConnectionString());
			GetServiceInternal(svcClient);
		}

		/// <summary>
		/// Get Organization Service using CrmServiceClient
		/// </summary>
		/// <param name="client">Microsoft CRM Service client</param>
		private void GetServiceInternal(Microsoft.Xrm.Tooling.Connector.CrmServiceClient client)
		{
			// CrmServiceClient does not throw on failed login; IsReady must be checked, and the
			// last error and exception are copied into the thrown exception.
			if (!client.IsReady) {
				string error = "Connection to Dynamics 365 service failed";
				if (string.IsNullOrEmpty(client.LastCrmError))
				{ error += "."; }
				else { error += ":\r\n" + client.LastCrmError; }
				if (client.LastCrmException == null) throw new Exception(error);

				throw new Exception(error, client.LastCrmException);
			}

			// m_service is set only on success, so Connected stays false after a failed
			// connection.
			m_service = client;
		}

		/// <summary>
		/// Returns all columns of an entity.
		/// </summary>
		/// <param name="entityType">Type of an entity.</param>
		/// <param name="guid">Object identifier.</param>
		/// <returns>Entity.</returns>
		/// <exception cref="System.ArgumentException">Unknown entity.</exception>
		public Entity GetEntity(string entityType, string guid)
		{
			var columns = new List<RequestedColumn>();
			columns.Add(new RequestedColumn("*"));

			var entity = Retrieve(
				entityType,
				guid,
				columns
			);

			if (entity == null)
				throw new System.ArgumentException(string.Format("Unknown entity: '{0}'.", guid));

			return entity;
		}

		/// <summary>
		/// Retrieve an individual entity.
		/// </summary>
		/// <param name="entityType"></param>
		/// <param name="guid"></param>
		/// <param name="columns"></param>
		/// <returns></returns>
		public Entity Retrieve(
			string entityType,
			string guid,
			List<RequestedColumn> columns
		)
		{
			// Get id.
			Microsoft.Xrm.Sdk.EntityReference entityReference = new Microsoft.Xrm.Sdk.EntityReference();

			// Set type
			entityReference.LogicalName = entityType;
			
			// Set id
			try
			{
				// A malformed id is reported as ArgumentException before any service call is made.
				entityReference.Id = new Guid(guid);
			}
			catch (FormatException e)
			{
				throw new ArgumentException(
					string.Format("Invalid GUID for {0}: {1}", entityType, guid),
					e
				);
			}

			// Get metadata.
			Microsoft.Xrm.Sdk.Query.ColumnSet columnSet = GetColumnSet(columns);
			Microsoft.Xrm.Sdk.Messages.RetrieveRequest retrieve = new RetrieveRequest();
			retrieve.ColumnSet = columnSet;
			retrieve.Target = entityReference;
			Entity entity = null;
			try
			{
				// Any failure, including not found, permission or network errors, is turned into a
				// null result; GetEntity then reports it as an unknown entity.
				Microsoft.Xrm.Sdk.Messages.RetrieveResponse response = (Microsoft.Xrm.Sdk.Messages.RetrieveResponse)m_service.Execute(retrieve);
				entity = response.Entity;
			}
			catch (System.Exception)
			{
				entity = null;
			}

			return entity;
		}

		

		/// <summary>
		/// Retrieve an individual entity.
		/// </summary>
		/// <param name="entityType">Requested entity type.</param>
		/// <param name="attributeName">Name of an attribute.</param>
		/// <param name="attributeValue">Value of an attribute to retrieve by.</param>
		/// <param name="columns">Columns to retrieve.</param>
		/// <param name="childFilter">Optional filter restricting query results.</param>
		/// <returns>Found entity, or null, if not found.</returns>
		public Entity Retrieve(
			string entityType,
			string attributeName,
			Object attributeValue,
			List<RequestedColumn> columns,
			FilterExpression childFilter
		)
		{
			var filter = new FilterExpression();

			if (childFilter != null)
				filter.AddFilter(childFilter);

			filter.AddCondition(
				attributeName,
				ConditionOperator.Equal,
				attributeValue
			);

			var entities = RetrieveMultiple(
				entityType,
				columns,
				filter,
				null
			);

			return entities.FirstOrDefault();
		}

		/// <summary>
		/// Retrieve multiple Entities.
		/// </summary>
		/// <param name="entityType">Type of an entity.</param>
		/// <param name="columns">Columns to retrieve. Set first or last element to '*' to retrieve all.</param>
		/// <param name="filter">Filte expression.</param>
		/// <param name="limit">Maximum number of rows.</param>
		/// <returns>Found entities.</returns>
		public IEnumerable<Entity> RetrieveMultiple(
			string entityType,
			List<RequestedColumn> columns,
			FilterExpression filter,
			int? limit
		)
		{
			var pagingInfo = new PagingInfo();
			pagingInfo.Count = RetrievePageSize;
			pagingInfo.PageNumber = 1;
			pagingInfo.PagingCookie = null;

			var columnSet = GetColumnSet(columns);

			// Distinct avoids duplicate rows when the filter joins through linked records.
			var query = new QueryExpression
			{
				EntityName = entityType,
				ColumnSet = columnSet,
				Criteria = filter,
				Distinct = true,
				PageInfo = pagingInfo
			};

			return RetrieveMultiple(query, limit);
		}

		/// <summary>
		/// Retrieves multiple activity entities
		/// </summary>
		/// <param name="query">Query expression</param>
		/// <param name="limit">The maximum number of entities to fetch.</param>
		/// <returns>List of entities.</returns>
		public IEnumerable<Entity> RetrieveMultiple(QueryExpression query, int? limit)
		{
			int fetched = 0;

			// Request ID for debugging.
			Guid requestId = Guid.NewGuid();

			// Pages are fetched lazily: each page request runs only when the caller enumerates
			// past the previous page, so errors surface during enumeration rather than when this
			// method is called.
			while (true) {
				EntityCollection results;

				try {
					RetrieveMultipleRequest request = new RetrieveMultipleRequest();
					request.Query = query;
					Helper.TraceRequest(ClassLogger, requestId, request);
					RetrieveMultipleResponse response = (RetrieveMultipleResponse)m_service.Execute(request);
					Helper.TraceResponse(ClassLogger, requestId, response);
					results = response.EntityCollection;
				} catch (Exception x) {
					string message = Helper.CombineWithInnerException(
						x,
						"Retrieving data from Dynamics CRM failed. Reason: {0}"
					);
					throw new IOException(message);
				}

				foreach (Entity fetchedEntity in results.Entities) {
					Helper.TraceEntityRetrieval(ClassLogger, requestId, fetchedEntity);

					yield return fetchedEntity;

					// fetched is counted only when a limit is given; with a limit of 3 and a page
					// size of 50, three entities are yielded and the inner loop stops after the
					// third.
					if (limit.HasValue) {
						fetched++;
						if (fetched >= limit.Value) {
							break;
						}
					}
				}

				// Leaves the outer loop as well, so no further page is requested once the limit is
				// reached.
				if (limit.HasValue && fetched >= limit.Value)
					break;

				if (results.MoreRecords) {
					// The query object is mutated in place; the caller's QueryExpression ends on
					// the last page number and cookie, so reusing it starts from there rather than
					// page 1.
					query.PageInfo.PageNumber++;
					query.PageInfo.PagingCookie = results.PagingCookie;
				} else {
					break;
				}
			}
		}

		/// <summary>
		/// Retrieve the meta data of given entity.
		/// </summary>
		/// <param name="entityName">Name of the given entity.</param>
		/// <returns>Entity metadata.</returns>
		public EntityMetadata RetrieveEntityMetadata(String entityName)
		{
			RetrieveEntityRequest allMetadataRequest = new RetrieveEntityRequest
			{
				EntityFilters = EntityFilters.Attributes | EntityFilters.Entity | EntityFilters.Privileges | EntityFilters.Relationships,
				RetrieveAsIfPublished = false,
				LogicalName = entityName
			};

			RetrieveEntityResponse response = null;

			try {
				response = (RetrieveEntityResponse)m_service.Execute(allMetadataRequest);
			} catch (Exception x) {
				string message = string.Format("Retrieving columns for entity: '{0}' failed. ", entityName)
					+ "Reason: {0}";
				message = Helper.CombineWithInnerException(
					x,
					message
				);
				throw new IOException(message, x);
			}

			return response.EntityMetadata;
		}

		/// <summary>
		/// Deletes given entity.
		/// </summary>
		/// <param name="entityName">Entity type name.</param>
		/// <param name="entityId">Entity unique identifier.</param>
		public void DeleteEntity(string entityName, Guid entityId)
		{
			EntityReference entityReference = new EntityReference();
			entityReference.Id = entityId;
			entityReference.LogicalName = entityName;

			DeleteRequest request = new DeleteRequest();
			request.Target = entityReference;

			try {
				DeleteResponse response = (DeleteResponse)m_service.Execute(request);

			} catch(Exception x) {
				throw new IOException(
					string.Format("Deleting entity instance '{0}' failed. Reason: {1}", entityName, x.Message)
				);
			}
		}
		/// <summary>
		/// Updates a given entity.
		/// </summary>
		/// <param name="entity">Entity type.</param>
		/// <param name="entityId">Entity unique identifier.</param>
		/// <param name="previousProperties">Properties before they have been edited in M-Files or null.</param>
		/// <param name="properties">Updated properties.</param>
		/// <param name="context">Connection context.</param>
		/// <exception cref="DynamicsUpdateConflictException">Could not update due to conflicting changes in Microsoft Dynamics.</exception>
		public void UpdateEntity(EntityInfo entity, string entityId, IEnumerable<KeyValuePair<string, object>> previousProperties, IEnumerable<KeyValuePair<string, object>> properties, ConnectionContext context)
		{
			var entityFromCrm = GetEntity(entity.Name, entityId);

			// Conflict check: any property whose pre-edit value differs from the value now in CRM
			// means the record changed since it was last read, so the update is refused before
			// anything is written. Without previous properties nothing is checked.
			if (previousProperties != null && GetUpdatedProperties(entityFromCrm.Attributes, previousProperties, context).Any())
				throw new DynamicsUpdateConflictException();

			// Skipping null propeties if missing from CRM
			var updatedProperties = GetUpdatedProperties(entityFromCrm.Attributes, properties, context).ToList();

			if (!updatedProperties.Any())
				return;


			// statecode and statuscode are removed from the list here because they cannot be
			// written through UpdateRequest; they are applied afterwards with SetStateRequest.
			var statuses = ExtractEntityStateProperties(updatedProperties);


			// The list can become empty after the state columns are removed, for example when only
			// statecode changed; then no UpdateRequest is sent and only the state is set.
			if (updatedProperties.Any())
			{
				// The fetched entity is reused as the update target with its attributes replaced,
				// so only changed columns are sent while LogicalName and Id stay those of the
				// retrieved record.
				entityFromCrm.Attributes.Clear();
				entityFromCrm.Attributes.AddRange(updatedProperties.ToArray());

				UpdateRequest request = new UpdateRequest();
				request.Target = entityFromCrm;

				try {
					UpdateResponse response = (UpdateResponse)m_service.Execute(request);
				} catch (Exception x) {
					throw new IOException(
						string.Format("Updating the record '{0}' failed. Reason: {1}", entity.Name, x.Message)
					);
				}
			}

			// The state is set only after the attribute update succeeds; if this step fails, the
			// attributes are already saved, which the error message states.
			if (statuses.Any()) {
				//Update of state codes.
				try {
					Guid entityGuid = new Guid(entityId);
					UpdateEntityState(entity.Name, entityGuid, statuses);
				} catch (Exception x) {
					throw new IOException(
						string.Format("Updating the record '{0}' was otherwise succesfull but settings its state failed. Reason: {1}", entity.Name, x.Message)
					);
				}
			}
		}

		/// <summary>
		/// Insert a new entity to Microsoft Dynamics.
		/// </summary>
		/// <param name="entityName">Name of the entity type.</param>
		/// <param name="properties">Properties.</param>
		/// <param name="dropIfNullProperties">Propeties whose null value is dropped.</param>
		/// <returns>Identifier of an new instance. Format is not specified.</returns>
		public Guid InsertEntity(
			string entityName,
			IEnumerable<KeyValuePair<string, Object>> properties,
			HashSet<string> dropIfNullProperties
		)
		{
			// Drop all properties with dropped elements.
			var propList = properties.ToList();
			// Null values are dropped only for keys named in dropIfNullProperties; other nulls are
			// sent to CRM as explicit nulls. i-- keeps the index on the shifted element.
			for (int i = 0; i < propList.Count; i++) {
				var prop = propList[i];

				if (prop.Value == null) {
					if (dropIfNullProperties.Contains(prop.Key)) {
						propList.RemoveAt(i);
						i--;
					}
				}
			}

			// Handle states.
			var statuses = ExtractEntityStateProperties(propList);

			Entity entity = new Entity();
			entity.LogicalName = entityName;

			entity.Attributes.AddRange(propList.ToArray());

			CreateRequest request = new CreateRequest();
			request.Target = entity;

			Guid entityGuid;
			try {
				CreateResponse response = (CreateResponse)m_service.Execute(request);
				entityGuid = response.id;
			} catch (Exception x) {
				throw new IOException(
					string.Format("Inserting the record '{0}' failed. Reason: {1}", entityName, x.Message)
				);
			}

			//Insert of state codes.
			if (statuses.Any()) {
				try {
					UpdateEntityState(entityName, entityGuid, statuses);
				} catch (Exception x) {
					throw new IOException(
						string.Format("Inserting the record '{0}' was succesfull but settings its state failed. Reason: {1}", entityName, x.Message)
					);
				}
			}

			return entityGuid;
		}

		/// <summary>
		/// Updates entity state of the given entity.
		/// </summary>
		/// <param name="entityName">Type of the entity.</param>
		/// <param name="entityGuid">Identifier of an entity.</param>
		/// <param name="stateProperties">State properties to set.</param>
		public void UpdateEntityState(string entityName, Guid entityGuid, Dictionary<string, object> stateProperties)
		{
			if (!stateProperties.TryGetValue("statecode", out var state))
				throw new IOException(
						string.Format("Updating the state of the record '{0} failed. No 'statecode'-property provided.", entityName)
					);
			// Values in stateProperties are the whole KeyValuePair boxed by
			// ExtractEntityStateProperties, not the raw value, hence the unwrap.
			var stateVal = ((KeyValuePair<string, object>)state).Value;

			bool defaultStatusSet = stateProperties.TryGetValue("statuscode", out var status);
			object statusVal = null;
			//Set default statuses..
			if (!defaultStatusSet)
			{
				// statecode must be an OptionSetValue here; any other type throws
				// InvalidCastException.
				OptionSetValue stateOptionSet = ((OptionSetValue)stateVal);
				int stateCode = stateOptionSet.Value;
				// Configured default states are used when there are any; otherwise the built-in
				// mapping below applies.
				if (DefaultStatesDictionary != null && DefaultStatesDictionary.Count > 0)
				{
					//Use state mapping function
					int defaultStatus = 0;
					bool statusFound = DefaultStatesDictionary.TryGetValue(stateCode, out defaultStatus);
					if (statusFound)
						statusVal = new OptionSetValue(defaultStatus);
					else
						throw new ArgumentException(string.Format("The defaultstates-parameter did not have default statuscode for state '{0}'.", stateCode));

				}
				else
				{
					//Use default mappings.
					if (stateCode == 0)
						statusVal = new OptionSetValue(STATUSCODE_ACTIVE);
					else if (stateCode == 1)
						statusVal = new OptionSetValue(STATUSCODE_INACTIVE);
					else
						throw new ArgumentException(string.Format("No default statuscode-property for given statecode-property. Statecode was: {0}", stateCode));
				}
			}
			else
			{
				statusVal = ((KeyValuePair<string, object>)status).Value;
			}

			// Setup request
			SetStateRequest setStateRequest = new SetStateRequest();
			setStateRequest.State = (OptionSetValue)stateVal;
			setStateRequest.Status = (OptionSetValue)statusVal;
			EntityReference reference = new EntityReference(
				entityName,
				entityGuid
			);
			setStateRequest.EntityMoniker = reference;
			
			
				//Execute and update
				m_service.Execute(setStateRequest);
			
		}

		/// <summary>
		/// Convert fetchXml to query Expression
		/// </summary>
		/// <param name="fetchXml">Fetch XML</param>
		public QueryExpression ConvertFetchXml(string fetchXml)
		{
			FetchXmlToQueryExpressionRequest fetchRequest = new FetchXmlToQueryExpressionRequest
			{
				FetchXml = fetchXml
			};
			FetchXmlToQueryExpressionResponse fetchResponse = (FetchXmlToQueryExpressionResponse)m_service.Execute(fetchRequest);
			return fetchResponse.Query;
		}

		/// <summary>
		/// Isentity state column
		/// </summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>true if entity column name status.</returns>
		public static bool IsEntityStateColumn(string columnName)
		{
			if (columnName == "statecode" || columnName == "statuscode")
				return true;
			return false;
		}

		/// <summary>
		/// Extract status properies from given entity or property list.
		/// </summary>
		/// <param name="properties">Properies</param>
		/// <returns>Extracted entity states.</returns>
		private static Dictionary<string, object> ExtractEntityStateProperties(List<KeyValuePair<string, object>> properties)
		{

			var statuses = new Dictionary<string, object>();
			for (int i = 0; i < properties.Count; i++) {
				var kvp = properties.ElementAt(i);
				if (IsEntityStateColumn(kvp.Key)) {
					// The whole pair is stored as the value; UpdateEntityState unwraps it. A
					// duplicate key in the list makes Add throw ArgumentException.
					statuses.Add(kvp.Key, kvp);
					// Removing from the caller's list mutates it; i is decremented so the element
					// shifted into position i is not skipped.
					properties.RemoveAt(i);
					i--;
				}
			}

			return statuses;
		}

		#region IDisposable implementation

		/// <summary>
		/// Dispose object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Actual implementation of the disposing.
		/// </summary>
		/// <param name="disposing">Are we disposing object.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing) {
				// Dispose of the Microsoft CRM WCF proxy.
				if (m_service != null) {
					// Disposing services aren't well documented in .NET API Documentation, but we still do as the sample did:
					(m_service as IDisposable)?.Dispose();
				}

				// Cleared even when the service does not implement IDisposable, so Connected
				// reports false afterwards.
				m_service = null;
			}
		}

		#endregion IDisposable implementation

		#region Construction utilities


		/// <summary>
		/// Get the CRM Policy
		/// </summary>
		/// <param name="discoveryService">Dynamics 365 Discovery service proxy</param>
		private string GetPolicy(CrmDiscoveryServiceSoapClient discoveryService)
		{
			var request = new RetrievePolicyRequest();

			// Execute retrieveserviceend service request.
			var response = (RetrievePolicyResponse)discoveryService.Execute(request);
			return response.Policy;
		}

		/// <summary>
		/// Gets the details of the corresponding organization
		/// </summary>
		/// <param name="deploymentType">indicates the deployment type of the organization</param>
		/// <param name="organizationUniqueName">unique name of the organization</param>
		/// <param name="wlidTicket">indicates the live-id credential ticket</param>
		/// <param name="discoveryService">Dynamics 365 Discovery service proxy</param>
		private OrganizationDetail GetOrganizationDetails(DeploymentType deploymentType, string organizationUniqueName, string wlidTicket, CrmDiscoveryServiceSoapClient discoveryService)
		{
			OrganizationDetail organizationDetail = null;

			//On-premise Deployment
			if (deploymentType == DeploymentType.OnPremise) {
				var request = new RetrieveOrganizationsRequest();
				request.PassportTicket = wlidTicket;

				var response = (RetrieveOrganizationsResponse)discoveryService.Execute(request);

				// Identify the organization.
				organizationDetail = response.OrganizationDetails.FirstOrDefault(org => org.OrganizationName == organizationUniqueName);
			} else {
				// Internet facing and Online.
				var retrieveRequest = new RetrieveOrganizationRequest();
				retrieveRequest.OrganizationName = organizationUniqueName;
				retrieveRequest.PassportTicket = wlidTicket;

				RetrieveOrganizationResponse retrieveResponse = null;

				// Send the request and get the response.
				try {
					retrieveResponse = (RetrieveOrganizationResponse)discoveryService.Execute(retrieveRequest);
				} catch (Exception x) {
					throw new IOException(
						string.Format("Retrieving organization '{0}' failed. Reason: {1}", organizationUniqueName, x.Message)
					);
				}

				organizationDetail = retrieveResponse.OrganizationDetail;
			}

			if (organizationDetail == null)
				throw new ArgumentException("Identifying the organization failed.");

			return organizationDetail;
		}

		/// <summary>
		/// Gets Column Set for guvien list of columns.
		/// </summary>
		/// <param name="columns">List of columns to retrieve.</param>
		/// <example>Set first or last element to '*' to retrieve all.</example>
		/// <returns>Column set.</returns>
		private ColumnSet GetColumnSet(
			List<RequestedColumn> columns
		)
		{
			ColumnSet cs = new ColumnSet();
			// AllColumns is used when the first or the last entry requests all columns.
			if (RequestedColumn.FetchAllColumnsOf(columns)) {
				cs.AllColumns = true;
			} else {
				cs.AddColumns(
					columns.Select(rc => rc.Name).ToArray()
				);
			}

			return cs;
		}
		#endregion Construction utilities

		/// <summary>
		/// Filter Crm properties based on conflicts.
		/// </summary>
		/// <param name="crmValues">Updated entity in Crm, containing the latest updates.</param>
		/// <param name="mfValues">
		/// Properties that the actions plug-in wants to update.
		/// Or in case of compare values conflict, properties that were used to detect the conflict.
		/// </param>
		/// <param name="context">Connection context</param>
		/// <returns>Enumerable Key-Value pairs of values to update.</returns>
		private static IEnumerable<KeyValuePair<string, object>> GetUpdatedProperties(
			IEnumerable<KeyValuePair<string, object>> crmValues,
			IEnumerable<KeyValuePair<string, object>> mfValues,
			ConnectionContext context
		)
		{
			// Filter based on conflicts.	
			return
				(from mfProperty in mfValues
				 join crmProperty in crmValues on mfProperty.Key equals crmProperty.Key into crmGroup
				 select new { MfProperty = mfProperty, CrmGroup = crmGroup }
				 ).Where(pair => !CompareProperties(pair.MfProperty, pair.CrmGroup, context)).Select(pair => pair.MfProperty);
		}

		/// <summary>
		/// Compares the current value against the current value in an external repository.
		/// </summary>
		/// <param name="mfProperty">The property knew to NMFs side.</param>
		/// <param name="crmProperties">
		/// Matching crm properties of the same key as the one above.
		/// </param>
		/// <param name="context">Connection context</param>
		/// <returns>Value Comparison Result.</returns>
		private static bool CompareProperties(
			KeyValuePair<string, object> mfProperty,
			IEnumerable<KeyValuePair<string, object>> crmProperties,
			ConnectionContext context
		)
		{
			// An empty collection of crm properites means missing value for that property.

			// Take the first (or only) one.
			var crmProperty = crmProperties.FirstOrDefault();
			// Both sides missing or null counts as equal, so no conflict and no update for that
			// property.
			if ((string.IsNullOrEmpty(mfProperty.Key) || mfProperty.Value == null)
				&& (string.IsNullOrEmpty(crmProperty.Key) || crmProperty.Value == null))
				return true;
			else {
				// Retrieve Missing type from CRM.
				if (string.IsNullOrEmpty(crmProperty.Key))
				{
					crmProperty = new KeyValuePair<string, object>(mfProperty.Key, null);
				} else if(string.IsNullOrEmpty(mfProperty.Key))
				{
					mfProperty = new KeyValuePair<string, object>(crmProperty.Key, null);
				}

				var key = crmProperty.Key;
				// The column is looked up by the CRM key, which after the substitution above is
				// always set.
				var column = context.GetColumnByNameOrDefault(key);
				var compareResult = DynamicsTypeMappings.CompareCrmValues(
					mfProperty,
					crmProperty,
					column
				);

				// Conflict. Mark that to trace.
				if (!compareResult)
					Helper.TraceConflictResolution(ClassLogger, mfProperty, crmProperty, context);

				return compareResult;
			}
		}
	}
}
