/*
 * Pairs a Dynamics statecode with the statuscode it gets by default. The upgrader appends one of
 * these for each parsed default-states pair.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using System.Runtime.Serialization;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace CyviRel.EOT.Dynamics.Configuration
{
    [DataContract]
    public class StateToStatus {

        /// <summary>
        /// Labelled Status in the editor although it holds the statecode. Both values are always
        /// serialized, zeros included.
        /// </summary>
        [DataMember(Name = "state", EmitDefaultValue = true)]
        [JsonConfEditor(Label = "Status", HelpText = "Enter the Dynamics statecode value for which you want to define a default status reason (statuscode).", IsRequired = true)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int State { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = true)]
        [JsonConfEditor(Label = "Status Reason", HelpText = "Enter the Dynamics statuscode value to be linked with the defined status.", IsRequired = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public int Status { get; set; }

    }
}
