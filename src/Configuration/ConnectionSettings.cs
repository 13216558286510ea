/*
 * Holds the Dynamics 365 connection settings edited in the vault configuration and turns them into
 * a connection string or network credentials. GetConnectionString uses a raw connection string
 * when one is set. Otherwise it builds one from the URL and client ID, plus either the user fields
 * or the client secret, depending on AuthType. Hidden fields appear in the editor only once they
 * hold a value.
 */
using System;
using System.Linq;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using System.Data.SqlClient;
using MFiles.VAF.Configuration.JsonEditor;
using System.Runtime.Serialization;
using System.Net;
using System.Security;
using System.Xml.Serialization;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.EOT.Dynamics.Configuration
{
    /// <summary>
    /// The member name goes into the built connection string's AuthType entry through ToString.
    /// </summary>
    public enum AuthenticationType { 
        [JsonConfEditor(Label = "OAuth")]
        OAuth,
        [JsonConfEditor(Label = "Client Secret")]
        ClientSecret
    }

    [DataContract]
    public class ConnectionSettings
    {
        /// <summary>
        /// Neither UserName nor Password carries DataMember, so they aren't part of the stored data
        /// contract. The upgrader fills them from old connection strings, and GetConnectionString
        /// sends them only for OAuth.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false)]
        [JsonConfEditor(Label = "URL", HelpText = "The URL for the Microsoft Dataverse environment.\nIt is usually in this format: https://<organization-name>.crm.dynamics.com", DefaultValue = "", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Url { get; set; }

        [DataMember(Name = "clientId", EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Client ID", HelpText = "The application ID of the Dynamics 365 application in Azure Portal.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientId { get; set; }

        /// <summary>
        /// Shown in the editor only when authType is ClientSecret, and sent by GetConnectionString
        /// only for that type.
        /// </summary>
        [DataMember(Name = "clientSecret", EmitDefaultValue = false)]
        [JsonConfEditor(ShowWhen = ".parent._children{ .key == 'authType' && .value == 'ClientSecret' }", Label = "Client Secret", HelpText = "Paste here the client secret of the application that you have registered in Azure Portal.\nImportant: The client secret will not be shown after you leave the \"Certificates & secrets\" page.", IsRequired = false)]
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientSecret { get; set; }

        /// <summary>
        /// Nullable, and null unless set; DEFAULT_SECURITY_PROTOCOL, TLS 1.2, is only the editor
        /// default, not the property's initial value.
        /// </summary>
        [DataMember(Name = "security", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{ .key == 'security' && .value }", Label = "Security Protocol", HelpText = "The security protocol used when communicating with Dynamics service.", DefaultValue = DEFAULT_SECURITY_PROTOCOL)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public SecurityProtocolType? Security { get; set; }

        public const SecurityProtocolType DEFAULT_SECURITY_PROTOCOL = SecurityProtocolType.Tls12;

        [DataMember(Name = "redirectUri", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden =true, ShowWhen = ".parent._children{ .key == 'redirectUri' && .value }", Label = "Redirect URI", HelpText = "The redirect URI, application will be redirected post OAuth authentication.", DefaultValue = "https://localhost/")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string RedirectUri { get; set; }
        
        /// <summary>
        /// GetConnectionString uses this when RedirectUri is null or empty.
        /// </summary>
        public const string DEFAULT_REDIRECT_URI = "https://localhost";

        /// <summary>
        /// When this is non-blank, GetConnectionString returns it as is and ignores every other
        /// field here; the upgrader stores strings with other auth types here.
        /// </summary>
        [DataMember(Name = "connectionString", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{ .key == 'connectionString' && .value }", Label = "Connection String", HelpText = "The connection string to bypass all other Dynamics 365 connection settings.", DefaultValue = "")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ConnectionString { get; set; }
        
        public string GetConnectionString()
        {
            if (!string.IsNullOrWhiteSpace(this.ConnectionString))
                return this.ConnectionString;

            // Keys are added in a fixed order: Url, AuthType, then AppId from ClientId, then
            // either the OAuth fields or ClientSecret. The builder quotes values that contain
            // separators such as semicolons.
            var builder = new DbConnectionStringBuilder();
            builder.Add("Url", Url);
            builder.Add("AuthType", AuthType.ToString());
            builder.Add("AppId", ClientId);
            if (AuthType == AuthenticationType.OAuth)
            {
                builder.Add("Username", UserName);
                builder.Add("Password", Password);
                builder.Add("RedirectUri", string.IsNullOrEmpty(RedirectUri) ? DEFAULT_REDIRECT_URI : RedirectUri);
                // LoginPrompt is set to Auto only on the OAuth path.
                builder.Add("LoginPrompt", "Auto");
            }
            else
            {
                builder.Add("ClientSecret", ClientSecret);
            }
            return builder.ToString();
        }

        public const Region DEFAULT_CRM_365_REGION = Region.NorthAmerica;

		public NetworkCredential GetNetworkCredentials()
        {
            // Passes no domain.
            return GetNetworkCredentials(this.UserName, this.Password, null);
        }

        /// <summary>
        /// Returns null unless both the user name and the password are non-empty. A null or empty
        /// domain gives a credential without a domain. The password goes in as a SecureString from
        /// Helper.StringToSecure.
        /// </summary>
        public static NetworkCredential GetNetworkCredentials(string username, string password, string domain)
        {
            NetworkCredential credentials = null;

            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                SecureString securePassword = Helper.StringToSecure(password);
                if (string.IsNullOrEmpty(domain))
                    credentials = new NetworkCredential(username, securePassword);
                else
                    credentials = new NetworkCredential(username, securePassword, domain);
            }

            return credentials;
        }

        /// <summary>
        /// OAuth is both the initial value and the editor default, so a config with no authType,
        /// including one the upgrader built without authtype, connects with OAuth.
        /// </summary>
        [DataMember(Name = "authType", EmitDefaultValue = false)]
        [JsonConfEditor(Label = "Authentication Type", HelpText = "Specifies the authentication type to connect to the Dynamics 365 service. For more information, refer to the documentation for M-Files Dynamics 365 External Object Type Connector.", DefaultValue = AuthenticationType.OAuth)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public AuthenticationType AuthType { get; set; } = AuthenticationType.OAuth;


        /// <summary>
        /// EmitDefaultValue is true, so the default of 10000 is written out too; the upgrader
        /// overwrites it from a pagesize key.
        /// </summary>
        [DataMember(Name = "pageSize", EmitDefaultValue = true)]
        [JsonConfIntegerEditor(Label = "Maximum Page Size", HelpText = "The maximum number of pages for a query from the Dynamics 365 connector to the Dynamics 365 service.", DefaultValue = 10000)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int PageSize { get; set; } = 10000;

        /// <summary>
        /// A hidden flag that defaults to false and shows in the editor only when set.
        /// </summary>
        [DataMember(Name = "disallowDatabaseConnectionTest", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{ .key == 'disallowDatabaseConnectionTest' && .value }", Label = "Disallow Database Connection Test", HelpText = "", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool DisallowDatabaseConnectionTest { get; set; } = false;

        /// <summary>
        /// Also a hidden flag, defaulting to false and shown only when set.
        /// </summary>
        [DataMember(Name = "batchedUpdate", EmitDefaultValue = false)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{ .key == 'batchedUpdate' && .value }", Label = "BatchedUpdate", HelpText = "", DefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool BatchedUpdate { get; set; } = false;


    }
}
