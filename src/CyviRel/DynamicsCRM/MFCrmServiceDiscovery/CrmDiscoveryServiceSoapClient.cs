namespace CyviRel.DynamicsCRM.MFCrmServiceDiscovery {
    using System.ServiceModel;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class CrmDiscoveryServiceSoapClient : System.ServiceModel.ClientBase<CyviRel.DynamicsCRM.MFCrmServiceDiscovery.CrmDiscoveryServiceSoap>, CyviRel.DynamicsCRM.MFCrmServiceDiscovery.CrmDiscoveryServiceSoap {
        
        public CrmDiscoveryServiceSoapClient() {
        }
        
        public CrmDiscoveryServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CrmDiscoveryServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CrmDiscoveryServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CrmDiscoveryServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public CyviRel.DynamicsCRM.MFCrmServiceDiscovery.Response Execute(CyviRel.DynamicsCRM.MFCrmServiceDiscovery.Request Request) {
            return base.Channel.Execute(Request);
        }
    }
}
