/*
 * Wraps one retrieved CRM record and returns a requested column's value in the form that column's
 * mapping defines. GetValue finds the column by ordinal and chooses a converter by the column's
 * explicit conversion name, or else by the attribute's metadata type. It unwraps aliased values
 * first and falls back to the attribute's text when no converter exists. The configuration only
 * decides how GUID results are formatted.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility;
using MFiles.Extensibility.Framework;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using Newtonsoft.Json;
using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;
using System;
using System.Collections.Generic;

namespace CyviRel.EOT.Dynamics
{
    public class DynamicsDataItem
    {
        /// <summary>
        /// Backend item data.
        /// </summary>
        private Entity Entity { get; set; }

        private IDictionary<int, RequestedColumn> ColumnsByOrdinal { get; set; }

        private ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> Config { get; set; }

        public DynamicsDataItem(
                    Entity entity,
                    IDictionary<int, RequestedColumn> columnsByOrdinal,
                    ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData> configuration)
        {
            this.Entity = entity;
            ColumnsByOrdinal = columnsByOrdinal;
            Config = configuration;
        }

        public object GetValue(int columnOrdinal)
        {
            // The IDictionary indexer throws KeyNotFoundException when the ordinal was not among
            // the columns passed to the constructor.
            var requestedColumn = ColumnsByOrdinal[columnOrdinal];
            var attrMetadata = requestedColumn.AttributeMetadata;
            var attrName = requestedColumn.Name;
            object data = null;
            // An attribute absent from the record leaves data null, which is returned without any
            // conversion.
            if (Entity.Attributes.ContainsKey(attrName))
            {
                DynamicsTypeMapping mapping;
                // A named explicit conversion takes precedence over the metadata type; an unknown
                // name makes GetMapping throw.
                if (!string.IsNullOrEmpty(requestedColumn.ExplicitConversion))
                {
                    mapping = DynamicsTypeExplicitMappings.GetMapping(requestedColumn.ExplicitConversion);                
                    // Aliased values, returned for columns of linked entities, are unwrapped first
                    // because the mapping casts its input directly to its CRM type.
                    if (Entity.Attributes[attrName] is AliasedValue)
                    {                
                        data = mapping.GetValue(requestedColumn, ((AliasedValue)Entity.Attributes[attrName]).Value);
                    }
                    else
                    {
                        data = mapping.GetValue(requestedColumn, Entity.Attributes[attrName]);
                    }
                }
                else
                {                
                    if (DynamicsTypeMappings.TryGetMapping(attrMetadata.AttributeType.Value, out mapping))
                    {
                        
                        if (Entity.Attributes[attrName] is AliasedValue)
                        {
                            data = mapping.GetValue(requestedColumn, ((AliasedValue)Entity.Attributes[attrName]).Value);
                        }
                        else
                        { 
                            data = mapping.GetValue(requestedColumn, Entity.Attributes[attrName]);
                        }
                    }
                    else
                    {                       
                        // Attribute types without a registered mapping are returned as their
                        // ToString text.
                        data = Entity.Attributes[attrName].ToString();
                    }

                    // Only the metadata branch reaches this check, so explicit conversions never
                    // get GUID formatting. With useBracesWithGUID a Guid becomes uppercase text
                    // wrapped in braces; otherwise it is the default lowercase hyphenated text.
                    if (data.GetType() == typeof(Guid)) //adding braces to GUID
                    {
                        if ( Config.CustomConfiguration.useBracesWithGUID)
                        {
                            data = "{" + data.ToString().ToUpper() + "}";
                        }
                        else
                        {
                            data = data.ToString();
                        }
                    }
                }
                
            }
            return data;
        }
    }    
}
