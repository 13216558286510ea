// The start: an example host that does the document-management server's part for the connector,
// on the stand-ins in stubs/. It starts Application as the server would (the licence check
// refuses), then, behind that check, creates the service as Application.CreateServices does and
// runs the commands it reads from standard input, one a line (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyviRel.EOT.Dynamics;
using TimeZoneAttribute = CyviRel.EOT.Dynamics.Configuration.TimeZoneAttribute;
using MFiles.Extensibility.Applications;
using MFiles.Extensibility.Authentication;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.Extensibility.ExternalRepositories;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Config = MFiles.Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<CyviRel.EOT.Dynamics.ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>;

namespace Example
{
    /// <summary>
    /// Every command in Run works on the static fields below. Load has to fill them before the
    /// first command runs, because commands read config and instanceId without checking them.
    /// </summary>
    public static class Program
    {
        private static Application application;
        private static OperationContext context;
        private static DataSource service;
        /// <summary>
        /// Save writes back to this path. After a change command it names the new file, so later
        /// save and upgrade commands overwrite that file, not the first one.
        /// </summary>
        private static string configPath;
        /// <summary>
        /// SaveConfiguration and UpgradeFromObjectType receive this field by ref and can replace
        /// the object. Save then serializes whatever object they left here.
        /// </summary>
        private static Config config;
        /// <summary>
        /// This is the object type ID in invariant digits, so 12 becomes "12". It keys the
        /// configuration in the manager and is passed to validation, to the authentication listing
        /// and to change.
        /// </summary>
        private static string instanceId;

        public static void Main(string[] args)
        {
            application = new Application();
            context = new OperationContext();
            // Start's result is printed as it is. The Services line shows each null entry as
            // "null". It adds the note when All is true, and All is also true for an empty list.
            Console.WriteLine(application.Start(context));
            Console.WriteLine("Services: " + string.Join(", ", application.Services.Select(s => s?.Name ?? "null")) + (application.Services.All(s => s == null) ? " (no service was created)" : ""));

            // Behind the licence check: the service is created the way Application.CreateServices does.
            Load(args[0]);
            // The service is built only after Load. By then the object type is in the context's
            // vault and the configuration is in the application's manager. If no argument was
            // given, args[0] has already thrown and no command is read.
            service = new DataSource(context, application);

            string line;
            // The loop reads until standard input ends and ReadLine returns null. Blank lines are
            // skipped without an echo. Every other line is echoed with "> " and then run.
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                Console.WriteLine("> " + line);
                // An exception from any command becomes a single "error:" line and the loop goes
                // on. One failing command therefore doesn't end the session.
                try
                {
                    // Trimming matters for upgrade, which takes the text after the first space.
                    // With a leading space, that text would still start with the command word.
                    Run(line.Trim());
                }
                catch (Exception x)
                {
                    Console.WriteLine("error: " + x.Message);
                }
            }
        }

        /// <summary>
        /// Load registers an object type with the configured ID and entity name, then stores the
        /// configuration under the same ID. The indexer replaces any entry with that ID, so loading
        /// a second file with the same ID overwrites the first registration.
        /// </summary>
        private static void Load(string path)
        {
            configPath = path;
            config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
            long objectTypeId = config.Declaration.ObjectTypeId.Value;
            instanceId = objectTypeId.ToString(CultureInfo.InvariantCulture);
            context.TransactionVault.ObjectTypeOperations.ObjectTypes[objectTypeId] = new ObjType { ID = objectTypeId, NameSingular = config.CustomConfiguration?.EntityName };
            application.ConfigurationManager.SetConfiguration(instanceId, config);
        }

        /// <summary>
        /// Save overwrites the whole file with indented JSON of the current config. Hand formatting
        /// in the file is not kept.
        /// </summary>
        private static void Save() => File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));

        private static void Run(string line)
        {
            // Splitting with a null separator splits on any whitespace, and empty entries are
            // dropped. So words[0] is the command even when words are separated by several spaces
            // or tabs.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "validate":
                    foreach (var finding in service.RunCustomValidation(context, instanceId, config))
                        Console.WriteLine(finding.Type + "\t" + finding.Name + "\t" + finding.Message);
                    break;
                case "save":
                    // The ref call may change config before Save writes it. The printed lines show
                    // the ColumnMappingEx entries that are left afterwards.
                    service.SaveConfiguration(ref config);
                    Save();
                    foreach (var mapping in config.ColumnMappingEx)
                        Console.WriteLine(mapping.SourceColumnName + "\t" + mapping.DynamicsAttributeType + "\t" + mapping.SourceType);
                    break;
                case "datatypes":
                    // The array always starts with "target", followed by the words after the
                    // command. "datatypes Name" gives [target, Name] and is not padded. "datatypes
                    // Name a" gives three items, which the loop pads to [target, Name, a, "", ""].
                    // Five or more items are left as they are.
                    var arguments = new JArray(new[] { "target" }.Concat(words.Skip(1)));
                    // The editor sends either the column alone or all three conversion settings.
                    while (arguments.Count > 2 && arguments.Count < 5)
                        arguments.Add("");
                    // The array is passed by ref. The printed arguments are whatever the service
                    // leaves in it, not necessarily what was sent.
                    var datatypes = service.GetLiveDatatypes(context, config, ref arguments);
                    Console.WriteLine("datatypes: " + (datatypes == null ? "null" : string.Join(", ", datatypes)));
                    Console.WriteLine("arguments: " + string.Join(", ", arguments));
                    break;
                case "authentications":
                    foreach (var info in service.GetSupportedAuthentications(config, instanceId, AuthenticationReason.Configuration))
                        Console.WriteLine(info.Name);
                    break;
                case "login":
                    // The command needs two words after "login", or words[2] throws. The
                    // credentials are only stored under the object type ID; nothing is checked at
                    // this point.
                    var data = new AuthenticationData();
                    data.Data["username"] = words[1];
                    data.Data["password"] = words[2];
                    service.AuthenticationDataStore.SetAuthenticationData(config.Declaration.ObjectTypeId.Value, data);
                    break;
                case "refresh":
                    // The steps run in the order of a full retrieval: prepare, list the columns,
                    // set the range, read the items, ask whether the set is partial, then
                    // complete. The using block disposes the connection even when a step throws.
                    using (var connection = service.OpenConnection(config, application.StopToken))
                    {
                        connection.PrepareForDataRetrieval();
                        foreach (var column in connection.GetAvailableColumns())
                            Console.WriteLine("column " + column.Ordinal + "\t" + column.Name + "\t" + column.Type);
                        // "from" and "to" are each optional and take the next word. "refresh from
                        // X" sets only the lower bound. A missing bound is passed as false with
                        // default(DateTime).
                        var from = Argument(words, "from");
                        var to = Argument(words, "to");
                        connection.SetTimestampRangeToRetrieve(from.HasValue, from ?? default(DateTime), to.HasValue, to ?? default(DateTime));
                        foreach (var item in connection.GetItems())
                            Console.WriteLine("row " + string.Join("\t", item.Values.OrderBy(v => v.Key).Select(v => v.Key + "=" + Format(v.Value))));
                        Console.WriteLine("partial: " + connection.IsPartialResultSet());
                        connection.CompletedDataRetrieval();
                    }
                    break;
                case "get":
                    using (var connection = service.OpenConnection(config, application.StopToken))
                    {
                        // The host reads the items, and so their filters, before it reads one by its ID.
                        connection.PrepareForDataRetrieval();
                        connection.GetAvailableColumns();
                        connection.GetItems().ToList();
                        // The ObjectID mapping supplies the ID column's ordinal. If the
                        // configuration has no such mapping, Mapping throws before GetOneItem is
                        // called.
                        var item = connection.GetOneItem(Mapping(ColumnMappingType.ObjectID).Ordinal, words[1]);
                        Console.WriteLine("item: " + (item == null ? "null" : string.Join("\t", item.Values.Select(v => Format(v.Value)))));
                    }
                    break;
                case "insert":
                    using (var connection = service.OpenConnection(config, application.StopToken))
                    {
                        // Each word after "insert" is a column=text pair. CanInsert is checked
                        // before validation, and validation runs before InsertItem, so a refused
                        // connection never reaches InsertItem.
                        var values = Values(words.Skip(1));
                        if (!connection.CanInsert())
                            throw new InvalidOperationException("Insert is not allowed.");
                        connection.ValidateInsertStatement(values.Select(v => v.Definition).ToList());
                        Console.WriteLine("id: " + connection.InsertItem(values, null));
                    }
                    break;
                case "update":
                    using (var connection = service.OpenConnection(config, application.StopToken))
                    {
                        // words[1] is the item ID. "update 7 a=1 b=2 previous a=0" gives values
                        // [a=1, b=2] and previous [a=0]. Without the word "previous", the previous
                        // list is empty.
                        var values = Values(words.Skip(2).TakeWhile(w => w != "previous"));
                        var previous = Values(words.Skip(2).SkipWhile(w => w != "previous").Skip(1));
                        if (!connection.CanUpdate())
                            throw new InvalidOperationException("Update is not allowed.");
                        connection.ValidateUpdateStatement(values.Select(v => v.Definition).ToList());
                        connection.UpdateItem(words[1], values, previous);
                        Console.WriteLine("updated: " + words[1]);
                    }
                    break;
                case "delete":
                    using (var connection = service.OpenConnection(config, application.StopToken))
                    {
                        // The ID is built as one pair on the ObjectID column. With a column named
                        // Id, "delete 7" becomes Id=7 and is typed by that mapping, like any other
                        // value.
                        var id = Values(new[] { Mapping(ColumnMappingType.ObjectID).SourceColumnName + "=" + words[1] }).Single();
                        if (!connection.CanDelete())
                            throw new InvalidOperationException("Delete is not allowed.");
                        connection.ValidateDeleteStatement(id.Definition);
                        connection.DeleteItem(id);
                        Console.WriteLine("deleted: " + words[1]);
                    }
                    break;
                case "timezones":
                    // The time zone options are read straight from the attribute, without the
                    // service or the configuration.
                    foreach (var option in new TimeZoneAttribute().GetOptions(null))
                        Console.WriteLine(option.Value + "\t" + option.Label);
                    break;
                case "dashboard":
                    // The command passes the word after "dashboard", or an empty string when there
                    // is none.
                    Console.WriteLine(service.GetDashboardContent(context, words.Length > 1 ? words[1] : ""));
                    break;
                case "change":
                    // Load runs first, so the new file's object type, instance ID and
                    // configuration are in place when ChangeConfiguration is called. The same
                    // service object is kept.
                    Load(words[1]);
                    service.ChangeConfiguration(context, instanceId, config);
                    Console.WriteLine("configuration: " + configPath);
                    break;
                case "upgrade":
                    // The text after the first space is split on "|" into the connection string,
                    // the select statement and the update statement, as in "upgrade A | B | C".
                    // Fewer than three parts makes statements[2] throw, and no statement can
                    // contain "|".
                    var statements = line.Substring(line.IndexOf(' ') + 1).Split('|').Select(s => s.Trim()).ToArray();
                    var objTypeAdmin = new ObjTypeAdmin { ConnectionString = statements[0], SelectStatement = statements[1], UpdateStatement = statements[2] };
                    service.UpgradeFromObjectType(objTypeAdmin, ref config);
                    Save();
                    Console.WriteLine(JsonConvert.SerializeObject(config, Formatting.Indented));
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + words[0]);
            }
        }

        /// <summary>
        /// The method returns null when the name is absent. If the name is the last word,
        /// words[index + 1] throws. Text without a zone is read as UTC, and text with a zone is
        /// converted to UTC.
        /// </summary>
        private static DateTime? Argument(string[] words, string name)
        {
            int index = Array.IndexOf(words, name);
            return index < 0 ? (DateTime?)null
                : DateTime.Parse(words[index + 1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// The method returns the first mapping of the type in ColumnMapping order. It throws
        /// rather than return null, so callers can use the result directly.
        /// </summary>
        private static ColumnMappingData Mapping(ColumnMappingType type) =>
            config.ColumnMapping.FirstOrDefault(m => m.MappingType == type) ?? throw new InvalidOperationException("No " + type + " mapping.");

        /// <summary>Values given as column=text, typed by the column's mapping.</summary>
        private static List<ColumnValue> Values(IEnumerable<string> pairs) => pairs.Select(pair =>
        {
            // Only the first "=" splits the pair, so "a=b=c" gives column a with the text "b=c". A
            // pair without "=" makes Substring throw. A name with no mapping still yields a value,
            // with ordinal 0 and column type 0.
            string name = pair.Substring(0, pair.IndexOf('='));
            var mapping = config.ColumnMapping.FirstOrDefault(m => m.SourceColumnName == name);
            return new ColumnValue
            {
                Definition = new ColumnDefinition { Name = name, Ordinal = mapping?.Ordinal ?? 0, Type = (ColumnType)(mapping?.SourceType ?? 0) },
                Value = pair.Substring(pair.IndexOf('=') + 1)
            };
        }).ToList();

        /// <summary>
        /// Dates print to the second without a zone suffix. Other values use the invariant culture,
        /// so decimals always use a point.
        /// </summary>
        private static string Format(object value) => value == null ? "null"
            : value is DateTime date ? date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
