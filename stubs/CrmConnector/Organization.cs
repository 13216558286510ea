// Stands in for the CRM organization service: an organization kept in a JSON file on this machine
// (see the README for its form). Records are typed from the entity's attribute types when loaded,
// the service's requests are answered from them, and every write is saved back to the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Xrm.Tooling.Connector
{
    internal class Organization
    {
        public class Application
        {
            public string AppId { get; set; }
            public string Secret { get; set; }
            public bool Expired { get; set; }
        }

        public class User
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        private class Table
        {
            public JObject Source;
            public string LogicalName;
            public string PrimaryIdAttribute;
            public Dictionary<string, AttributeTypeCode> Attributes;
            public List<Entity> Records;

            public AttributeTypeCode TypeOf(string attribute) =>
                Attributes.TryGetValue(attribute, out var type) ? type
                : throw Fault("'" + LogicalName + "' entity doesn't contain attribute with Name = '" + attribute + "'.");

            public Entity Find(Guid id) =>
                Records.FirstOrDefault(r => r.Id == id) ?? throw Fault(LogicalName + " With Id = " + id + " Does Not Exist");
        }

        private string path;
        private JObject root;
        private Dictionary<string, Table> tables;

        public List<Application> Applications { get; private set; }
        public List<User> Users { get; private set; }

        public static Organization Load(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            var organization = new Organization
            {
                path = path,
                root = root,
                Applications = root["applications"]?.ToObject<List<Application>>() ?? new List<Application>(),
                Users = root["users"]?.ToObject<List<User>>() ?? new List<User>(),
                tables = new Dictionary<string, Table>()
            };
            foreach (JObject source in root["entities"] ?? new JArray())
            {
                var table = new Table
                {
                    Source = source,
                    LogicalName = (string)source["logicalName"],
                    PrimaryIdAttribute = (string)source["primaryIdAttribute"],
                    Attributes = ((JObject)source["attributes"]).Properties()
                        .ToDictionary(p => p.Name, p => (AttributeTypeCode)Enum.Parse(typeof(AttributeTypeCode), (string)p.Value, true))
                };
                table.Records = (source["records"] ?? new JArray()).Cast<JObject>().Select(record =>
                {
                    var entity = new Entity(table.LogicalName, Guid.Parse((string)record[table.PrimaryIdAttribute]));
                    foreach (var property in record.Properties().Where(p => p.Value.Type != JTokenType.Null))
                        entity[property.Name] = FromJson(property.Value, table.TypeOf(property.Name));
                    return entity;
                }).ToList();
                organization.tables[table.LogicalName] = table;
            }
            return organization;
        }

        private void Save()
        {
            foreach (var table in tables.Values)
                table.Source["records"] = new JArray(table.Records.Select(r => new JObject(r.Attributes.Select(a => new JProperty(a.Key, ToJson(a.Value))))));
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        private Table GetTable(string logicalName) =>
            logicalName != null && tables.TryGetValue(logicalName, out var table) ? table
            : throw Fault("Could not find an entity with name '" + logicalName + "'.");

        private static FaultException<OrganizationServiceFault> Fault(string message) =>
            new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));

        private static OrganizationResponse Respond(OrganizationResponse response, string key, object value)
        {
            response.Results[key] = value;
            return response;
        }

        /// <summary>
        /// Only the request types below are answered. Any other request, including the
        /// AssociateRequest and DisassociateRequest that the client sends, ends in a fault here,
        /// while the real service handles them.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveEntityRequest retrieveEntity:
                    return Respond(new RetrieveEntityResponse(), "EntityMetadata", GetMetadata(GetTable(retrieveEntity.LogicalName)));
                case RetrieveRequest retrieve:
                    var found = GetTable(retrieve.Target.LogicalName).Find(retrieve.Target.Id);
                    return Respond(new RetrieveResponse(), "Entity", Query(new QueryExpression(found.LogicalName) { ColumnSet = retrieve.ColumnSet }, found).Single());
                case RetrieveMultipleRequest retrieveMultiple:
                    return Respond(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple((QueryExpression)retrieveMultiple.Query));
                case CreateRequest create:
                    return Respond(new CreateResponse(), "id", Create(create.Target));
                case UpdateRequest update:
                    Write(GetTable(update.Target.LogicalName).Find(update.Target.Id), update.Target.Attributes);
                    return new UpdateResponse();
                case DeleteRequest delete:
                    var table = GetTable(delete.Target.LogicalName);
                    table.Records.Remove(table.Find(delete.Target.Id));
                    Save();
                    return new DeleteResponse();
                case SetStateRequest setState:
                    Write(GetTable(setState.EntityMoniker.LogicalName).Find(setState.EntityMoniker.Id),
                        new AttributeCollection { { "statecode", setState.State }, { "statuscode", setState.Status } });
                    return new SetStateResponse();
                case FetchXmlToQueryExpressionRequest fetch:
                    return Respond(new FetchXmlToQueryExpressionResponse(), "Query", ToQueryExpression(XElement.Parse(fetch.FetchXml).Element("entity")));
                default:
                    throw Fault("The request '" + request.RequestName + "' is not supported.");
            }
        }

        /// <summary>
        /// Only the logical names, the primary ID, the attribute types and the three validity flags
        /// are filled in. Other metadata, such as display names and required levels, stays unset,
        /// unlike the real service's response.
        /// </summary>
        private static EntityMetadata GetMetadata(Table table)
        {
            string[] Flagged(string list) => table.Source[list]?.ToObject<string[]>() ?? new string[0];
            string[] notRead = Flagged("notValidForRead"), notCreate = Flagged("notValidForCreate"), notUpdate = Flagged("notValidForUpdate");
            var metadata = new EntityMetadata { LogicalName = table.LogicalName };
            SetProperty(metadata, nameof(EntityMetadata.PrimaryIdAttribute), table.PrimaryIdAttribute);
            SetProperty(metadata, nameof(EntityMetadata.Attributes), table.Attributes.Select(a =>
            {
                var attribute = new AttributeMetadata { LogicalName = a.Key };
                SetProperty(attribute, nameof(AttributeMetadata.AttributeType), (AttributeTypeCode?)a.Value);
                SetProperty(attribute, nameof(AttributeMetadata.IsValidForRead), (bool?)!notRead.Contains(a.Key));
                SetProperty(attribute, nameof(AttributeMetadata.IsValidForCreate), (bool?)!notCreate.Contains(a.Key));
                SetProperty(attribute, nameof(AttributeMetadata.IsValidForUpdate), (bool?)!notUpdate.Contains(a.Key));
                return attribute;
            }).ToArray());
            return metadata;
        }

        /// <summary>Metadata properties have no public setter; the service fills them in.</summary>
        private static void SetProperty(object target, string name, object value) =>
            target.GetType().GetProperty(name).SetValue(target, value);

        /// <summary>
        /// Create stamps only modifiedon, through Write, and only when the entity declares that
        /// attribute. The real service also fills system fields such as createdon and the owner
        /// when a record is created.
        /// </summary>
        private Guid Create(Entity target)
        {
            var table = GetTable(target.LogicalName);
            var id = target.Id != Guid.Empty ? target.Id : target.GetAttributeValue<Guid?>(table.PrimaryIdAttribute) ?? Guid.NewGuid();
            if (table.Records.Any(r => r.Id == id))
                throw Fault("A record with id " + id + " already exists.");
            var record = new Entity(table.LogicalName, id);
            record[table.PrimaryIdAttribute] = id;
            table.Records.Add(record);
            Write(record, target.Attributes);
            return id;
        }

        /// <summary>
        /// Only the attribute's name is checked against the entity. A value of the wrong type is
        /// stored as given, whereas the real service rejects it.
        /// </summary>
        private void Write(Entity record, AttributeCollection values)
        {
            var table = GetTable(record.LogicalName);
            foreach (var value in values.Where(v => v.Key != table.PrimaryIdAttribute))
            {
                table.TypeOf(value.Key);
                if (value.Value == null)
                    record.Attributes.Remove(value.Key);
                else
                    record[value.Key] = value.Value;
            }
            if (table.Attributes.ContainsKey("modifiedon"))
                record["modifiedon"] = DateTime.UtcNow;
            Save();
        }

        /// <summary>
        /// The cookie here carries only the page number, and a query's own PagingCookie is never
        /// read. Every call runs the whole query again and skips to the page. The real service
        /// returns a cookie holding record keys for the next page.
        /// </summary>
        private EntityCollection RetrieveMultiple(QueryExpression query)
        {
            var rows = Query(query).ToList();
            var page = query.PageInfo;
            if (page == null || page.Count <= 0)
                return new EntityCollection(rows) { EntityName = query.EntityName };
            int number = Math.Max(page.PageNumber, 1);
            return new EntityCollection(rows.Skip((number - 1) * page.Count).Take(page.Count).ToList())
            {
                EntityName = query.EntityName,
                MoreRecords = rows.Count > number * page.Count,
                PagingCookie = "<cookie page=\"" + number + "\" />"
            };
        }

        /// <summary>A joined row: the main record's values by name, a linked record's as "alias.name".</summary>
        private IEnumerable<Entity> Query(QueryExpression query, Entity only = null)
        {
            var table = GetTable(query.EntityName);
            var rows = (only != null ? new[] { only } : table.Records.AsEnumerable())
                .Select(r =>
                {
                    var row = r.Attributes.ToDictionary(a => a.Key, a => a.Value);
                    row["#"] = r;
                    return row;
                });
            int position = 0;
            foreach (var link in query.LinkEntities)
                rows = Join(rows, link, null, ++position);
            rows = rows.Where(row => Matches(query.Criteria, row, table)).ToList();
            var comparer = Comparer<object>.Create((a, b) => Compare(a, b) ?? (a == null ? (b == null ? 0 : -1) : 1));
            foreach (var order in query.Orders.Reverse())
            {
                table.TypeOf(order.AttributeName);
                rows = order.OrderType == OrderType.Descending
                    ? rows.OrderByDescending(row => Value(row, order.AttributeName), comparer).ToList()
                    : rows.OrderBy(row => Value(row, order.AttributeName), comparer).ToList();
            }
            var columns = query.ColumnSet ?? new ColumnSet();
            columns.Columns.ToList().ForEach(c => table.TypeOf(c));
            return rows.Select(row =>
            {
                var record = (Entity)row["#"];
                var result = new Entity(record.LogicalName, record.Id);
                foreach (var value in row.Where(v => v.Key != "#" && v.Value != null &&
                    (v.Value is AliasedValue || columns.AllColumns || columns.Columns.Contains(v.Key))))
                    result[value.Key] = value.Value;
                return result;
            });
        }

        private IEnumerable<Dictionary<string, object>> Join(IEnumerable<Dictionary<string, object>> rows, LinkEntity link, string parentAlias, int position)
        {
            var table = GetTable(link.LinkToEntityName);
            string alias = link.EntityAlias ?? link.LinkToEntityName + position;
            table.TypeOf(link.LinkToAttributeName);
            var columns = link.Columns ?? new ColumnSet();
            columns.Columns.ToList().ForEach(c => table.TypeOf(c));
            var candidates = table.Records.Where(r => Matches(link.LinkCriteria, r.Attributes.ToDictionary(a => a.Key, a => a.Value), table)).ToList();
            var joined = rows.SelectMany(row =>
            {
                var parentValue = Value(row, parentAlias == null ? link.LinkFromAttributeName : parentAlias + "." + link.LinkFromAttributeName);
                var matches = candidates
                    .Where(r => parentValue != null && Compare(r.Attributes.TryGetValue(link.LinkToAttributeName, out var v) ? v : null, parentValue) == 0)
                    .Select(r =>
                    {
                        var combined = new Dictionary<string, object>(row);
                        foreach (var a in r.Attributes.Where(a => columns.AllColumns || columns.Columns.Contains(a.Key)))
                            combined[alias + "." + a.Key] = new AliasedValue(table.LogicalName, a.Key, a.Value);
                        return combined;
                    }).ToList();
                return matches.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter ? new[] { row }.ToList() : matches;
            });
            int childPosition = 0;
            foreach (var child in link.LinkEntities)
                joined = Join(joined, child, alias, ++childPosition);
            return joined;
        }

        private static object Value(Dictionary<string, object> row, string key) =>
            row.TryGetValue(key, out var value) ? (value is AliasedValue aliased ? aliased.Value : value) : null;

        private bool Matches(FilterExpression filter, Dictionary<string, object> row, Table table)
        {
            if (filter == null)
                return true;
            var results = filter.Conditions.Select(c => Matches(c, row, table))
                .Concat(filter.Filters.Select(f => Matches(f, row, table)));
            return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
        }

        private bool Matches(ConditionExpression condition, Dictionary<string, object> row, Table table)
        {
            string key = condition.EntityName != null ? condition.EntityName + "." + condition.AttributeName : condition.AttributeName;
            if (condition.EntityName == null)
                table.TypeOf(condition.AttributeName);
            var value = Value(row, key);
            var values = condition.Values.Select(v => v is AliasedValue a ? a.Value : v).ToArray();
            // Only these nine operators are handled, and any other raises a fault. The real
            // service supports many more, such as In, Like and the date operators.
            switch (condition.Operator)
            {
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.Equal: return Compare(value, values[0]) == 0;
                case ConditionOperator.NotEqual: return value != null && Compare(value, values[0]) != 0;
                case ConditionOperator.LessThan: return Compare(value, values[0]) < 0;
                case ConditionOperator.LessEqual: return Compare(value, values[0]) <= 0;
                case ConditionOperator.GreaterThan: return Compare(value, values[0]) > 0;
                case ConditionOperator.GreaterEqual: return Compare(value, values[0]) >= 0;
                case ConditionOperator.Between: return Compare(value, values[0]) >= 0 && Compare(value, values[1]) <= 0;
                default: throw Fault("The condition operator '" + condition.Operator + "' is not supported.");
            }
        }

        /// <summary>Compares a stored value with another, converting text to the stored value's kind; null when they cannot be compared.</summary>
        private static int? Compare(object a, object b)
        {
            a = Plain(a);
            b = Plain(b);
            if (a == null || b == null)
                return null;
            if (a is string && !(b is string))
                return -Compare(b, a);
            try
            {
                switch (a)
                {
                    case decimal number: return number.CompareTo(b is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDecimal(b));
                    case DateTime date: return date.ToUniversalTime().CompareTo((b is string t ? DateTime.Parse(t, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : (DateTime)b).ToUniversalTime());
                    case Guid id: return id.CompareTo(b is string g ? Guid.Parse(g.Trim('{', '}')) : (Guid)b);
                    case bool flag: return flag.CompareTo(b is string f ? f == "1" || bool.Parse(f) : Convert.ToBoolean(b));
                    case string text: return string.Compare(text, b.ToString(), StringComparison.OrdinalIgnoreCase);
                    default: return null;
                }
            }
            catch (Exception x) when (x is FormatException || x is InvalidCastException)
            {
                return null;
            }
        }

        private static object Plain(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id;
                case OptionSetValue option: return (decimal)option.Value;
                case Money money: return money.Value;
                case int _: case long _: case double _: case float _: return Convert.ToDecimal(value);
                default: return value;
            }
        }

        private static object FromJson(JToken token, AttributeTypeCode type)
        {
            switch (type)
            {
                case AttributeTypeCode.Uniqueidentifier: return Guid.Parse((string)token);
                case AttributeTypeCode.Integer: return (int)token;
                case AttributeTypeCode.BigInt: return (long)token;
                case AttributeTypeCode.Double: return (double)token;
                case AttributeTypeCode.Decimal: return (decimal)token;
                case AttributeTypeCode.Money: return new Money((decimal)token);
                case AttributeTypeCode.Boolean: return (bool)token;
                case AttributeTypeCode.DateTime: return DateTime.Parse(token.Type == JTokenType.Date ? ((DateTime)token).ToString("o") : (string)token, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case AttributeTypeCode.Picklist: case AttributeTypeCode.State: case AttributeTypeCode.Status: return new OptionSetValue((int)token);
                case AttributeTypeCode.Lookup: case AttributeTypeCode.Customer: case AttributeTypeCode.Owner:
                    return new EntityReference((string)token["logicalName"], Guid.Parse((string)token["id"]));
                case AttributeTypeCode.Virtual: return new OptionSetValueCollection(token.Select(t => new OptionSetValue((int)t)).ToList());
                default: return (string)token;
            }
        }

        private static JToken ToJson(object value)
        {
            switch (value)
            {
                case Guid id: return id.ToString();
                case EntityReference reference: return new JObject { ["logicalName"] = reference.LogicalName, ["id"] = reference.Id.ToString() };
                case OptionSetValue option: return option.Value;
                case OptionSetValueCollection options: return new JArray(options.Select(o => o.Value));
                case Money money: return money.Value;
                case DateTime date: return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                default: return JToken.FromObject(value);
            }
        }

        /// <summary>
        /// Only filters, link-entities, orders and columns are read. FetchXML attributes such as
        /// top, count, distinct and aggregate are ignored here, although the real conversion
        /// honours them.
        /// </summary>
        private static QueryExpression ToQueryExpression(XElement entity)
        {
            var query = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = ReadColumns(entity) };
            foreach (var filter in entity.Elements("filter"))
                query.Criteria.AddFilter(ReadFilter(filter));
            foreach (var link in entity.Elements("link-entity"))
                query.LinkEntities.Add(ReadLink(link, query.EntityName));
            foreach (var order in entity.Elements("order"))
                query.AddOrder((string)order.Attribute("attribute"), (string)order.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending);
            return query;
        }

        private static ColumnSet ReadColumns(XElement element) =>
            element.Element("all-attributes") != null ? new ColumnSet(true)
            : new ColumnSet(element.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());

        private static FilterExpression ReadFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in element.Elements("condition"))
            {
                var values = condition.Attribute("value") != null ? new object[] { (string)condition.Attribute("value") }
                    : condition.Elements("value").Select(v => (object)v.Value).ToArray();
                filter.AddCondition((string)condition.Attribute("attribute"), ReadOperator((string)condition.Attribute("operator")), values);
            }
            foreach (var child in element.Elements("filter"))
                filter.AddFilter(ReadFilter(child));
            return filter;
        }

        private static ConditionOperator ReadOperator(string name)
        {
            // FetchXML operators outside this list, such as like and in, raise a fault here,
            // though the real service converts them.
            switch (name)
            {
                case "eq": return ConditionOperator.Equal;
                case "ne": case "neq": return ConditionOperator.NotEqual;
                case "lt": return ConditionOperator.LessThan;
                case "le": return ConditionOperator.LessEqual;
                case "gt": return ConditionOperator.GreaterThan;
                case "ge": return ConditionOperator.GreaterEqual;
                case "null": return ConditionOperator.Null;
                case "not-null": return ConditionOperator.NotNull;
                case "between": return ConditionOperator.Between;
                default: throw Fault("The FetchXML condition operator '" + name + "' is not supported.");
            }
        }

        private static LinkEntity ReadLink(XElement element, string fromEntity)
        {
            var link = new LinkEntity(fromEntity, (string)element.Attribute("name"), (string)element.Attribute("to"), (string)element.Attribute("from"),
                (string)element.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
            {
                EntityAlias = (string)element.Attribute("alias"),
                Columns = ReadColumns(element)
            };
            foreach (var filter in element.Elements("filter"))
                link.LinkCriteria.AddFilter(ReadFilter(filter));
            foreach (var child in element.Elements("link-entity"))
                link.LinkEntities.Add(ReadLink(child, link.LinkToEntityName));
            return link;
        }
    }
}
