/*
 * Gathers shared helpers: trace methods that build NLog Trace events whose message text and
 * properties the custom layout renderers look for, text formatting of exceptions and Dynamics
 * field values, and string conversions to booleans and SecureString. The trace methods check
 * IsTraceEnabled first, so no event is built and no stack frame is read when tracing is off. Each
 * event's message (Entities, Conflicts or MethodCall) is what the matching renderer compares,
 * ignoring case, before it casts the parameters by position, so the parameter order set here must
 * match the renderer.
 */
#define CODE_ANALYSIS
using CyviRel.EOT.Dynamics.NLog;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Text;

namespace CyviRel.EOT.Dynamics
{
    internal static class Helper
    {
        internal static void TraceRequest(
            global::NLog.Logger logger,
            Guid requestId,
            RetrieveMultipleRequest request)
        {
            if (logger.IsTraceEnabled)
            {
                // Not needed currently
            }
        }

        internal static void TraceResponse(
            global::NLog.Logger logger,
            Guid requestId,
            RetrieveMultipleResponse response)
        {
            if (logger.IsTraceEnabled)
            {
                // Not needed currently
            }
        }

        internal static void TraceEntityRetrieval(
            global::NLog.Logger logger,
            Guid requestId,
            Entity entity)
        {
            if (logger.IsTraceEnabled)
            {
                // EntityRenderer casts the RequestId property to Guid and the first parameter to
                // Entity, so both must be set in exactly this shape.
                var log = global::NLog.LogEventInfo.Create(global::NLog.LogLevel.Trace, logger.Name, "Entities");

                log.Properties["RequestId"] = requestId;
                log.Parameters = new object[] { entity };
                logger.Log(log);
            }
        }

        /// <summary>
        /// Trace the value conflicts in Dynamics requested columns
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="mfProperty">M-Files property and it's values</param>
        /// <param name="crmProperty">Dynamics property and it's values</param>
        /// <param name="context">Current connection context</param>
        internal static void TraceConflictResolution(
            global::NLog.Logger logger,
            KeyValuePair<string, object> mfProperty,
            KeyValuePair<string, object> crmProperty,
            ConnectionContext context)
        {
            if (logger.IsTraceEnabled)
            {
                var log = global::NLog.LogEventInfo.Create(global::NLog.LogLevel.Trace, logger.Name, "Conflicts");
                // ConflictRenderer reads these by index: the M-Files pair, then the Dynamics pair,
                // then the context, which may be null.
                log.Parameters = new object[] { mfProperty, crmProperty, context };
                logger.Log(log);
            }
        }

        internal static void TraceFunctionBegin(global::NLog.Logger logger, params object[] traced)
        {
            if (logger.IsTraceEnabled)
            {
                // Frame 1 is the method that called TraceFunctionBegin, so the event carries the
                // traced method's own name.
                string currentName = (new StackFrame(1, true)).GetMethod().Name;

                TraceFunction(
                    logger,
                    currentName,
                    MethodCallRenderer.Phase.Begin,
                    traced);
            }
        }

        internal static void TraceFunctionEnd(global::NLog.Logger logger, object returnValue = null)
        {
            if (logger.IsTraceEnabled)
            {
                string currentName = (new StackFrame(1, true)).GetMethod().Name;

                // A null return value is logged with no parameters, so the renderer's return
                // option adds nothing, the same as for a void method.
                if (returnValue != null)
                    TraceFunction(
                        logger,
                        currentName,
                        MethodCallRenderer.Phase.End,
                        returnValue);
                else
                    TraceFunction(
                        logger,
                        currentName,
                        MethodCallRenderer.Phase.End);
            }
        }

        private static void TraceFunction(
            global::NLog.Logger logger,
            string caller,
            MethodCallRenderer.Phase phase,
            params object[] traced)
        {
            var log = global::NLog.LogEventInfo.Create(global::NLog.LogLevel.Trace, logger.Name, "MethodCall");
            log.Properties["Phase"] = phase;
            log.Properties["Method"] = caller;
            // An empty argument list is stored as null, so renderers see no parameters instead of
            // an empty array.
            if (traced.Length > 0)
                log.Parameters = traced;
            else
                log.Parameters = null;

            logger.Log(log);
        }

        /// <summary>
        /// Combine given string with exception messages
        /// </summary>
        /// <param name="exception">Current exception</param>
        /// <param name="message">String to combine with inner exception message</param>
        /// <returns>Combined string</returns>
        public static string CombineWithInnerException(Exception exception, string message)
        {
            // The message is a format string with the exception message as {0}: "Load failed: {0}"
            // with the message timeout gives Load failed: timeout. Only the first inner exception
            // is added, wrapped in line breaks.
            StringBuilder strBuilder = new StringBuilder(string.Format(message, exception.Message));

            if (exception.InnerException != null)
            {
                strBuilder.AppendFormat(
                    "{1}Inner exception:'{0}'{1}",
                    exception.InnerException.Message,
                    Environment.NewLine);
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// Uses the non-nullable form, so null or empty input throws.
        /// </summary>
        public static object StringToBoolean(string value)
        {
            return Helper.StringToBoolean(value, false);
        }

        public static object StringToBoolean(string value, bool nullable)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (nullable)
                    return null;
                throw new InvalidCastException("Cannot convert null to non-nullable boolean.");
            }

            // Exact 0 and 1 are accepted first, then bool.TryParse, which takes true and false in
            // any case; other text such as yes throws InvalidCastException.
            if (value == "0") return false;
            if (value == "1") return true;

            bool result = false;
            if (bool.TryParse(value, out result))
                return result;

            throw new InvalidCastException("Cannot convert input string \"" + value + "\" to boolean.");
        }

        /// <summary>
        /// Extension method that copies each character into a new SecureString; null or empty input
        /// throws.
        /// </summary>
        internal static SecureString StringToSecure(this string str)
        {
            if (string.IsNullOrEmpty(str))
                throw new Exception("Cannot be emptry string.");

                SecureString secureStr = new SecureString();

            foreach (char c in str)
            {
                secureStr.AppendChar(c);
            }

            return secureStr;
        }

        /// <summary>
        /// Renders a Dynamics value as log text: null becomes &lt;null&gt;, an OptionSetValue
        /// becomes its number, and a bool becomes true or false.
        /// </summary>
        internal static string DynamicsFieldValueToString(object field)
        {
            string fieldValue;

            if (field == null)
            {
                fieldValue = "<null>";
            }
            else if (field.GetType() == typeof(OptionSetValue))
            {
                fieldValue = (field as OptionSetValue).Value.ToString();
            }
            else if (field.GetType() == typeof(OptionSetValueCollection))
            {
                var values = field as OptionSetValueCollection;
                StringBuilder strVal = new StringBuilder();
                bool first = true;

                foreach (var val in values)
                {
                    if (!first) strVal.Append(",");
                    strVal.Append(val.Value);
                    first = false;
                }

                fieldValue = "'" + strVal.ToString() + "'";
            }
            else if (field is string)
            {
                fieldValue = field as string;
            }
            else if (field is System.Collections.IEnumerable)
            {
                var values = field as System.Collections.IEnumerable;
                StringBuilder strVal = new StringBuilder();
                bool first = true;

                foreach (var val in values)
                {
                    if (!first) strVal.Append(",");
                    strVal.Append(val.ToString());
                    first = false;
                }

                // Other collections also get their runtime type name, for example '1,2' (data type
                // = 'System.Int32[]').
                fieldValue = "'" + strVal.ToString() + "' (data type = '" + values.GetType().FullName + "')";
            }
            else if (field is bool)
            {
                fieldValue = ((bool)field) ? "true" : "false";
            }
            else
            {
                // Any other value uses ToString plus its full type name.
                fieldValue = field.ToString() + " (data type = '" + field.GetType().FullName + "')";
            }

            return fieldValue;
        }
    }
}
