/*
 * Holds a fixed table of named conversions that a column can request explicitly. Each entry pairs
 * a read converter, from the CRM value to the exposed value, with a write converter back. A single
 * static instance is built once and looked up by name through GetMapping. The two multi-select
 * option-set entries delegate to private helpers that join option values with "; " on read and
 * split on ';' on write. Keys match case-sensitively because the dictionary uses the default
 * string comparer.
 */
using MFiles.Extensibility;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyviRel.EOT.Dynamics
{
    class DynamicsTypeExplicitMappings
    {
        /// <summary>
        /// Created by the static initializer, so the table exists before the first lookup and is
        /// never rebuilt.
        /// </summary>
        static DynamicsTypeExplicitMappings m_mappingsSingleton = new DynamicsTypeExplicitMappings();

        private Dictionary<string, DynamicsTypeMapping> TypeMappings { get; set; }

        private DynamicsTypeExplicitMappings()
        {
            // Every entry passes a null-returning factory, so writing a null input sets the CRM
            // attribute to null.
            TypeMappings = new Dictionary<string, DynamicsTypeMapping>
            {
                { "booltoint", new DynamicsTypeMapping<bool?, int?>(
                        (rc, crmValue) =>
                        {
                           if (!crmValue.HasValue)
                               return null;
                           return crmValue.Value ? 1 : 0;
                        },
                        (rc, type, mfValue) =>
                        {
                           if (!mfValue.HasValue)
                               return null;
                           // Only 0 and 1 convert back to a boolean; any other number, such as 2,
                           // throws InvalidCastException.
                           if (mfValue.Value == 0)
                               return false;
                           else
                           if (mfValue.Value == 1)
                               return true;
                           else
                               throw new InvalidCastException("Unable to convert value " + mfValue.ToString() + " to boolean (only 0 and 1 supported.");
                        }, () => null) },


                { "booltostring", new DynamicsTypeMapping<bool?, string>(
                        (rc, crmValue) =>
                        {
                            // A missing CRM boolean reads as an empty string rather than as either
                            // configured text.
                            if (!crmValue.HasValue)
                                return "";
                            // Parameter 0 is the text for false and parameter 1 the text for true.
                            // With parameters "No" and "Yes", true reads as "Yes". If fewer than
                            // two parameters are configured, the index lookup throws.
                            return crmValue.Value ? rc.ExplicitConversionParameters[1] : rc.ExplicitConversionParameters[0];
                        },
                        (rc, type, mfValue) =>
                        {
                            if (string.IsNullOrEmpty(mfValue))
                                return null;
                            // Matching is exact and case-sensitive, so "yes" does not match "Yes"
                            // and throws InvalidCastException.
                            if (mfValue == rc.ExplicitConversionParameters[0])
                                return false;
                            else
                            if (mfValue == rc.ExplicitConversionParameters[1])
                                return true;
                            else
                                throw new InvalidCastException("Unable to convert value " + mfValue.ToString() + " to boolean.");
                        }, () => null) },

                

                    { "multioptionsettostring", new DynamicsTypeMapping<object, string>(
                        (rc, crmObject) =>
                        {
                            return ConvertMultiOptionSetToString(rc, crmObject, false);

                        },
                        (rc, type, mfValue) =>
                        {
                            return ConvertStringToMultiOptionSet(rc, mfValue, false);
                        }, () => null) },

                    { "multioptionsettostringsingle", new DynamicsTypeMapping<object, string>(
                        (rc, crmObject) =>
                        {
                            // The single variant keeps only the first option, both on read and on
                            // write.
                            return ConvertMultiOptionSetToString(rc, crmObject, true);

                        },
                        (rc, type, mfValue) =>
                        {
                            return ConvertStringToMultiOptionSet(rc, mfValue, true);
                        }, () => null) },
             };
        }

        /// <summary>
        /// Any failed lookup, including one with a null key, is rethrown as a plain Exception that
        /// names the key, without the original exception as its inner exception.
        /// </summary>
        public static  DynamicsTypeMapping GetMapping(string key)
        {
            try
            {
                return m_mappingsSingleton.TypeMappings[key];
            }
            catch
            {
                throw new Exception(string.Format("Invalid type mapping: \"{0}\".",key));
            }
        }

        private string ConvertMultiOptionSetToString(RequestedColumn rc, object crmObject, bool firstValueOnly)
        {            
            string data = "";
            // Only an object whose exact runtime type is OptionSetValueCollection is converted;
            // any other object yields an empty string.
            if (crmObject.GetType() == typeof(OptionSetValueCollection))
            {
                OptionSetValueCollection values = (OptionSetValueCollection)crmObject;
                if (values.Count > 0)
                {
                    bool isFirst = true;
                    StringBuilder sb = new StringBuilder();
                    foreach (OptionSetValue entry in values)
                    {
                        // The separator is written before every entry except the first. Values 1,
                        // 3, 5 give "1; 3; 5", and with firstValueOnly they give only "1".
                        if (!isFirst)
                            sb.Append("; ");
                        sb.Append(entry.Value);
                        if (firstValueOnly)
                        {
                            break;
                        }
                        isFirst = false;
                    }
                    data = sb.ToString();
                }
            }
            return data;
        }

        private OptionSetValueCollection ConvertStringToMultiOptionSet(RequestedColumn rc, string mfilesObject, bool firstValueOnly)
        {            
            List<OptionSetValue> values = new List<OptionSetValue>();
            // Splitting on ';' alone leaves the spaces from the read format, which Trim removes,
            // so "1; 3" gives 1 and 3. An empty input or an empty segment, as after a trailing
            // ';', makes int.Parse throw FormatException.
            string[] options = mfilesObject.Split(';');
            foreach (string option in options)
            {
                int value = int.Parse(option.Trim());
                values.Add(new OptionSetValue(value));
                if (firstValueOnly)
                {
                    break;
                }
            }

            return new OptionSetValueCollection(values);
        }
    }
}
