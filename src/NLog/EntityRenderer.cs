using Microsoft.Xrm.Sdk;
using NLog;
using NLog.LayoutRenderers;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace CyviRel.EOT.Dynamics.NLog
{
    /// <summary>
    /// Custom renderer for entities
    /// </summary>
    /// <example>
    /// <para>
    /// Following will log entire retrieved entity to the log.
    /// </para>
    /// <code lang="XML">
    /// <![CDATA[
    /// <nlog throwExceptions="true">
    ///   <extensions>
    ///     <add assemblyFile="MFiles.EOT.Dynamics.dll" />
    ///   </extensions>
    ///   <targets>
    ///     <target name="entity" xsi:type="File" fileName="entity.log" layout="${date}|${level:uppercase=true}|${message}${entity}"/>
    ///   </targets>
    ///   <rules>
    ///     <logger name="*" minlevel="Trace" writeTo="entity" />
    ///   </rules>
    /// </nlog>
    /// ]]>
    /// </code>
    /// </example>
    /// <example>
    /// <para>
    /// Following will log only Entity ID to the log.
    /// </para>
    /// <code lang="XML">
    /// <![CDATA[
    /// <nlog throwExceptions="true">
    ///   <extensions>
    ///     <add assemblyFile="MFiles.EOT.Dynamics.dll" />
    ///   </extensions>
    ///   <targets>
    ///     <target name="entity" xsi:type="File" fileName="entity.log" layout="${date}|${level:uppercase=true}|${message}${entity:property=id}"/>
    ///   </targets>
    ///   <rules>
    ///     <logger name="*" minlevel="Trace" writeTo="entity" />
    ///   </rules>
    /// </nlog>
    /// ]]>
    /// </code>
    /// </example>
    [LayoutRenderer("entity")]
    public sealed class EntityRenderer : LayoutRenderer
    {
        /// <summary>
        /// Property picks a single piece to render (requestid, id, type/logicalname). An unknown
        /// value renders nothing at all.
        /// </summary>
        public string Property
        {
            get;
            set;
        }

        /// <summary>
        /// Field renders one attribute, or "all" renders every attribute.
        /// </summary>
        public string Field
        {
            get;
            set;
        }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Only events created by TraceEntityRetrieval are rendered.
            if (logEvent.Message.ToLowerInvariant() != "entities")
                return;

            var requestId = (Guid)logEvent.Properties["RequestId"];
            var entity = (Entity)logEvent.Parameters[0];
            var id = entity.Id;
            var logicalName = entity.LogicalName;

            // Property takes precedence over Field when both are set.
            if (!string.IsNullOrEmpty(Property))
            {
                switch (Property.Trim().ToLowerInvariant())
                {
                    case "requestid":
                        builder.Append(requestId);
                        return;
                    case "id":
                        builder.Append(id);
                        return;
                    case "type":
                    case "logicalname":
                        builder.Append(logicalName);
                        return;
                }
            }
            else if (!string.IsNullOrEmpty(Field))
            {
                builder.Append(GetValue(entity));
            }
            else
            {
                var values = GetValue(entity);
                builder.AppendFormat("{0} - {1} ({2}) VALUES( {3})",
                    requestId.ToString(), logicalName, id, values);
            }
        }

        private string GetValue(Entity entity)
        {
            if (string.IsNullOrEmpty(Field) || Field.Trim().ToLowerInvariant() == "all")
            {
                var values = entity.Attributes.Select(kvp =>
                {
                    string fieldValue;

                    // Formatted values, such as option labels, are preferred over raw values. A
                    // null raw value renders empty.
                    if (entity.FormattedValues.Contains(kvp.Key))
                        fieldValue = entity.FormattedValues[kvp.Key];
                    else
                        fieldValue = kvp.Value?.ToString();

                    return string.Format("{0}='{1}'", kvp.Key, fieldValue);
                }).ToList();

                var result = string.Join(" ", values);
                return result;
            }
            else
            {
                if (entity.FormattedValues.Contains(Field))
                    return entity.FormattedValues[Field];
                else if (entity.Attributes.Contains(Field))
                    return (entity.Attributes[Field]?.ToString());
                else
                {
                    // unable to find any meaningful info from the entity.
                    return string.Empty;
                }
            }
        }
    }
}
