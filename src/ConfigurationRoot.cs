/*
 * Defines the administrator-editable settings for one external object type backed by a Dynamics
 * 365 entity, serialized as a data contract and laid out by the configuration editor. Every stored
 * setting can be changed only by a system administrator. Column selection is described by a plain
 * column list, an XML file path or XML text entered here, and the editor's ShowWhen and HideWhen
 * rules display only the fields matching the chosen provider type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk.WebServiceClient;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.VAF.Configuration;

namespace CyviRel.EOT.Dynamics
{
    [DataContract]
    [JsonConfEditor]
    public class ConfigurationRoot
    {
        /// <summary>
        /// The provider name "BasicAuthentication" that the data source offers to OAuth
        /// configurations.
        /// </summary>
        public const string AuthenticationProviderName = "BasicAuthentication";

        /// <summary>
        /// Starts as an empty ConnectionSettings, so a new configuration has a non-null object for
        /// the editor to fill; EmitDefaultValue = false leaves it out of the serialized form when
        /// it is null.
        /// </summary>
        [DataMember(Order = 0, Name = "connection", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor
            (
                Label = "Connection to Dynamics 365",
                HelpText = @"Settings for configuring the connection to the Dynamics 365 service.

",
                IsRequired = true
            )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public ConnectionSettings Connection { get; set; } = new ConnectionSettings();

        /// <summary>
        /// Computed on every read rather than stored: it has no DataMember, so it never reaches the
        /// serialized configuration, and it returns null instead of throwing when Connection is
        /// null.
        /// </summary>
        public string ConnectionString
        {
            get { return Connection?.GetConnectionString(); }
        }

        /// <summary>
        /// Null by default; the editor marks it required, but deserialization does not enforce that
        /// because the data member has IsRequired = false.
        /// </summary>
        [DataMember(Order = 1, Name = "entityName", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor
            (
                Label = "Entity Name",
                HelpText = @"The name of the Dynamics entity that this object type represents.

",
                IsRequired = true
            )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string EntityName { get; set; } = null;

        /// <summary>
        /// Hidden when the sibling fetchXml has any value or when providerType is anything but
        /// LocalFile; for example, LocalFile with an empty fetchXml shows the list, while
        /// FromConfiguration hides it whatever fetchXml holds.
        /// </summary>
        [DataMember(Order = 2, Name = "columnsToFetch", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditor
            (
                HideWhen = ".parent._children{ (.key == 'fetchXml' && .value) || (.key == 'providerType' && .value != 'LocalFile') }",
                Label = "Columns to Import",
                ChildName = "Dynamics column",
                HelpText = @"These settings specify which entity attributes are imported from the Dynamics 365 service.

",
                IsRequired = false
            )]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public List<string> ColumnsToFetch { get; set; } = new List<string>();

        /// <summary>
        /// Unlike every other data member here, EmitDefaultValue is true, so the LocalFile default
        /// is still written out; the chosen value decides whether the editor shows fetchXml or
        /// xmlField.
        /// </summary>
        [DataMember(Order = 3, Name = "providerType", IsRequired = false, EmitDefaultValue = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Source of XML Text for Column Selection",
                HelpText = "Specifies if the XML text for column selection is read from a file or from a text value that you will enter yourself. " +
                                "For both options, additional settings are shown when you have selected an option.",
                DefaultValue = FetchXmlProviderType.LocalFile
            )]
        public FetchXmlProviderType ProviderType { get; set; } = FetchXmlProviderType.LocalFile;

        /// <summary>
        /// Holds a file path, not XML content; it is shown only while providerType is LocalFile,
        /// and any value here also hides the Columns to Import list.
        /// </summary>
        [DataMember(Order = 4, Name = "fetchXml", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Path to XML File for Column Selection",
                HelpText = "Specifies the path to the XML file for column selection.",
                ShowWhen = ".parent._children{.key == 'providerType' && .value == 'LocalFile' }",
                IsRequired = false
            )]
        public string FetchXml { get; set; }
        
        /// <summary>
        /// Holds the XML query text itself, edited as multi-line text and shown only for
        /// FromConfiguration; the validator warns when it is blank under that provider.
        /// </summary>
        [DataMember(Order = 5, Name = "xmlField", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                TypeEditor = "multiLineString",
                Label = "XML Text Value for Column Selection",
                HelpText = @"The XML query text for the column selection.

Important: If you later want to add new rows to the XML query, please copy and paste the value to a text editor, make the changes there, and paste the updated content here. You can edit the XML query directly to edit and delete rows.",
                ShowWhen = ".parent._children{.key == 'providerType' && .value == 'FromConfiguration' }",
                IsRequired = false
            )]
        public string XmlField { get; set; }

        /// <summary>
        /// False by default and omitted from the serialized form while false, because
        /// EmitDefaultValue is false.
        /// </summary>
        [DataMember(Order = 6, Name = "allowDelete", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Allow Deletion",
                HelpText = @"If this is set set to ""Yes"", Dynamics entities get deleted when the corresponding objects are deleted in M-Files.

Setting this to ""Yes"" is not recommended. M-Files administrator can undelete objects but not the corresponding Dynamics entities. Instead, new Dynamics entities are created. This can break some of the associations between entities in Dynamics.",
                IsRequired = false,
                DefaultValue = false
            )]
        public bool AllowDelete { get; set; } = false;

        /// <summary>
        /// Same default and omission behaviour as AllowDelete: false unless explicitly set, and not
        /// written while false.
        /// </summary>
        [DataMember(Order = 7, Name = "forceRefreshAllItems", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Force Refresh of All Items",
                HelpText = @"Enable this setting only temporarily because it decreases the refresh performance significantly.

If this is set to ""Yes"", the quick and full refresh operations always synchronize all items that reside in the external database and match the conditions of this configuration.
When this is set to ""No"", the refresh operations synchronize only changes after the last refresh.",
                IsRequired = false,
                DefaultValue = false
            )]
        public bool ForceRefreshAllItems { get; set; } = false;

        /// <summary>
        /// Hidden from the editor, so it stays false unless the stored configuration supplies a
        /// value.
        /// </summary>
        [DataMember(Order = 8, Name = "useBracesWithGUID", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Use Braces With GUID Or Not",
                HelpText = @"To use curly braces in the GUID or not. If yes then, GUID will be in format of {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}if its value is false then GUID format will be like XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX",
                IsRequired = false, 
                DefaultValue = false,
                Hidden = true
            )]
        public bool useBracesWithGUID { get; set; } = false;

        /// <summary>
        /// Starts as an empty list when the object is constructed, so a configuration with no
        /// default status reasons enumerates as empty rather than null.
        /// </summary>
        [DataMember(Order = 9, Name = "defaultStates", IsRequired = false, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor
            (
                Label = "Default Status Reasons",
                ChildName = "Default Status Reason",
                HelpText = @"Settings for specifying default status reasons (statuscode) for statuses (statecode).

These values are used when entities are updated in Dynamics 365.",
                IsRequired = false
            )]
        public List<StateToStatus> DefaultStates { get; set; } = new List<StateToStatus>();
    }
}
