/*
 * Lists the Dynamics 365 regions that a setting can choose from, with the label the configuration
 * editor shows for each; Undefined is 0, the value a Region field holds when it is not set.
 */
using Microsoft.Xrm.Sdk.Client;
using MFiles.VAF.Configuration;

namespace CyviRel.EOT.Dynamics.Configuration
{
    /// <summary>
    /// Dynamics 365 regions.
    /// </summary>
    public enum Region
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        [JsonConfEditor(Label = "Undefined")]
        Undefined = 0,
        
        /// <summary>
        /// North America region.
        /// </summary>
        [JsonConfEditor(Label = "North America")]
        NorthAmerica = 1,
        
        /// <summary>
        /// Each member below has an explicit number, so its value does not depend on its position
        /// in the list.
        /// </summary>
        [JsonConfEditor(Label = "EMEA")]
        EMEA = 2,
        [JsonConfEditor(Label = "APAC")]
        APAC = 3,
        [JsonConfEditor(Label = "South America")]
        SouthAmerica = 4,
        [JsonConfEditor(Label = "Oceania")]
        Oceania = 5,
        [JsonConfEditor(Label = "JPN")]
        JPN = 6,
        [JsonConfEditor(Label = "CAN")]
        CAN = 7,
        [JsonConfEditor(Label = "IND")]
        IND = 8,
        [JsonConfEditor(Label = "North America 2")]
        NorthAmerica2 = 9
    }
}
