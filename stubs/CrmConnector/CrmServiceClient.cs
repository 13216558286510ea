// Stands in for the CRM connector (Microsoft.Xrm.Tooling.Connector.CrmServiceClient): it signs in
// against an organization file on this machine, named by the connection string's Url, and serves
// the organization service's requests from that file (see Organization.cs). The sign-in is a plain
// stand-in: only the applications and users that the file names are accepted.
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient : IOrganizationService, IDisposable
    {
        private readonly Organization organization;

        public CrmServiceClient(string connectionString)
        {
            try
            {
                var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
                string Setting(string key) => settings.TryGetValue(key, out object value) ? value?.ToString() : null;

                string url = Setting("Url") ?? throw new ArgumentException("The connection string has no Url.");
                string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                if (!File.Exists(path))
                    throw new FileNotFoundException("No organization at '" + url + "'.");
                var loaded = Organization.Load(path);

                switch (Setting("AuthType"))
                {
                    case "ClientSecret":
                        var application = loaded.Applications.FirstOrDefault(a => a.AppId == Setting("AppId"));
                        if (application == null || application.Secret != Setting("ClientSecret"))
                            throw new UnauthorizedAccessException("AADSTS7000215: Invalid client secret or application ID provided.");
                        if (application.Expired)
                            throw new UnauthorizedAccessException("AADSTS7000222: The provided client secret keys for app '" + application.AppId + "' are expired.");
                        break;
                    case "OAuth":
                        if (!loaded.Users.Any(u => u.Username == Setting("Username") && u.Password == Setting("Password")))
                            throw new UnauthorizedAccessException("AADSTS50126: Error validating credentials due to invalid username or password.");
                        break;
                    // Only ClientSecret and OAuth sign in here. Other AuthType values that the
                    // real client accepts, such as Office365 or Certificate, end as a
                    // not-supported error in LastCrmError.
                    default:
                        throw new NotSupportedException("Authentication type '" + Setting("AuthType") + "' is not supported.");
                }
                organization = loaded;
            }
            catch (Exception x)
            {
                LastCrmError = x.Message;
                LastCrmException = x;
            }
        }

        public bool IsReady => organization != null;

        public string LastCrmError { get; private set; } = "";

        public Exception LastCrmException { get; private set; }

        public OrganizationResponse Execute(OrganizationRequest request) => organization.Execute(request);

        public Guid Create(Entity entity) => (Guid)Execute(new CreateRequest { Target = entity }).Results["id"];

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            (Entity)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet }).Results["Entity"];

        public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

        public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public EntityCollection RetrieveMultiple(QueryBase query) =>
            (EntityCollection)Execute(new RetrieveMultipleRequest { Query = query }).Results["EntityCollection"];

        /// <summary>
        /// Dispose does nothing in this stub. The real client releases its connection to the
        /// service.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
