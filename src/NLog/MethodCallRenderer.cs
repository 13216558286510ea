using System;
using System.Linq;
using System.Text;

namespace CyviRel.EOT.Dynamics.NLog
{
    /// <summary>
    /// Renders the Begin and End events from Helper.TraceFunctionBegin/End. Parameter picks "name",
    /// "phase", "return", or a 1-based argument index.
    /// </summary>
    [global::NLog.LayoutRenderers.LayoutRenderer("methodcall")]
    public class MethodCallRenderer : global::NLog.LayoutRenderers.LayoutRenderer
    {
        public enum Phase
        {
            Begin,
            End
        };

        public string Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// Renders the method call event, or the piece that Parameter picks, and appends it to the
        /// specified <see cref="T:System.Text.StringBuilder" />.
        /// </summary>
        /// <param name="builder">The <see cref="T:System.Text.StringBuilder" /> to append the rendered data to.</param><param name="logEvent">Logging event.</param>
        protected override void Append(
            StringBuilder builder,
            global::NLog.LogEventInfo logEvent)
        {
            if (logEvent.Message.ToLowerInvariant() != "methodcall")
                return;

            Phase phase = (Phase)logEvent.Properties["Phase"];
            string method = (string)logEvent.Properties["Method"];

            if (string.IsNullOrEmpty(Parameter))
            {
                builder.AppendFormat("{0} - {1}: ", method, phase.ToString());

                // Output all parameters if specified or none exist
                string paramValues = string.Join("\", \"", (logEvent.Parameters ?? new object[0]).Select(p => p?.ToString()).ToArray());

                if (!string.IsNullOrEmpty(paramValues))
                {
                    builder.AppendFormat("\"{0}\"", paramValues);
                }
            }
            else
                AppendParameter(builder, logEvent, method, phase);
        }

        /// <summary>
        /// Appends single parameter value into log
        /// </summary>
        /// <param name="builder">String builder</param>
        /// <param name="logEvent">Log event</param>
        /// <param name="method">Method name</param>
        /// <param name="phase">Phase when method is called</param>
        private void AppendParameter(
            StringBuilder builder,
            global::NLog.LogEventInfo logEvent,
            string method,
            Phase phase)
        {
            switch (Parameter.ToLowerInvariant())
            {
                case "name":
                    builder.Append(method);
                    return;
                case "phase":
                    builder.Append(phase);
                    return;
                case "return":
                    // "return" renders only at End with exactly one parameter; at Begin it adds
                    // nothing.
                    if (phase == Phase.End)
                    {
                        if (logEvent.Parameters != null && logEvent.Parameters.Length > 0 &&
                            logEvent.Parameters.Length == 1)
                        {
                            string param = logEvent.Parameters[0]?.ToString();

                            builder.Append(param);
                        }
                    }
                    return;
                default:
                    if (phase == Phase.Begin && logEvent.Parameters != null &&
                        logEvent.Parameters.Length > 0)
                    {
                        // Index is 1-based, so "1" is the first argument. Text that is not a
                        // number, zero, a negative value or one beyond the arguments adds nothing.
                        int index = int.TryParse(Parameter, out int number) ? number - 1 : -1;

                        if (index >= 0 && index < logEvent.Parameters.Length)
                        {
                            string param = logEvent.Parameters[index]?.ToString();

                            builder.Append(param);
                        }
                    }
                    break;
            }
        }
    }
}
