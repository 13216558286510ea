/*
 * Selects how a Dynamics 365 boolean column is turned into an M-Files value. NoConversion is the
 * zero default. The statement upgrader sets BoolToInt or BoolToString from a column's convert
 * option, and BoolToString uses the mapping's true and false strings.
 */
using MFiles.VAF.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace CyviRel.EOT.Dynamics.Configuration
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BooleanValueConversionMethod : int
    {
        [JsonConfEditor(Label = "No Conversion", HelpText = "The format in M-Files is the same as in Dynamics 365.")]
        NoConversion,
        [JsonConfEditor(Label = "Bool To Int", HelpText = "Boolean values in Dynamics 365 are converted to 0 (false) and 1 (true) in M-Files.")]
        BoolToInt,
        [JsonConfEditor(Label = "Bool To String", HelpText = "Boolean values in Dynamics 365 are converted to \"False String Value\" (false) and \"True String Value\" (true) in M-Files.")]
        BoolToString,
    }
}
