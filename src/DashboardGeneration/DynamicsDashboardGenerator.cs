/*
 * Builds status dashboards for configured external object type instances and folds a
 * per-object-type connection state into each instance's status before the framework's base
 * generator renders it. Both public methods read the states from a dictionary passed in by the
 * caller and look entries up by object type ID. Expired maps to a warning, Error maps to an error,
 * and any other state maps to Enabled. After the base dashboard is built, each state other than Ok
 * adds a red panel with its failure message, made by CreateDescriptionPanel.
 */
using System.Collections.Concurrent;
using Extensibility = MFiles.Extensibility;
using CyviRel.EOT.Dynamics.Configuration;
using MFiles.Extensibility.ExternalObjectTypes;
using MFiles.Extensibility.Framework.ExternalObjectTypes;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using ColumnMappingData = CyviRel.EOT.Dynamics.Configuration.ColumnMappingData;


namespace CyviRel.EOT.Dynamics.DashboardGeneration
{
    public class DynamicsDashboardGenerator : ExternalObjectTypeDashboardGenerator<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>>
    {
        /// <summary>
        /// The dashboard methods below look states up in a dictionary of this same type, which they
        /// receive as an argument instead of reading this field.
        /// </summary>
        public ConcurrentDictionary<long, InstanceErrorState> InstanceStateCollection = new ConcurrentDictionary<long, InstanceErrorState>();
        public DynamicsDashboardGenerator(IExternalObjectTypeService service) : base(service) { }
        
        public StatusDashboard CreateInstanceDashboard(Extensibility.Framework.Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>> instanceData, ConcurrentDictionary<long, InstanceErrorState> instanceStateCollection)
        {
            // All three parts must hold before the object type ID can serve as a key. Without a
            // declaration or ID, the instance reaches the base generator unchanged and gets no
            // panel.
            var configAndObjectTypeIdExists = instanceData.Configuration != null && instanceData.Configuration.Declaration != null && instanceData.Configuration.Declaration.ObjectTypeId.HasValue;
            // For status components with good status, the StatusDashboard contents are empty. We need to
            // add some status to these to make it known the module is running.
            if (configAndObjectTypeIdExists && instanceStateCollection.ContainsKey(instanceData.Configuration.Declaration.ObjectTypeId.Value))
            {
                var summary = new DomainStatusSummary();

                if (instanceStateCollection[instanceData.Configuration.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Expired)
                    summary.Status = DomainStatus.Warning;
                else if (instanceStateCollection[instanceData.Configuration.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Error)
                    summary.Status = DomainStatus.Error;
                else
                    summary.Status = DomainStatus.Enabled;

                // Create a new version of the data with the status.
                var newInstanceData = new Extensibility.Framework.Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>>(instanceData.InstanceId, instanceData.Configuration, summary);

                // Reassigning the parameter makes both the base call and the panel check below use
                // the copy that carries the new summary, and that copy was built from the same
                // configuration.
                instanceData = newInstanceData;
            }


            var statusDashboard = base.CreateInstanceDashboard(instanceData);

            // An Ok state adds no panel, so a healthy instance shows only the Enabled status set
            // above.
            if (configAndObjectTypeIdExists && instanceStateCollection.ContainsKey(instanceData.Configuration.Declaration.ObjectTypeId.Value) && instanceStateCollection[instanceData.Configuration.Declaration.ObjectTypeId.Value].State != CurrentConnectionState.Ok)
            {
                statusDashboard.Contents.Add(CreateDescriptionPanel(instanceData.Configuration.Declaration.ObjectTypeId.Value, instanceStateCollection[instanceData.Configuration.Declaration.ObjectTypeId.Value].Failure.Message));
            }

            return statusDashboard;
        }

        public StatusDashboard CreateSummaryDashboard(System.Collections.Generic.IEnumerable<Extensibility.Framework.Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>>> instanceData, ConcurrentDictionary<long, InstanceErrorState> instanceStateCollection)
        {
            var newInstanceDataCollection = new System.Collections.Generic.List<Extensibility.Framework.Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>>>();

            // Instances keep their input order. Those lacking a configuration, declaration, ID or
            // recorded state are passed through as they are.
            foreach (var data in instanceData)
            {
                if (data.Configuration!=null && data.Configuration.Declaration != null && data.Configuration.Declaration.ObjectTypeId.HasValue && instanceStateCollection.ContainsKey(data.Configuration.Declaration.ObjectTypeId.Value))
                {
                    var summary = new DomainStatusSummary();

                    if (instanceStateCollection[data.Configuration.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Expired)
                        summary.Status = DomainStatus.Warning;
                    else if (instanceStateCollection[data.Configuration.Declaration.ObjectTypeId.Value].State == CurrentConnectionState.Error)
                        summary.Status = DomainStatus.Error;
                    else
                        summary.Status = DomainStatus.Enabled;

                    // Create a new version of the data with the status.
                    var newInstanceData = new Extensibility.Framework.Applications.ConfiguredInstanceData<ExternalObjectTypeConfiguration<ConfigurationRoot, ColumnMappingData>>(data.InstanceId, data.Configuration, summary);
                    newInstanceDataCollection.Add(newInstanceData);

                }
                else
                {
                    newInstanceDataCollection.Add(data);
                }
            }

            // The base generator receives the rebuilt list, so computed statuses reach the summary
            // while instances with no recorded state keep their own.
            var statusDashboard = base.CreateSummaryDashboard(newInstanceDataCollection);
            
            // Description panels for configurations with an error.
            foreach (var errorState in instanceStateCollection)
            {
                if (errorState.Value.State != CurrentConnectionState.Ok)
                {
                    statusDashboard.Contents.Add(CreateDescriptionPanel(errorState.Key, errorState.Value.Failure.Message));
                }
            }

            return statusDashboard;
        }

        /// <summary>
        /// The panel title is the numeric object type ID. The description is HTML-encoded before it
        /// is placed into the markup.
        /// </summary>
        private static DashboardPanel CreateDescriptionPanel(long objType, string description)
        {
            var descriptionPanel = new DashboardPanel();
            descriptionPanel.Title = objType.ToString();
            // HtmlEncode turns a message such as a<b into a&lt;b, so the message is shown as text
            // inside the paragraph rather than read as markup.
            var customContent = "<p style='color: red'>" + System.Net.WebUtility.HtmlEncode(description) + "</p>";

            descriptionPanel.InnerContent = new DashboardCustomContent(customContent);
            return descriptionPanel;
        }
    }
}
