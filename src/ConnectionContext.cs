/*
 * Carries the state of one query against Dynamics: data access object, target entity, filters,
 * time and count limits, the FetchXmlQuery expression and the requested columns. Columns are
 * indexed by name when the list is assigned and by ordinal through MapOrdinalToColumn, so each
 * must happen before the matching lookup.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;

namespace CyviRel.EOT.Dynamics
{
    internal class ConnectionContext
    {
        public DynamicsDao Dao { get; set; } 
        public string CurrentEntity { get; set; }
        public FilterExpression Filter { get; set; }
        public DateTime? LimitStart { get; set; }
        public DateTime? LimitEnd { get; set; }
        public int? LimitCount { get; set; }
        public QueryExpression FetchXmlQuery { get; set; }

        List<RequestedColumn> m_columns = null;
        public List<RequestedColumn> RequestedColumns
        {
            get { return m_columns; }
            // Rebuilds the name index from scratch; with duplicate names the last column wins, and
            // assigning null throws after the index is already cleared.
            set
            {
                m_columnsByName.Clear();
                foreach (RequestedColumn col in value)
                {
                    m_columnsByName[col.Name] = col;
                }
                m_columns = value;
            }
        }

        Dictionary<int, RequestedColumn> m_columnMap = new Dictionary<int, RequestedColumn>();
        public Dictionary<int, RequestedColumn> ColumnMap
        { get { return m_columnMap; } }

        Dictionary<string, RequestedColumn> m_columnsByName = new Dictionary<string, RequestedColumn>();
        
        public FilterExpression FetchXmlFilter { get; set; }

        public RequestedColumn GetColumnByOrdinal(int ordinal)
        {
            // Throws KeyNotFoundException for an ordinal never passed to MapOrdinalToColumn.
            return m_columnMap[ordinal];
        }

        public RequestedColumn GetColumnByNameOrDefault(string name)
        {
            RequestedColumn column;
            // Unknown names return RequestedColumn.Null instead of throwing.
            if (!m_columnsByName.TryGetValue(name, out column))
                column = RequestedColumn.Null;
            return column;
        }

        /// <summary>
        /// A "fetch all" column first or last counts, as in the DAO; throws if RequestedColumns was
        /// never set.
        /// </summary>
        public bool NeedToFetchAllColumns()
        {
            return RequestedColumn.FetchAllColumnsOf(RequestedColumns);
        }

        public void MapOrdinalToColumn(int ordinal, RequestedColumn column)
        {
            m_columnMap[ordinal] = column;
        }
    }
}
