using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviRel.EOT.Dynamics.Configuration
{
    /// <summary>
    /// A method used in converting Dynamics value to M-Files value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MultiOptionSetValueConversionMethod
    {
        /// <summary>
        /// No Conversion. The format in M-Files is the same as in Dynamics 365.
        /// </summary>
        [MFiles.VAF.Configuration.JsonConfEditor(
            Label = "No Conversion",
            HelpText = "The format in M-Files is the same as in Dynamics 365.")]
        NoConversion = 0,
        
        /// <summary>
        /// Convert the selected items of a multi option set to a string.
        /// </summary>
        [MFiles.VAF.Configuration.JsonConfEditor(
            Label = "Multi Option Set To String",
            HelpText = "With this option, you can map the selected items of a Dynamics multi-select option set to a text property in M-Files.")]
        MultiOptionSetToString = 1,
        
        /// <summary>
        /// Convert multi option set to a string by using the first item only.
        /// </summary>
        [MFiles.VAF.Configuration.JsonConfEditor(
            Label = "Multi Option Set To String Single",
            HelpText = "With this option, you can map the first item of a Dynamics multi-select option set to a text property in M-Files.")]
        MultiOptionSetToStringSingle = 2,
    }
}
