namespace SchemaReplacement_TPP.IMKeyDeliveryN3 {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3752.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="IMKeyDeliveryServiceSoap", Namespace="http://tempuri.org/")]
    public partial class IMKeyDeliveryService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public IMKeyDeliveryService() {
            this.Url = global::SchemaReplacement_TPP.Properties.Settings.Default.SchemaReplacement_TPP_IMKeyDeliveryN3_IMKeyDeliveryService;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/ReportInstallResult", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ReportInstallResult(string NatCode, int ClinSysID, string InstallerVersion, bool Result, string InstallMessage) {
            object[] results = this.Invoke("ReportInstallResult", new object[] {
                        NatCode,
                        ClinSysID,
                        InstallerVersion,
                        Result,
                        InstallMessage});
            return ((string)(results[0]));
        }
    }
}
