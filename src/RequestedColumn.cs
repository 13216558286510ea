/*
 * Describes one Dynamics column to fetch: its name, optional attribute metadata, and how date,
 * time and time zone values and explicit boolean or multi-option conversions are handled. A column
 * is built either from a plain name, which gives default settings, or from a ColumnMappingData
 * whose options are translated into those settings. The name * stands for all columns. The shared
 * Null instance, with an empty name, supplies default settings where no real column applies.
 */
using CyviRel.EOT.Dynamics.Configuration;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;

namespace CyviRel.EOT.Dynamics
{
    [Serializable]
    public class RequestedColumn
    {
        /// <summary>
        /// This is one shared instance, so its public setters change the settings for every caller
        /// that uses it.
        /// </summary>
        public static RequestedColumn Null = new RequestedColumn(string.Empty);
        public string Name { get; private set; }
        public AttributeMetadata AttributeMetadata { get; set; }

        public bool FetchAllColumns
        {
            get { return Name == "*"; }
        }

        /// <summary>
        /// All columns are fetched when the first or the last column of the list is the wildcard.
        /// </summary>
        public static bool FetchAllColumnsOf(List<RequestedColumn> columns)
        {
            // An empty list gives false; [id, *] gives true, but [id, *, name] gives false.
            return columns.Count > 0 && (columns[0].FetchAllColumns || columns[columns.Count - 1].FetchAllColumns);
        }

        public enum TimeZoneType
        {
            Default,
            UTC,
            Local
        }

        public TimeZoneType TimeZone { get; private set; }

        public enum DateTimePart
        {
            Full,
            Date,
            Time
        }

        public DateTimePart DateTime { get; private set; }

        public enum TimeOffsetOperation
        {
            None,
            AddHours,
            SubstractHours,
            TZConversion
        }

        public TimeOffsetOperation OffsetOperation { get; private set; }

        public int HoursOffset { get; set; }
        public string CustomTimeZoneInfo { get; set; }
        public string ExplicitConversion { get; set; }
        public List<string> ExplicitConversionParameters { get; set; }

        public bool DropPropertyFromInsertIfNull
        {
            get
            {
                // Compared against the lowercased conversion name, so only these two conversions
                // drop a null property from inserts.
                if (ExplicitConversion == "multioptionsettostring" ||
                    ExplicitConversion == "multioptionsettostringsingle")
                    return true;

                return false;
            }
        }

        public RequestedColumn(string columnName)
        {
            Name = columnName;
            DateTime = DateTimePart.Full;
            TimeZone = TimeZoneType.Default;
            OffsetOperation = TimeOffsetOperation.None;
            HoursOffset = 0;
            CustomTimeZoneInfo = null;
            AttributeMetadata = null;
            ExplicitConversion = "";
            ExplicitConversionParameters = new List<string>();
        }

        public RequestedColumn(ColumnMappingData columnMapping, AttributeMetadata attribute = null)
        {
            Name = columnMapping.SourceColumnName;
            DateTime = DateTimePart.Full;
            TimeZone = TimeZoneType.Default;
            OffsetOperation = TimeOffsetOperation.None;
            HoursOffset = 0;
            // The custom time zone is copied whatever the handling option is.
            CustomTimeZoneInfo = columnMapping.CustomTimeZone;
            AttributeMetadata = attribute;
            ExplicitConversion = "";
            ExplicitConversionParameters = new List<string>();

            // All three checks test the same single option, so at most one of date part, time zone
            // or custom conversion moves off its default: DateOnly gives Date with the Default
            // zone, and UTC gives Full with UTC.
            if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.DateOnly)
            {
                DateTime = DateTimePart.Date;
            }
            else if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.TimeOnly)
            {
                DateTime = DateTimePart.Time;
            }

            if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.Local)
            {
                TimeZone = TimeZoneType.Local;
            }
            else if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.UTC)
            {
                TimeZone = TimeZoneType.UTC;
            }
            else
            {
                TimeZone = TimeZoneType.Default;
            }

            // Only UseCustomTimeZone selects TZConversion, and HoursOffset stays 0.
            if (columnMapping.DateAndTimeValueHandlingOption == DateAndTimeValueOption.UseCustomTimeZone)
            {
                OffsetOperation = TimeOffsetOperation.TZConversion;
            }

            // A boolean conversion wins over a multi-option one, and the stored name is the enum
            // name in lowercase.
            if (columnMapping.BooleanValueConversionFunction != BooleanValueConversionMethod.NoConversion)
            {
                ExplicitConversion = columnMapping.BooleanValueConversionFunction.ToString().ToLower();
                // Order matters here: index 0 holds the false text and index 1 the true text, and
                // each falls back to the ColumnMappingData default when null.
                ExplicitConversionParameters.Add(columnMapping.FalseStringValue ?? ColumnMappingData.DEFAULT_FALSE_STRING);
                ExplicitConversionParameters.Add(columnMapping.TrueStringValue ?? ColumnMappingData.DEFAULT_TRUE_STRING);
            }
            else if (columnMapping.MultiOptionSetValueConversionFunction != MultiOptionSetValueConversionMethod.NoConversion)
            {
                // Multi-option conversions take no parameters.
                ExplicitConversion = columnMapping.MultiOptionSetValueConversionFunction.ToString().ToLower();
            }
        }
    }
}
