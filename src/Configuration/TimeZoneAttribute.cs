/*
 * Supplies the time zone choices for the configuration editor, each using the zone's Id as value
 * and its display name as label. The machine's local zone comes first, then every system zone, so
 * the local zone appears twice.
 */
using System;
using System.Collections.Generic;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonEditor;
using MFiles.VAF.Configuration.AdminConfigurations;

namespace CyviRel.EOT.Dynamics.Configuration
{
    public class TimeZoneAttribute : Attribute, IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context)
        {
            yield return new ValueOption()
            {
                Value = TimeZoneInfo.Local.Id,
                Label = TimeZoneInfo.Local.DisplayName
            };

            var timeZones = TimeZoneInfo.GetSystemTimeZones();

            foreach (var timeZone in timeZones)
            {
                yield return new ValueOption()
                {
                    Value = timeZone.Id,
                    Label = timeZone.DisplayName
                };
            }
        }
    }
}
