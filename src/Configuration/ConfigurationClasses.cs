/*
 * Defines the configuration objects for mapping one Dynamics attribute column to M-Files and for
 * limiting which entities are imported. The data-contract and editor attributes control how each
 * setting is serialized, labelled and shown or hidden in the configuration editor.
 * ColumnMappingData reports a source type derived from the Dynamics attribute type and the chosen
 * conversion. It also builds a filter statement by joining its source column name with the
 * condition text that its AttributeValueFilter produces, but only after IsFilterConditionSet
 * accepts that filter.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using MFiles.Extensibility.ExternalObjectTypes;
using System.Xml.Serialization;
using MFiles.VAF.Configuration;

namespace CyviRel.EOT.Dynamics.Configuration
{
    /// <summary>
    /// One filter condition on a source column: an operator plus, for every operator except Null
    /// and NotNull, a value to compare against. The preview attribute uses the chosen operator as
    /// the summary text in the editor.
    /// </summary>
    [DataContract]
    [PreviewableTextEditorAttribute(NameMember = "operator", PreviewTemplate = "{0}", PreviewSources = new[] { "._children{ .key == 'operator' }" }, PreviewUnsetTexts = new[] { "", "" })]
    public class AttributeValueFilter
    {
        // Defaults to Equal both in the editor and on a newly constructed instance;
        // EmitDefaultValue = true keeps it in the serialized output even at that default.
        [DataMemberAttribute(Name = "operator", EmitDefaultValue = true)]
        [JsonConfEditorAttribute(Label = "Filter Operator", HelpText = "The operator of the filter condition.", DefaultValue = AttributeValueFilterOperator.Equal, IsRequired = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public AttributeValueFilterOperator Operator { get; set; } = AttributeValueFilterOperator.Equal;

        // EmitDefaultValue = false omits this from the serialized output while it is null;
        // GetFilterConditionString reads it for every operator other than Null and NotNull.
        [DataMemberAttribute(Name = "valueToCompareTo", EmitDefaultValue = false)]
        [JsonConfEditorAttribute(HideWhen = ".parent._children{ .key == 'operator' && .value === 'Null' || .value === 'NotNull' }", Label = "Filter Value", HelpText = "The attribute value that is used as the filter criteria.", DefaultValue = "", IsRequired = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string ValueToCompareTo { get; set; }

        // For example, Equal with a value of only spaces returns false, while NotNull with no
        // value at all returns true.
        public bool IsFilterConditionSet()
        {
            // Null checks need no value; other operators need a non-blank value.
            return (Operator == AttributeValueFilterOperator.Null || Operator == AttributeValueFilterOperator.NotNull) || !string.IsNullOrWhiteSpace(ValueToCompareTo);
        }

        // Builds the operator and value part of a condition and leaves the column name to the
        // caller. With stringAttributeType set, the value is wrapped in double quotes unless it
        // already starts or ends with one.
        public string GetFilterConditionString(bool stringAttributeType = false)
        {
            string operation;

            // Indexed by the operator's integer value, so the order of these texts must follow the
            // order of the enum members; an operator added to the enum needs a matching entry here
            // at the same position.
            string[] operations = new string[] { "=", "<>", "<", "<=", ">", ">=", "is null", "is not null" };

            // If no operator is specified, return an empty string.
            if (!Enum.IsDefined(typeof(AttributeValueFilterOperator), Operator))
                return "";
            
            operation = operations[(int)Operator];

            // The two null checks are complete on their own, so no value is appended to them.
            if (Operator != AttributeValueFilterOperator.Null && Operator != AttributeValueFilterOperator.NotNull)
            {
                // Prepare the filter value. If the Dynamics attribute type is string, the value must be enclosed within quotes.
                string filterValue = ValueToCompareTo;
                // Each end is quoted independently: abc becomes "abc", "abc gains only a closing
                // quote to become "abc", and "abc" is left as it is.
                if (stringAttributeType)
                {
                    if (!filterValue.StartsWith("\""))
                        filterValue = "\"" + ValueToCompareTo;

                    if (!filterValue.EndsWith("\""))
                        filterValue += "\"";
                }

                // A single space separates operator and value; for example, an operator text of <
                // and a value of 5 give < 5.
                operation += " " + filterValue;
            }

            return operation;
        }
    }


    /// <summary>
    /// Extends the framework column mapping with Dynamics-specific settings: an optional import
    /// filter, the attribute type, value conversions, date and time handling, update-conflict
    /// handling and the referenced entity type.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ColumnMappingData : global::MFiles.Extensibility.Framework.ExternalObjectTypes.ColumnMappingData
    {
        /// <summary>
        /// Parameterless constructor, available to serializers that create the object before
        /// filling its members.
        /// </summary>
        public ColumnMappingData()
        {
        }

        public ColumnMappingData(bool realObjectType) : base(realObjectType)
        {
        }

        /// <summary>
        /// The property initializers below run first, so any member the inherited CopyFrom does not
        /// set keeps those defaults.
        /// </summary>
        public ColumnMappingData(ColumnMapping columnMapping)
        {
            this.CopyFrom(columnMapping);
        }

        /// <summary>
        /// The editor defaults, and the texts a conversion uses while the string properties below
        /// are still null; they stay null until they are set.
        /// </summary>
        public const string DEFAULT_TRUE_STRING = "true";
        public const string DEFAULT_FALSE_STRING = "false";

        [DataMemberAttribute(Name = "filter", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(Label = "Filter", HelpText = "Settings for defining a filter for the source column. Only the entities that match the filter condition are imported.", IsRequired = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public AttributeValueFilter Filter { get; set; }

        /// <summary>
        /// Holds the attribute type as the name of an AttributeTypeCode member, such as Boolean or
        /// DateTime. SourceType and GetFilterStatement compare against these names, and the
        /// ShowWhen rules of several settings test the same texts.
        /// </summary>
        [DataMemberAttribute(Name = "dynamicsAttributeType", IsRequired = false, EmitDefaultValue = false)]
        [JsonConfEditorAttribute(Label = "Dynamics Attribute Type", Hidden = true)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string DynamicsAttributeType { get; set; }

        /// <summary>
        /// Hidden in the editor. Its live data type options receive the source column name and the
        /// boolean, multi-option-set and date and time settings as arguments; the last three are
        /// also the inputs that change SourceType.
        /// </summary>
        [DataMemberAttribute(Name = "targetProperty", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(Label = "Target Property", Hidden = true, ShowWhen = ".parent._children{ .key == 'objectTypeMappingType' && .value == 'Property' }", Options = "{ 'liveDatatype': { 'id': 'target', args: [ 'sourceColumnName', 'booleanValueConversionFunction', 'multiOptionSetValueConversionFunction', 'dateAndTimeValueHandlingOption' ] } }")]
        [MFPropertyDef(AllowEmpty = true, Required = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override MFIdentifier TargetProperty { get; set; }

        /// <summary>
        /// The getter can override the stored value. Boolean attributes report Numeric for
        /// BoolToInt and WChar for BoolToString, Virtual attributes report WChar for either
        /// multi-option-set to string conversion, and DateTime attributes report DBTime for
        /// TimeOnly. Every other combination, including a Boolean with NoConversion, returns the
        /// value that was last set.
        /// </summary>
        [DataMemberAttribute(Name = "sourceType", IsRequired = false, EmitDefaultValue = false, Order = 2)]
        [JsonConfEditorAttribute(Label = "Source Type", Hidden = true)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public override int SourceType
        {
            get
            {
                // The comparison is exact and case-sensitive against the enum member name, so a
                // stored "boolean" would not match.
                if (DynamicsAttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean.ToString())
                {
                    if (BooleanValueConversionFunction == BooleanValueConversionMethod.BoolToInt)
                        return (int)System.Data.OleDb.OleDbType.Numeric;
                    else if (BooleanValueConversionFunction == BooleanValueConversionMethod.BoolToString)
                        return (int)System.Data.OleDb.OleDbType.WChar;
                }
                else if (DynamicsAttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Virtual.ToString() && (MultiOptionSetValueConversionFunction == MultiOptionSetValueConversionMethod.MultiOptionSetToString || MultiOptionSetValueConversionFunction == MultiOptionSetValueConversionMethod.MultiOptionSetToStringSingle))
                {
                    return (int)System.Data.OleDb.OleDbType.WChar;
                }
                else if (DynamicsAttributeType == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime.ToString() && DateAndTimeValueHandlingOption == DateAndTimeValueOption.TimeOnly)
                {
                    return (int)System.Data.OleDb.OleDbType.DBTime;
                }

                return sourceType;
            }

            set
            {
                // Only the raw value is stored, so reading SourceType back can differ from what
                // was just set; for example, setting Date on a Boolean mapping with BoolToString
                // reads back as WChar.
                sourceType = value;
            }
        }

        /// <summary>
        /// Backing value for SourceType, returned whenever none of the conversion rules in the
        /// getter applies.
        /// </summary>
        private int sourceType;

        // Values that exist in Dynamics as an integer or boolean can be turned to strings with this custom logic.
        // If you need further custom logic, it should be easy to enable with this system.
        [DataMemberAttribute(Name = "booleanValueConversionFunction", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'dynamicsAttributeType' && .value === 'Boolean' }", Label = "Value Conversion", HelpText = "With this setting, you can convert Dynamics attribute values from one format to another format in M-Files.\n\n- No Conversion: The format in M-Files is the same as in Dynamics 365.\n- Bool To Int: Boolean values in Dynamics 365 are converted to 0 (false) and 1 (true) in M-Files.\n- Bool To String: Boolean values in Dynamics 365 are converted to \"False String Value\" (false) and \"True String Value\" (true) in M-Files.", IsRequired = false, DefaultValue = BooleanValueConversionMethod.NoConversion)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public BooleanValueConversionMethod BooleanValueConversionFunction { get; set; } = BooleanValueConversionMethod.NoConversion;

        [DataMemberAttribute(Name = "multiOptionSetValueConversionFunction", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'dynamicsAttributeType' && .value === 'Virtual' }", Label = "Value Conversion", HelpText = "With this setting, you can convert Dynamics attribute values from one format to another format in M-Files.\n\n- No Conversion: The format in M-Files is the same as in Dynamics 365.\n- Multi Option Set To String: With this option, you can map the selected items of a Dynamics multi-select option set to a text property in M-Files.\n- Multi Option Set To String Single: With this option, you can map the first item of a Dynamics multi-select option set to a text property in M-Files.", IsRequired = false, DefaultValue = MultiOptionSetValueConversionMethod.NoConversion)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public MultiOptionSetValueConversionMethod MultiOptionSetValueConversionFunction { get; set; } = MultiOptionSetValueConversionMethod.NoConversion;

        /// <summary>
        /// EmitDefaultValue = false leaves this out of the serialized form while it is null; the
        /// editor shows it only when BoolToString is selected, together with TrueStringValue.
        /// </summary>
        [DataMemberAttribute(Name = "falseStringValue", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'booleanValueConversionFunction' && .value === 'BoolToString' }", Label = "False String Value", HelpText = "Enter a value for the Boolean value \"false\".", IsRequired = false, DefaultValue = DEFAULT_FALSE_STRING)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string FalseStringValue { get; set; } = null;

        [DataMemberAttribute(Name = "trueStringValue", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'booleanValueConversionFunction' && .value === 'BoolToString' }", Label = "True String Value", HelpText = "Enter a value for the Boolean value \"true\".", IsRequired = false, DefaultValue = DEFAULT_TRUE_STRING)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string TrueStringValue { get; set; } = null;


        /// <summary>
        /// Selecting TimeOnly here also turns SourceType into DBTime; UseCustomTimeZone makes
        /// CustomTimeZone appear in the editor.
        /// </summary>
        [DataMemberAttribute(Name = "dateAndTimeValueHandlingOption", EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'dynamicsAttributeType' && .value === 'DateTime' }", Label = "Date and Time Field Format", HelpText = "Specifies how date and time field values are read from Dynamics 365.\n\n- Undefined: The date and time field format is not defined.\n- UTC: The date and time field values are read as UTC from Dynamics 365.\n- Local: The date and time field values are read as local time of Dynamics 365.\n- Date Only: Only the date part of the date and time field values is read.\n- Time Only: Only the time part of the date and time field values is read.\n- Use Custom Time Zone Conversion: With this option, you can set the Dynamics 365 connector to convert Dynamics 365 date values from UTC to a specified time zone. To use this option, specify the \"Custom Time Zone\" setting.", DefaultValue = DateAndTimeValueOption.Undefined)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public DateAndTimeValueOption DateAndTimeValueHandlingOption { get; set; } = DateAndTimeValueOption.Undefined;

        /// <summary>
        /// Edited through the options editor and marked with TimeZoneAttribute; it appears only
        /// when the date and time option is UseCustomTimeZone.
        /// </summary>
        [DataMemberAttribute(Name = "customTimeZone", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'dateAndTimeValueHandlingOption' && .value === 'UseCustomTimeZone' }", Label = "Custom Time Zone", HelpText = "Set the time zone that the Dynamics 365 date values are converted to.", IsRequired = false, TypeEditor = "options", DefaultValue = "")]
        [TimeZoneAttribute]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string CustomTimeZone { get; set; } = null;

        /// <summary>
        /// Defaults to false, and EmitDefaultValue = false omits it from the serialized form while
        /// it keeps that default.
        /// </summary>
        [DataMemberAttribute(Name = "ignoreOnUpdateConflict", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(Label = "Ignore Update Conflicts", HelpText = "Specifies whether update conflicts related to this column mapping are ignored.\nUpdate conflicts occur when M-Files detects during an update conflict check that the value of the mapped Dynamics entity attribute has changed since the last update. If this and \"Use in Update Operation\" are set to \"Yes\", M-Files ignores the update conflict and updates the value to Dymanics 365. Otherwise, the update operation fails.", IsRequired = false, DefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public bool IgnoreOnUpdateConflict { get; set; } = false;

        [DataMemberAttribute(Name = "referencedEntityType", IsRequired = false, EmitDefaultValue = false, Order = 4)]
        [JsonConfEditorAttribute(ShowWhen = ".parent._children{ .key == 'dynamicsAttributeType' && .value === 'Lookup' || .value === 'Customer' }", Label = "Referenced Entity Type", HelpText = "Set the entity type that this attribute refers to.", IsRequired = false, DefaultValue = "")]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string ReferencedEntityType { get; set; } = null;


        /// <summary>
        /// Returns the column name followed by the condition, for example name = "abc" for a String
        /// attribute. With no filter, or an operator that lacks its value, the result is an empty
        /// string. If the operator is undefined, only the column name and a trailing space remain.
        /// </summary>
        public string GetFilterStatement()
        {
            // The value comparisons need to be done in Crm language https://msdn.microsoft.com/en-us/library/gg309460.aspx#BKMK_Operators

            string complexFilterStatement = "";

            // Only the exact type name String gets quoted values, so other types are written bare;
            // for example, a filter of count = 1 stays unquoted rather than becoming count = "1".
            bool filterWithString = DynamicsAttributeType == "String";

            // Short-circuit evaluation keeps IsFilterConditionSet from being called on a null
            // Filter.
            if (Filter != null && Filter.IsFilterConditionSet())
                complexFilterStatement = this.SourceColumnName + " " + this.Filter.GetFilterConditionString(filterWithString);

            return complexFilterStatement;
        }

    }


}
