/*
 * Defines a two-way converter between a CRM attribute type (TDType) and the type exposed to
 * callers (TOType), behind a non-generic base so that mappings of different types can share one
 * table. Reads call GetValue, which casts the raw CRM value and runs the read delegate. Writes
 * enter through GetCrmProperty, which treats null and "" as clearing the attribute. Other input
 * goes to GetCrmValue, which parses a mismatched input into TOType and then runs the write
 * delegate, or the null factory when nothing remains. GetColumnType derives the exposed column
 * type from TOType alone.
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
    abstract class DynamicsTypeMapping
    {
        public abstract bool CanMapFromCrmProperty { get; set; }

        public abstract object GetValue(RequestedColumn column, object parameter);

        public abstract object GetCrmValue(RequestedColumn column, string referencedType, object parameter);

        public abstract KeyValuePair<string, object> GetCrmProperty(RequestedColumn column, string referencedType, string attributeName, object originalValue);

        public abstract Type GetMappedType();

        public abstract Type GetCrmPropertyType();

        public abstract ColumnType GetColumnType();
    }

    class DynamicsTypeMapping<TDType, TOType>
        : DynamicsTypeMapping
    {
        private Func<RequestedColumn, TDType, TOType> mapping;

        private Func<RequestedColumn, string, TOType, TDType> crmMapping;

        /// <summary>
        /// Produces the CRM value that is written when the converted input is null.
        /// </summary>
        private Func<TDType> crmNullValue;

        /// <summary>
        /// GetCrmProperty treats these inputs as clearing the attribute. Contains uses default
        /// equality, so only null or an exact empty string matches; whitespace does not.
        /// </summary>
        static readonly IEnumerable<object> NullEquivalent = new string[] { null, "" };
        private bool m_mapFromCrmProperty;

        /// <summary>
        /// The default mapping only casts through object in both directions, so it works only when
        /// TDType and TOType are the same type; a null write yields default(TDType).
        /// </summary>
        public DynamicsTypeMapping()
            : this(
                (rc, dvalue) => (TOType)(object)dvalue,
                (rc, referenceType, ovalue) => (TDType)(object)ovalue,
                () => default(TDType))
        {
        }

        public DynamicsTypeMapping(Func<RequestedColumn, TDType, TOType> mapping, Func<RequestedColumn, string, TOType, TDType> crmMapping, Func<TDType> crmNullValue)
            : this(mapping, crmMapping, crmNullValue, false)
        {
        }

        /// <summary>
        /// mapFromCrmProperty seeds CanMapFromCrmProperty; the object-initializer form used in the
        /// mapping tables sets the same field after construction.
        /// </summary>
        public DynamicsTypeMapping(Func<RequestedColumn, TDType, TOType> mapping, Func<RequestedColumn, string, TOType, TDType> crmMapping, Func<TDType> crmNullValue, bool mapFromCrmProperty)
        {
            this.mapping = mapping;
            this.crmMapping = crmMapping;
            this.crmNullValue = crmNullValue;
            m_mapFromCrmProperty = mapFromCrmProperty;
        }

        public override bool CanMapFromCrmProperty
        {
            get { return m_mapFromCrmProperty; }
            set { m_mapFromCrmProperty = value; }
        }

        public override object GetValue(RequestedColumn column, object parameter)
        {
            // The direct cast throws InvalidCastException when the raw value is not a TDType; a
            // null passes only when TDType is a reference or nullable type.
            return mapping(column, (TDType)parameter);
        }

        public override object GetCrmValue(RequestedColumn column, string referencedType, object parameter)
        {
            object data = null;
            Type mappedType = GetMappedType();
            // Parsing runs only when the input's runtime type differs from TOType; a null or
            // already-typed input passes through. A boxed int? reports int, so an int input to an
            // int? mapping is still reparsed through its text.
            if (parameter != null && mappedType != parameter.GetType())
            {
                if (mappedType == typeof(string))
                {
                    data = parameter.ToString();
                }
                else
                if (mappedType == typeof(int))
                {
                    // Parsing uses the current culture: "42" becomes 42, while "4.2" throws
                    // FormatException.
                    data = Int32.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(int?))
                {
                    if (parameter != null)
                        data = Int32.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(uint))
                {
                    data = UInt32.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(uint?))
                {
                    if (parameter != null)
                        data = UInt32.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(double))
                {
                    // Double and DateTime parsing also follow the current culture, so "1,5" reads
                    // as 1.5 only where the comma is the decimal separator.
                    data = Double.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(double?))
                {
                    if (parameter != null)
                        data = Double.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(decimal))
                {
                    data = Decimal.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(DateTime))
                {
                    data = DateTime.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(DateTime?))
                {
                    if (parameter != null)
                        data = DateTime.Parse(parameter.ToString());
                }
                else
                if (mappedType == typeof(bool))
                {
                    data = Helper.StringToBoolean(parameter.ToString());
                }
                else
                if (mappedType == typeof(bool?))
                { 
                    data = Helper.StringToBoolean(parameter.ToString(), true);
                }
                else
                if (mappedType == typeof(Guid))
                {
                    // The Guid constructor accepts both braced and plain forms, so GUIDs that were
                    // formatted with braces on read parse back here.
                    data = new Guid(parameter.ToString());                 
                }
                else
                {
                    throw new InvalidCastException("Cannot cast type '" + parameter.GetType().FullName + ( Nullable.GetUnderlyingType(mappedType) != null ? "?'" : "'"));
                }
            }
            else
            {
                data = parameter;
            }
            // A null input ends here with the null factory's value, and the write delegate is not
            // called.
            if (data != null)
                return crmMapping(column, referencedType, (TOType)data);
            else
                return crmNullValue();
        }

        public override KeyValuePair<string, object> GetCrmProperty(RequestedColumn column, string referencedType, string attributeName, object originalValue)
        {
            // Null or "" clears the attribute before any parsing, so an empty string never reaches
            // Int32.Parse or DateTime.Parse.
            if (NullEquivalent.Contains(originalValue))
                return new KeyValuePair<string, object>(attributeName, null);
            
            // The cast back to TDType requires the write delegate or the null factory to have
            // produced the CRM type this mapping declares.
            var data = (TDType)GetCrmValue(column, referencedType, originalValue);
            return new KeyValuePair<string, object>(attributeName, data);
        }        
 
        public override System.Type GetMappedType()
        {
            return typeof(TOType);
        }

        public override System.Type GetCrmPropertyType()
        {
            return typeof(TDType);
        }

        public override ColumnType GetColumnType()
        {
            Type mappedType = this.GetMappedType();
            // Types are checked from bool to string. Any TOType that is not matched, such as Guid,
            // is reported as WString, the same as string.
            if (mappedType == typeof(bool) || mappedType == typeof(bool?))
                return ColumnType.Boolean;
            else
                if (mappedType == typeof(double) || mappedType == typeof(double?))
                return ColumnType.Double;
            if (mappedType == typeof(decimal))
                return ColumnType.Decimal;
            else
            if (mappedType == typeof(int) || mappedType == typeof(int?))
                return ColumnType.Numeric;
            else
            if (mappedType == typeof(string))
                return ColumnType.WString;
            else
            if (mappedType == typeof(DateTime))
                return ColumnType.Date;
            else
                return ColumnType.WString;
        }
    }
}
