using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;


namespace CyviRel.EOT.Dynamics
{
    /// <summary>
    /// Caches one CRM entity's attribute metadata by logical name; Refresh must run before any
    /// lookup.
    /// </summary>
    public class EntityInfo
    {
      
        public string Name { get; private set; }

        /// <summary>
        /// Primary key for the Entity.
        /// </summary>
        public string PrimaryKey { get; private set; }

        /// <summary>
        /// All the columns from the Entity.
        /// </summary>
        private Dictionary<string, AttributeMetadata> m_allColumns = new Dictionary<string, AttributeMetadata>();


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">Entity name for this object.</param>
        public EntityInfo(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Gets the available attribute names for the entity.
        /// </summary>
        /// <returns>The attribute names.</returns>
        public List<string> GetAvailableAttributeNames()
        {
            // An empty cache means Refresh has not run, so reads throw rather than return nothing.
            if (m_allColumns.Count == 0)
                throw new InvalidOperationException();
            return m_allColumns.Keys.ToList<string>();
        }

        /// <summary>
        /// Gets the specified attribute.
        /// </summary>
        /// <param name="name">Name of the attribute value to fetch.</param>
        /// <returns>The attribute.</returns>
        public AttributeMetadata GetAttribute(string name)
        {
            if (m_allColumns.Count == 0)
                throw new InvalidOperationException();

            AttributeMetadata attribute;
            if (!m_allColumns.TryGetValue(name, out attribute))
                throw new ArgumentException("Unknown column: " + name);
            return attribute;
        }

        internal void Refresh(DynamicsDao dao)
        {
            EntityMetadata entityMetaData = dao.RetrieveEntityMetadata(this.Name);            
            Microsoft.Xrm.Sdk.Metadata.AttributeMetadata[] attributes = entityMetaData.Attributes;

            PrimaryKey = entityMetaData.PrimaryIdAttribute;

            // Attributes without a logical name are skipped; a duplicate logical name would make
            // ToDictionary throw and leave the old cache in place.
            m_allColumns = attributes.Where(attr => (attr != null) && !string.IsNullOrEmpty(attr.LogicalName)).ToDictionary(attr => attr.LogicalName);
        }
    }
}
