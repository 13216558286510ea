namespace CyviRel.DynamicsCRM.MFCrmServiceDiscovery {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    public enum EndUserNotificationClient {
        
        None,
        
        WebApplication,
        
        Portal,
        
        Outlook,
        
        Email,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService")]
    [System.FlagsAttribute()]
    public enum ClientTypes {
        
        OutlookLaptop = 1,
        
        OutlookDesktop = 2,
        
        DataMigration = 4,
        
        OutlookConfiguration = 8,
        
        DataMigrationConfiguration = 16,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService", ConfigurationName="MFCrmServiceDiscovery.CrmDiscoveryServiceSoap")]
    public interface CrmDiscoveryServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.microsoft.com/crm/2007/CrmDiscoveryService/Execute", ReplyAction= "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute()]
        [return: System.ServiceModel.MessageParameterAttribute(Name="Response")]
        CyviRel.DynamicsCRM.MFCrmServiceDiscovery.Response Execute(CyviRel.DynamicsCRM.MFCrmServiceDiscovery.Request Request);
    }
}
