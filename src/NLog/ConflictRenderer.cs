using NLog;
using NLog.LayoutRenderers;
using System;
using System.Collections.Generic;
using System.Text;

namespace CyviRel.EOT.Dynamics.NLog
{
    /// <summary>
    /// Custom renderer to detect conflicts between M-Files and Dynamics Connections
    /// </summary>
    /// <example>
    /// <para>
    /// Following will log both M-Files and Dynamics conflicts keys and values.
    /// </para>
    /// <code lang="XML">
    /// <![CDATA[
    /// <nlog throwExceptions="true">
    ///   <extensions>
    ///     <add assemblyFile="MFiles.EOT.Dynamics.dll" />
    ///   </extensions>
    ///   <targets>
    ///     <target name="conflicts" xsi:type="File" fileName="conflicts.log" layout="${date}|${level:uppercase=true}|${message}${conflict}"/>
    ///   </targets>
    ///   <rules>
    ///     <logger name="*" minlevel="Trace" writeTo="conflicts" />
    ///   </rules>
    /// </nlog>
    /// ]]>
    /// </code>
    /// </example>
    [LayoutRenderer("conflict")]
    public sealed class ConflictRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Only events created by TraceConflictResolution are rendered; all other events add
            // nothing.
            if (logEvent.Message.ToLowerInvariant() != "conflicts")
                return;

            // The parameter layout must match TraceConflictResolution: mf, crm, context. A wrong
            // type throws an InvalidCastException.
            var mfConflict = (KeyValuePair<string, object>)logEvent.Parameters[0];
            var crmConflict = (KeyValuePair<string, object>)logEvent.Parameters[1];
            var currentContext = (ConnectionContext)logEvent.Parameters[2];
            var mfConflictValue = Helper.DynamicsFieldValueToString(mfConflict.Value);
            var crmConflictValue = Helper.DynamicsFieldValueToString(crmConflict.Value);

            builder.AppendLine();

            // Context may be null, in which case the entity line is left out.
            if (currentContext != null)
            {
                builder.AppendLine($"Entity: '{currentContext.CurrentEntity}'");
            }

            builder.AppendLine($"M-Files property -  key:'{mfConflict.Key}', value:'{mfConflictValue}'");
            builder.AppendLine($"Dynamics property - key:'{crmConflict.Key}', value:'{crmConflictValue}'");
        }
    }
}
