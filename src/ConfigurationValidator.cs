/*
 * Checks a Dynamics object type configuration and lazily yields a finding per problem: a blank
 * connection string, a missing client ID under OAuth, or blank XML text when column selection
 * comes from configuration. Nothing runs until the result is enumerated, and no findings come back
 * when the custom configuration is null.
 */
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.EOT.Dynamics
{
    public static class ConfigurationValidator
    {
        public static IEnumerable<ValidationFinding> ValidateConfiguration
                    (
                        ObjType objType,
                        ExternalObjectTypeConfiguration<ConfigurationRoot, Configuration.ColumnMappingData> configuration
                    )
        {
            // A missing configuration or mapping collection counts as having no mappings.
            bool hasMappings = configuration?.ColumnMapping?.Any() ?? false;

            // Severity for the connection and OAuth checks: Warning only when the configuration is
            // enabled and has at least one column mapping, otherwise Error; an enabled
            // configuration with no mappings, for example, gets Error.
            ValidationFindingType failureType = configuration.Enabled && hasMappings ?
                ValidationFindingType.Warning : ValidationFindingType.Error;

            if (configuration?.CustomConfiguration != null)
            {
                var customConfiguration = configuration?.CustomConfiguration;
                if (string.IsNullOrWhiteSpace(customConfiguration.ConnectionString))
                {
                    yield return new ValidationFinding
                    (
                        failureType,
                        Strings.Configuration,
                        $"Connection String",
                        Strings.Configuration,
                        Strings.ErrorCfgEmptyOrNotDefined
                    );
                }

                // ClientId is checked only for OAuth; other authentication types skip this check.
                if (customConfiguration?.Connection?.AuthType == Dynamics.Configuration.AuthenticationType.OAuth)
                {
                    if (string.IsNullOrWhiteSpace(customConfiguration.Connection.ClientId))
                    {
                        yield return new ValidationFinding
                        (
                            failureType,
                            Strings.Configuration,
                            $"OAuth authentication",
                            Strings.Configuration,
                            $"ClientId must be defined."
                        );
                    }
                }
                // This check always reports a Warning, regardless of failureType, and runs whether
                // or not the authentication checks found anything.
                if (customConfiguration.ProviderType == FetchXmlProviderType.FromConfiguration)
                {
                    if (string.IsNullOrWhiteSpace(customConfiguration.XmlField))
                    {
                        yield return new ValidationFinding
                        (
                            ValidationFindingType.Warning,
                            Strings.Configuration,
                            $"No value in \"XML text value for Column Selection\"",
                            Strings.Configuration,
                            $"Please enter a value for the setting  \"XML Text Value for Column Selection\"."
                        );
                    }
                }
            }
        }
    }
}
