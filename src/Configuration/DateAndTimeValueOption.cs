/*
 * Selects how a mapped date and time value is handled. Undefined is the zero default. The upgrader
 * sets the other values from the utc, local, dateonly, timeonly and tzconv column options.
 */
using MFiles.VAF.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace CyviRel.EOT.Dynamics.Configuration
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DateAndTimeValueOption : int
    {
        [JsonConfEditor(Label = "Undefined")]
        Undefined,
        [JsonConfEditor(Label = "UTC")]
        UTC,
        [JsonConfEditor(Label = "Local")]
        Local,
        [JsonConfEditor(Label = "Date Only")]
        DateOnly,
        [JsonConfEditor(Label = "Time Only")]
        TimeOnly,
        [JsonConfEditor(Label = "Use Custom Time Zone Conversion")]
        UseCustomTimeZone
    }
}
