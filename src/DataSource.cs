/*
 * Connects an M-Files external object type to Dynamics 365 and keeps a per-object-type record of
 * connection health that the dashboards read. OpenConnection and OnConfigurationChange update
 * entries in the generator's InstanceStateCollection, which is keyed by the configured object type
 * ID, moving them between Ok, Error and Expired. An Expired entry blocks further connections until
 * the saved connection settings change. GetDashboardContent renders either one instance or a
 * summary from that same collection. Column mapping works in two steps: UpdateColumnMapping opens
 * a connection to write source types into the configuration, and GetPropertyDatatypes recomputes
 * the allowed target datatypes when the user changes a conversion setting in the UI.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using MFiles.VAF.Configuration.Domain.Dashboards;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using CyviRel.EOT.Dynamics.DashboardGeneration;
using System.Threading;
using System.ServiceModel.PeerResolvers;
using Extensibility = MFiles.Extensibility;
using VAF = MFiles.VAF;
using Newtonsoft.Json.Linq;
using CyviRel.EOT.Dynamics.Configuration;
using Microsoft.Xrm.Sdk.Metadata;

namespace CyviRel.EOT.Dynamics
{
    /// <summary>
    /// Every override receives the same configuration shape: ConfigurationRoot holds the connection
    /// settings, and this project's ColumnMappingData holds the per-column conversion options.
    /// </summary>
    public class DataSource : Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeServiceWithAuthentication<Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>>
    {
        /// <summary>
        /// Holds InstanceStateCollection, the state that OpenConnection and OnConfigurationChange
        /// write and the dashboards read. It is created in the constructor with a reference back to
        /// this service.
        /// </summary>
        DashboardGeneration.DynamicsDashboardGenerator DynamicsDashboardGenerator;

        public DataSource(Extensibility.Applications.IOperationContext operationContext, Extensibility.Framework.Applications.VaultApplication vaultApplication) : base(operationContext, vaultApplication)
        {
            if (DynamicsDashboardGenerator == null)
                DynamicsDashboardGenerator = new DashboardGeneration.DynamicsDashboardGenerator(this);
        }

        public override string Name => "M-Files Dynamics 365";

        public override Guid Guid => new Guid("{EC325411-B436-4047-8F65-99C0E637C8A5}");

        public override Extensibility.ExternalObjectTypes.UserLevel SetupUserLevel => Extensibility.ExternalObjectTypes.UserLevel.VaultUser;

        public override VAF.Configuration.Domain.ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
        {
            // Adds Validation to the base capabilities, so the service declares the custom
            // validation in RunCustomValidation below.
            return base.GetServiceSubDomainCapabilities() | VAF.Configuration.Domain.ConfigurationDomain.Capabilities.Validation;
        }

        public override IEnumerable<VAF.Configuration.ValidationFinding> RunCustomValidation(Extensibility.Applications.IOperationContext operationContext, string instance,
            Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData> config)
        {
            // Stays null when no object type has been chosen yet, and the validator then receives
            // null.
            MFilesAPI.ObjType otype = null;
            if (config.Declaration.ObjectTypeId.HasValue)
                otype = operationContext.TransactionVault.ObjectTypeOperations.GetObjectType(config.Declaration.ObjectTypeId.Value);

            // Project-specific findings come first, then those from the base class. Because the
            // method is an iterator, none of this runs until the caller enumerates the result.
            foreach (var finding in ConfigurationValidator.ValidateConfiguration(otype, config))
            {
                yield return finding;
            }

            foreach (var finding in base.RunCustomValidation(operationContext, instance, config))
                yield return finding;
        }

        protected override void OnConfigurationChange(Extensibility.Applications.IOperationContext operationContext, string instanceId,
            Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData> configuration)
        {
            base.OnConfigurationChange(operationContext, instanceId, configuration);

            // State is keyed by object type ID, so nothing is tracked without one. newSecret is
            // true only when a tracked entry had a non-null client secret that differs from the
            // newly saved one. notClientSecret covers a switch to another authentication type,
            // where a renewed secret is not required.
            bool configBeingUsed = configuration != null && configuration.Declaration != null && configuration.Declaration.ObjectTypeId != null;
            bool connectionTracked = configBeingUsed && DynamicsDashboardGenerator.InstanceStateCollection.ContainsKey(configuration.Declaration.ObjectTypeId.Value);
            bool newSecret = connectionTracked && DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].Configuration != null && DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].Configuration.ClientSecret != null && DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].Configuration.ClientSecret != configuration.CustomConfiguration.Connection.ClientSecret;
            bool notClientSecret = configBeingUsed && configuration.CustomConfiguration.Connection.AuthType != Configuration.AuthenticationType.ClientSecret;

            // Only an Expired entry is reset: its stored connection is replaced with the new
            // settings and its failure cleared, so the next OpenConnection is no longer rejected.
            // Example: an entry is Expired with secret A and the admin saves secret B, so
            // newSecret is true and the state becomes Ok. Saving secret A again leaves it Expired.
            if (connectionTracked && DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Expired && (newSecret || notClientSecret))
            {
                DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].State = CurrentConnectionState.Ok;
                DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].Configuration = configuration.CustomConfiguration.Connection;
                DynamicsDashboardGenerator.InstanceStateCollection[configuration.Declaration.ObjectTypeId.Value].Failure = null;
            }
        }

        /// <summary>
        /// config is passed by ref so the upgrader can replace it while converting an existing
        /// object type's settings into this configuration format.
        /// </summary>
        protected override void UpgradeConfigFromObjectType(MFilesAPI.ObjTypeAdmin objTypeAdmin, ref Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData> config)
        {
            Configuration.ConfigurationUpgrader.UpgradeObjectTypeToEotConfiguration(objTypeAdmin, ref config);
        }

        public override Extensibility.ExternalObjectTypes.IExternalObjectTypeConnection OpenConnection(Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData> config,
            CancellationToken stopToken,
            Extensibility.Authentication.AuthenticationData authenticationData = null)
        {
            Extensibility.Authentication.AuthenticationData authData = authenticationData;
            Extensibility.ExternalRepositories.IAuthenticationDataStore authDataStore = null;

            // Connection state is keyed by ObjectTypeId, so a configuration without one cannot be
            // tracked and is rejected before anything else happens.
            if (config == null || config.Declaration?.ObjectTypeId == null)
                throw new Exception(Dynamics.Strings.ErrorConnectionFailed + "\n" + Dynamics.Strings.InfoInvalidConfiguration);

            // Fails fast while the entry is Expired, without contacting Dynamics.
            // OnConfigurationChange is what clears this state.
            if (DynamicsDashboardGenerator.InstanceStateCollection.ContainsKey(config.Declaration.ObjectTypeId.Value) &&
                 DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Expired)
            {
                throw new Exception(Dynamics.Strings.ErrorConnectionFailed +
                    "\nConnection credentials expired, please renew client secret.");
            }

            // Placeholder-only configurations and non-OAuth types skip this step. For OAuth,
            // authentication data passed in by the caller is used first, and stored data is looked
            // up only when none was given. The result of the store lookup is not checked, so
            // authDataStore may stay null.
            if (!config.PlaceholderOnly && config.CustomConfiguration.Connection.AuthType == Configuration.AuthenticationType.OAuth)
            {
                if (authData == null && !TryGetAuthenticationData(config.Declaration.ObjectTypeId.Value, out authData))
                {
                    throw new Exception("The connection isn't authenticated.\r\nPlease go to the Dashboard tab of the connection configuration and authenticate the connection.");
                }
                TryGetAuthenticationDataStore(config.Declaration.ObjectTypeId.Value, ref authDataStore);
            }
            bool successfulConnection = true;

            // TryAdd leaves an existing entry untouched, so errState and its Configuration only
            // take effect the first time this object type connects.
            InstanceErrorState errState = new InstanceErrorState();
            errState.Configuration = config.CustomConfiguration.Connection;
            DynamicsDashboardGenerator.InstanceStateCollection.TryAdd(config.Declaration.ObjectTypeId.Value, errState);
            try
            {
                return new DataSourceConnection(config, authData, authDataStore, stopToken);
            }
            catch (Exception ex)
            {
                successfulConnection = false;
                // A message containing this error code is recorded as Expired, which makes later
                // calls fail at the check above until the configuration changes. Any other failure
                // is recorded as Error and does not block retries. In both cases the exception is
                // rethrown after the state is stored.
                if (ex.Message.Contains("AADSTS7000222"))
                {
                    DynamicsDashboardGenerator.InstanceStateCollection[  config.Declaration.ObjectTypeId.Value].State = CurrentConnectionState.Expired;
                }
                else
                {
                    DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].State = CurrentConnectionState.Error;
                }
                DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].Failure = ex;
                throw;
            }
            finally
            {
                // Runs after the connection has been built and returned. It resets an Error entry
                // left by an earlier attempt to Ok and clears its failure once a connection
                // succeeds.
                if (successfulConnection)
                {
                    if (DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].State != CurrentConnectionState.Ok)
                    {
                        DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].State = CurrentConnectionState.Ok;
                        DynamicsDashboardGenerator.InstanceStateCollection[config.Declaration.ObjectTypeId.Value].Failure = null;
                    }
                }
            }
        }

        public override Extensibility.Authentication.AuthenticationInfoCollection GetSupportedAuthentications(Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData> config,
                string instanceId, Extensibility.ExternalRepositories.AuthenticationReason reason)
        {
            // Returns an empty collection unless the connection uses OAuth, in which case it holds
            // one entry for the provider named in ConfigurationRoot. config, its custom part and
            // the connection may each be null and simply yield the empty collection.
            Extensibility.Authentication.AuthenticationInfoCollection authInfos = new Extensibility.Authentication.AuthenticationInfoCollection();

            if (config?.CustomConfiguration?.Connection != null && config.CustomConfiguration.Connection.AuthType == Configuration.AuthenticationType.OAuth)
            {

                Extensibility.Authentication.BasicAuthenticationInfo ai = new Extensibility.Authentication.BasicAuthenticationInfo(ConfigurationRoot.AuthenticationProviderName);
                authInfos.Add(ai);
            }

            return authInfos;
        }

        public override string GetDashboardContent(Extensibility.Applications.IOperationContext operationContext, string instanceId)
        {
            StatusDashboard status; 
            // An instance ID that matches an available configuration gets that instance's
            // dashboard. Any other ID gets a summary built from every available configuration,
            // with the same state collection passed to both.
            if (ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(instanceId))             
            {
                status = DynamicsDashboardGenerator.CreateInstanceDashboard(GetConfiguredInstanceData(operationContext, instanceId), DynamicsDashboardGenerator.InstanceStateCollection);
            }
            else 
            {
                List<Extensibility.Framework.Applications.ConfiguredInstanceData<Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>>> configurations = new List<Extensibility.Framework.Applications.ConfiguredInstanceData<Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, CyviRel.EOT.Dynamics.Configuration.ColumnMappingData>>>();

                IEnumerable<string> availableConfigurations = ConfigurationManager.GetAvailableConfigurations(operationContext, this);

                foreach (string instance in availableConfigurations)
                {
                    configurations.Add(GetConfiguredInstanceData(operationContext, instance));
                }

                status = DynamicsDashboardGenerator.CreateSummaryDashboard(configurations, DynamicsDashboardGenerator.InstanceStateCollection);
            }            

            status.RefreshInterval = 10;
            return status.ToString();
        }

        /// <summary>
        /// At save / object type update, update the types of the values.
        /// </summary>
        protected override bool UpdateColumnMapping(
          ref Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, Configuration.ColumnMappingData> config)
        {
            // The base mapping runs first. Its result is returned unchanged, even though the
            // connection below also edits config.
            var baseResult = base.UpdateColumnMapping(ref config);

            Extensibility.Authentication.AuthenticationData authData = null;
            Extensibility.ExternalRepositories.IAuthenticationDataStore authDataStore = null;
            // Assumes ObjectTypeId is set when OAuth is used. Unlike OpenConnection, this code
            // builds DataSourceConnection directly, so the Expired check and the
            // InstanceStateCollection updates do not apply here.
            if (config.CustomConfiguration.Connection.AuthType == Configuration.AuthenticationType.OAuth)
            {
                TryGetAuthenticationDataStore(config.Declaration.ObjectTypeId.Value, ref authDataStore);
                if (!TryGetAuthenticationData(config.Declaration.ObjectTypeId.Value, out authData))
                {
                    throw new Exception("The connection isn't authenticated.\r\nPlease go to the Dashboard tab of the connection configuration and authenticate the connection.");
                }
            }

            // Determine target datatype for the columns
            using (var dataSourceConnection = new DataSourceConnection(config, authData, authDataStore, this.VaultApplication.StopToken))
            {
                // The using block disposes the connection right after the column types have been
                // written into config through the ref parameter.
                dataSourceConnection.InjectColumnTypeConfiguration(ref config);
            }

            return baseResult;
        }

        /// <summary>
        /// The UI sends arguments as "target", the source column name, then the boolean,
        /// multi-option set and date/time settings. With fewer than three, the method appends the
        /// mapping's saved settings (an empty string stands for the default) so the UI can show
        /// them, and returns the saved datatypes. With more, it treats the extra values as the
        /// user's current choices and derives the datatypes from them. It returns null when the
        /// first argument isn't "target", the name is empty, or no mapping matches.
        /// </summary>
        protected override IEnumerable<int> GetPropertyDatatypes(Extensibility.Applications.IOperationContext operationContext,
            Extensibility.Framework.ExternalObjectTypes.ExternalObjectTypeConfiguration<ConfigurationRoot, Configuration.ColumnMappingData> config, ref JArray arguments)
        {
            if (arguments.Count < 2 || arguments[0].ToString() != "target")
                return null;

            string columnName = arguments[1].ToString();

            if (string.IsNullOrEmpty(columnName))
                return null;

            // Uses the first mapping whose source column name matches. If ColumnMappingEx is null,
            // the result is also null.
            Configuration.ColumnMappingData cm = config.ColumnMappingEx?.FirstOrDefault(mapping => mapping.SourceColumnName == columnName);

            if (cm == null)
                return null;

            if (arguments.Count < 3)
            {
                // Add method settings as arguments for UI
                if (cm.BooleanValueConversionFunction != Configuration.BooleanValueConversionMethod.NoConversion)
                    arguments.Add(cm.BooleanValueConversionFunction.ToString());
                else
                    arguments.Add("");

                if (cm.MultiOptionSetValueConversionFunction != Configuration.MultiOptionSetValueConversionMethod.NoConversion)
                    arguments.Add(cm.MultiOptionSetValueConversionFunction.ToString());
                else
                    arguments.Add("");

                if (cm.DateAndTimeValueHandlingOption != Configuration.DateAndTimeValueOption.Undefined)
                    arguments.Add(cm.DateAndTimeValueHandlingOption.ToString());
                else
                    arguments.Add("");

                return cm.TargetPropertyDatatypes;
            }
            else
            {
                // Use method settings from UI
                string booleanConv = arguments[2]?.ToString();
                // An empty value stands for the default of each setting, matching the empty
                // strings appended in the branch above.
                if (string.IsNullOrEmpty(booleanConv))
                    booleanConv = BooleanValueConversionMethod.NoConversion.ToString();

                string multiOptionSetConv = arguments[3]?.ToString();
                if (string.IsNullOrEmpty(multiOptionSetConv))
                    multiOptionSetConv = MultiOptionSetValueConversionMethod.NoConversion.ToString();

                string dateAndTimeOption = arguments[4]?.ToString();
                if (string.IsNullOrEmpty(dateAndTimeOption))
                    dateAndTimeOption = DateAndTimeValueOption.Undefined.ToString();

                // Builds a new framework ColumnMappingData from cm. SourceType is set on this
                // object, not on cm, and its TargetPropertyDatatypes are what the method returns.
                Extensibility.Framework.ExternalObjectTypes.ColumnMappingData result = new Extensibility.Framework.ExternalObjectTypes.ColumnMappingData(cm);
                if (cm.DynamicsAttributeType == AttributeTypeCode.Boolean.ToString())
                {
                    Configuration.BooleanValueConversionMethod bool_conv = Configuration.BooleanValueConversionMethod.NoConversion;
                    // Example: the argument "BoolToInt" sets SourceType to Numeric, and the
                    // returned target datatypes follow from that source type.
                    Enum.TryParse(booleanConv, out bool_conv);

                    switch (bool_conv)
                    {
                        case Configuration.BooleanValueConversionMethod.NoConversion:
                            result.SourceType = (int)OleDbType.Boolean;
                            break;
                        case Configuration.BooleanValueConversionMethod.BoolToInt:
                            result.SourceType = (int)OleDbType.Numeric;
                            break;
                        case Configuration.BooleanValueConversionMethod.BoolToString:
                            result.SourceType = (int)OleDbType.WChar;
                            break;
                    }
                }
                else if (cm.DynamicsAttributeType == AttributeTypeCode.Virtual.ToString())
                {
                    Configuration.MultiOptionSetValueConversionMethod multiOptionSet_conv = Configuration.MultiOptionSetValueConversionMethod.NoConversion;
                    Enum.TryParse(multiOptionSetConv, out multiOptionSet_conv);

                    switch (multiOptionSet_conv)
                    {
                        case Configuration.MultiOptionSetValueConversionMethod.NoConversion:
                            break;
                        case Configuration.MultiOptionSetValueConversionMethod.MultiOptionSetToString:
                        case Configuration.MultiOptionSetValueConversionMethod.MultiOptionSetToStringSingle:
                            result.SourceType = (int)OleDbType.WChar;
                            break;
                    }
                }
                else if (cm.DynamicsAttributeType == AttributeTypeCode.DateTime.ToString())
                {
                    Configuration.DateAndTimeValueOption dateAndTime_option = Configuration.DateAndTimeValueOption.Undefined;
                    Enum.TryParse(dateAndTimeOption, out dateAndTime_option);

                    // Only TimeOnly differs, mapping to DBTime. Every other option, including
                    // Undefined, maps to Date.
                    switch (dateAndTime_option)
                    {
                        case Configuration.DateAndTimeValueOption.TimeOnly:
                            result.SourceType = (int)OleDbType.DBTime;
                            break;
                        case Configuration.DateAndTimeValueOption.DateOnly:
                            result.SourceType = (int)OleDbType.Date;
                            break;
                        case Configuration.DateAndTimeValueOption.Undefined:
                        case Configuration.DateAndTimeValueOption.UTC:
                        case Configuration.DateAndTimeValueOption.Local:
                        case Configuration.DateAndTimeValueOption.UseCustomTimeZone:
                            result.SourceType = (int)OleDbType.Date;
                            break;
                    }
                }

                // Attributes of any other type keep the source type the new mapping object was
                // built with.
                return result.TargetPropertyDatatypes;
            }
        }
    }
}
