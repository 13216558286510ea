/*
 * Defines the comparison operators a column mapping filter can hold. JSON stores each operator by
 * its member name through the string enum converter, and the editor shows the symbol labels.
 * UpgradeSelectFilter maps Dataverse condition operators onto these values.
 */
using MFiles.VAF.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.EOT.Dynamics.Configuration
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AttributeValueFilterOperator : int
    {
        [JsonConfEditor(Label = "=")]
        Equal,
        [JsonConfEditor(Label = "<>")]
        Unequal,
        [JsonConfEditor(Label = "<")]
        LessThan,
        [JsonConfEditor(Label = "<=")]
        LessThanOrEqual,
        [JsonConfEditor(Label = ">")]
        GreaterThan,
        [JsonConfEditor(Label = ">=")]
        GreaterThanOrEqual,
        [JsonConfEditor(Label = "Is null")]
        Null,
        [JsonConfEditor(Label = "Is not null")]
        NotNull,   
    }
}
