/*
 * Says where FetchXML comes from: a local file or text entered in the configuration. JSON stores
 * the member names, not the editor labels.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime;

namespace CyviRel.EOT.Dynamics
{	
	[JsonConverter(typeof(StringEnumConverter))]
	public enum FetchXmlProviderType
	{
		[JsonConfEditor(Label = "File")]
		LocalFile,
		[JsonConfEditor(Label = "Entered Text")]
		FromConfiguration
	}

}
