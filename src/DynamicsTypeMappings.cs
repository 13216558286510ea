/*
 * Maps each CRM attribute type code to the converter used when a column has no explicit
 * conversion. It also compares two values to decide whether a CRM property would change. The table
 * is built once in a static singleton. GetMapping throws for an unregistered code, while
 * TryGetMapping reports the miss, which DynamicsDataItem uses to fall back to text. Option sets
 * become integers, lookups become GUID text, and money becomes decimal text. Date-times get the
 * column's hour offset or time-zone conversion on read and the reverse step on write.
 */
using MFiles.Extensibility;
using MFiles.Extensibility.ExternalObjectTypes;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.EOT.Dynamics
{
    class DynamicsTypeMappings
    {
        /// <summary>
        /// Built by the static initializer before first use and shared by every caller.
        /// </summary>
        static DynamicsTypeMappings m_mappingsSingleton = new DynamicsTypeMappings();

        /// <summary>
        /// Attribute types that have no entry here, such as BigInt, have no metadata-based mapping.
        /// </summary>
        private Dictionary<AttributeTypeCode, DynamicsTypeMapping> TypeMappings { get; set; }

        private DynamicsTypeMappings()
        {
            // Entries created with the default constructor pass values through unchanged. Money
            // reads a value of 12.50 as its decimal text and writes it back with Decimal.Parse.
            // State, Status and Picklist read an option set of 2 as the integer 2. Customer,
            // Lookup and Owner read only the record Guid as text, and on write they need the
            // referenced entity name, throwing ArgumentNullException when it is null. Memo,
            // Customer and Owner leave CanMapFromCrmProperty false.
            TypeMappings = new Dictionary<AttributeTypeCode, DynamicsTypeMapping>
            {
                { AttributeTypeCode.Boolean, new DynamicsTypeMapping<bool?, bool?>
                    { CanMapFromCrmProperty = true }
                },

                { AttributeTypeCode.Decimal, new DynamicsTypeMapping<decimal, decimal>
                    { CanMapFromCrmProperty = true }},

                { AttributeTypeCode.Money, new DynamicsTypeMapping<Money, string>
                    (
                        (rc, m) =>m.Value.ToString(),
                        (rc, type, m) => new Money(Decimal.Parse(m)),
                        () => null,
                        true)
                },

                { AttributeTypeCode.Uniqueidentifier, new DynamicsTypeMapping<Guid, Guid>
                    { CanMapFromCrmProperty = true }},
                

                { AttributeTypeCode.Double, new DynamicsTypeMapping<double?, double?>
                    { CanMapFromCrmProperty = true }},

                { AttributeTypeCode.Integer, new DynamicsTypeMapping<int?, int?>
                    { CanMapFromCrmProperty = true }},

                { AttributeTypeCode.String, new DynamicsTypeMapping<string, string>
                    { CanMapFromCrmProperty = true }},

                { AttributeTypeCode.Memo, new DynamicsTypeMapping<string, string>() },

                { AttributeTypeCode.DateTime,
                    new DynamicsTypeMapping<DateTime, DateTime>(
                        (rc, crmValue) =>
                        {
                            // The hour shift applied here on read is reversed on write, so
                            // AddHours of 2 reads 10:00 as 12:00 and writes 12:00 back as 10:00.
                            if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.AddHours) 
                            {
                                crmValue = crmValue.AddHours(rc.HoursOffset);
                            }
                            else if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.SubstractHours)
                            {
                                crmValue = crmValue.AddHours(-rc.HoursOffset);
                            }
                            else if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.TZConversion)
                            {
                                // The zone id comes from the column; an id the system does not
                                // know makes FindSystemTimeZoneById throw
                                // TimeZoneNotFoundException.
                                TimeZoneInfo customTimeZone = TimeZoneInfo.FindSystemTimeZoneById(rc.CustomTimeZoneInfo);
                                // ConvertTimeFromUtc treats the stored value as UTC and throws
                                // ArgumentException when the value's Kind is Local.
                                crmValue = TimeZoneInfo.ConvertTimeFromUtc(crmValue, customTimeZone);
                            }
                            // Local columns are also converted to the machine's local time, after
                            // any offset; ToLocalTime leaves a value whose Kind is already Local
                            // unchanged.
                            return rc.TimeZone == RequestedColumn.TimeZoneType.Local ? crmValue.ToLocalTime() : crmValue;
                        },
                        (rc, type, mfValue) =>
                        {
                            // Each read step is undone here by its counterpart: SubstractHours by
                            // adding the hours back, and TZConversion by converting from the same
                            // zone back to UTC.
                            if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.AddHours)
                            {
                                mfValue = mfValue.AddHours(-rc.HoursOffset);
                            }
                            else if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.SubstractHours)
                            {
                                mfValue = mfValue.AddHours(rc.HoursOffset);
                            }
                            else if (rc.OffsetOperation == RequestedColumn.TimeOffsetOperation.TZConversion)
                            {
                                TimeZoneInfo customTimeZone = TimeZoneInfo.FindSystemTimeZoneById(rc.CustomTimeZoneInfo);
                                // ConvertTimeToUtc throws ArgumentException when the value's Kind
                                // disagrees with the source zone, for example a Local value paired
                                // with a non-local zone.
                                mfValue = TimeZoneInfo.ConvertTimeToUtc(mfValue, customTimeZone);
                            }
                            // This entry's null factory yields DateTime.MinValue rather than null,
                            // because TDType is a non-nullable DateTime.
                            return rc.TimeZone == RequestedColumn.TimeZoneType.Local ? mfValue.ToUniversalTime() : mfValue;
                        },
                        () => default(DateTime),
                        true)
                    },

                { AttributeTypeCode.State, new DynamicsTypeMapping<OptionSetValue, int>(
                    (rc, crmValue) => crmValue.Value,
                    (rc, type, mfValue) => new OptionSetValue(mfValue),
                    () => null,
                    true)
                },

                { AttributeTypeCode.Status, new DynamicsTypeMapping<OptionSetValue, int>(
                    (rc, crmValue) => crmValue.Value,
                    (rc, type, mfValue) => new OptionSetValue(mfValue),
                    () => null,
                    true)
                },

                { AttributeTypeCode.Picklist, new DynamicsTypeMapping<OptionSetValue, int>(
                    (rc, crmValue) => crmValue.Value,
                    (rc, type, mfValue) => new OptionSetValue(mfValue),
                    () => null,
                    true)
                },

                { AttributeTypeCode.Customer, new DynamicsTypeMapping<EntityReference, string>(
                    (rc, o) => o.Id.ToString(),
                    (rc, type, o) => new EntityReference(type ?? throw new ArgumentNullException("references"), new Guid(o)),
                    () => null)
                },

                { AttributeTypeCode.Lookup, new DynamicsTypeMapping<EntityReference, string>(
                    (rc, o) => o.Id.ToString(),
                    (rc, type, o) => new EntityReference(type ?? throw new ArgumentNullException("references"), new Guid(o)),
                    () => null,
                    true)
                },

                { AttributeTypeCode.Owner, new DynamicsTypeMapping<EntityReference, string>(
                    (rc, o) => o.Id.ToString(),
                    (rc, type, o) => new EntityReference(type ?? throw new ArgumentNullException("references"), new Guid(o)),
                    () => null)
                }
            };
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered type; TryGetMapping is the variant that
        /// does not throw.
        /// </summary>
        public static DynamicsTypeMapping GetMapping(AttributeTypeCode attributeType)
        {
            return m_mappingsSingleton.TypeMappings[attributeType];
        }

        public static bool TryGetMapping(AttributeTypeCode attributeType, out DynamicsTypeMapping mapping)
        {
            return m_mappingsSingleton.TypeMappings.TryGetValue(attributeType, out mapping);
        }

        /// <summary>
        /// Compares two values that are already in CRM form; only the Value of each pair is used
        /// and the keys are ignored. Null and blank values count as equal to each other. Otherwise
        /// the runtime types must match exactly, so a boxed int never equals a decimal holding the
        /// same number.
        /// </summary>
        public static bool CompareCrmValues(KeyValuePair<string, object> mfProperty, KeyValuePair<string, object> crmProperty, RequestedColumn columnDefinition)
        {
            object mfValue = mfProperty.Value;
            object crmValue = crmProperty.Value;

            // Whitespace-only strings count as empty here, so "  " equals null, even though
            // GetCrmProperty clears the attribute only for null or "".
            if ((mfValue == null || (mfValue is string && string.IsNullOrEmpty(((string)mfValue).Trim()))) &&
                (crmValue == null || (crmValue is string && string.IsNullOrEmpty(((string)crmValue).Trim()))))
                return true;
            else
            if (mfValue == null || crmValue == null)
                return false;
            else
            if (mfValue.GetType() != crmValue.GetType())
                return false;
            else
            {
                bool equal = false;
                if (mfValue is string)
                {
                    // Carriage returns are removed from both sides, so "a\r\nb" equals "a\nb". The
                    // rest of the comparison is ordinal and case-sensitive.
                    string mfString = (string)(mfValue ?? "");
                    mfString = mfString.Replace("\r", "");
                    string crmString = (string)(crmValue ?? "");
                    crmString = crmString.Replace("\r", "");
                    equal = (mfString.Equals(crmString));                    
                }
                else
                if (mfValue is DateTime)
                {
                    DateTime mfDate = (DateTime)mfValue;
                    DateTime crmDate = (DateTime)crmValue;
                    // The column's DateTime part narrows the comparison: Time compares only
                    // TimeOfDay, Date compares only the calendar date, and any other part compares
                    // the full value. DateTime equality ignores Kind, so 10:00 UTC equals 10:00
                    // Local.
                    if (columnDefinition.DateTime == RequestedColumn.DateTimePart.Time)
                        equal = mfDate.TimeOfDay.Equals(crmDate.TimeOfDay);
                    else
                    if (columnDefinition.DateTime == RequestedColumn.DateTimePart.Date)
                        equal = mfDate.Date.Equals(crmDate.Date);
                    else
                        equal = mfDate.Equals(crmDate);
                }
                else
                if (mfValue is OptionSetValueCollection)
                {
                    OptionSetValueCollection mfCollection = (OptionSetValueCollection)mfValue;
                    OptionSetValueCollection crmCollection = (OptionSetValueCollection)crmValue;
                    // Collections must match in length and in order, so options 1, 2 and options
                    // 2, 1 are unequal.
                    if (mfCollection.Count != crmCollection.Count)
                        return false;
                    for (int i = 0; i < mfCollection.Count; i++)
                    {
                        int mfItem = mfCollection.ElementAt(i).Value;
                        int crmItem = crmCollection.ElementAt(i).Value;
                        if (mfItem != crmItem)
                            return false;
                    }
                    equal = true;
                }                
                else
                {
                    // All other types use their own Equals, so the decimal 1.0 equals 1.00 and
                    // Guids compare by value.
                    equal = mfValue.Equals(crmValue);
                }

                return equal;
            }
        }
    }
}
